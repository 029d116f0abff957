/*
 * Exercises pure helpers of the upload utility: tool guidance built from drive snapshots and an
 * FTDI probe, volume-label profile matching, API base URL normalisation, the connection status
 * summary and the capped in-memory log. Each test builds its inputs inline and compares exact or
 * partial strings, so wording changes in those helpers must be mirrored here.
 */
using BrireTo.UploadUtility.Services;

namespace BrireTo.UploadUtility.Tests;

public class RulesTests
{
    [Fact]
    public void BuildGuidance_NamesDrivesAndFtdiPorts_OrFallsBackToTheDefault()
    {
        // The second drive is not ready and carries an error, so only the first drive's OPTAC
        // label is expected in the guidance.
        var drives = new[]
        {
            new RemovableDriveSnapshot("E:\\", true, "OPTAC", "FAT32", null, null!),
            new RemovableDriveSnapshot("F:\\", false, "DOWNLOADKEY", null!, null, "not ready"),
        };
        var ftdi = new FtdiProbeResult(new[] { "COM3" });

        var on = FtdiSerialProbe.BuildGuidance(true, drives, ftdi);
        Assert.Equal("Connected: Stoneridge OPTAC (OPTAC). USB auto-import will pick up their .ddd files. Legacy Digivu Digidock (FTDI) on COM3: digiConnect archive → inbox.", on);
        Assert.StartsWith("Connected: Stoneridge OPTAC (OPTAC). Turn on USB auto-import", FtdiSerialProbe.BuildGuidance(false, drives, ftdi));
        // With only the not-ready drive and the live probe, the expected result is the default
        // guidance.
        Assert.Equal(DownloadToolProfiles.DefaultGuidance(), FtdiSerialProbe.BuildGuidance(true, drives[1..], FtdiSerialProbe.Probe()));
    }

    /// <summary>
    /// Order matters: DOWNLOADKEY beats OPTAC and OPTAC beats DIGIVU; OUTDOOR holds TD inside a
    /// word and matches nothing, while padded td and TD2 do match.
    /// </summary>
    [Theory]
    [InlineData("DOWNLOADKEY OPTAC", DownloadToolProfiles.VdoDlk)]
    [InlineData("OPTAC DIGIVU", DownloadToolProfiles.Optac)]
    [InlineData("DIGI VU DIGIDOWN", DownloadToolProfiles.Digivu)]
    [InlineData(" td ", DownloadToolProfiles.TachoDrive)]
    [InlineData("TD2", DownloadToolProfiles.TachoDrive)]
    [InlineData("OUTDOOR", null)]
    public void IdentifyFromVolumeLabel_TakesTheFirstProfileInOrder_AndTdOnlyWhole(string label, string? expected) =>
        Assert.Equal(expected, DownloadToolProfiles.IdentifyFromVolumeLabel(label));

    /// <summary>
    /// Blank input falls back to the default host; a brireto.example host is lowercased and pinned
    /// to www, loopback keeps its port, and trailing slashes and spaces are dropped.
    /// </summary>
    [Theory]
    [InlineData(null, "https://www.brireto.example")]
    [InlineData("  ", "https://www.brireto.example")]
    [InlineData("http://BRIRETO.example/", "http://www.brireto.example")]
    [InlineData(" http://127.0.0.1:5080/ ", "http://127.0.0.1:5080")]
    public void NormalizeApiBaseUrl_DefaultsAndPinsTheServiceHost(string? raw, string expected) =>
        Assert.Equal(expected, AppHost.NormalizeApiBaseUrl(raw));

    [Fact]
    public void ConnectionStatusSummary_ShowsEachKnownPart()
    {
        var at = new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);
        // Summary prints times as local HH:mm:ss, so the expected text is built the same way and
        // the test passes in any time zone.
        string Local(DateTimeOffset t) => t.ToLocalTime().ToString("HH:mm:ss");

        Assert.StartsWith("Not activated", new ConnectionStatus { IsActivated = false, HasAccessToken = true }.Summary);
        Assert.Equal("API: http://x · Token: not yet (will fetch on heartbeat/upload)",
            new ConnectionStatus { IsActivated = true, ApiBaseUrl = "http://x" }.Summary);
        Assert.Equal($"API: http://x · Token: yes (expires ?) · Last heartbeat OK: {Local(at)} · Last upload OK: {Local(at)} · Reachability: OK ({Local(at)})",
            new ConnectionStatus
            {
                IsActivated = true, ApiBaseUrl = "http://x", HasAccessToken = true, LastHeartbeatOkAt = at,
                LastUploadOkAt = at, LastConnectivityCheckAt = at, LastConnectivityOk = true,
            }.Summary);
        Assert.EndsWith("Reachability: FAIL — HTTP 503",
            new ConnectionStatus { IsActivated = true, LastConnectivityCheckAt = at, LastConnectivityDetail = "HTTP 503" }.Summary);
    }

    [Fact]
    public void AppLog_KeepsTheNewest500Entries()
    {
        // AppLog is shared across tests, so a fresh tag keeps other entries out of the checks; 510
        // writes push the oldest ten out.
        var tag = Guid.NewGuid().ToString("N");
        for (var i = 0; i < 510; i++)
            AppLog.Info($"{tag} {i}");

        var entries = AppLog.Snapshot();
        Assert.Equal(500, entries.Count);
        Assert.DoesNotContain(entries, e => e.Message == $"{tag} 0");
        Assert.Contains(entries, e => e.Message == $"{tag} 509");
    }
}
