/*
 * Starts the program with the user's session through the current user's Run key in the registry.
 */
using Microsoft.Win32;

internal static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private const string ValueName = "ERP DB Backup";

    /// <summary>
    /// Adds the entry pointing at this exe, or removes it; a missing entry is left missing.
    /// </summary>
    public static void Apply(bool enabled)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            key.SetValue(ValueName, $"\"{GetExePath()}\"");
        }
        else
        {
            key.DeleteValue(ValueName, false);
        }
    }

    /// <summary>
    /// Full path of the program's exe, also when another host loaded it.
    /// </summary>
    public static string GetExePath() => typeof(AutoStart).Assembly.Location;
}
