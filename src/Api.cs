/*
 * Wraps calls to the POS server and keeps the tokens they need. Api adds version, session and
 * device headers to each request, sends it through one shared HttpClient, and turns every reply
 * into a JsonObject or an ApiException. SecureStore holds those tokens in one DPAPI-encrypted JSON
 * file for the current Windows user, and Api writes back any device token the server returns.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;

namespace VelveNia;

/// <summary>Typed error from the server.</summary>
public sealed class ApiException : Exception
{
    /// <summary>
    /// Status holds the HTTP status code, or 0 when no response arrived.
    /// </summary>
    public ApiException(string code, string message, int status) : base(message)
    {
        Code = code;
        Status = status;
    }
    public string Code { get; }
    public int Status { get; }
}

/// <summary>DPAPI-protected token store in the user's local application data.</summary>
public sealed class SecureStore
{
    readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelveNia", "store.dat");
    Dictionary<string, string> _data = new();

    /// <summary>
    /// If reading, decrypting or parsing the file fails, for example because the file is corrupt or
    /// was written by another user, the store starts empty instead of throwing.
    /// </summary>
    public SecureStore()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var json = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(_path), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            _data = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
        }
        catch { _data = new(); }
    }
    string? Get(string k) => _data.TryGetValue(k, out var v) ? v : null;
    /// <summary>
    /// A null value deletes the key, and each call rewrites the whole file, so every property
    /// setter writes to disk.
    /// </summary>
    void Set(string k, string? v)
    {
        if (v == null) _data.Remove(k); else _data[k] = v;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(_data);
        File.WriteAllBytes(_path, System.Security.Cryptography.ProtectedData.Protect(bytes, null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }

    public string? SessionToken { get => Get("session"); set => Set("session", value); }
    public string? DeviceToken { get => Get("device"); set => Set("device", value); }
    public string? Held { get => Get("held"); set => Set("held", value); }
    public string InstallId
    {
        // The value is created on first read and saved at once, so later reads return the same
        // value.
        get { var v = Get("install"); if (v == null) { v = Guid.NewGuid().ToString(); Set("install", v); } return v; }
    }
}

/// <summary>HTTP client for the POS server.</summary>
public sealed class Api
{
    public static readonly string Version =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "2.0.0";
    // JALVIZO_API points the till at another server (the stand-in in stubs/PosServer).
    public static readonly string Base = Environment.GetEnvironmentVariable("JALVIZO_API") ?? "https://pos-api.example";
    /// <summary>
    /// One client serves all Api instances, and a request that runs past 30 seconds is reported as
    /// offline.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    SecureStore _store;
    public Api(SecureStore store) { _store = store; }

    public Task<JsonObject> Get(string path) => Send(HttpMethod.Get, path, null);
    /// <summary>
    /// A POST without a body still sends an empty JSON object, while a GET sends no content.
    /// </summary>
    public Task<JsonObject> Post(string path, JsonObject? body = null) =>
        Send(HttpMethod.Post, path, body ?? new());

    async Task<JsonObject> Send(HttpMethod method, string path, JsonObject? body)
    {
        // The path is appended to Base unchanged, so it must start with a slash.
        using var req = new HttpRequestMessage(method, Base + path);
        req.Headers.Add("x-ixrovia-app", "windows:" + Version);
        req.Headers.Add("Accept", "application/json");
        // Tokens are read from the store on every request, so a token saved by an earlier reply is
        // used on the next call.
        if (_store.SessionToken is { } t) req.Headers.Add("Authorization", "Bearer " + t);
        if (_store.DeviceToken is { } d) req.Headers.Add("x-ixrovia-device", d);
        if (body != null)
            req.Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        HttpResponseMessage res;
        // Any send failure, including a timeout, becomes code OFFLINE with status 0.
        try { res = await Http.SendAsync(req); }
        catch (Exception) { throw new ApiException("OFFLINE", "No connection. Check the network cable or Wi-Fi and try again.", 0); }
        var text = await res.Content.ReadAsStringAsync();
        JsonObject json;
        // Invalid JSON or a body that is not an object becomes an empty object, so the error
        // branch below uses its fallback code and message.
        try { json = JsonNode.Parse(text) as JsonObject ?? new(); } catch { json = new(); }
        // This runs before the status check, so a device token in an error reply is still saved.
        if (json["deviceToken"]?.GetValue<string>() is { Length: > 0 } dt) _store.DeviceToken = dt;
        if (!res.IsSuccessStatusCode)
        {
            var err = json["error"] as JsonObject;
            // Without an error object, a 503 reply gives code HTTP_503 and the message "Server
            // error (503). Try again."
            throw new ApiException(
                err?["code"]?.GetValue<string>() ?? $"HTTP_{(int)res.StatusCode}",
                err?["message"]?.GetValue<string>() ?? $"Server error ({(int)res.StatusCode}). Try again.",
                (int)res.StatusCode);
        }
        return json;
    }
}
