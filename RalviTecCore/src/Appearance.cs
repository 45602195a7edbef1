namespace RalviTec.Core;

/// <summary>
/// Explicit numbers keep each member's value when members are reordered.
/// </summary>
public enum PaneEdge
{
    Left = 0,
    Top = 1,
    Right = 2,
    Bottom = 3,
}

public enum ThemeChoice
{
    System = 0,
    Light = 1,
    Dark = 2,
    Neon = 3,
    Synthwave = 4,
    Matrix = 5,
    Amber = 6,
    Custom = 7,
}
