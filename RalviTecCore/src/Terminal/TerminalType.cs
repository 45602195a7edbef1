using System.Linq;

namespace RalviTec.Core.Terminal;

/// <summary>
///     TERM value for shell channels, detected from the server version: network appliances get vt100, small
///     embedded daemons a plain xterm, everything else a 256-color xterm.
/// </summary>
public static class TerminalType
{
    public const string Default = "xterm-256color";

    private static readonly string[] Simple = ["Cisco", "HUAWEI", "Comware", "RomSShell", "Mocana", "IPSSH", "Foundry", "Zyxel"];
    private static readonly string[] Small = ["dropbear", "ROSSSH", "Sun_SSH"];

    /// <summary>Terminal type for a given server version string.</summary>
    public static string Detect(string serverVersion)
    {
        // A null version matches nothing and falls through to the default. Names match anywhere in
        // the string, ignoring case.
        bool Any(string[] names) => names.Any(n => serverVersion?.Contains(n, System.StringComparison.OrdinalIgnoreCase) ?? false);
        // Simple is checked before Small, so a version naming entries from both lists gets vt100.
        if (Any(Simple)) return "vt100";
        if (Any(Small)) return "xterm";
        return Default;
    }

    /// <summary>The terminal types that can be chosen.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> All { get; } =
        [Default, "xterm", "linux", "vt220", "vt102", "vt100", "dumb"];
}
