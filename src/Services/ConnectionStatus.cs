/*
 * Immutable snapshot of connection state, set once through init properties, whose Summary turns it
 * into a single status line for display.
 */
namespace BrireTo.UploadUtility.Services;

public sealed class ConnectionStatus
{
    public string ApiBaseUrl { get; init; } = "";
    public bool IsActivated { get; init; }
    public bool HasAccessToken { get; init; }
    public DateTimeOffset? TokenExpiresAt { get; init; }
    public DateTimeOffset? LastHeartbeatOkAt { get; init; }
    public DateTimeOffset? LastUploadOkAt { get; init; }
    public DateTimeOffset? LastConnectivityCheckAt { get; init; }
    public bool? LastConnectivityOk { get; init; }
    public string? LastConnectivityDetail { get; init; }

    public string Summary
    {
        get
        {
            // An unactivated PC gets a fixed message, and none of the other fields are shown.
            if (!IsActivated)
            {
                return "Not activated — BrireTo API not used until this PC is linked.";
            }

            var parts = new List<string> { $"API: {ApiBaseUrl}" };

            // Times are converted to local time and shown as HH:mm:ss; a token with no known
            // expiry shows a question mark.
            parts.Add(HasAccessToken
                ? $"Token: yes (expires {TokenExpiresAt?.ToLocalTime().ToString("HH:mm:ss") ?? "?"})"
                : "Token: not yet (will fetch on heartbeat/upload)");

            if (LastHeartbeatOkAt is not null)
            {
                parts.Add($"Last heartbeat OK: {LastHeartbeatOkAt.Value.ToLocalTime():HH:mm:ss}");
            }

            if (LastUploadOkAt is not null)
            {
                parts.Add($"Last upload OK: {LastUploadOkAt.Value.ToLocalTime():HH:mm:ss}");
            }

            if (LastConnectivityCheckAt is not null)
            {
                // Once a check time exists, null and false both count as failure, and the failure
                // text shows the detail instead of the time.
                parts.Add(LastConnectivityOk == true
                    ? $"Reachability: OK ({LastConnectivityCheckAt.Value.ToLocalTime():HH:mm:ss})"
                    : $"Reachability: FAIL — {LastConnectivityDetail}");
            }

            // Example: an activated PC with a token and one heartbeat gives three parts joined by
            // middle dots.
            return string.Join(" · ", parts);
        }
    }
}
