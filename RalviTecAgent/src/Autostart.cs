using Microsoft.Win32;

namespace RalviTec.Agent;

/// <summary>Current-user start at logon (the HKCU\...\Run convention); no elevation needed.</summary>
internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "RalviTecAgent";

    /// <summary>
    /// The path is quoted because it may contain spaces. --tray starts without the window.
    /// </summary>
    private static string Command =>
        $"\"{Environment.ProcessPath}\" --tray";

    public static bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only an exact match with the current executable counts as enabled.
            return key?.GetValue(Name) as string == Command; // a path-less remnant is no autostart
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
            if (value) key.SetValue(Name, Command);
            else key.DeleteValue(Name, throwOnMissingValue: false);
        }
    }
}
