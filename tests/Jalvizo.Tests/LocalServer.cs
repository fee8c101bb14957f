using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace Jalvizo.Tests;

/// <summary>
/// One HTTP listener on 127.0.0.1 for the whole test run. JALVIZO_API and JALVIZO_UPDATES point the
/// till's Api and Updater at it before either is first used; each test answers its own paths.
/// </summary>
static class LocalServer
{
    static readonly ConcurrentDictionary<string, Action<HttpListenerResponse>> Routes = new();
    public static readonly string Url;

    static LocalServer()
    {
        // Binding port 0 lets the OS pick a free port. The probe is released so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        // These are set here so they are in place before the Api or the Updater first reads them.
        Environment.SetEnvironmentVariable("JALVIZO_API", Url);
        Environment.SetEnvironmentVariable("JALVIZO_UPDATES", Url);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                try
                {
                    // Only the path is matched, so method and query string are ignored. Unknown
                    // paths get 404.
                    if (Routes.TryGetValue(context.Request.Url!.AbsolutePath, out var answer)) answer(context.Response);
                    else { context.Response.StatusCode = 404; context.Response.Close(); }
                }
                catch (Exception) { /* a test that hangs up on purpose */ }
            }
        });
    }

    /// <summary>
    /// Reading Url runs the static constructor when the assembly loads, so the environment
    /// variables are set before any test builds an Api.
    /// </summary>
    [ModuleInitializer]
    internal static void Start() => _ = Url;

    /// <summary>
    /// A later registration replaces an earlier one, so tests running at the same time need
    /// different paths.
    /// </summary>
    public static void On(string path, Action<HttpListenerResponse> answer) => Routes[path] = answer;

    public static void Json(string path, int status, string body) => On(path, r => Send(r, status, Encoding.UTF8.GetBytes(body)));

    public static void Send(HttpListenerResponse r, int status, byte[] body)
    {
        r.StatusCode = status;
        r.OutputStream.Write(body);
        r.Close();
    }
}
