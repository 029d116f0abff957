using Microsoft.Win32;

namespace BrireTo.UploadUtility.Services;

/// <summary>
/// Finds FTDI USB-serial ports (a legacy Digivu Digidock cradle is one) and builds the guidance
/// shown under USB auto-import.
/// </summary>
public static class FtdiSerialProbe
{
    /// <summary>
    /// SERIALCOMM lists the serial ports present now; FTDI's driver names its devices \Device\VCPn.
    /// Any failure, including a system without that registry, gives a result with no ports.
    /// </summary>
    public static FtdiProbeResult Probe()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            var ports = new List<string>();
            foreach (var device in key?.GetValueNames() ?? Array.Empty<string>())
            {
                if (device.StartsWith(@"\Device\VCP", StringComparison.OrdinalIgnoreCase)
                    && key!.GetValue(device) is string port)
                {
                    ports.Add(port);
                }
            }

            return new FtdiProbeResult(ports);
        }
        catch
        {
            return new FtdiProbeResult(Array.Empty<string>());
        }
    }

    public static string BuildGuidance(
        bool usbImportEnabled,
        IReadOnlyList<RemovableDriveSnapshot> drives,
        FtdiProbeResult ftdi)
    {
        var parts = new List<string>();
        var connected = DownloadToolProfiles.DescribeConnectedDrives(drives);
        if (connected.Length > 0)
        {
            parts.Add(usbImportEnabled
                ? $"Connected: {connected}. USB auto-import will pick up their .ddd files."
                : $"Connected: {connected}. Turn on USB auto-import to pick up their .ddd files.");
        }

        if (ftdi.SerialPorts.Count > 0)
        {
            parts.Add($"Legacy Digivu Digidock (FTDI) on {string.Join(", ", ftdi.SerialPorts)}: digiConnect archive → inbox.");
        }

        return parts.Count > 0 ? string.Join(" ", parts) : DownloadToolProfiles.DefaultGuidance();
    }
}

/// <summary>The FTDI virtual COM ports found by one probe, such as COM3.</summary>
public sealed record FtdiProbeResult(IReadOnlyList<string> SerialPorts);
