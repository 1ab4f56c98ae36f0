/*
 * Reads and writes one string value under the current user's Run key; the stored command adds
 * "--minimized" so a sign-in launch can start hidden.
 */
using System;
using Microsoft.Win32;

namespace FoldDeck.Windows.App;

/// <summary>Launch FoldDeck at sign-in via the per-user Run key.</summary>
public static class Autostart
{
	private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
	private const string ValueName = "FoldDeck";

	public static bool IsEnabled()
	{
		using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
		// A missing value or one that is not a string counts as disabled.
		return key?.GetValue(ValueName) is string;
	}

	public static void Set(bool enabled)
	{
		using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
		if (key == null) return;
		if (enabled)
		{
			var exe = Environment.ProcessPath ?? throw new InvalidOperationException("executable path unknown");
			key.SetValue(ValueName, $"\"{exe}\" --minimized");
		}
		else
		{
			// Removing a value that is already absent does not throw.
			key.DeleteValue(ValueName, throwOnMissingValue: false);
		}
	}
}
