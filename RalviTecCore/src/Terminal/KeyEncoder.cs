namespace RalviTec.Core.Terminal;

/// <summary>
/// Pure key and paste encoding, no UI dependency. The UI maps its key events into
/// <see cref="TermKey"/>; the sequences depend on the TERM name.
/// </summary>
public static class KeyEncoder
{
    /// <summary>
    /// xterm conventions: with modifiers, cursor keys, Home/End and F1-F4 become
    /// <c>CSI 1;(1+mod) X</c> and the other keys <c>CSI n;(1+mod) ~</c>; Alt prefixes ESC to
    /// Enter, Escape, Tab and Backspace, and Shift-Tab is <c>CSI Z</c>. Unmodified keys go through
    /// the terminal-specific table first.
    /// </summary>
    public static string? Encode(TermKey key, TermModifiers mod, bool applicationCursor, string type = "xterm-256color")
    {
        string? special;
        // The type-specific table applies only when no modifier is held; for example, a modified
        // Home on vt220 falls through to CSI 1;n H.
        if (mod == 0 && (special = Special(key, type)) is not null)
        {
            return special;
        }

        // The Linux console sends Shift-Tab as ESC Tab instead of CSI Z.
        if (key == TermKey.Tab && mod == TermModifiers.Shift && type == "linux")
        {
            return "\x1b\t";
        }

        // The ESC prefix is used only by the four keys below; other keys carry Alt in the CSI
        // modifier parameter.
        var prefix = mod.HasFlag(TermModifiers.Alt) ? "\x1b" : "";
        switch (key)
        {
            case TermKey.Enter:     return prefix + "\r";
            case TermKey.Escape:    return prefix + "\x1b";
            case TermKey.Tab:       return mod.HasFlag(TermModifiers.Shift) ? "\x1b[Z" : prefix + "\t";
            // Ctrl-Backspace sends BS (0x08); a plain Backspace sends DEL (0x7f).
            case TermKey.Backspace: return prefix + (mod.HasFlag(TermModifiers.Ctrl) ? "\x08" : "\x7f");
        }

        var csiFinal = key switch
        {
            TermKey.Up => 'A', TermKey.Down => 'B', TermKey.Right => 'C', TermKey.Left => 'D',
            TermKey.Home => 'H', TermKey.End => 'F',
            TermKey.F1 => 'P', TermKey.F2 => 'Q', TermKey.F3 => 'R', TermKey.F4 => 'S',
            _ => '\0',
        };
        // The raw flag value plus one, e.g. a value of 4 gives Up as ESC[1;5A.
        var csiMod = 1 + (int)mod;
        if (csiFinal != '\0')
        {
            if (csiMod > 1)
            {
                return $"\x1b[1;{csiMod}{csiFinal}";
            }
            // F1-F4 are always SS3; cursor keys and Home/End only in application mode.
            return (key is >= TermKey.F1 and <= TermKey.F4) || applicationCursor
                ? $"\x1bO{csiFinal}"
                : $"\x1b[{csiFinal}";
        }

        // Keys outside both tables throw ArgumentOutOfRangeException.
        var code = key switch
        {
            TermKey.Insert => 2, TermKey.Delete => 3, TermKey.PageUp => 5, TermKey.PageDown => 6,
            TermKey.F5 => 15, TermKey.F6 => 17, TermKey.F7 => 18, TermKey.F8 => 19, TermKey.F9 => 20, TermKey.F10 => 21,
            TermKey.F11 => 23, TermKey.F12 => 24,
            _ => throw new ArgumentOutOfRangeException(nameof(key)),
        };
        // For example, Delete with a flag value of 4 gives ESC[3;5~.
        return csiMod <= 1 ? $"\x1b[{code}~" : $"\x1b[{code};{csiMod}~";
    }

    /// <summary>
    /// Unmodified keys whose sequence depends on the terminal type: the Linux console puts F1-F5
    /// at <c>CSI [ A-E</c>, VT100/VT102 put F5-F10 at <c>SS3 t u v l w x</c>, and the Linux console
    /// and the VT family send Home/End as <c>CSI 1 ~</c> / <c>CSI 4 ~</c>.
    /// </summary>
    private static string? Special(TermKey key, string type) => type switch
    {
        "linux" when key is >= TermKey.F1 and <= TermKey.F5 => $"\x1b[[{(char)('A' + (key - TermKey.F1))}",
        "vt100" or "vt102" when key is >= TermKey.F5 and <= TermKey.F10 => $"\x1bO{"tuvlwx"[key - TermKey.F5]}",
        "linux" or "vt100" or "vt102" or "vt220" when key == TermKey.Home => "\x1b[1~",
        "linux" or "vt100" or "vt102" or "vt220" when key == TermKey.End => "\x1b[4~",
        _ => null,
    };

    /// <summary>
    /// Normalises newlines to CR (shells and TUIs expect CR as the line terminator) and drops
    /// control characters other than Tab and CR; with bracketed paste the result is wrapped in
    /// the paste markers.
    /// </summary>
    public static string EncodePaste(string text, bool bracketed)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        // CRLF is replaced first, so it becomes one CR rather than two.
        var normalized = text.Replace("\r\n", "\r").Replace('\n', '\r');
        foreach (var c in normalized)
        {
            // ESC is dropped along with the other control characters, so pasted text can't contain
            // the closing marker and end bracketed paste early.
            if (c == '\t' || c == '\r' || !char.IsControl(c))
            {
                sb.Append(c);
            }
        }

        // Empty text with bracketed paste still sends both markers.
        return bracketed ? $"\x1b[200~{sb}\x1b[201~" : sb.ToString();
    }
}
