using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;

namespace BrireTo.UploadUtility.Services;

/// <summary>
/// Scans removable drives for .ddd files on an interval, ingesting
/// any not already in the queue.
///
/// WHY POLLING and not WM_DEVICECHANGE: the download tool can be a DT Research Digivu V4 Data
/// Retrieval Unit — an Android tablet enumerating as a mass-storage key once
/// its OTG cable is plugged into the diagnostic port. The interesting case is
/// "the cable is already plugged in and the tablet turns on after" — there is
/// no device-arrival event for bytes that are already present, so WM_DEVICECHANGE
/// misses exactly the case we have to support (and volume-label matching would
/// miss anything renamed).
///
/// Polling every 15s is ample for a human plug-in workflow.
///
/// Only drives reported Ready are scanned.
/// </summary>
public sealed class UsbWatcher : IDisposable
{
	readonly InboxWatcher _inbox;
	readonly System.Timers.Timer _timer;
	bool _enabled;
	readonly object _gate = new();
	readonly HashSet<string> _knownRoots = new(StringComparer.OrdinalIgnoreCase);

	public UsbWatcher(InboxWatcher inbox)
	{
		_inbox = inbox;
		_timer = new System.Timers.Timer(15000) { AutoReset = true };
		// Elapsed runs on a pool thread, so Poll can overlap a previous tick or a call from
		// SetEnabled.
		_timer.Elapsed += (_, _) => Poll();
	}

	public void SetEnabled(bool enabled)
	{
		_enabled = enabled;
		if (enabled)
		{
			_timer.Start();
			AppLog.Info("USB auto-import enabled — scanning removable drives every 15s (Digivu V4 / mass-storage keys).");
			// Don't wait for the first 15s tick if a key is already in.
			Poll();
		}
		else
		{
			_timer.Stop();
			// Clearing known roots makes every drive log as newly connected after re-enabling.
			lock (_gate) _knownRoots.Clear();
			AppLog.Info("USB auto-import disabled.");
		}
	}

	/// <summary>
	/// Enumerates every removable drive the OS reports, ready or not, with
	/// enough detail to diagnose a key that enumerated as Removable but was
	/// reported not-ready.
	///
	/// DriveInfo.VolumeLabel on a removable key that is still mounting can
	/// throw; describing a drive never lets that escape.
	/// </summary>
	public static IReadOnlyList<RemovableDriveSnapshot> ListReadyRemovableDrives()
	{
		var list = new List<RemovableDriveSnapshot>();
		foreach (var d in DriveInfo.GetDrives())
		{
			if (d.DriveType != DriveType.Removable)
				continue;
			list.Add(DescribeDrive(d));
		}

		return list;
	}

	public static RemovableDriveSnapshot DescribeDrive(DriveInfo drive)
	{
		bool ready = false;
		string label = null;
		string format = null;
		long? totalBytes = null;
		string readyError = null;

		try
		{
			// IsReady is read first because label, format and size can throw on a drive still
			// mounting.
			ready = drive.IsReady;
			if (ready)
			{
				try
				{
					label = drive.VolumeLabel;
				}
				catch (Exception ex)
				{
					// The exception type goes in the label so a log line shows why the label was
					// missing.
					label = "(label unavailable: " + ex.GetType().Name + ")";
				}

				try
				{
					format = drive.DriveFormat;
				}
				catch
				{
				}

				try
				{
					totalBytes = drive.TotalSize;
				}
				catch
				{
				}
			}
		}
		catch (Exception ex)
		{
			// Only a failure of IsReady itself lands here; the inner reads swallow their own
			// errors.
			readyError = ex.Message;
		}

		return new RemovableDriveSnapshot(
			drive.Name,
			ready,
			label,
			format,
			totalBytes,
			readyError);
	}

	void Poll()
	{
		if (!_enabled)
			return;
		try
		{
			var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			int total = 0, seen = 0;
			foreach (var drive in DriveInfo.GetDrives())
			{
				if (drive.DriveType != DriveType.Removable)
					continue;
				RemovableDriveSnapshot snap = DescribeDrive(drive);
				// Not-ready drives are left out of the present set, so one that stops being ready
				// logs as removed.
				if (!snap.Ready)
				{
					if (!string.IsNullOrEmpty(snap.ReadyError))
						AppLog.Info(
							"USB drive " + snap.Root + " not ready: " + snap.ReadyError);
					continue;
				}

				if (DownloadToolProfiles.ShouldSkipDrive(snap))
				{
					AppLog.Info(
						$"USB skip config partition: {snap.Root} label=\"{snap.VolumeLabel}\" (VDO KEYTOOLS — data is on DOWNLOADKEY)");
					continue;
				}

				present.Add(snap.Root);
				total++;
				bool newlySeen;
				lock (_gate)
					newlySeen = _knownRoots.Add(snap.Root);
				if (newlySeen)
				{
					// Field-install signal: which physical tool was plugged in, on
					// which root/volume label. Logged once per connection, not on
					// every poll.
					var size = snap.TotalBytes is { } tb ? $" · {tb / (1024 * 1024)} MB" : "";
					string label = string.IsNullOrWhiteSpace(snap.VolumeLabel) ? "(no label)" : snap.VolumeLabel;
					string fmt = string.IsNullOrWhiteSpace(snap.DriveFormat) ? "?" : snap.DriveFormat;
					string tool = DownloadToolProfiles.IdentifyFromVolumeLabel(snap.VolumeLabel)
					              ?? DownloadToolProfiles.IdentifyFromFolderLayout(snap.Root)
					              ?? "USB download key";
					AppLog.Info(
						$"USB device connected: {tool} at {snap.Root} label=\"{label}\" format={fmt}{size}");
				}

				seen += IngestDrive(snap.Root);
			}

			// A drive boundary change (unplug) must not wedge future plug-ins.
			lock (_gate)
			{
				// ToList snapshots the roots so they can be removed while iterating.
				foreach (var gone in _knownRoots.Where(r => !present.Contains(r)).ToList())
				{
					_knownRoots.Remove(gone);
					AppLog.Info("USB device removed: " + gone);
				}
			}

			// The summary is written only when a removable drive was scanned, so empty ticks log
			// nothing.
			if (total > 0)
				AppLog.Info($"USB scan: {total} removable drive(s), {seen} .ddd file(s) checked.");
		}
		catch (Exception ex)
		{
			AppLog.Error("USB scan error: " + ex.Message);
		}
	}

	public int IngestDrive(string root)
	{
		// Re-checked here because a poll in progress can outlive a disable.
		if (!_enabled)
			return 0;
		if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
			return 0;
		// Recursive sweep, not just the drive root: Digivu V4 keys put downloads
		// in DIGIVU1\USER\DownLoaded\XX and TFA PiccoloFILE in subfolders per
		// vehicle — a root-only search would miss them.
		int files = 0;
		try
		{
			foreach (var file in EnumerateDddFilesPreferringKnownFolders(root))
			{
				files++;
				// Every file is handed on each poll; skipping ones already queued is left to
				// TryIngest.
				_inbox.TryIngest(file);
			}
		}
		catch (Exception ex)
		{
			AppLog.Error("USB ingest failed for " + root + ": " + ex.Message);
		}

		return files;
	}

	/// <summary>
	/// A download key can hold several download folders. Known downloaded-units
	/// roots are enumerated first so the upload UI sees them quickly; the root
	/// and other folders are still enumerated afterwards.
	/// </summary>
	public static IEnumerable<string> EnumerateDddFilesPreferringKnownFolders(string root)
	{
		// A file under a preferred subfolder is met again in the full root sweep; the set yields
		// it once.
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		foreach (string sub in DownloadToolProfiles.PreferredSubfolders(root))
		{
			if (!Directory.Exists(sub))
				continue;
			foreach (string file in SafeFileEnumeration.EnumerateFiles(
				         sub,
				         "*.ddd",
				         null))
			{
				if (seen.Add(file))
					yield return file;
			}
		}

		// Folders already walked are walked again here, only their files are filtered out.
		foreach (string file in SafeFileEnumeration.EnumerateFiles(root, "*.ddd"))
		{
			if (seen.Add(file))
				yield return file;
		}
	}

	public void Dispose()
	{
		_timer.Stop();
		_timer.Dispose();
	}
}

public sealed record RemovableDriveSnapshot(
	string Root,
	bool Ready,
	string VolumeLabel,
	string DriveFormat,
	long? TotalBytes,
	string ReadyError);
