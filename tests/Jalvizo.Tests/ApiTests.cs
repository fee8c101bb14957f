/*
 * Checks the till's Api client against the shared LocalServer. A JSON answer is parsed into nodes.
 * An error status becomes an ApiException carrying a code, a message and the status. A connection
 * cut during the answer is reported as OFFLINE with status 0.
 */
using System.Text.Json.Nodes;
using VelveNia;

namespace Jalvizo.Tests;

public class ApiTests
{
    /// <summary>
    /// xUnit builds a new ApiTests for each test, so each test gets its own Api. The routes live in
    /// the one static LocalServer, so the paths used here all differ.
    /// </summary>
    readonly Api _api = new(new SecureStore());

    [Fact]
    public async Task Answer_is_read_as_json()
    {
        LocalServer.Json("/api/v1/catalog", 200, """{"categories":["Drinks"]}""");

        var answer = await _api.Get("/api/v1/catalog");

        Assert.Equal("Drinks", answer["categories"]![0]!.GetValue<string>());
    }

    [Fact]
    public async Task Error_body_becomes_ApiException_with_code_message_and_status_or_falls_back_to_the_status()
    {
        LocalServer.Json("/api/v1/auth/login", 409, """{"error":{"code":"SESSION_ACTIVE","message":"Signed in on another till."}}""");
        // A non-JSON body has no error object to read, so the exception falls back to an HTTP_
        // code and a retry message built from the status.
        LocalServer.Json("/api/v1/me", 502, "<html>bad gateway</html>");

        var named = await Assert.ThrowsAsync<ApiException>(() => _api.Post("/api/v1/auth/login", new JsonObject { ["employeeId"] = "E1" }));
        var bare = await Assert.ThrowsAsync<ApiException>(() => _api.Get("/api/v1/me"));

        Assert.Equal(("SESSION_ACTIVE", "Signed in on another till.", 409), (named.Code, named.Message, named.Status));
        Assert.Equal(("HTTP_502", "Server error (502). Try again.", 502), (bare.Code, bare.Message, bare.Status));
    }

    [Fact]
    public async Task Connection_lost_before_the_answer_is_OFFLINE()
    {
        LocalServer.On("/api/v1/shift/open", r =>
        {
            r.ContentLength64 = 100;   // promises more than it sends, then hangs up
            r.OutputStream.Write("{"u8);
            r.Abort();
        });

        // The server has already accepted this request, so the test covers a connection lost
        // mid-answer rather than one refused outright.
        var e = await Assert.ThrowsAsync<ApiException>(() => _api.Post("/api/v1/shift/open"));

        Assert.Equal(("OFFLINE", 0), (e.Code, e.Status));
    }
}
