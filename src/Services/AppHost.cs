/*
 * Runs the upload utility's lifecycle. Settings and the device binding live in a LocalStore, and
 * the device secret lives in CredentialStore. Activation asks the server for a user code, then
 * polls in the background until the code is approved; approval starts the folder and USB watchers,
 * a 15-second upload timer and a 5-minute heartbeat timer. Access tokens are exchanged from the
 * device secret on demand and cached until shortly before they expire. Deactivation or a
 * revocation seen on the server stops the watchers, the timers and startup registration. Events
 * for the UI are raised through the dispatcher given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace BrireTo.UploadUtility.Services;

/// <summary>App host: no PIN/login, device secret only.</summary>
public sealed class AppHost : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly LocalStore _store;
    private readonly InboxWatcher _inbox;
    private readonly UsbWatcher _usb;
    private readonly System.Timers.Timer _uploadTimer;
    private readonly System.Timers.Timer _heartbeatTimer;
    /// <summary>
    /// Not readonly, because the client is rebuilt whenever the base URL is normalized or changed.
    /// </summary>
    private BrireToApiClient _api;
    /// <summary>
    /// Cached access token and its expiry, shared by every caller of EnsureTokenAsync. Only
    /// HandleRevoked and DeactivateAsync clear the token.
    /// </summary>
    private string? _accessToken;
    private DateTimeOffset _tokenExpiry = DateTimeOffset.MinValue;
    private DateTimeOffset? _lastHeartbeatOkAt;
    private DateTimeOffset? _lastUploadOkAt;
    private DateTimeOffset? _lastConnectivityCheckAt;
    private bool? _lastConnectivityOk;
    private string? _lastConnectivityDetail;
    /// <summary>
    /// Set only by HandleRevoked and cleared on a new approval. While set, IsActivated is false
    /// whatever the store holds.
    /// </summary>
    private bool _revoked;
    private int _uploadPumpRunning; // 0 = idle, 1 = running (Interlocked)
    /// <summary>
    /// Cancelled before each new activation, so that only one poll loop runs at a time. It is also
    /// cancelled on Dispose.
    /// </summary>
    private CancellationTokenSource _activationCts = new();

    /// <summary>
    /// The store must be created first, because the installation ID and every setting come from it.
    /// CurrentBinding is passed as a delegate, so the watcher reads the binding fresh each time.
    /// The timers are only created here; StartBackgroundWork starts them.
    /// </summary>
    public AppHost(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _store = new LocalStore();
        InstallationId = _store.GetOrCreateInstallationId();
        _api = new BrireToApiClient(ApiBaseUrl);
        _inbox = new InboxWatcher(_store, CurrentBinding);
        _usb = new UsbWatcher(_inbox);
        // Invoke is synchronous, so the watcher's thread waits while the UI handlers run.
        _inbox.QueueChanged += () => _dispatcher.Invoke(() => QueueChanged?.Invoke());

        // With AutoReset, a tick can fire while the previous upload is still running.
        // PumpUploadsAsync drops such overlapping runs.
        _uploadTimer = new System.Timers.Timer(15000) { AutoReset = true };
        _uploadTimer.Elapsed += async (_, _) => await PumpUploadsAsync();

        _heartbeatTimer = new System.Timers.Timer(5 * 60 * 1000) { AutoReset = true };
        _heartbeatTimer.Elapsed += async (_, _) => await HeartbeatAsync();
        EnsureDefaultSettings();
        EnsureApiBaseUrlNormalized();
    }

    /// <summary>
    /// Writes back only when normalization changes more than whitespace, trailing slashes or letter
    /// case. For example, a stored value ending in "/" with an otherwise equal host causes no
    /// write. The client is rebuilt in either case.
    /// </summary>
    private void EnsureApiBaseUrlNormalized()
    {
        var stored = _store.Get("api_base_url");
        var normalized = NormalizeApiBaseUrl(stored);
        if (!string.Equals(stored?.Trim().TrimEnd('/'), normalized, StringComparison.OrdinalIgnoreCase))
        {
            _store.Set("api_base_url", normalized);
            AppLog.Info($"API base URL set to {normalized}");
        }

        _api = new BrireToApiClient(normalized);
    }

    public string InstallationId { get; }
    public string ApiBaseUrl => NormalizeApiBaseUrl(_store.Get("api_base_url"));

    /// <summary>
    /// Trims whitespace and trailing slashes, then returns the default address when nothing is
    /// left. An absolute URL whose host is the bare domain is rewritten to the www host and keeps
    /// only its scheme, so any port or path is dropped. Any other input is returned trimmed but
    /// otherwise unchanged.
    /// </summary>
    public static string NormalizeApiBaseUrl(string? raw)
    {
        var u = (raw ?? "").Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(u))
        {
            return "https://www.brireto.example";
        }

        if (Uri.TryCreate(u, UriKind.Absolute, out var uri)
            && uri.Host.Equals("brireto.example", StringComparison.OrdinalIgnoreCase))
        {
            return $"{uri.Scheme}://www.brireto.example";
        }

        return u;
    }

    /// <summary>
    /// Three version parts, major.minor.build. The fallback applies when the assembly has no
    /// version.
    /// </summary>
    public string AppVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Evaluated on every access, so a change to the store or to the credential takes effect
    /// immediately.
    /// </summary>
    public bool IsActivated => !_revoked
                               && !string.IsNullOrWhiteSpace(_store.Get("device_id"))
                               && CredentialStore.Read(InstallationId) != null;

    /// <summary>
    /// USB import is on only when the value is exactly "1". The other three settings count as on
    /// unless they are exactly "0".
    /// </summary>
    public bool UsbImportEnabled => _store.Get("usb_import") == "1";
    public bool StartWithWindowsEnabled => _store.Get("start_with_windows") != "0";
    public bool StartMinimizedEnabled => _store.Get("start_minimized") != "0";
    public bool NotifyOnUploadFailureEnabled => _store.Get("notify_on_upload_failure") != "0";
    public LocalStore Store => _store;

    public event Action? StateChanged;
    public event Action? QueueChanged;
    public event Action<string>? Revoked;
    public event Action<string>? ActivationFailed;
    public event Action<string>? UploadFailed;

    /// <summary>
    /// Seeds each missing setting with "1" and leaves existing values alone. Startup registration
    /// is then re-applied on every launch while it is enabled.
    /// </summary>
    private void EnsureDefaultSettings()
    {
        if (_store.Get("start_with_windows") == null)
        {
            _store.Set("start_with_windows", "1");
        }

        if (_store.Get("start_minimized") == null)
        {
            _store.Set("start_minimized", "1");
        }

        if (_store.Get("notify_on_upload_failure") == null)
        {
            _store.Set("notify_on_upload_failure", "1");
        }

        if (StartWithWindowsEnabled)
        {
            StartupRegistration.Apply(true, StartMinimizedEnabled);
        }
    }

    /// <summary>
    /// A fresh snapshot on each call. The device and organisation values are null before
    /// activation.
    /// </summary>
    public AppBinding CurrentBinding() =>
        new(
            InstallationId,
            _store.Get("device_id"),
            _store.Get("organisation_id"),
            _store.Get("organisation_name"),
            _store.Get("device_name"));

    /// <summary>Pipe-separated inbox roots (primary + optional USB or other paths).</summary>
    public IReadOnlyList<string> WatchFolders()
    {
        // A missing or blank value falls back to the single default inbox root.
        var raw = _store.Get("watch_folders");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new[] { AppPaths.InboxRoot };
        }

        return raw.Split('|', StringSplitOptions.RemoveEmptyEntries);
    }

    public void SetWatchFolders(IEnumerable<string> folders)
    {
        // Trims entries, drops blanks and removes duplicates case-insensitively, keeping the first
        // spelling. For example, " C:\Logs ", "c:\logs" and "" become just "C:\Logs". An empty
        // list stores "", which WatchFolders reads as the default root.
        var list = folders.Select(f => (f ?? "").Trim())
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        _store.Set("watch_folders", string.Join("|", list));
        AppLog.Info($"Inbox folder set to: {string.Join(" | ", list)}");

        // When not activated, the new folders only take effect at the next StartBackgroundWork.
        if (IsActivated)
        {
            _inbox.Start(WatchFolders());
        }
    }

    /// <summary>Re-walk inbox folders now (e.g. after downloading new logs).</summary>
    public void ScanInboxNow()
    {
        if (!IsActivated)
        {
            AppLog.Warn("Scan requested but PC is not activated.");
            return;
        }

        AppLog.Info("Manual folder scan started…");
        // The scan is done by starting the inbox watcher again with the current folder list.
        _inbox.Start(WatchFolders());
    }

    /// <summary>
    /// Two stages. First an unauthenticated GET of the site root, then, if activated, a token
    /// exchange and a heartbeat. The return value reflects only the first stage. However, a token
    /// or heartbeat exception lands in the catch block, which records that error as the
    /// connectivity detail and returns false.
    /// </summary>
    public async Task<bool> TestConnectivityAsync(CancellationToken ct = default)
    {
        try
        {
            AppLog.Info($"Testing reachability of {ApiBaseUrl} …");
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var res = await http.GetAsync(ApiBaseUrl.TrimEnd('/') + "/", ct);
            _lastConnectivityCheckAt = DateTimeOffset.UtcNow;
            // Any 2xx, 3xx or 4xx status counts as reachable, because the server answered. For
            // example, 404 counts as reachable and 503 does not.
            _lastConnectivityOk = res.IsSuccessStatusCode || (int)res.StatusCode is >= 300 and < 500;
            _lastConnectivityDetail = $"HTTP {(int)res.StatusCode} {res.ReasonPhrase}";

            if (_lastConnectivityOk == true)
            {
                AppLog.Ok($"BrireTo reachable: {_lastConnectivityDetail}");
            }
            else
            {
                AppLog.Warn($"BrireTo responded unexpectedly: {_lastConnectivityDetail}");
            }

            if (IsActivated)
            {
                await EnsureTokenAsync(ct);
                await _api.HeartbeatAsync(new HeartbeatRequest(AppVersion, Environment.OSVersion.VersionString), ct);
                _lastHeartbeatOkAt = DateTimeOffset.UtcNow;
                AppLog.Ok("Device auth + heartbeat succeeded (signed in to BrireTo API).");
            }
            else
            {
                AppLog.Info("Skipped device auth — activate this PC to test signed-in API access.");
            }

            _dispatcher.Invoke(() => StateChanged?.Invoke());
            return _lastConnectivityOk == true;
        }
        catch (Exception ex)
        {
            _lastConnectivityCheckAt = DateTimeOffset.UtcNow;
            _lastConnectivityOk = false;
            _lastConnectivityDetail = ex.Message;
            AppLog.Error($"Connectivity test failed: {ex.Message}");
            _dispatcher.Invoke(() => StateChanged?.Invoke());
            return false;
        }
    }

    /// <summary>
    /// TokenExpiresAt is reported only while a token is cached. Otherwise it would show the
    /// MinValue default.
    /// </summary>
    public ConnectionStatus GetConnectionStatus() =>
        new()
        {
            IsActivated = IsActivated,
            ApiBaseUrl = ApiBaseUrl,
            HasAccessToken = !string.IsNullOrWhiteSpace(_accessToken),
            TokenExpiresAt = _accessToken != null ? _tokenExpiry : null,
            LastHeartbeatOkAt = _lastHeartbeatOkAt,
            LastUploadOkAt = _lastUploadOkAt,
            LastConnectivityCheckAt = _lastConnectivityCheckAt,
            LastConnectivityOk = _lastConnectivityOk,
            LastConnectivityDetail = _lastConnectivityDetail,
        };

    /// <summary>
    /// Always writes, unlike the constructor path. A cached token survives the client swap, because
    /// EnsureTokenAsync re-applies it to whichever client is current.
    /// </summary>
    public void SetApiBaseUrl(string url)
    {
        var normalized = NormalizeApiBaseUrl(url);
        _store.Set("api_base_url", normalized);
        _api = new BrireToApiClient(normalized);
    }

    public void SetUsbImport(bool enabled)
    {
        _store.Set("usb_import", enabled ? "1" : "0");
        // The preference is stored regardless, but USB watching runs only while activated.
        _usb.SetEnabled(enabled && IsActivated);
    }

    public void SetStartWithWindows(bool enabled)
    {
        _store.Set("start_with_windows", enabled ? "1" : "0");
        StartupRegistration.Apply(enabled, StartMinimizedEnabled);
    }

    public void SetStartMinimized(bool enabled)
    {
        _store.Set("start_minimized", enabled ? "1" : "0");
        // When startup is disabled, nothing is registered, so the minimized flag is applied later
        // by SetStartWithWindows.
        if (StartWithWindowsEnabled)
        {
            StartupRegistration.Apply(true, enabled);
        }
    }

    public void SetNotifyOnUploadFailure(bool enabled) =>
        _store.Set("notify_on_upload_failure", enabled ? "1" : "0");

    /// <summary>
    /// Does nothing until activated. It runs at launch through its caller and again after approval.
    /// Errors are logged and rethrown to the caller.
    /// </summary>
    public void StartBackgroundWork()
    {
        if (!IsActivated) return;

        try
        {
            AppLog.Info($"Background work starting (API {ApiBaseUrl}, org {_store.Get("organisation_name") ?? _store.Get("organisation_id")}).");
            if (StartWithWindowsEnabled)
            {
                StartupRegistration.Apply(true, StartMinimizedEnabled);
            }

            _inbox.Start(WatchFolders());
            _usb.SetEnabled(UsbImportEnabled);
            _uploadTimer.Start();
            _heartbeatTimer.Start();
            // Started without awaiting, so the first upload and heartbeat run now rather than
            // after the 15-second and 5-minute intervals.
            _ = PumpUploadsAsync();
            _ = HeartbeatAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error($"StartBackgroundWork failed: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Cancelling the previous source ends any earlier poll loop. The new source is linked to the
    /// caller's token, so either can stop the poll. A response without an activation ID, user code
    /// or poll token throws with the server's error text.
    /// </summary>
    public async Task<(string userCode, DateTimeOffset expiresAt)> BeginActivationAsync(string deviceName, CancellationToken ct = default)
    {
        _activationCts.Cancel();
        _activationCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var start = await _api.StartActivationAsync(
            new ActivationStartRequest(InstallationId, deviceName, Environment.MachineName, AppVersion),
            _activationCts.Token);

        if (string.IsNullOrWhiteSpace(start.ActivationId) ||
            string.IsNullOrWhiteSpace(start.UserCode) ||
            string.IsNullOrWhiteSpace(start.PollToken))
        {
            throw new InvalidOperationException(start.Error ?? "Could not start activation");
        }

        // The poll runs detached. Its outcome reaches the UI only through StateChanged or
        // ActivationFailed, never through this method's task.
        _ = PollUntilApprovedAsync(start.ActivationId, start.PollToken, _activationCts.Token);
        // An expiry that can't be parsed is shown as ten minutes from now.
        var expires = DateTimeOffset.TryParse(start.ExpiresAt, out var e) ? e : DateTimeOffset.UtcNow.AddMinutes(10);
        return (start.UserCode, expires);
    }

    public string ActivationWebUrl(string userCode) =>
        ApiBaseUrl + "/account/upload-devices?code=" + Uri.EscapeDataString(userCode);

    /// <summary>
    /// Waits 3 seconds before each poll, so the first request goes out 3 seconds after the start.
    /// An "approved" status missing the secret or device ID, or any unrecognized status, simply
    /// polls again.
    /// </summary>
    private async Task PollUntilApprovedAsync(string activationId, string pollToken, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
                var poll = await _api.PollActivationAsync(new ActivationPollRequest(activationId, pollToken), ct);
                if (poll.Status == "expired")
                {
                    throw new InvalidOperationException("This activation code has expired.");
                }

                if (poll.Status == "approved" && !string.IsNullOrWhiteSpace(poll.DeviceSecret) && !string.IsNullOrWhiteSpace(poll.DeviceId))
                {
                    // The secret and the device ID are saved before StartBackgroundWork, because
                    // that method checks IsActivated. Missing organisation fields are stored as
                    // empty strings.
                    CredentialStore.Save(InstallationId, poll.DeviceId, poll.DeviceSecret);
                    _store.Set("device_id", poll.DeviceId);
                    _store.Set("organisation_id", poll.OrganisationId ?? "");
                    _store.Set("organisation_name", poll.OrganisationName ?? "");
                    _store.Set("device_name", poll.DeviceName ?? Environment.MachineName);
                    if (!string.IsNullOrWhiteSpace(poll.OrganisationId))
                    {
                        // Called only when an organisation ID came back; otherwise queue rows are
                        // left as they are.
                        _store.HoldQueueForOtherOrganisation(poll.OrganisationId);
                    }

                    // Needed so that a PC revoked earlier in this session can count as activated
                    // again.
                    _revoked = false;
                    AppLog.Ok($"Activated for {poll.OrganisationName ?? poll.OrganisationId} as {poll.DeviceName ?? Environment.MachineName}.");
                    // Runs on the poll's thread, not the dispatcher. Only the state notification
                    // is marshalled to the dispatcher.
                    StartBackgroundWork();
                    _dispatcher.Invoke(() => StateChanged?.Invoke());
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // caller cancelled
        }
        catch (Exception ex)
        {
            AppLog.Error($"Activation failed: {ex.Message}");
            _dispatcher.Invoke(() => ActivationFailed?.Invoke(ex.Message));
        }
    }

    /// <summary>
    /// Server deactivation is best effort, and its failures are swallowed. The local teardown that
    /// follows always runs, so the PC is unbound even when offline.
    /// </summary>
    public async Task DeactivateAsync()
    {
        try
        {
            if (IsActivated)
            {
                await EnsureTokenAsync(CancellationToken.None);
                await _api.DeactivateAsync();
            }
        }
        catch
        {
            // still log out locally
        }

        CredentialStore.Delete(InstallationId);
        // Read before ClearOrganisationBinding erases it. Queued rows are held only if an
        // organisation had been bound.
        var hadOrg = _store.Get("organisation_id");
        _store.ClearOrganisationBinding();
        if (!string.IsNullOrWhiteSpace(hadOrg))
        {
            _store.HoldQueueForOtherOrganisation("unbound");
        }

        _accessToken = null;
        _inbox.Stop();
        _usb.SetEnabled(false);
        _uploadTimer.Stop();
        _heartbeatTimer.Stop();
        StartupRegistration.Unregister();
        _dispatcher.Invoke(() => StateChanged?.Invoke());
    }

    /// <summary>
    /// Throws when the device ID or secret is missing. A cached token is reused only while more
    /// than a minute of life remains. For example, with expiry at 10:30 and the time now 10:29:30,
    /// the check compares 10:30 with 10:30:30 and fails, so a new token is exchanged. The cached
    /// token is re-applied because the client may have been replaced.
    /// </summary>
    private async Task EnsureTokenAsync(CancellationToken ct)
    {
        var deviceId = _store.Get("device_id");
        var secret = CredentialStore.Read(InstallationId);
        if (deviceId == null || secret == null)
        {
            throw new InvalidOperationException("This computer is not activated.");
        }

        if (_accessToken != null && _tokenExpiry > DateTimeOffset.UtcNow.AddMinutes(1))
        {
            _api.SetAccessToken(_accessToken);
            return;
        }

        var token = await _api.ExchangeTokenAsync(new TokenRequest(deviceId, secret), ct);
        if (token.Code == "device_revoked")
        {
            throw new DeviceRevokedException(token.Error ?? "Device revoked");
        }

        if (string.IsNullOrWhiteSpace(token.AccessToken))
        {
            throw new InvalidOperationException(token.Error ?? "BrireTo did not return an access token (check device is still authorised).");
        }

        _accessToken = token.AccessToken;
        // When the server's expiry can't be parsed, the token is assumed to last 25 minutes.
        _tokenExpiry = DateTimeOffset.TryParse(token.ExpiresAt, out var e) ? e : DateTimeOffset.UtcNow.AddMinutes(25);
        _api.SetAccessToken(_accessToken);
        AppLog.Ok("Device authenticated with BrireTo API.");

        if (token.RotationRequired)
        {
            // Runs after the new token is cached. If rotation throws, the error leaves this method
            // even though a valid token is already stored.
            await RotateAsync(deviceId, secret, ct);
        }
    }

    /// <summary>
    /// An empty secret in the reply leaves the current secret in place. A new secret is saved
    /// before confirmation, so a failed confirmation still leaves the new secret stored locally.
    /// </summary>
    private async Task RotateAsync(string deviceId, string currentSecret, CancellationToken ct)
    {
        var rotate = await _api.RotateAsync(new TokenRequest(deviceId, currentSecret), ct);
        if (string.IsNullOrWhiteSpace(rotate.DeviceSecret))
        {
            return;
        }

        CredentialStore.Save(InstallationId, deviceId, rotate.DeviceSecret);
        try
        {
            await _api.ConfirmRotateAsync(new TokenRequest(deviceId, rotate.DeviceSecret), ct);
        }
        catch
        {
            // retry on next heartbeat
        }
    }

    /// <summary>
    /// Revocation can show up either as the exchange's DeviceRevokedException or as an API error
    /// code. Both lead to HandleRevoked. Any other failure is only logged, and the next timer tick
    /// tries again.
    /// </summary>
    private async Task HeartbeatAsync()
    {
        if (!IsActivated) return;
        try
        {
            await EnsureTokenAsync(CancellationToken.None);
            await _api.HeartbeatAsync(new HeartbeatRequest(AppVersion, Environment.OSVersion.VersionString));
            _lastHeartbeatOkAt = DateTimeOffset.UtcNow;
            AppLog.Ok("Heartbeat OK — connected to BrireTo.");
        }
        catch (DeviceRevokedException ex)
        {
            HandleRevoked(ex.Message);
        }
        catch (ApiException ex) when (ex.ErrorCode == "device_revoked")
        {
            HandleRevoked(ex.Message);
        }
        catch (Exception ex)
        {
            var detail = ex is ApiException api ? $"HTTP {api.StatusCode}: {api.Message}" : ex.Message;
            AppLog.Warn($"Heartbeat failed (will retry): {detail}");
        }
    }

    /// <summary>
    /// Handles one batch per run. Rows whose staged file is gone are marked failed, the rest are
    /// marked uploading and sent in one request, and each is then marked uploaded, duplicate or
    /// failed from the reply. If the token exchange or the upload throws for a reason other than
    /// revocation, every row in the batch is set back to queued with the error text. That includes
    /// rows already marked failed.
    /// </summary>
    private async Task PumpUploadsAsync()
    {
        if (!IsActivated) return;
        // Exchange returns the old value, so 1 means another run holds the flag and this tick is
        // skipped, not deferred. This return lies outside the try block, so it leaves the flag set
        // by the other run untouched.
        if (Interlocked.Exchange(ref _uploadPumpRunning, 1) == 1)
        {
            return;
        }

        try
        {
            var orgId = _store.Get("organisation_id");
            if (string.IsNullOrWhiteSpace(orgId))
            {
                return;
            }

            // At most 8 rows for the bound organisation per run. Further rows wait for the next
            // 15-second tick.
            var batch = _store.TakeQueued(orgId, 8);
            if (batch.Count == 0)
            {
                return;
            }

            AppLog.Info($"Uploading {batch.Count} file(s)…");
            try
            {
                await EnsureTokenAsync(CancellationToken.None);
                var files = new List<(string fileName, Stream stream, WorkItem item)>();
                try
                {
                    foreach (var item in batch)
                    {
                        if (!File.Exists(item.StagedPath))
                        {
                            _store.MarkStatus(item.Id, "failed", "Staged file missing");
                            AppLog.Error($"{item.FileName}: staged file missing");
                            NotifyUploadFailure($"{item.FileName}: staged file missing");
                            continue;
                        }

                        _store.MarkStatus(item.Id, "uploading");
                        files.Add((item.FileName, File.OpenRead(item.StagedPath), item));
                    }

                    // Reached when every staged file was missing. The UI is still refreshed so it
                    // shows the failed rows.
                    if (files.Count == 0)
                    {
                        _dispatcher.Invoke(() => QueueChanged?.Invoke());
                        return;
                    }

                    _dispatcher.Invoke(() => QueueChanged?.Invoke());
                    // The streams stay open until the request finishes, and the finally block
                    // below disposes them.
                    var result = await _api.UploadAsync(files.Select(f => (f.fileName, f.stream)));
                    var duplicateNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var d in result.Discarded ?? Enumerable.Empty<UploadDiscardedRow>())
                    {
                        if (!string.IsNullOrWhiteSpace(d.FileName))
                        {
                            duplicateNames.Add(d.FileName);
                        }
                    }

                    foreach (var file in files)
                    {
                        // Replies are matched by file name, ignoring case, not by position. An
                        // accepted result wins over an entry in the discarded list.
                        var res = result.Results?.FirstOrDefault(r =>
                            string.Equals(r.FileName, file.item.FileName, StringComparison.OrdinalIgnoreCase));
                        if (res != null)
                        {
                            _store.MarkStatus(file.item.Id, "uploaded", null, res.UploadId);
                            AppLog.Ok($"Uploaded: {file.item.FileName}");
                        }
                        else if (duplicateNames.Contains(file.item.FileName))
                        {
                            const string dupMsg = "Identical file already stored in BrireTo (same content)";
                            _store.MarkStatus(file.item.Id, "duplicate", dupMsg);
                            AppLog.Info($"Already on BrireTo (same file contents): {file.item.FileName} — not a new download of different data.");
                        }
                        else
                        {
                            _store.MarkStatus(file.item.Id, "failed", "Server did not accept this file");
                            AppLog.Warn($"Not accepted: {file.item.FileName}");
                            NotifyUploadFailure($"{file.item.FileName}: not accepted by BrireTo");
                        }
                    }

                    // The last-upload time moves only when the server accepted at least one file.
                    if ((result.Results?.Count ?? 0) > 0)
                    {
                        _lastUploadOkAt = DateTimeOffset.UtcNow;
                    }
                }
                finally
                {
                    // Streams are closed on every path, a failed open included, releasing the
                    // staged files.
                    foreach (var file in files)
                    {
                        file.stream.Dispose();
                    }
                }

                // Raised only after the finally block has released the staged files.
                _dispatcher.Invoke(() => QueueChanged?.Invoke());
            }
            catch (DeviceRevokedException ex)
            {
                HandleRevoked(ex.Message);
            }
            catch (ApiException ex) when (ex.ErrorCode == "device_revoked")
            {
                HandleRevoked(ex.Message);
            }
            catch (Exception ex)
            {
                var detail = ex is ApiException api ? $"HTTP {api.StatusCode}: {api.Message}" : ex.Message;
                AppLog.Warn($"Upload deferred (will retry): {detail}");
                foreach (var item in batch)
                {
                    _store.MarkStatus(item.Id, "queued", detail);
                }

                _dispatcher.Invoke(() => QueueChanged?.Invoke());
            }
        }
        finally
        {
            // Reached only by the run that acquired the flag, including on early returns inside
            // the try block.
            Interlocked.Exchange(ref _uploadPumpRunning, 0);
        }
    }

    /// <summary>
    /// When the setting is off, nothing is raised at all. Otherwise the handler runs synchronously
    /// on the dispatcher.
    /// </summary>
    private void NotifyUploadFailure(string message)
    {
        if (!NotifyOnUploadFailureEnabled)
        {
            return;
        }

        _dispatcher.Invoke(() => UploadFailed?.Invoke(message));
    }

    /// <summary>
    /// The same teardown as deactivation, but with no server call and no queue hold. The _revoked
    /// flag also keeps IsActivated false for the rest of the session. The UI receives Revoked
    /// instead of StateChanged.
    /// </summary>
    private void HandleRevoked(string message)
    {
        _revoked = true;
        _accessToken = null;
        AppLog.Error($"Device revoked: {message}");
        CredentialStore.Delete(InstallationId);
        _store.ClearOrganisationBinding();
        _inbox.Stop();
        _usb.SetEnabled(false);
        _uploadTimer.Stop();
        _heartbeatTimer.Stop();
        StartupRegistration.Unregister();
        _dispatcher.Invoke(() => Revoked?.Invoke(message));
    }

    /// <summary>
    /// Stops any pending activation poll first, then disposes the timers before the watchers and
    /// the store that they use.
    /// </summary>
    public void Dispose()
    {
        _activationCts.Cancel();
        _uploadTimer.Dispose();
        _heartbeatTimer.Dispose();
        _usb.Dispose();
        _inbox.Dispose();
        _store.Dispose();
    }
}
