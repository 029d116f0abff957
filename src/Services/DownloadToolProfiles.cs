/*
 * Guesses which download tool a removable drive belongs to, first by its volume label and then by
 * its top-level folder names, and builds a readable list of connected drives from those guesses.
 * The checks run in a fixed order and the first match wins. PreferredSubfolders supplies the
 * folders to search, in priority order, once a drive is chosen.
 */
using System.IO;

namespace BrireTo.UploadUtility.Services;

public static class DownloadToolProfiles
{
    public const string VdoDlk = "VDO DLK Smart/Pro";
    public const string Digivu = "Tachosys Digivu";
    public const string Optac = "Stoneridge OPTAC";
    public const string Digidown = "Lisle Digidown";
    public const string TachoDrive = "TachoDrive";

    /// <summary>
    /// Labels containing KEYTOOLS are skipped, even though IdentifyFromVolumeLabel still maps them
    /// to a profile.
    /// </summary>
    public static bool ShouldSkipDrive(RemovableDriveSnapshot drive)
    {
        var label = drive.VolumeLabel ?? "";
        return label.Contains("KEYTOOLS", StringComparison.OrdinalIgnoreCase);
    }

    public static string? IdentifyFromVolumeLabel(string? volumeLabel)
    {
        if (string.IsNullOrWhiteSpace(volumeLabel))
        {
            return null;
        }

        // Matching is by substring and ignores case, so the order of the checks decides ties: a
        // label such as DLK_TD2 hits the first branch and never reaches the later one.
        var label = volumeLabel.Trim();
        if (label.Contains("DOWNLOADKEY", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("DLK", StringComparison.OrdinalIgnoreCase))
        {
            return VdoDlk;
        }

        if (label.Contains("KEYTOOLS", StringComparison.OrdinalIgnoreCase))
        {
            return VdoDlk;
        }

        if (label.Contains("OPTAC", StringComparison.OrdinalIgnoreCase))
        {
            return Optac;
        }

        if (label.Contains("DIGIVU", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("DIGI VU", StringComparison.OrdinalIgnoreCase))
        {
            return Digivu;
        }

        if (label.Contains("DIGIDOWN", StringComparison.OrdinalIgnoreCase))
        {
            return Digidown;
        }

        // A bare TD must equal the whole trimmed label, so a label such as TDATA matches nothing
        // here and the method returns null.
        if (label.Contains("TACHODRIVE", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("TD2", StringComparison.OrdinalIgnoreCase) ||
            label.Equals("TD", StringComparison.OrdinalIgnoreCase))
        {
            return TachoDrive;
        }

        return null;
    }

    public static string? IdentifyFromFolderLayout(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            return null;
        }

        // Folder names are checked only at the drive root, and the first pair is tried before the
        // Download pair.
        if (Directory.Exists(Path.Combine(root, "DIGIDOWN")) ||
            Directory.Exists(Path.Combine(root, "digidown")))
        {
            return Digidown;
        }

        if (Directory.Exists(Path.Combine(root, "Download")) ||
            Directory.Exists(Path.Combine(root, "DOWNLOAD")))
        {
            return TachoDrive;
        }

        return null;
    }

    public static string DescribeConnectedDrives(IReadOnlyList<RemovableDriveSnapshot> drives)
    {
        var labels = new List<string>();
        // Drives that are not ready are left out; an empty list, or one with no ready drives,
        // yields an empty string.
        foreach (var drive in drives.Where(d => d.Ready))
        {
            var name = IdentifyFromVolumeLabel(drive.VolumeLabel)
                ?? IdentifyFromFolderLayout(drive.Root)
                ?? "USB download key";
            // Without a label the root is shown minus its trailing backslash, so E:\ becomes E:.
            var vol = string.IsNullOrWhiteSpace(drive.VolumeLabel)
                ? drive.Root.TrimEnd('\\')
                : drive.VolumeLabel!;
            labels.Add($"{name} ({vol})");
        }

        // Two drives that produce the same text, ignoring case, appear only once.
        return string.Join(", ", labels.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Yields full paths lazily without checking that they exist; callers must test each one and
    /// can rely on the listed order as the priority.
    /// </summary>
    public static IEnumerable<string> PreferredSubfolders(string root)
    {
        var candidates = new[]
        {
            "DIGIDOWN",
            Path.Combine("DIGIDOWN", "VU"),
            Path.Combine("DIGIDOWN", "CARD"),
            Path.Combine("DIGIDOWN", "vu"),
            Path.Combine("DIGIDOWN", "card"),
            Path.Combine("digidown", "vu"),
            Path.Combine("digidown", "card"),
            "Download",
            "DOWNLOAD",
            "CARD",
            "TACHO",
            "DDD",
            "FILES",
            "DATA",
        };
        foreach (var candidate in candidates)
        {
            yield return Path.Combine(root, candidate);
        }
    }

    public static string DefaultGuidance() =>
        "Supported USB keys (enable auto-import): VDO DLK (DOWNLOADKEY), Digivu V4, OPTAC (OPTAC_TOOL), Digidown (DIGIDOWN\\VU|CARD), TachoDrive (Download). Legacy Digivu Digidock (FTDI): digiConnect archive → inbox. Digipost/terminals: point inbox at their save folder.";
}
