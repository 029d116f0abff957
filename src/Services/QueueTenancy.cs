/*
 * Defines the status strings for queued upload rows, plus stateless helpers that decide whether a
 * row may upload, what status it takes after an organisation change, its display and remove-button
 * labels, and whether its source file on disk appears to have changed since it was queued. Status
 * checks either lowercase the input or compare ignoring case, so mixed-case statuses still match
 * the constants.
 */
using System.Globalization;
using System.IO;

namespace BrireTo.UploadUtility.Services;

/// <summary>
/// Queue / upload rules that tie the activity list to the server-side organisation
/// requirement.
///
/// A queued row may only be uploaded while its organisation matches the
/// current organisation; after an organisation change, rows for another
/// organisation are held.
/// </summary>
public static class QueueTenancy
{
	public const string StatusQueued = "queued";
	public const string StatusUploading = "uploading";
	public const string StatusUploaded = "uploaded";
	public const string StatusDuplicate = "duplicate";
	public const string StatusFailed = "failed";
	public const string StatusHeldOtherOrg = "held_other_org";

	public static bool IsInFlight(string status)
	{
		string s = status?.ToLowerInvariant();
		return s == StatusQueued || s == StatusUploading;
	}

	public static bool DiskLooksNewerThanQueue(
		string sourcePath,
		string stagedPath,
		string detectedAt)
	{
		try
		{
			var file = new FileInfo(sourcePath);
			if (!file.Exists)
				return false;
			if (DateTime.TryParse(detectedAt, null, DateTimeStyles.RoundtripKind, out DateTime parsed))
			{
				// A queue time with no offset or zone is read as UTC rather than local time before
				// the comparison.
				var recorded = parsed.Kind == DateTimeKind.Unspecified
					? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
					: parsed.ToUniversalTime();
				// Two seconds of tolerance: with a recorded time of 10:00:00, a write at 10:00:01
				// is not newer, but one at 10:00:03 is.
				if (file.LastWriteTimeUtc > recorded.AddSeconds(2))
					return true;
			}
			else
			{
				// No readable queue time — assume the card file may be newer.
				return true;
			}
			// A missing staged copy counts as newer, so the file is treated as changed.
			if (string.IsNullOrWhiteSpace(stagedPath) || !File.Exists(stagedPath))
				return true;
			// When the times agree, a size difference between the source and the staged copy still
			// marks the file as changed.
			return file.Length != new FileInfo(stagedPath).Length;
		}
		catch
		{
			// Any failure while reading the file reports not newer.
			return false;
		}
	}

	public static bool CanUpload(
		string rowOrganisationId,
		string currentOrganisationId,
		string status)
	{
		if (!string.Equals(status, StatusQueued, StringComparison.OrdinalIgnoreCase))
			return false;
		// A blank id on either side blocks the upload, so two empty ids never count as a match.
		if (string.IsNullOrWhiteSpace(rowOrganisationId) ||
		    string.IsNullOrWhiteSpace(currentOrganisationId))
			return false;
		return string.Equals(
			rowOrganisationId,
			currentOrganisationId,
			StringComparison.OrdinalIgnoreCase);
	}

	public static string StatusAfterOrganisationChange(
		string rowOrganisationId,
		string newOrganisationId)
	{
		// Unlike CanUpload, two null ids compare equal here and keep the row queued.
		if (string.Equals(rowOrganisationId, newOrganisationId, StringComparison.OrdinalIgnoreCase))
			return StatusQueued;
		return StatusHeldOtherOrg;
	}

	public static string StatusLabel(string status) => (status?.ToLowerInvariant()) switch
	{
		StatusQueued => "Waiting to upload",
		StatusUploading => "Uploading…",
		StatusUploaded => "Uploaded",
		StatusDuplicate => "Already on BrireTo",
		StatusFailed => "Failed",
		StatusHeldOtherOrg => "Held (other organisation)",
		_ => status ?? "Unknown",
	};

	public static bool CanRemoveFromActivity(string status)
	{
		string s = status?.ToLowerInvariant();
		return s == StatusQueued
		    || s == StatusFailed
		    || s == StatusUploaded
		    || s == StatusDuplicate
		    || s == StatusHeldOtherOrg;
	}

	public static string RemoveActionLabel(string status) =>
		(status?.ToLowerInvariant()) switch
		{
			StatusQueued => "Cancel",
			StatusFailed => "Clear",
			StatusUploaded or StatusDuplicate or StatusHeldOtherOrg => "Clear",
			_ => "",
		};

	public static string InferSourceLabel(string sourcePath)
	{
		if (string.IsNullOrWhiteSpace(sourcePath))
			return "Unknown";
		try
		{
			// A relative path has an empty root and falls back to the inbox label, as does any
			// failure while probing the drive.
			string root = Path.GetPathRoot(sourcePath);
			if (!string.IsNullOrWhiteSpace(root) && new DriveInfo(root).DriveType == DriveType.Removable)
				return "USB device";
		}
		catch
		{
		}

		return "Inbox folder";
	}
}
