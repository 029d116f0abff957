/*
 * Exercises LocalStore's queue rows: the labels ActivityItem gives each status, refusing or
 * allowing removal, and clearing rows while keeping any staged copy that another row still points
 * to. It also covers holding the rows of other organisations so that TakeQueued skips them. Each
 * test instance gets a fresh folder and database, and Dispose closes the store.
 */
using BrireTo.UploadUtility.Services;
using static BrireTo.UploadUtility.Tests.TestSetup;

namespace BrireTo.UploadUtility.Tests;

public class QueueTests : IDisposable
{
    private readonly string _folder = NewFolder();
    private readonly LocalStore _store = new(NewDbPath());

    /// <summary>
    /// Writes the staged copy so that its deletion can be checked; the source path is never
    /// created, and the id comes back through the content-hash lookup.
    /// </summary>
    private long Enqueue(string org, string hash, string staged)
    {
        File.WriteAllText(staged, hash);
        Assert.True(_store.TryEnqueue(org, "install-1", Path.Combine(_folder, hash + ".ddd"), staged, hash + ".ddd", hash));
        return _store.FindByContentHash(org, hash)!.Id;
    }

    private string Staged(string name) => Path.Combine(_folder, name);

    [Fact]
    public void ActivityItem_LabelsARowByItsStatus()
    {
        var id = Enqueue("org-1", "h1", Staged("h1.ddd"));
        var waiting = ActivityItem.FromRow(_store.ListRecentActivity().Single());
        Assert.Equal((id, "h1.ddd", "Waiting to upload", "Cancel", true, "—", "Inbox folder"),
            (waiting.Id, waiting.FileName, waiting.StatusLabel, waiting.ActionLabel, waiting.CanRemove, waiting.Detail, waiting.SourceLabel));

        _store.MarkStatus(id, "duplicate", "Identical file already stored in BrireTo (same content)");
        var duplicate = ActivityItem.FromRow(_store.ListRecentActivity().Single());
        Assert.Equal(("Already on BrireTo", "Clear", "Identical file already stored in BrireTo (same content)"),
            (duplicate.StatusLabel, duplicate.ActionLabel, duplicate.Detail));

        _store.MarkStatus(id, "uploading");
        var uploading = ActivityItem.FromRow(_store.ListRecentActivity().Single());
        // A row being uploaded offers no action and cannot be removed.
        Assert.Equal(("Uploading…", "", false), (uploading.StatusLabel, uploading.ActionLabel, uploading.CanRemove));
    }

    [Fact]
    public void TryRemoveQueueItem_RefusesAnUploadingRow_AndDeletesTheOrphanedCopy()
    {
        var staged = Staged("h1.ddd");
        var id = Enqueue("org-1", "h1", staged);
        _store.MarkStatus(id, "uploading");

        // Refused while uploading, and the staged copy stays on disk.
        Assert.False(_store.TryRemoveQueueItem(id));
        Assert.True(File.Exists(staged));

        _store.MarkStatus(id, "failed", "Staged file missing");
        // Once failed, the row goes and so does its copy, since no other row uses it; a second
        // removal finds no row.
        Assert.True(_store.TryRemoveQueueItem(id));
        Assert.False(File.Exists(staged));
        Assert.False(_store.TryRemoveQueueItem(id));
    }

    [Fact]
    public void ClearByStatuses_DeletesOrphanedCopies_AndKeepsOnesAnotherRowUses()
    {
        var shared = Staged("shared.ddd");
        var own = Staged("own.ddd");
        // Both organisations point at shared.ddd, so clearing org-1's row keeps the copy for
        // org-2's queued row, while own.ddd has no other user and is deleted.
        var uploaded = Enqueue("org-1", "h1", shared);
        Enqueue("org-2", "h1", shared);
        var duplicate = Enqueue("org-1", "h2", own);
        _store.MarkStatus(uploaded, "uploaded", null, "remote-1");
        _store.MarkStatus(duplicate, "duplicate");

        Assert.Equal(2, _store.ClearByStatuses("uploaded", "duplicate"));
        Assert.True(File.Exists(shared));
        Assert.False(File.Exists(own));
        Assert.Equal(1, _store.CountByStatus("queued"));
    }

    [Fact]
    public void RowsOfAnotherOrganisation_AreHeldListedAndCleared()
    {
        var queued = Enqueue("org-1", "h1", Staged("h1.ddd"));
        var failed = Enqueue("org-1", "h2", Staged("h2.ddd"));
        var uploaded = Enqueue("org-1", "h3", Staged("h3.ddd"));
        Enqueue("org-2", "h4", Staged("h4.ddd"));
        _store.MarkStatus(failed, "failed");
        _store.MarkStatus(uploaded, "uploaded");

        // Binding to org-2 holds org-1's queued and failed rows (2), leaving its uploaded row and
        // org-2's own row untouched.
        Assert.Equal(2, _store.HoldQueueForOtherOrganisation("org-2"));
        Assert.Equal(new[] { queued, failed }, _store.ListHeld().Select(r => r.Id).Order());
        Assert.Empty(_store.TakeQueued("org-1"));
        Assert.Equal("h4.ddd", _store.TakeQueued("org-2").Single().FileName);

        // Clearing held rows deletes their unshared copies, but the uploaded row is not held and
        // remains.
        _store.ClearHeld();
        Assert.Empty(_store.ListHeld());
        Assert.False(File.Exists(Staged("h1.ddd")));
        Assert.Equal(1, _store.CountByStatus("uploaded"));
    }

    public void Dispose() => _store.Dispose();
}
