using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using RalviTec.Core;

namespace RalviTec.App;

internal static class LocalShells
{
    // The visibility key that covers every WSL distribution.
    public const string Wsl = "WSL";

    // The option an elevated relaunch gets, followed by the shell's name, which
    // the relaunch resolves again to make sure it is still installed.
    public const string AdminOption = "--admin";

    // Every key a visibility rule may name today, for the settings board.
    public static IReadOnlyList<string> VisibilityKeys =>
        [Wsl, .. FindWindows().Select(static s => s.VisibilityKey)];

    static string Home =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    // Every hosted Linux distribution plus the Windows shells, in launcher order;
    // an administrator gets only the protected Windows shells.
    public static List<LocalShell> Find() =>
        App.IsAdmin
            ? [.. FindWindows().Where(s => IsProtected(ProgramOf(s)))]
            : [.. FindWsl(), .. FindWindows()];

    // Plain registry reads rather than WslGetDistributionConfiguration, so listing
    // never gets a console window of its own from the WSLAPI.
    static IEnumerable<LocalShell> FindWsl()
    {
        // The Lxss key lists the distributions and wsl.exe starts them, so missing either one
        // yields an empty list.
        string wsl = Path.Combine(Environment.SystemDirectory, "wsl.exe");
        using var lxss = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Lxss");
        if (lxss == null || !File.Exists(wsl))
            return [];
        var list = new List<LocalShell>();
        foreach (var guid in lxss.GetSubKeyNames())
        {
            using var d = lxss.OpenSubKey(guid);
            if (d?.GetValue("DistributionName") is not string name || name.Length == 0 ||
                d.GetValue("State") is not 1 /*Installed*/)
                continue;
            // The engine behind Docker Desktop can only run its own containers.
            if (name.StartsWith("docker-desktop", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("rancher-desktop", StringComparison.OrdinalIgnoreCase))
                continue;

            // A distribution with no Version value is shown as WSL 2.
            string detail = $"WSL {d.GetValue("Version") as int? ?? 2}";
            if (d.GetValue("Flavor") is string f && f.Length > 0)
                detail += $" · {f} {d.GetValue("OsVersion")}".TrimEnd();

            // A name that would need quoting is selected by its id instead.
            string select = name.Any(static c => char.IsWhiteSpace(c) || c == '"')
                ? $"--distribution-id {guid}" : $"-d {name}";

            list.Add(new LocalShell(name, detail,
                $"\"{wsl}\" {select} --cd ~",
                @"\\wsl.localhost\" + name, true));
        }
        // The Lxss subkeys are GUIDs, so the list is sorted by name for display.
        return list.OrderBy(static s => s.Name, StringComparer.CurrentCultureIgnoreCase);
    }

    // Starts the shell as administrator, after the consent prompt.
    public static void StartElevated(LocalShell shell)
    {
        // An installed copy relaunches itself with the shell's name and resolves it
        // again, so only a shell in a protected folder is started that way.
        ProcessStartInfo info;
        if (IsInstalled && IsProtected(ProgramOf(shell)))
        {
            // The relaunch passes only the name and never a command line, so the elevated copy
            // starts only what it resolves itself.
            info = new ProcessStartInfo(Environment.ProcessPath!);
            info.ArgumentList.Add(AdminOption);
            info.ArgumentList.Add(shell.Name);
        }
        else
        {
            // The slice skips the program and its two quotes. For "\"C:\a.exe\" -x", the
            // 8-character program puts the arguments at index 10, and Trim drops the space. For
            // CMD this leaves no arguments.
            info = new ProcessStartInfo(ProgramOf(shell), shell.CommandLine[(ProgramOf(shell).Length + 2)..].Trim());
        }
        info.UseShellExecute = true;
        info.Verb = "runas";
        // Win32 error 1223 is ignored, and any other Win32Exception reaches the caller.
        try { Process.Start(info)?.Dispose(); }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) { /* declined */ }
    }

    public static bool IsElevated =>
        Environment.IsPrivilegedProcess;

    // The executable at the front of a shell's command line, without its quotes.
    static string ProgramOf(LocalShell shell)
    {
        string line = shell.CommandLine;
        // This relies on every command line starting with a quoted program. The closing quote is
        // searched for from index 1, so the opening quote is not matched.
        return line[1..line.IndexOf('"', 1)];
    }

    // A shell that lives where a standard user cannot write: the system folder or
    // Program Files.
    static bool IsProtected(string program) =>
        new[] { Environment.SystemDirectory,
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) }
            .Any(f => program.StartsWith(f + @"\", StringComparison.OrdinalIgnoreCase));

    // Whether this copy runs from the folder the installer recorded.
    static bool IsInstalled
    {
        get
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"Software\RalviTec");
            // Both sides lose trailing backslashes, so a recorded folder with or without one
            // matches the base directory, which ends in one.
            return k?.GetValue("InstallDir") is string p &&
                   string.Equals(p.TrimEnd('\\'), AppContext.BaseDirectory.TrimEnd('\\'),
                                 StringComparison.OrdinalIgnoreCase);
        }
    }

    // PowerShell 7 when installed, the long-standing Desktop edition, then CMD.
    static IEnumerable<LocalShell> FindWindows()
    {
        // The Program Files copy is preferred over the WindowsApps one when both exist.
        string? pwsh = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PowerShell", "7", "pwsh.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "pwsh.exe"),
        }.FirstOrDefault(File.Exists);
        if (pwsh != null)
            yield return new("PowerShell 7", "pwsh.exe", $"\"{pwsh}\" -NoLogo", Home, false);
        yield return new("Windows PowerShell", "powershell.exe",
            $"\"{Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe")}\" -NoLogo", Home, false);
        yield return new("CMD", "cmd.exe", $"\"{Path.Combine(Environment.SystemDirectory, "cmd.exe")}\"", Home, false);
    }
}

/// <summary>A shell this computer can start: its command line runs in Folder.</summary>
public sealed record LocalShell(string Name, string Detail, string CommandLine, string Folder, bool IsWsl)
{
    /// <summary>The key a visibility rule names: every WSL distribution shares one.</summary>
    public string VisibilityKey => IsWsl ? LocalShells.Wsl : Name;
}
