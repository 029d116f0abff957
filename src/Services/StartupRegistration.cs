/*
 * Adds or removes a per-user Windows Run entry that launches the current executable at sign-in,
 * optionally with --minimized. Apply either writes or deletes the entry, and IsRegistered reports
 * whether a string value exists under that name.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace BrireTo.UploadUtility.Services;

public static class StartupRegistration
{
	public const string RunValueName = "BrireToUploadUtility";

	const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

	public static string ExePath => Environment.ProcessPath
		?? Process.GetCurrentProcess().MainModule?.FileName
		?? throw new InvalidOperationException("Could not resolve application path.");

	public static void Apply(bool startWithWindows, bool startMinimized)
	{
		if (!startWithWindows)
		{
			Unregister();
			return;
		}

		string exe = ExePath;
		// The path is quoted so that spaces in it do not split the command.
		string cmd = startMinimized ? $"\"{exe}\" --minimized" : $"\"{exe}\"";
		using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath)
			?? throw new InvalidOperationException("Could not open HKCU Run key.");
		key.SetValue(RunValueName, cmd);
	}

	public static void Unregister()
	{
		using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
		// A missing key or value is ignored, so unregistering twice is harmless.
		key?.DeleteValue(RunValueName, throwOnMissingValue: false);
	}

	public static bool IsRegistered()
	{
		using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
		return key?.GetValue(RunValueName) is string;
	}
}
