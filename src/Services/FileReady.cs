/*
 * Judges whether a file has finished being written by requiring it to be non-empty, untouched for
 * a while, the same size across a short pause, and openable for reading. Any I/O or permission
 * error counts as not ready.
 */
using System.IO;

namespace BrireTo.UploadUtility.Services;

public static class FileReady
{
    public static bool IsComplete(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length == 0)
            {
                return false;
            }

            if ((DateTime.UtcNow - info.LastWriteTimeUtc).TotalSeconds < 2)
            {
                return false;
            }

            var first = info.Length;
            // Blocks the calling thread for 750 ms on every call that gets this far.
            Thread.Sleep(750);
            info.Refresh();
            if (!info.Exists || info.Length == 0)
            {
                return false;
            }

            if (info.Length != first)
            {
                return false;
            }

            if ((DateTime.UtcNow - info.LastWriteTimeUtc).TotalSeconds < 1.5)
            {
                return false;
            }

            // ReadWrite sharing lets the open succeed while another process still holds the file
            // for writing; the length must still match the first reading.
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return stream.Length > 0 && stream.Length == first;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
