using System.IO;

namespace BrireTo.UploadUtility.Services;

/// <summary>
/// Watches the inbox folders for .ddd files and queues each one through TryIngest, the single
/// intake rule that USB keys use too.
/// </summary>
public sealed class InboxWatcher : IDisposable
{
    /// <summary>
    /// A file the watcher reports while it is still being written is tried again this many times,
    /// waiting RetryDelay between tries; a later sweep picks up anything still missed.
    /// </summary>
    private const int MaxReadyAttempts = 20;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

    private readonly LocalStore _store;
    private readonly Func<AppBinding> _binding;
    private readonly object _ingestGate = new();
    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly HashSet<string> _pending = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource _cts = new();

    public InboxWatcher(LocalStore store, Func<AppBinding> binding)
    {
        _store = store;
        _binding = binding;
    }

    public event Action? QueueChanged;

    /// <summary>
    /// Replaces any earlier watching; a folder that cannot be watched throws. The sweep of files
    /// already there runs off the calling thread, because FileReady blocks on each file.
    /// </summary>
    public void Start(IReadOnlyList<string> folders)
    {
        Stop();
        var ct = _cts.Token;
        lock (_watchers)
        {
            foreach (var folder in folders)
            {
                var watcher = new FileSystemWatcher(folder, "*.ddd") { IncludeSubdirectories = true };
                watcher.Created += (_, e) => IngestWhenComplete(e.FullPath, ct);
                watcher.Changed += (_, e) => IngestWhenComplete(e.FullPath, ct);
                watcher.Renamed += (_, e) => IngestWhenComplete(e.FullPath, ct);
                _watchers.Add(watcher);
                watcher.EnableRaisingEvents = true;
            }
        }

        _ = Task.Run(() => Sweep(folders, ct));
    }

    public void Stop()
    {
        lock (_watchers)
        {
            // Cancelling ends a sweep or retry under way; the next Start gets a fresh token.
            _cts.Cancel();
            _cts = new CancellationTokenSource();
            foreach (var watcher in _watchers)
            {
                watcher.Dispose();
            }

            _watchers.Clear();
        }
    }

    /// <summary>Queues the file when it is new for the organisation; never throws.</summary>
    public bool TryIngest(string path) => Ingest(path) == true;

    /// <summary>Returns null while the file is still being written.</summary>
    private bool? Ingest(string path)
    {
        try
        {
            if (!string.Equals(Path.GetExtension(path), ".ddd", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var binding = _binding();
            var org = binding.OrganisationId;
            if (string.IsNullOrWhiteSpace(org))
            {
                return false;
            }

            if (!FileReady.IsComplete(path))
            {
                return null;
            }

            var fileName = Path.GetFileName(path);
            bool queued;
            lock (_ingestGate)
            {
                var hash = FileHasher.Sha256Hex(path);
                var row = _store.FindByContentHash(org, hash);
                if (row == null)
                {
                    queued = _store.TryEnqueue(org, binding.InstallationId, path, Stage(path, hash), fileName, hash);
                }
                else if (row.Status == QueueTenancy.StatusFailed
                         && QueueTenancy.DiskLooksNewerThanQueue(path, row.StagedPath!, row.DetectedAt))
                {
                    queued = _store.TryRequeue(row.Id, path, Stage(path, hash), fileName, hash);
                }
                else
                {
                    // In flight, uploaded, duplicate or held: this content is already handled.
                    queued = false;
                }
            }

            if (queued)
            {
                AppLog.Info($"Queued: {fileName} ({path})");
                // Raised outside the lock: the handler waits on the UI thread, which may itself be
                // waiting for the lock through a USB poll.
                QueueChanged?.Invoke();
            }

            return queued;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Skipped {path}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Staged copies are named by content, so rows with the same content share one copy.
    /// </summary>
    private static string Stage(string path, string hash)
    {
        var staged = Path.Combine(AppPaths.StagingRoot, hash + ".ddd");
        if (!File.Exists(staged))
        {
            File.Copy(path, staged);
        }

        return staged;
    }

    private void IngestWhenComplete(string path, CancellationToken ct)
    {
        // Several events arrive while one file is written; one retry loop serves them all.
        lock (_pending)
        {
            if (!_pending.Add(path))
            {
                return;
            }
        }

        _ = Task.Run(async () =>
        {
            try
            {
                for (var attempt = 0; attempt < MaxReadyAttempts && !ct.IsCancellationRequested; attempt++)
                {
                    if (Ingest(path) != null)
                    {
                        return;
                    }

                    await Task.Delay(RetryDelay, ct);
                }
            }
            catch (OperationCanceledException)
            {
                // stopped
            }
            finally
            {
                lock (_pending)
                {
                    _pending.Remove(path);
                }
            }
        });
    }

    private void Sweep(IReadOnlyList<string> folders, CancellationToken ct)
    {
        int seen = 0, queued = 0;
        foreach (var folder in folders)
        {
            foreach (var file in SafeFileEnumeration.EnumerateFiles(
                         folder,
                         "*.ddd",
                         (dir, ex) => AppLog.Warn($"Inbox scan skipped {dir}: {ex.Message}")))
            {
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                seen++;
                if (TryIngest(file))
                {
                    queued++;
                }
            }
        }

        AppLog.Info($"Inbox scan: {seen} .ddd file(s) checked, {queued} queued.");
    }

    public void Dispose() => Stop();
}
