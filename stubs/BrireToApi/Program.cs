// Stands in for the BrireTo API, which can't be had here. It is not the real service: a small
// in-memory server with only what the Upload Utility calls (the desktop endpoints and the Upload
// devices page), for one organisation set by OrganisationId and OrganisationName.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

var organisationId = app.Configuration["OrganisationId"] ?? "org-stand-in";
var organisationName = app.Configuration["OrganisationName"] ?? "Stand-in Organisation";
var gate = new object();
var activations = new Dictionary<string, Activation>();
var devices = new Dictionary<string, Device>();
var tokens = new Dictionary<string, (Device Device, DateTimeOffset ExpiresAt)>();
var stored = new Dictionary<string, byte[]>(); // organisation id + "/" + SHA-256 of the content

app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
});

app.MapGet("/", () => Results.Json(new { Ok = true }));

app.MapPost("/api/desktop/activation/start", (ActivationStart body) =>
{
    var activation = new Activation(
        NewSecret(16),
        RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8),
        NewSecret(32),
        DateTimeOffset.UtcNow.AddMinutes(10),
        body.DeviceName ?? body.MachineName ?? "Upload device");
    lock (gate)
        activations[activation.Id] = activation;
    return Results.Json(new { Ok = true, ActivationId = activation.Id, activation.UserCode, activation.PollToken, ExpiresAt = activation.ExpiresAt.ToString("o") });
});

// The page that Open BrireTo opens: approves a pending code, or revokes a device as the real
// site's Upload devices page does.
app.MapGet("/account/upload-devices", (string? code, string? revoke) =>
{
    lock (gate)
    {
        if (revoke != null)
        {
            if (!devices.TryGetValue(revoke, out var revoked))
                return Results.Text($"No upload device {revoke}.", statusCode: 404);
            revoked.Revoked = true;
            return Results.Text($"Revoked upload device {revoked.Name} ({revoked.Id}).");
        }

        var activation = activations.Values.FirstOrDefault(a =>
            string.Equals(a.UserCode, code, StringComparison.OrdinalIgnoreCase) && a.Device == null && a.ExpiresAt > DateTimeOffset.UtcNow);
        if (activation == null)
            return Results.Text("No pending activation has that code, or it has expired.", statusCode: 404);
        activation.Device = new Device(NewSecret(16), NewSecret(32), activation.DeviceName);
        devices[activation.Device.Id] = activation.Device;
        return Results.Text($"Approved: {activation.DeviceName} is now an upload device of {organisationName}. The Upload Utility finishes activating on its next poll.");
    }
});

app.MapPost("/api/desktop/activation/poll", (ActivationPoll body) =>
{
    lock (gate)
    {
        if (body.ActivationId == null || !activations.TryGetValue(body.ActivationId, out var activation) || activation.PollToken != body.PollToken)
            return Error(404, "Unknown activation");
        if (activation.Device is { } device)
            return Results.Json(new { Ok = true, Status = "approved", DeviceId = device.Id, DeviceSecret = device.Secret, OrganisationId = organisationId, OrganisationName = organisationName, DeviceName = device.Name });
        return Results.Json(new { Ok = true, Status = activation.ExpiresAt > DateTimeOffset.UtcNow ? "pending" : "expired" });
    }
});

app.MapPost("/api/desktop/auth/token", (DeviceCredentials body) =>
{
    lock (gate)
    {
        if (body.DeviceId == null || !devices.TryGetValue(body.DeviceId, out var device) || device.Secret != body.DeviceSecret)
            return Error(401, "Unknown device or wrong device secret");
        if (device.Revoked)
            return RevokedError();
        var token = NewSecret(32);
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(30);
        tokens[token] = (device, expiresAt);
        return Results.Json(new { Ok = true, AccessToken = token, ExpiresAt = expiresAt.ToString("o"), RotationRequired = !device.Rotated });
    }
});

app.MapPost("/api/desktop/credentials/rotate", (HttpRequest request, DeviceCredentials body) =>
{
    lock (gate)
    {
        if (Refusal(request, out var device) is { } refusal)
            return refusal;
        if (device.Id != body.DeviceId || device.Secret != body.DeviceSecret)
            return Error(401, "Wrong device secret");
        device.PendingSecret = NewSecret(32);
        return Results.Json(new { Ok = true, DeviceSecret = device.PendingSecret });
    }
});

app.MapPost("/api/desktop/credentials/rotate/confirm", (DeviceCredentials body) =>
{
    lock (gate)
    {
        if (body.DeviceId == null || !devices.TryGetValue(body.DeviceId, out var device)
            || device.PendingSecret == null || device.PendingSecret != body.DeviceSecret)
            return Error(401, "No pending device secret matches");
        device.Secret = device.PendingSecret;
        device.PendingSecret = null;
        device.Rotated = true;
        return Results.Json(new { Ok = true });
    }
});

app.MapPost("/api/desktop/heartbeat", (HttpRequest request) =>
{
    lock (gate)
        return Refusal(request, out _) ?? Results.Json(new { Ok = true });
});

app.MapPost("/api/desktop/upload", (HttpRequest request, UploadBody body) =>
{
    lock (gate)
    {
        if (Refusal(request, out _) is { } refusal)
            return refusal;
        var results = new List<UploadResult>();
        var discarded = new List<UploadDiscarded>();
        foreach (var file in body.Files ?? new())
        {
            byte[] data;
            try
            {
                data = Convert.FromBase64String(file.DataBase64!);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentNullException)
            {
                continue;
            }

            var key = organisationId + "/" + Convert.ToHexString(SHA256.HashData(data));
            if (!stored.TryAdd(key, data))
            {
                discarded.Add(new UploadDiscarded(file.FileName, "Identical file already stored"));
                continue;
            }

            results.Add(new UploadResult(file.FileName, NewSecret(16), "stored"));
        }

        return Results.Json(new { Ok = true, Uploaded = results.Count, Results = results, Discarded = discarded });
    }
});

app.MapPost("/api/desktop/deactivate", (HttpRequest request) =>
{
    lock (gate)
    {
        if (Refusal(request, out var device) is { } refusal)
            return refusal;
        device.Revoked = true;
        return Results.Json(new { Ok = true });
    }
});

app.Run();

// The bearer token's device, or the answer that refuses the request. Called under the gate.
IResult? Refusal(HttpRequest request, out Device device)
{
    device = null!;
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ") || !tokens.TryGetValue(header["Bearer ".Length..], out var token) || token.ExpiresAt <= DateTimeOffset.UtcNow)
        return Error(401, "Missing, unknown or expired access token");
    device = token.Device;
    return device.Revoked ? RevokedError() : null;
}

static IResult Error(int status, string error, string? code = null) =>
    Results.Json(new { Ok = false, Error = error, Code = code }, statusCode: status);

static IResult RevokedError() => Error(401, "This device was revoked in BrireTo.", "device_revoked");

static string NewSecret(int length) => RandomNumberGenerator.GetHexString(length, lowercase: true);

record ActivationStart(string? InstallationId, string? DeviceName, string? MachineName, string? AppVersion);

record ActivationPoll(string? ActivationId, string? PollToken);

record DeviceCredentials(string? DeviceId, string? DeviceSecret);

record UploadBody(List<UploadFile>? Files);

record UploadFile(
    [property: JsonPropertyName("fileName")] string? FileName,
    [property: JsonPropertyName("dataBase64")] string? DataBase64);

record UploadResult(
    [property: JsonPropertyName("fileName")] string? FileName,
    [property: JsonPropertyName("uploadId")] string UploadId,
    [property: JsonPropertyName("status")] string Status);

record UploadDiscarded(
    [property: JsonPropertyName("fileName")] string? FileName,
    [property: JsonPropertyName("reason")] string Reason);

record Activation(string Id, string UserCode, string PollToken, DateTimeOffset ExpiresAt, string DeviceName)
{
    public Device? Device { get; set; }
}

record Device(string Id, string Secret, string Name)
{
    public string Secret { get; set; } = Secret;
    public string? PendingSecret { get; set; }
    public bool Rotated { get; set; }
    public bool Revoked { get; set; }
}
