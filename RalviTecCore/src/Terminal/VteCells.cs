namespace RalviTec.Core.Terminal;

/// <summary>
/// Ten bits are used; ushort leaves room for six more.
/// </summary>
[Flags]
public enum CellFlags : ushort
{
    None = 0,
    Bold = 1 << 0,
    Dim = 1 << 1,
    Italic = 1 << 2,
    Underline = 1 << 3,
    Blink = 1 << 4,
    Inverse = 1 << 5,
    Hidden = 1 << 6,
    Strike = 1 << 7,
    Wide = 1 << 8,
    WideTail = 1 << 9,
}

/// <summary>
/// Keys the terminal encodes as escape sequences.
/// </summary>
public enum TermKey
{
    /// <summary>
    /// No explicit values, so inserting a member renumbers all later ones.
    /// </summary>
    Up, Down, Right, Left, Home, End, Insert, Delete, PageUp, PageDown,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Enter, Tab, Backspace, Escape,
}

/// <summary>
/// Modifier bits of a key press.
/// </summary>
[Flags]
public enum TermModifiers
{
    /// <summary>
    /// Bits combine: Shift | Ctrl is 5.
    /// </summary>
    None = 0,
    Shift = 1 << 0,
    Alt = 1 << 1,
    Ctrl = 1 << 2,
}
