/*
 * Turns a stored queue row into an immutable display item for the activity list. The source,
 * status and removal labels come from QueueTenancy, and the detection time is reformatted for
 * display.
 */
using System;
using BrireTo.UploadUtility.Services;

namespace BrireTo.UploadUtility;

public sealed class ActivityItem
{
    public long Id { get; init; }

    public string FileName { get; init; } = "";
    public string SourceLabel { get; init; } = "";
    public string StatusLabel { get; init; } = "";
    public string WhenLabel { get; init; } = "";
    public string Detail { get; init; } = "";
    public bool CanRemove { get; init; }
    public string ActionLabel { get; init; } = "";

    public static ActivityItem FromRow(QueueRow row)
    {
        // A timestamp that parses is converted to local time and shown as day/month/year
        // hours:minutes. Any other value, including an empty one, is shown exactly as stored.
        var when = DateTimeOffset.TryParse(row.DetectedAt, out var dt)
            ? dt.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
            : row.DetectedAt;

        return new ActivityItem
        {
            Id = row.Id,
            FileName = row.FileName,
            SourceLabel = QueueTenancy.InferSourceLabel(row.SourcePath),
            StatusLabel = QueueTenancy.StatusLabel(row.Status),
            WhenLabel = when,
            Detail = string.IsNullOrWhiteSpace(row.LastError) ? "—" : row.LastError!,
            CanRemove = QueueTenancy.CanRemoveFromActivity(row.Status),
            ActionLabel = QueueTenancy.RemoveActionLabel(row.Status),
        };
    }
}
