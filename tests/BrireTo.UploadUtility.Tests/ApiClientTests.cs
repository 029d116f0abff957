/*
 * Checks that BrireToApiClient sends snake_case request bodies with the bearer token only after
 * SetAccessToken, reads upload replies, and turns error replies into exceptions. The constructor
 * starts the listener and a background serve loop before any test runs. Each test assigns _reply
 * before the call it should answer, then checks what the loop recorded in _requests. The loop
 * reads _reply afresh for every request, and the tests await each call, so replies and records
 * stay in call order.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BrireTo.UploadUtility.Services;

namespace BrireTo.UploadUtility.Tests;

/// <summary>
/// Runs BrireToApiClient against an HttpListener on 127.0.0.1 that answers each request with the
/// next canned reply and records what it was sent.
/// </summary>
public sealed class ApiClientTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly BrireToApiClient _client;
    private readonly List<(string Path, string? Auth, string Body)> _requests = new();
    private (int Status, string Body) _reply = (200, """{"ok":true}""");

    public ApiClientTests()
    {
        // Binding to port 0 lets the system choose a free port, which is then released so the
        // HttpListener prefix can name a concrete one.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var baseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(baseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
        _client = new BrireToApiClient(baseUrl);
    }

    /// <summary>
    /// Runs until Dispose closes the listener; the pending GetContextAsync then fails and the
    /// discarded task simply ends.
    /// </summary>
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream);
            var body = await reader.ReadToEndAsync();
            // The loop runs on a pool thread while the test thread reads the list, so additions
            // are locked.
            lock (_requests)
                _requests.Add((context.Request.Url!.AbsolutePath, context.Request.Headers["Authorization"], body));
            var bytes = Encoding.UTF8.GetBytes(_reply.Body);
            context.Response.StatusCode = _reply.Status;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Only the heartbeat follows SetAccessToken, so the first three records carry a null
    /// Authorization header and the last carries "Bearer token-1".
    /// </summary>
    [Fact]
    public async Task RequestBodies_CarryTheSnakeCaseNames()
    {
        await _client.StartActivationAsync(new ActivationStartRequest("inst", "Office PC", "PC-1", "1.0.0"), default);
        await _client.PollActivationAsync(new ActivationPollRequest("act-1", "poll-1"), default);
        await _client.ExchangeTokenAsync(new TokenRequest("dev-1", "secret-1"), default);
        _client.SetAccessToken("token-1");
        await _client.HeartbeatAsync(new HeartbeatRequest("1.0.0", "Windows 11"));

        Assert.Equal(
            new[]
            {
                ("/api/desktop/activation/start", (string?)null, """{"installation_id":"inst","device_name":"Office PC","machine_name":"PC-1","app_version":"1.0.0"}"""),
                ("/api/desktop/activation/poll", null, """{"activation_id":"act-1","poll_token":"poll-1"}"""),
                ("/api/desktop/auth/token", null, """{"device_id":"dev-1","device_secret":"secret-1"}"""),
                ("/api/desktop/heartbeat", "Bearer token-1", """{"app_version":"1.0.0","os_version":"Windows 11"}"""),
            },
            _requests);
    }

    [Fact]
    public async Task Upload_ReadsResultsAndDiscardedRows()
    {
        // The reply's rows use camelCase names, unlike the snake_case request bodies of the first
        // test.
        _reply = (200, """{"ok":true,"uploaded":1,"results":[{"fileName":"a.ddd","uploadId":"u-1","status":"stored"}],"discarded":[{"fileName":"b.ddd","reason":"duplicate"}]}""");

        var result = await _client.UploadAsync(new[]
        {
            ("a.ddd", (Stream)new MemoryStream(new byte[] { 1, 2, 3 })),
            ("b.ddd", new MemoryStream(new byte[] { 4 })),
        });

        Assert.Equal((1, "a.ddd", "u-1", "b.ddd"), (result.Uploaded, result.Results![0].FileName, result.Results[0].UploadId, result.Discarded![0].FileName));
        // The upload body also keeps camelCase names; bytes 1, 2, 3 encode as "AQID" and the
        // single byte 4 as "BA==".
        Assert.Equal("""{"files":[{"fileName":"a.ddd","dataBase64":"AQID"},{"fileName":"b.ddd","dataBase64":"BA=="}]}""", _requests.Single().Body);
    }

    [Fact]
    public async Task ErrorReplies_BecomeTheirExceptions()
    {
        // A 200 status with ok false and the device_revoked code still throws, and the message
        // comes from the error field.
        _reply = (200, """{"ok":false,"code":"device_revoked","error":"Revoked in BrireTo"}""");
        var revoked = await Assert.ThrowsAsync<DeviceRevokedException>(() => _client.HeartbeatAsync(new HeartbeatRequest("1", "os")));
        Assert.Equal("Revoked in BrireTo", revoked.Message);

        // A body that is not JSON becomes the exception message as it stands, with the status
        // kept.
        _reply = (502, "<html>Bad gateway</html>");
        var notJson = await Assert.ThrowsAsync<ApiException>(() => _client.DeactivateAsync());
        Assert.Equal((502, "<html>Bad gateway</html>"), (notJson.StatusCode, notJson.Message));

        _reply = (401, """{"ok":false,"code":"invalid_secret","error":"Wrong secret"}""");
        var refused = await Assert.ThrowsAsync<ApiException>(() => _client.ExchangeTokenAsync(new TokenRequest("d", "s"), default));
        Assert.Equal((401, "Wrong secret", "invalid_secret"), (refused.StatusCode, refused.Message, refused.ErrorCode));

        // Only the start of the message is checked.
        _reply = (301, """{"ok":false}""");
        var redirected = await Assert.ThrowsAsync<ApiException>(() => _client.RotateAsync(new TokenRequest("d", "s"), default));
        Assert.StartsWith("API redirected (301). Use https://www.tacho-portal.example as the API base.", redirected.Message);
    }

    public void Dispose() => _listener.Close();
}
