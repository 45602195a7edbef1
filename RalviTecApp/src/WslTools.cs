/*
 * Drives wsl.exe and Windows PowerShell from the system directory for the WSL dialog. Run starts
 * wsl.exe hidden with UTF-8 output and a 30-second limit, and IsInstalled and GetOffers build on
 * it, with ParseOffers turning the online listing into offers. Install, InstallFile and Check run
 * nothing themselves; they return LocalShell entries carrying the command line to run later.
 * InstallBase and Repair start elevated processes at once and report whether the elevation prompt
 * was accepted.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using RalviTec.Core.Localization;

namespace RalviTec.App;

/// <summary>
/// Id is the name passed to `--install -d`; Name is the friendly label shown and used for the new
/// shell.
/// </summary>
public sealed record WslOffer(string Id, string Name);

// Helpers around wsl.exe: probing the base, listing the online images and
// building the shell entries that install them.
internal static class WslTools
{
    private static string Wsl => Path.Combine(Environment.SystemDirectory, "wsl.exe");

    private static string PowerShell => Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static async Task<bool> IsInstalled() => (await Run("--version")).Ok;

    public static async Task<List<WslOffer>> GetOffers()
    {
        var (ok, output) = await Run("--list --online");
        // For a listed line "* Ubuntu    Ubuntu", the marker and spaces are trimmed, the split
        // gives "Ubuntu" and "   Ubuntu", and the offer becomes (Ubuntu, Ubuntu).
        return ok ? ParseOffers(output) : new List<WslOffer>();
    }

    // Everything after the "NAME ... FRIENDLY NAME" header line; the default
    // entry is marked with a leading '*'.
    internal static List<WslOffer> ParseOffers(string output) =>
        output.Split('\n')
              .Select(l => l.Trim())
              .SkipWhile(l => !l.StartsWith("NAME ", StringComparison.Ordinal) || !l.EndsWith("FRIENDLY NAME", StringComparison.Ordinal))
              .Skip(1)
              .Select(l => l.TrimStart('*', ' ').Split(' ', 2))
              .Where(p => p.Length == 2 && p[0].All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
              .Select(p => new WslOffer(p[0], p[1].Trim()))
              .ToList();

    // wsl.exe writes UTF-16 unless WSL_UTF8=1 is set.
    private static async Task<(bool Ok, string Output)> Run(string arguments)
    {
        // A missing wsl.exe reports failure with empty output instead of throwing, so IsInstalled
        // becomes false.
        if (!File.Exists(Wsl)) return (false, "");

        var info = new ProcessStartInfo(Wsl, arguments)
        {
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
            Environment = { ["WSL_UTF8"] = "1" },
        };
        using var process = Process.Start(info)!;
        // Closing stdin keeps wsl.exe from waiting for input.
        process.StandardInput.Close();
        // One token bounds both the read and the wait for exit.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            var output = await process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            return (process.ExitCode == 0, output);
        }
        catch (OperationCanceledException)
        {
            // Kill throws if the process has already exited; that case is ignored and still
            // reported as failure.
            try { process.Kill(); }
            catch (InvalidOperationException) { }
            return (false, "");
        }
    }

    /// <summary>
    /// The wsl.exe path is quoted because the system directory may contain spaces.
    /// </summary>
    public static LocalShell Install(WslOffer offer) =>
        new(offer.Name, "wsl --install", "\"" + Wsl + "\" --install -d " + offer.Id, Home, true);

    public static LocalShell InstallFile(string file) =>
        new(Path.GetFileName(file), "wsl --install", $"\"{Wsl}\" --install --from-file \"{file}\"", Home, true);

    public static LocalShell Check() =>
        new(T.S("wsl_check"), "WSL", "\"" + PowerShell + "\" " + Script("Check"), Home, true);

    public static bool InstallBase() => StartElevated(Wsl, "--install --no-distribution");

    public static bool Repair() => StartElevated(PowerShell, Script("Repair"));

    /// <summary>
    /// Builds arguments for the bundled Repair-WSL.ps1 with the mode, the profile folder, a state
    /// folder under local app data and the current UI language.
    /// </summary>
    private static string Script(string mode) =>
        $"-NoLogo -NoProfile -ExecutionPolicy Bypass -File \"{Path.Combine(AppContext.BaseDirectory, "Repair-WSL.ps1")}\" -Mode {mode} " +
        $"-ProfileDir \"{Home}\" -StateDir \"{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"RalviTec\wsl-repair")}\" " +
        $"-Language {Texts.Current}";

    // A declined elevation prompt (1223) counts as "not started".
    private static bool StartElevated(string program, string arguments)
    {
        try
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
            };
            // Returns true as soon as the process is started; it does not wait for it or check its
            // exit code.
            Process.Start(info)?.Dispose();
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Other Win32 errors are not caught and reach the caller.
            return false;
        }
    }
}
