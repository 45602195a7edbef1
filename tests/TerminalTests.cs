/*
 * Drives TerminalEmulator by feeding it strings of text and escape sequences, then checks rows,
 * cell attributes, cursor, scrollback and raised events. It then checks the byte sequences
 * KeyEncoder produces for keys and pasted text. Rows are read through GetLine, which counts
 * scrollback lines first.
 */
using System.Text;
using RalviTec.Core.Terminal;

namespace RalviTec.Tests;

/// <summary>The terminal emulator fed as SessionView feeds it, and the key and paste encoding.</summary>
public class TerminalTests
{
    /// <summary>
    /// Adding ScrollbackCount turns a screen row into a GetLine index, and trailing blanks are
    /// trimmed.
    /// </summary>
    private static string Row(TerminalEmulator t, int row) => t.GetLine(t.ScrollbackCount + row).GetText(0, t.Columns).TrimEnd();

    [Fact]
    public void TextWrapsAndTheCursorMoves()
    {
        var t = new TerminalEmulator(10, 4);
        t.Feed("hello\r\nworld and more");
        // At 10 columns, "world and " fills row 1 and "more" wraps to row 2. Row 1 is marked
        // Wrapped, so GetText joins both rows without a newline.
        Assert.Equal("hello\nworld and\nmore", t.GetScreenText());
        Assert.True(t.GetLine(1).Wrapped);
        Assert.Equal("world and more", t.GetText(1, 0, 2, 10));

        // The cursor moves to row 1, column 3, where X replaces 'l', then two rows down and two
        // columns left. Y then replaces 'o' in "more", leaving the cursor at row 2, column 2
        // (zero-based).
        t.Feed("\x1b[1;3HX\x1b[2B\x1b[2DY");
        Assert.Equal("heXlo", Row(t, 0));
        Assert.Equal("mYre", Row(t, 2));
        Assert.Equal((2, 2), (t.CursorRow, t.CursorCol));

        var full = new TerminalEmulator(4, 3);
        // "abcd" fills the 4-column row, and ESC E moves to the next line explicitly, so row 0 is
        // not marked as wrapped.
        full.Feed("abcd\u001bEef");
        Assert.Equal("abcd\nef", full.GetScreenText());
        Assert.False(full.GetLine(0).Wrapped);
    }

    [Fact]
    public void SgrSetsColoursAndAttributesOfCells()
    {
        var t = new TerminalEmulator(20, 2);
        // A gets bold and underline with fg index 1 and bg index 4. B gets fg index 200 and RGB
        // 1,2,3 as bg. The 0 resets before 7 and 9, so C has only inverse and strike. A bare m
        // fully resets, so D equals a blank cell.
        t.Feed("\x1b[1;4;31;44mA\x1b[38;5;200;48;2;1;2;3mB\x1b[0;7;9mC\x1b[mD");
        var cells = t.GetLine(0).Cells;
        Assert.Equal(CellFlags.Bold | CellFlags.Underline, cells[0].Flags);
        Assert.Equal((TermColor.Indexed(1), TermColor.Indexed(4)), (cells[0].Fg, cells[0].Bg));
        Assert.Equal((TermColor.Indexed(200), TermColor.Rgb(1, 2, 3)), (cells[1].Fg, cells[1].Bg));
        Assert.Equal(CellFlags.Inverse | CellFlags.Strike, cells[2].Flags);
        Assert.Equal(Cell.Blank with { Rune = 'D' }, cells[3]);
    }

    [Fact]
    public void EraseAndScrollRegion()
    {
        var t = new TerminalEmulator(10, 5);
        t.Feed("one\r\ntwo\r\nthree\r\nfour\r\nfive");
        // The scroll region is rows 2 to 4. A line feed at row 4 scrolls only that region: "two"
        // is lost, row 4 is blank, "five" stays put, and nothing enters scrollback.
        t.Feed("\x1b[2;4r\x1b[4;1H\n");
        Assert.Equal("one\nthree\nfour\n\nfive", t.GetScreenText());
        Assert.Equal(0, t.ScrollbackCount);
        // After the region resets, erasing to the end of row 1 from column 2 leaves "o". Erasing
        // to the start of row 5 through column 3 leaves "   e".
        t.Feed("\x1b[r\x1b[1;2H\x1b[K\x1b[5;3H\x1b[1K");
        Assert.Equal("o\nthree\nfour\n\n   e", t.GetScreenText());
        t.Feed("\x1b[2J");
        Assert.Equal("", t.GetScreenText());
    }

    [Fact]
    public void AlternateScreenKeepsThePrimaryAndScrollbackReflowsOnResize()
    {
        var t = new TerminalEmulator(10, 3);
        // The 13-character line wraps into two rows, giving six rows on a 3-row screen, so three
        // lines go to scrollback.
        t.Feed("1\r\n2\r\n3\r\n4\r\nabcdefghijKLM");
        Assert.Equal(3, t.ScrollbackCount);
        t.Feed("\x1b[?1049h");
        Assert.True(t.IsAlternateScreen);
        t.Feed("\x1b[Hfull screen");
        t.Feed("\x1b[?1049l");
        Assert.False(t.IsAlternateScreen);
        Assert.Equal("4\nabcdefghij\nKLM", t.GetScreenText());

        // At 20 columns the wrapped pair rejoins as one row. The freed row pulls "3" back from
        // scrollback, and the cursor follows to column 13.
        t.Resize(20, 3);
        Assert.Equal("3\n4\nabcdefghijKLM", t.GetScreenText());
        Assert.Equal((2, 13), (t.CursorRow, t.CursorCol));
        // At 5 columns the text splits into three rows, pushing "3" and "4" back into scrollback.
        t.Resize(5, 3);
        Assert.Equal("abcde\nfghij\nKLM", t.GetScreenText());
    }

    [Fact]
    public void DeviceRepliesTitleAndBell()
    {
        var t = new TerminalEmulator(80, 24);
        var replies = new List<string>();
        string? title = null;
        var bells = 0;
        t.Reply += r => replies.Add(Encoding.ASCII.GetString(r));
        t.TitleChanged += s => title = s;
        t.Bell += () => bells++;

        // 6n reports the cursor set just before. The BEL that ends the title sequence does not
        // ring, so only the final BEL counts.
        t.Feed("\x1b[5;7H\x1b[6n\x1b[c\x1b]0;my host\x07\x07");
        Assert.Equal("\x1b[5;7R", replies[0]);
        Assert.StartsWith("\x1b[?", replies[1]);
        Assert.Equal(("my host", 1), (title, bells));
        Assert.Equal("my host", t.Title);
    }

    [Fact]
    public void KeysEncodeByModeModifierAndType()
    {
        // Cursor keys send CSI in normal mode and SS3 in application mode. A modifier forces the
        // CSI 1;m form, where m is 1 plus the modifier bits, so 5 means Ctrl and 2 means Shift.
        Assert.Equal("\x1b[A", KeyEncoder.Encode(TermKey.Up, 0, false));
        Assert.Equal("\x1bOA", KeyEncoder.Encode(TermKey.Up, 0, true));
        Assert.Equal("\x1b[1;5A", KeyEncoder.Encode(TermKey.Up, TermModifiers.Ctrl, true));
        Assert.Equal("\x1bOP", KeyEncoder.Encode(TermKey.F1, 0, false));
        // The last argument picks a terminal type with its own function and Home keys. Alt
        // prefixes ESC to the key's byte.
        Assert.Equal("\x1b[[A", KeyEncoder.Encode(TermKey.F1, 0, false, "linux"));
        Assert.Equal("\x1b[15;2~", KeyEncoder.Encode(TermKey.F5, TermModifiers.Shift, false));
        Assert.Equal("\x1bOt", KeyEncoder.Encode(TermKey.F5, 0, false, "vt100"));
        Assert.Equal("\x1b[1~", KeyEncoder.Encode(TermKey.Home, 0, false, "vt220"));
        Assert.Equal("\x1b[3;5~", KeyEncoder.Encode(TermKey.Delete, TermModifiers.Ctrl, false));
        Assert.Equal("\x1b[Z", KeyEncoder.Encode(TermKey.Tab, TermModifiers.Shift, false));
        Assert.Equal("\x1b\x7f", KeyEncoder.Encode(TermKey.Backspace, TermModifiers.Alt, false));

        // Without bracketing, CRLF and LF both become CR and ESC is dropped.
        Assert.Equal("a\rb\rc\t", KeyEncoder.EncodePaste("a\r\nb\nc\t\x1b", false));
        // When bracketed, ESC bytes inside the text are removed, so an embedded end marker can't
        // close the bracket early.
        Assert.Equal("\x1b[200~x[201~\x1b[201~", KeyEncoder.EncodePaste("x\x1b[201~", true));
        var t = new TerminalEmulator();
        t.Feed("\x1b[?2004h\x1b[?1h");
        Assert.True(t.BracketedPaste && t.ApplicationCursorKeys);
    }
}
