namespace RalviTec.Core.Sessions;

/// <summary>Splits what gets typed or pasted into a session's Hostname box into host, user and port —
/// "user@host", "ssh://user@host:port/", or a bare "host". Only a plain 1–65535 number after the last ':'
/// splits off as the port, and not on an unbracketed IPv6 host.</summary>
public static class HostInput
{
    public static (string Host, string? User, int? Port) Parse(string text)
    {
        var h = text.Trim();
        if (h.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase)) h = h[6..].TrimEnd('/');
        string? user = null;
        int at = h.LastIndexOf('@');
        // The last '@' wins, so "a@b@host" keeps "a@b" as the user.
        if (at >= 0) { var u = h[..at].Trim(); user = u.Length > 0 ? u : null; h = h[(at + 1)..].Trim(); }
        int? port = null;
        int colon = h.LastIndexOf(':');
        // The port splits off only when the last ':' follows ']' or is the only colon. So
        // "[::1]:22" gives port 22, but "::1" stays whole. NumberStyles.None refuses signs and
        // spaces.
        if (colon > 0 && (h[colon - 1] == ']' || h.IndexOf(':') == colon) &&
            int.TryParse(h.AsSpan(colon + 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var p) && p is > 0 and <= 65535)
        { port = p; h = h[..colon]; }
        if (h.StartsWith('[') && h.EndsWith(']')) h = h[1..^1];
        return (h, user, port);
    }
}
