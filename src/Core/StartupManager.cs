/*
 * Adds or removes a per-user Run entry that launches the current executable with --startup,
 * ignoring any registry error.
 */
using Microsoft.Win32;

namespace EyeRest.Core;

internal static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "EyeRest";

    public static void Apply(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            // The quotes keep a path with spaces intact. If ProcessPath is null, the entry is
            // deleted even when startup is enabled.
            if (enabled && Environment.ProcessPath is { } path)
                key.SetValue(ValueName, $"\"{path}\" --startup");
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception)
        {
        }
    }
}
