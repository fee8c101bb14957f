using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelveNia;

public sealed class ApiException : Exception
{
    public int Status { get; init; }
    public JsonObject? Body { get; init; }
    public string Code => Body?["error"]?["code"]?.GetValue<string>() ?? "";
    public ApiException(string message) : base(message) { }
}

/// <summary>HTTP client for the cloud API, with a bearer-session header.</summary>
public sealed class Api
{
    private readonly HttpClient _http;
    private string? _session;

    /// <summary>The active branch outlet (showcase mode: switch branches from a
    /// un-onboarded account). When set, every request carries X-Outlet and the
    /// server scopes to that branch for this request only.</summary>
    public string? Outlet { get; set; }

    /// <summary>Fires when a request is rejected with no_device, so the shell can
    /// sign just this machine out without touching its terminal token.</summary>
    public event EventHandler? NoDevice;

    public Api(string baseUrl)
    {
        _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/')), Timeout = TimeSpan.FromSeconds(15) };
    }

    public string? Session
    {
        get => _session;
        set
        {
            _session = value;
            _http.DefaultRequestHeaders.Authorization =
                value is null ? null : new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", value);
        }
    }

    public Task<JsonObject> Get(string path) => Send(HttpMethod.Get, path, null);
    public Task<JsonObject> Post(string path, object? body) => Send(HttpMethod.Post, path, body);
    public Task<JsonObject> Patch(string path, object? body) => Send(HttpMethod.Patch, path, body);

    /// <summary>Posts a sale; carries the submission id so a retried POST is deduped.
    /// The caller keeps one submission id for a sale and sends the same one on every retry.</summary>
    public Task<JsonObject> PostSale(object body, string submissionId) => Send(HttpMethod.Post, "/api/v1/sales", body,
        r => r.Headers.TryAddWithoutValidation("Idempotency-Key", submissionId));

    /// <summary>One generic request; throws ApiException on any non-2xx answer.</summary>
    private async Task<JsonObject> Send(HttpMethod method, string path, object? body,
        Action<HttpRequestMessage>? configure = null)
    {
        var req = new HttpRequestMessage(method, path);
        if (body is not null)
            req.Content = new StringContent(
                body is JsonNode ? body.ToString()! : Pos.Stringify(body),
                Encoding.UTF8, "application/json");
        if (Outlet != null) req.Headers.TryAddWithoutValidation("X-Outlet", Outlet);
        configure?.Invoke(req);

        HttpResponseMessage res;
        try { res = await _http.SendAsync(req); }
        catch (Exception e) { throw new ApiException($"Network error: {e.Message}"); }

        var text = await res.Content.ReadAsStringAsync();
        JsonNode? node = null;
        if (text.Length > 0) { try { node = JsonNode.Parse(text); } catch { } }

        if (!res.IsSuccessStatusCode)
        {
            var err = node?["error"];
            var ex = new ApiException(err?["message"]?.GetValue<string>() ?? $"Request failed ({(int)res.StatusCode}).") { Status = (int)res.StatusCode, Body = node as JsonObject };
            if (ex.Code == "no_device") NoDevice?.Invoke(this, EventArgs.Empty);
            throw ex;
        }
        return node as JsonObject ?? new JsonObject();
    }
}
