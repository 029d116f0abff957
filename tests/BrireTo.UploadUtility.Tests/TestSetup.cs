using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using BrireTo.UploadUtility.Services;

namespace BrireTo.UploadUtility.Tests;

static class TestSetup
{
    /// <summary>AppPaths lives under XDG_DATA_HOME on Linux: point it at a fresh temp folder.</summary>
    [ModuleInitializer]
    internal static void PointDataFolderAtTemp() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());

    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "brireto-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string NewDbPath() => Path.Combine(NewFolder(), "utility.sqlite");

    /// <summary>Writes a file whose last write is a minute old, so FileReady sees it complete.</summary>
    public static string WriteOldFile(string folder, string name, string content)
    {
        var path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-1));
        return path;
    }

    public static AppBinding Bound(string? org) => new("install-1", "device-1", org, "Org", "PC");

    public static void WaitUntil(Func<bool> condition, int seconds = 25)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out waiting");
            Thread.Sleep(200);
        }
    }

    /// <summary>Stands for a row detected long ago, which only a direct update can make.</summary>
    public static void SetDetectedAt(string dbPath, long id, string detectedAt)
    {
        using var connection = new SqliteConnection($"Data Source={dbPath}");
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "UPDATE upload_queue SET detected_at = $at WHERE id = $id";
        cmd.Parameters.AddWithValue("$at", detectedAt);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }
}
