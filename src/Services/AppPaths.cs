/*
 * Resolves the per-user local application data folder and its inbox and staging subfolders,
 * creating each directory on every read so that callers always get a path that exists.
 */
using System.IO;

namespace BrireTo.UploadUtility.Services;

public static class AppPaths
{
    public static string Root
    {
        get
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrireTo",
                "UploadUtility");
            Directory.CreateDirectory(root);
            return root;
        }
    }

    /// <summary>
    /// Reading Root creates the folder, but the database file itself is not created here.
    /// </summary>
    public static string DatabasePath => Path.Combine(Root, "utility.sqlite");

    public static string InboxRoot
    {
        get
        {
            var path = Path.Combine(Root, "inbox");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static string StagingRoot
    {
        get
        {
            var path = Path.Combine(Root, "staging");
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
