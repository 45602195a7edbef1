/*
 * Resolves the terminal's colors. Without designed theme colors it returns a fixed dark or light
 * set; with them it builds a set from the theme colors, reusing the dark or light 256-color
 * palette with entries 1–15 adjusted against the terminal background. The last built set is cached
 * and rebuilt only when the theme colors no longer equal the cached ones.
 */
using RalviTec.Core;
using System.Windows.Media;
using Rgb = RalviTec.Core.Rgb;

namespace RalviTec.App;

/// <summary>Terminal colors: foreground, background, selection, cursor and the 256-color palette, from the active theme.</summary>
internal sealed class TerminalColors
{
    /// <summary>
    /// Pairs the last theme colors with the set built from them; it starts empty, so the first call
    /// with theme colors builds a set.
    /// </summary>
    private static (ThemeColors? Colors, TerminalColors Resolved) _designed;

    public Color Foreground { get; }
    public Color Background { get; }
    public Color Selection { get; }
    public Color Cursor { get; }
    public Color[] Palette { get; } = new Color[256];

    public static TerminalColors Current
    {
        get
        {
            var design = Theme.Colors;
            if (design == null) return Theme.IsDark ? Dark : Light;
            if (!design.Equals(_designed.Colors)) _designed = (design, new(design));
            return _designed.Resolved;
        }
    }

    private TerminalColors(ThemeColors design)
    {
        // White text on the terminal color counts as dark, and this picks which fixed palette is
        // the base.
        var isDark = design.TerminalColor.TextOn == Rgb.White;
        var fallback = isDark ? Dark : Light;
        Foreground = Theme.ToColor(design.TextColor);
        Background = Theme.ToColor(design.TerminalColor);
        Selection = Theme.ToColor(design.SelectionColor);
        Cursor = Theme.ToColor(design.CursorColor);

        fallback.Palette.CopyTo(Palette, 0);
        // Entry 0 keeps the base palette's value; only entries 1–15 are passed through ReadableOn
        // against the terminal background.
        for (var index = 1; index < 16; index++)
        {
            var color = Palette[index];
            Palette[index] = Theme.ToColor(new Rgb(color.R, color.G, color.B).ReadableOn(design.TerminalColor, 3));
        }
    }

    private TerminalColors(uint foreground, uint background, uint selection, uint cursor, uint[] basic)
    {
        // Unpacks 0xRRGGBB; each byte cast keeps only the low eight bits of the shifted value.
        static Color Rgb(uint v) => Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        static byte Level(int v) => (byte)(v == 0 ? 0 : 55 + v * 40);

        Foreground = Rgb(foreground);
        Background = Rgb(background);
        Selection = Rgb(selection);
        Cursor = Rgb(cursor);

        for (var index = 0; index < 16; index++) Palette[index] = Rgb(basic[index]);
        // 6×6×6 color cube at 16–231: index 17 gives levels (0, 2, 5), which is (0, 135, 255) at
        // Palette[33].
        for (var index = 0; index < 216; index++)
            Palette[16 + index] = Color.FromRgb(Level(index / 36), Level(index / 6 % 6), Level(index % 6));
        // 24 grays at 232–255, from 8 up to 238 in steps of 10.
        for (var index = 0; index < 24; index++)
        {
            var gray = (byte)(8 + index * 10);
            Palette[232 + index] = Color.FromRgb(gray, gray, gray);
        }
    }

    private static readonly TerminalColors Dark = new(0xD8E2EC, 0x0A1018, 0x1D4F7A, 0x2FC1FF,
        [0x1B2430, 0xE5484D, 0x3FB950, 0xD9A514, 0x3B8EEA, 0xB877DB, 0x22B8CF, 0xC5D0DB,
         0x66788A, 0xFF6B6B, 0x56D364, 0xF2CC60, 0x6CB6FF, 0xD2A8FF, 0x56D4E4, 0xFFFFFF]);

    private static readonly TerminalColors Light = new(0x1F2933, 0xFCFDFE, 0xB9DCFB, 0x0B6FD6,
        [0x1F2933, 0xC4252B, 0x1A7F37, 0x8A6100, 0x0A5FB8, 0x8A3FB0, 0x0B7285, 0x6E7781,
         0x57606A, 0xD9363C, 0x218A42, 0x996B00, 0x1F74D6, 0x9C50C4, 0x0D8298, 0x7B858F]);
}
