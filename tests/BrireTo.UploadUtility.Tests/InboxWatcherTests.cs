/*
 * Drives InboxWatcher against a real LocalStore and fresh folders, covering the startup sweep,
 * files written later, and the TryIngest rules for extension, organisation, content and failed
 * rows. UsbWatcher is tested here too, because it hands each file on to the same InboxWatcher. The
 * binding delegate is read on every ingest, so changing the captured variable changes the
 * organisation between calls.
 */
using BrireTo.UploadUtility.Services;
using static BrireTo.UploadUtility.Tests.TestSetup;

namespace BrireTo.UploadUtility.Tests;

public class InboxWatcherTests
{
    [Fact]
    public void Start_QueuesEachDddOnceWithItsStagedCopy_AndFilesWrittenLater()
    {
        var folder = NewFolder();
        // A Guid in each content gives every file its own hash; Stage skips copying when a staged
        // file of that hash already exists in the shared staging root.
        WriteOldFile(folder, "a.ddd", "card a " + Guid.NewGuid());
        WriteOldFile(folder, Path.Combine("sub", "b.ddd"), "card b " + Guid.NewGuid());
        WriteOldFile(folder, "notes.txt", "not a download");
        using var store = new LocalStore(NewDbPath());
        using var inbox = new InboxWatcher(store, () => Bound("org-1"));
        var changes = 0;
        inbox.QueueChanged += () => Interlocked.Increment(ref changes);

        inbox.Start(new[] { folder });
        // The sweep runs on a pool thread, so the test has to wait for the rows.
        WaitUntil(() => store.CountByStatus("queued") == 2);
        var rows = store.ListRecentActivity();
        Assert.Equal(new[] { "a.ddd", "b.ddd" }, rows.Select(r => r.FileName).Order());
        Assert.All(rows, r => Assert.Equal(File.ReadAllText(r.SourcePath!), File.ReadAllText(r.StagedPath!)));
        Assert.All(rows, r => Assert.StartsWith(AppPaths.StagingRoot, r.StagedPath));

        // This file arrives through watcher events rather than the sweep, and its several events
        // share one retry loop.
        File.WriteAllText(Path.Combine(folder, "later.ddd"), "card later " + Guid.NewGuid());
        WaitUntil(() => store.CountByStatus("queued") == 3);

        // Restarting sweeps again: all three are found by content hash, so none is queued, and
        // QueueChanged stays at 3 because it fires only when a row is queued.
        inbox.Start(new[] { folder });
        WaitUntil(() => AppLog.Snapshot().Any(e => e.Message == "Inbox scan: 3 .ddd file(s) checked, 0 queued."));
        Assert.Equal(3, store.CountByStatus("queued"));
        Assert.Equal(3, changes);
    }

    [Fact]
    public void Start_ThrowsForAFolderThatCannotBeWatched()
    {
        using var store = new LocalStore(NewDbPath());
        using var inbox = new InboxWatcher(store, () => Bound("org-1"));

        // FileSystemWatcher rejects a directory that does not exist.
        Assert.ThrowsAny<ArgumentException>(() => inbox.Start(new[] { Path.Combine(NewFolder(), "missing") }));
    }

    [Fact]
    public void TryIngest_QueuesContentOnceAndOnlyForABoundOrganisation()
    {
        var folder = NewFolder();
        var content = "driver card " + Guid.NewGuid();
        var first = WriteOldFile(folder, "first.DDD", content);
        var copy = WriteOldFile(folder, "copy.ddd", content);
        var text = WriteOldFile(folder, "first.txt", content);
        var binding = Bound(null);
        using var store = new LocalStore(NewDbPath());
        using var inbox = new InboxWatcher(store, () => binding);

        // With no organisation, Ingest returns false before it reads the file.
        Assert.False(inbox.TryIngest(first));
        binding = Bound("org-1");
        // The .txt file is refused on its extension alone, while first.DDD passes because the
        // extension test ignores case.
        Assert.False(inbox.TryIngest(text));
        Assert.True(inbox.TryIngest(first));
        // Same content under the same organisation finds the existing row.
        Assert.False(inbox.TryIngest(copy));
        // A missing path gives false too; TryIngest never throws.
        Assert.False(inbox.TryIngest(Path.Combine(folder, "gone.ddd")));
        Assert.Equal(1, store.CountByStatus("queued"));

        // Lookup is per organisation, so the content is new for org-2, and its row reuses the
        // staged copy already named by that hash.
        binding = Bound("org-2");
        Assert.True(inbox.TryIngest(copy));
        var staged = store.ListRecentActivity().Select(r => r.StagedPath).Distinct().Single();
        Assert.Equal(content, File.ReadAllText(staged!));
    }

    [Fact]
    public void TryIngest_RequeuesAFailedRowOnlyWhenItsFileLooksNewer()
    {
        var folder = NewFolder();
        var path = WriteOldFile(folder, "vu.ddd", "vehicle unit " + Guid.NewGuid());
        var db = NewDbPath();
        using var store = new LocalStore(db);
        using var inbox = new InboxWatcher(store, () => Bound("org-1"));
        Assert.True(inbox.TryIngest(path));
        var id = store.ListRecentActivity().Single().Id;

        // An uploading row, and a failed row whose file does not look newer, are both left as they
        // are.
        store.MarkStatus(id, "uploading");
        Assert.False(inbox.TryIngest(path));
        store.MarkStatus(id, "failed", "Server did not accept this file");
        Assert.False(inbox.TryIngest(path));

        // Moving the row's detected time back an hour is what lets the same file count as newer
        // and be requeued, with its error cleared.
        SetDetectedAt(db, id, DateTime.UtcNow.AddHours(-1).ToString("o"));
        Assert.True(inbox.TryIngest(path));
        var row = store.ListRecentActivity().Single();
        Assert.Equal(("queued", null), (row.Status, row.LastError));
    }
}

public class UsbWatcherTests
{
    [Fact]
    public void IngestDrive_QueuesEachFileOfAKeyOnce_OnlyWhileEnabled()
    {
        var root = NewFolder();
        WriteOldFile(root, Path.Combine("DIGIDOWN", "VU", "vu.ddd"), "key vu " + Guid.NewGuid());
        WriteOldFile(root, "card.ddd", "key card " + Guid.NewGuid());
        using var store = new LocalStore(NewDbPath());
        using var inbox = new InboxWatcher(store, () => Bound("org-1"));
        using var usb = new UsbWatcher(inbox);

        // A new UsbWatcher is disabled, so nothing is read from the drive.
        Assert.Equal(0, usb.IngestDrive(root));
        Assert.Equal(0, store.CountByStatus("queued"));

        usb.SetEnabled(true);
        // Files in nested folders are found; the second pass queues nothing yet still returns 2,
        // so the count is not of newly queued files.
        Assert.Equal(2, usb.IngestDrive(root));
        Assert.Equal(2, usb.IngestDrive(root));
        Assert.Equal(2, store.CountByStatus("queued"));

        usb.SetEnabled(false);
        Assert.Equal(0, usb.IngestDrive(root));
    }
}
