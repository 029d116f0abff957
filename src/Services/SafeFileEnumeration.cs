using System.IO;

namespace BrireTo.UploadUtility.Services;

/// <summary>
/// TFA tool memory keys often expose inaccessible folders (System Volume
/// Information). A plain recursive EnumerateFiles aborts mid-walk; we probe
/// each directory and skip any that cannot be opened, continuing with the rest.
/// </summary>
public static class SafeFileEnumeration
{
	/// <summary>
	/// Yields lazily, so skipped directories are reported while the caller iterates, not up front.
	/// </summary>
	public static IEnumerable<string> EnumerateFiles(
		string root,
		string searchPattern,
		Action<string, Exception> onSkippedDirectory = null)
	{
		if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
			yield break;

		// Depth-first with an explicit stack, so deep folder trees cannot exhaust the call stack.
		var pending = new Stack<string>();
		pending.Push(root);

		while (pending.Count > 0)
		{
			string dir = pending.Pop();

			IEnumerable<string> files;
			try
			{
				files = Directory.EnumerateFiles(dir, searchPattern, SearchOption.TopDirectoryOnly);
			}
			catch (Exception ex) when (ex is UnauthorizedAccessException || ex is DirectoryNotFoundException || ex is IOException)
			{
				onSkippedDirectory?.Invoke(dir, ex);
				continue;
			}

			// Files are yielded before subfolders are listed, so a folder whose subfolder listing
			// fails still gives up its own files.
			foreach (string file in files)
				yield return file;

			IEnumerable<string> subdirs;
			try
			{
				subdirs = Directory.EnumerateDirectories(dir);
			}
			catch (Exception ex) when (ex is UnauthorizedAccessException || ex is DirectoryNotFoundException || ex is IOException)
			{
				onSkippedDirectory?.Invoke(dir, ex);
				continue;
			}

			foreach (string subdir in subdirs)
			{
				try
				{
					var attrs = File.GetAttributes(subdir);
					// Reparse points are not followed, which keeps junctions and symlinks from
					// looping the walk.
					if ((attrs & FileAttributes.ReparsePoint) != 0)
						continue;
				}
				catch
				{
					// A subfolder whose attributes cannot be read is skipped instead of failing
					// the walk.
					continue;
				}

				pending.Push(subdir);
			}
		}
	}
}
