/*
 * Talks to the desktop API over one HttpClient. Each call posts JSON to a fixed relative path and
 * hands the response to Read, which parses the body, turns a device_revoked code into
 * DeviceRevokedException and turns any other non-success status into ApiException. SetAccessToken
 * changes the client's default Authorization header, so it must be called before requests that
 * need the bearer token, and it affects every later call. The response types share ApiResult so
 * that Read can inspect error and code on any of them.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrireTo.UploadUtility.Services;

public sealed class BrireToApiClient
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http;

    public BrireToApiClient(string baseUrl)
    {
        // The trailing slash matters: a base such as host/v1 without it would have its last
        // segment replaced when relative paths resolve, while host/v1/ gets them appended. The
        // two-minute timeout covers every call, uploads included.
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromMinutes(2),
        };
    }

    public void SetAccessToken(string? token)
    {
        // Null, empty or whitespace clears the header, so later calls go out unauthenticated; the
        // header is shared by every call on this client.
        _http.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(token)
            ? null
            : new AuthenticationHeaderValue("Bearer", token);
    }

    public async Task<ActivationStartResponse> StartActivationAsync(object body, CancellationToken ct)
    {
        using var res = await _http.PostAsJsonAsync("api/desktop/activation/start", body, ct);
        return await Read<ActivationStartResponse>(res, ct);
    }

    public async Task<ActivationPollResponse> PollActivationAsync(object body, CancellationToken ct)
    {
        using var res = await _http.PostAsJsonAsync("api/desktop/activation/poll", body, ct);
        return await Read<ActivationPollResponse>(res, ct);
    }

    public async Task<TokenResponse> ExchangeTokenAsync(object body, CancellationToken ct)
    {
        using var res = await _http.PostAsJsonAsync("api/desktop/auth/token", body, ct);
        return await Read<TokenResponse>(res, ct);
    }

    public async Task<RotateResponse> RotateAsync(object body, CancellationToken ct)
    {
        using var res = await _http.PostAsJsonAsync("api/desktop/credentials/rotate", body, ct);
        return await Read<RotateResponse>(res, ct);
    }

    public async Task ConfirmRotateAsync(object body, CancellationToken ct)
    {
        using var res = await _http.PostAsJsonAsync("api/desktop/credentials/rotate/confirm", body, ct);
        await EnsureOk(res, ct);
    }

    public async Task HeartbeatAsync(object body, CancellationToken ct = default)
    {
        using var res = await _http.PostAsJsonAsync("api/desktop/heartbeat", body, ct);
        await EnsureOk(res, ct);
    }

    public async Task DeactivateAsync(CancellationToken ct = default)
    {
        // Posts with no body; only the response status and code matter.
        using var res = await _http.PostAsync("api/desktop/deactivate", content: null, ct);
        await EnsureOk(res, ct);
    }

    /// <summary>
    /// Builds one JSON body that holds every file as base64, so all content sits in memory at once
    /// and grows by about a third: 3 bytes become 4 characters. Streams are read from their current
    /// position and are not disposed here; the caller keeps ownership of them.
    /// </summary>
    public async Task<UploadResponse> UploadAsync(
        IEnumerable<(string FileName, Stream Content)> files,
        CancellationToken ct = default)
    {
        var payload = new List<object>();
        foreach (var (fileName, content) in files)
        {
            await using var buffer = new MemoryStream();
            await content.CopyToAsync(buffer, ct);
            payload.Add(new
            {
                fileName,
                dataBase64 = Convert.ToBase64String(buffer.ToArray()),
            });
        }

        using var res = await _http.PostAsJsonAsync("api/desktop/upload", new { files = payload }, ct);
        return await Read<UploadResponse>(res, ct);
    }

    private static async Task<T> Read<T>(HttpResponseMessage res, CancellationToken ct)
    {
        var text = await res.Content.ReadAsStringAsync(ct);
        T result;
        try
        {
            result = JsonSerializer.Deserialize<T>(text, Json)!;
        }
        catch (JsonException)
        {
            // Any body that is not valid JSON, even one with a success status, surfaces as
            // ApiException carrying the status and the raw text.
            throw new ApiException((int)res.StatusCode, text);
        }

        // Revocation is checked before the status, so a device_revoked code raises
        // DeviceRevokedException whatever the status code was.
        if (result is ApiResult api && api.Code == "device_revoked")
        {
            throw new DeviceRevokedException(api.Error ?? "Device revoked");
        }

        if (!res.IsSuccessStatusCode)
        {
            // Uses the server's error field when present and falls back to the raw body.
            var msg = result is ApiResult apiResult ? apiResult.Error ?? text : text;
            // Redirect statuses 301, 302, 307 and 308 get a hint about the API base, with the
            // server text cut to 160 characters.
            if (res.StatusCode is System.Net.HttpStatusCode.MovedPermanently
                or System.Net.HttpStatusCode.Found
                or System.Net.HttpStatusCode.TemporaryRedirect
                or System.Net.HttpStatusCode.PermanentRedirect)
            {
                msg =
                    $"API redirected ({(int)res.StatusCode}). Use https://www.tacho-portal.example as the API base. Server said: {Truncate(msg, 160)}";
            }

            throw new ApiException((int)res.StatusCode, msg, (result as ApiResult)?.Code);
        }

        return result;
    }

    /// <summary>
    /// Example: a 200-character message keeps its first 160 characters plus an ellipsis; shorter
    /// messages pass unchanged.
    /// </summary>
    private static string Truncate(string value, int max) =>
        value.Length <= max ? value : value[..max] + "…";

    /// <summary>
    /// Parses the body as ApiResult only so that Read's checks run; the parsed result is discarded,
    /// so success simply means no exception was thrown.
    /// </summary>
    private static async Task EnsureOk(HttpResponseMessage res, CancellationToken ct)
    {
        await Read<ApiResult>(res, ct);
    }
}

/// <summary>
/// Common envelope for every response; Read looks at Code and Error on it.
/// </summary>
public class ApiResult
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("code")]
    public string? Code { get; set; }
}

/// <summary>
/// Request records serialize with the snake_case names set in their attributes, and each record
/// property maps to one field of the JSON body.
/// </summary>
public sealed record ActivationStartRequest(
    [property: JsonPropertyName("installation_id")] string InstallationId,
    [property: JsonPropertyName("device_name")] string DeviceName,
    [property: JsonPropertyName("machine_name")] string MachineName,
    [property: JsonPropertyName("app_version")] string AppVersion);

public sealed record ActivationPollRequest(
    [property: JsonPropertyName("activation_id")] string ActivationId,
    [property: JsonPropertyName("poll_token")] string PollToken);

/// <summary>
/// Sent for the token exchange, and with the current or new secret for rotate and its confirm.
/// </summary>
public sealed record TokenRequest(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("device_secret")] string DeviceSecret);

public sealed record HeartbeatRequest(
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("os_version")] string OsVersion);

public sealed class ActivationStartResponse : ApiResult
{
    [JsonPropertyName("activation_id")]
    public string? ActivationId { get; set; }

    [JsonPropertyName("user_code")]
    public string? UserCode { get; set; }

    [JsonPropertyName("poll_token")]
    public string? PollToken { get; set; }

    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; set; }
}

public sealed class ActivationPollResponse : ApiResult
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("device_id")]
    public string? DeviceId { get; set; }

    [JsonPropertyName("device_secret")]
    public string? DeviceSecret { get; set; }

    [JsonPropertyName("organisation_id")]
    public string? OrganisationId { get; set; }

    [JsonPropertyName("organisation_name")]
    public string? OrganisationName { get; set; }

    [JsonPropertyName("device_name")]
    public string? DeviceName { get; set; }
}

public sealed class TokenResponse : ApiResult
{
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; set; }

    [JsonPropertyName("rotation_required")]
    public bool RotationRequired { get; set; }
}

public sealed class RotateResponse : ApiResult
{
    [JsonPropertyName("device_secret")]
    public string? DeviceSecret { get; set; }
}

/// <summary>
/// Uploaded is a count reported by the server; Results and Discarded stay null when the server
/// omits them.
/// </summary>
public sealed class UploadResponse : ApiResult
{
    [JsonPropertyName("uploaded")]
    public int Uploaded { get; set; }

    [JsonPropertyName("results")]
    public List<UploadResultRow>? Results { get; set; }

    [JsonPropertyName("discarded")]
    public List<UploadDiscardedRow>? Discarded { get; set; }
}

public sealed class UploadResultRow
{
    /// <summary>
    /// These rows use camelCase names, unlike the snake_case names on the other responses.
    /// </summary>
    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }

    [JsonPropertyName("uploadId")]
    public string? UploadId { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

public sealed class UploadDiscardedRow
{
    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}

/// <summary>
/// StatusCode is the HTTP status of the failing response; ErrorCode is the server's code field, and
/// it is null when the body could not be parsed or carried no code.
/// </summary>
public sealed class ApiException : Exception
{
    public int StatusCode { get; }
    public string? ErrorCode { get; }

    public ApiException(int status, string message, string? code = null)
        : base(message)
    {
        StatusCode = status;
        ErrorCode = code;
    }
}

/// <summary>
/// Read throws this whenever the server reports the device_revoked code; it is kept apart from
/// ApiException so callers can catch it on its own.
/// </summary>
public sealed class DeviceRevokedException : Exception
{
    public DeviceRevokedException(string message)
        : base(message)
    {
    }
}
