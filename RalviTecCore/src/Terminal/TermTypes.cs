namespace RalviTec.Core.Terminal;

/// <summary>
/// A color that means something only in the model: either "the host's default", or an index into
/// whatever 256-entry palette the renderer uses, or an RGB value. Deliberately not
/// <c>System.Drawing.Color</c>: the renderer decides what it looks like.
/// Raw 0 is Default so that a freshly-filled cell grid is terminal-default everywhere for free.
/// </summary>
public readonly record struct TermColor(uint Raw)
{
    /// <summary>
    /// The top byte holds the kind: 0 default, 1 indexed, 2 RGB. For example, Indexed(9) is
    /// 0x01000009 and Rgb(255, 128, 0) is 0x02FF8000.
    /// </summary>
    private const uint IndexedTag = 0x01_00_00_00;
    private const uint RgbTag = 0x02_00_00_00;

    public static readonly TermColor Default = new(0);
    /// <summary>
    /// Out-of-range values wrap into 0-255: 256 becomes 0 and -1 becomes 255.
    /// </summary>
    public static TermColor Indexed(int index) => new((uint)(IndexedTag | (index & 0xFF)));
    public static TermColor Rgb(int r, int g, int b) => new((uint)(RgbTag | ((r & 255) << 16) | ((g & 255) << 8) | (b & 255)));

    public bool IsDefault => Raw == 0;
    public bool IsIndexed => (Raw & 0xFF_00_00_00) == IndexedTag;
    public int Index => (int)(Raw & 0xFF);
    /// <summary>
    /// Only meaningful for RGB colours; on an indexed colour it returns the index.
    /// </summary>
    public uint RgbValue => Raw & 0x00_FF_FF_FF;
}

/// <summary>One screen cell: code point, colors and attributes.</summary>
public record struct Cell(int Rune, TermColor Fg, TermColor Bg, CellFlags Flags)
{
    /// <summary>
    /// Trim compares against this exact value, so a space with any colour or flag is not a blank
    /// there.
    /// </summary>
    public static readonly Cell Blank = new(' ', TermColor.Default, TermColor.Default, CellFlags.None);

    /// <summary>
    /// Readonly getters let reads through readonly fields such as Blank skip a defensive copy.
    /// </summary>
    public int Rune { readonly get; set; } = Rune;
    public TermColor Fg { readonly get; set; } = Fg;
    public TermColor Bg { readonly get; set; } = Bg;
    public CellFlags Flags { readonly get; set; } = Flags;
}

/// <summary>
/// One row of the buffer: fixed width, dirty-tracked, and able to remember it was soft-wrapped.
/// A wide glyph occupies two cells: the lead (Rune set, <see cref="CellFlags.Wide"/>) and the
/// trail (Rune 0, <see cref="CellFlags.WideTail"/>).
/// </summary>
public sealed class Line
{
    public Cell[] Cells { get; private set; }

    /// <summary>Renderers skip re-drawing rows whose version they already drew.</summary>
    public int Version { get; private set; }

    /// <summary>This line continues the one above it (soft wrap).</summary>
    public bool Wrapped { get; set; }

    public Line(int columns, Cell fill)
    {
        Cells = new Cell[columns];
        Array.Fill(Cells, fill);
    }

    public void Touch() => Version++;

    public void Fill(int from, int to, Cell cell)
    {
        from = Math.Max(0, from);
        to = Math.Min(Cells.Length, to);
        if (from < to)
        {
            Array.Fill(Cells, cell, from, to - from);
        }
        // Clearing up to the end of the row, including a clamped oversized "to", removes the part
        // that carried on into the next row, so the soft-wrap link is dropped.
        if (to == Cells.Length)
        {
            Wrapped = false;
        }
        // Touched even when nothing was filled, so a range that is empty after clamping still
        // counts as a change.
        Touch();
    }

    public void Resize(int columns)
    {
        if (columns == Cells.Length)
        {
            return;
        }
        // Growing pads with Blank, and shrinking drops the cells past the new width. After Trim,
        // this pads the row back to full width.
        var copy = new Cell[columns];
        Array.Fill(copy, Cell.Blank);
        Array.Copy(Cells, copy, Math.Min(columns, Cells.Length));
        Cells = copy;
        Touch();
    }

    /// <summary>Number of leading cells holding text, ignoring a bare run of trailing blanks.</summary>
    public int UsedLength
    {
        get
        {
            var end = Cells.Length;
            while (end > 0)
            {
                var c = Cells[end - 1];
                // Trailing spaces still count if they show something (underline, inverse, strike)
                // or finish a wide glyph.
                if (c.Rune != ' ' || (c.Flags & (CellFlags.Underline | CellFlags.Inverse | CellFlags.Strike | CellFlags.WideTail)) != 0)
                {
                    break;
                }
                end--;
            }
            return end;
        }
    }

    /// <summary>
    /// Cells this row contributes to a reflow: one less than its width when its last cell is a
    /// blank left over because the next row's leading wide glyph didn't fit, else its full width.
    /// </summary>
    public int LengthBefore(Line next)
    {
        var cells = Cells;
        // For example, a row 80 wide that ends in a plain space, followed by a row starting with a
        // wide glyph, gives 79.
        return cells is not null && cells.Length >= 1 && cells[^1] is { Rune: ' ', Flags: var lastFlags }
               && (lastFlags & CellFlags.WideTail) == 0
               && next.Cells is { Length: >= 1 } nextCells
               && (nextCells[0].Flags & CellFlags.Wide) != 0
            ? Cells.Length - 1
            : Cells.Length;
    }

    /// <summary>
    /// Removes trailing blanks released by a resize. Soft-wrapped lines keep them: they fill
    /// column-for-column into the next line when the grid grows back.
    /// </summary>
    public void Trim()
    {
        if (Wrapped)
        {
            return;
        }

        var end = Cells.Length;
        while (end > 0 && Cells[end - 1] == Cell.Blank)
        {
            end--;
        }
        if (end < Cells.Length)
        {
            // Afterwards Cells can be shorter than the grid width until the next Resize.
            Cells = Cells[..end];
        }
        Touch();
    }

    /// <summary>Text in [from, to); wide-character continuation cells return "" for themselves.</summary>
    public string GetText(int from, int to)
    {
        var sb = new System.Text.StringBuilder();
        for (var i = Math.Max(0, from); i < Math.Min(to, Cells.Length); i++)
        {
            // A wide glyph yields one character, not two, so the text length can be less than the
            // cell count.
            if ((Cells[i].Flags & CellFlags.WideTail) == 0)
            {
                sb.Append(char.ConvertFromUtf32(Cells[i].Rune));
            }
        }
        return sb.ToString();
    }
}

/// <summary>
/// Hand-rolled display width: combining marks and zero-width characters are 0, East Asian wide
/// ranges and the emoji blocks 2. Grapheme clusters (ZWJ sequences etc.) are not handled.
/// </summary>
public static class CharWidth
{
    /// <returns>0 (combining mark), 1 or 2.</returns>
    public static int Of(int cp)
    {
        // Combining marks start at U+0300, so everything below it, control characters included, is
        // width 1 without a lookup.
        if (cp < 0x300)
        {
            return 1;
        }
        // Zero-width space, non-joiner, joiner, word joiner and BOM.
        if (cp is (>= 0x200B and <= 0x200D) or 0x2060 or 0xFEFF)
        {
            return 0;
        }
        // Rune's constructor throws for surrogate code points and values above U+10FFFF.
        var cat = System.Text.Rune.GetUnicodeCategory(new System.Text.Rune(cp));
        if (cat is System.Globalization.UnicodeCategory.NonSpacingMark or System.Globalization.UnicodeCategory.EnclosingMark)
        {
            return 0;
        }
        return IsWide(cp) ? 2 : 1;
    }

    private static bool IsWide(int cp) =>
        cp is (>= 0x1100 and <= 0x115F)
            or (>= 0x2E80 and <= 0x303E)
            or (>= 0x3041 and <= 0x33FF)
            or (>= 0x3400 and <= 0x4DBF)
            or (>= 0x4E00 and <= 0x9FFF)
            or (>= 0xA000 and <= 0xA4CF)
            or (>= 0xAC00 and <= 0xD7A3)
            or (>= 0xF900 and <= 0xFAFF)
            or (>= 0xFE30 and <= 0xFE6F)
            or (>= 0xFF00 and <= 0xFF60)
            or (>= 0xFFE0 and <= 0xFFE6)
            or (>= 0x1F300 and <= 0x1F64F)
            or (>= 0x1F680 and <= 0x1F6FF)
            or (>= 0x1F900 and <= 0x1F9FF)
            or (>= 0x20000 and <= 0x3FFFD);
}
