using System.Text;

namespace RalviTec.Core.Terminal;

/// <summary>
/// Screen and parser state for a byte-stream terminal. Fed escape sequences; read the visible
/// cells and the scrollback, which together form an append-only transcript that text selection
/// and full-buffer copy read from.
/// <para>
/// <b>Concurrency:</b> callers guard all state with <see cref="Sync"/>; this class takes no lock
/// of its own. Every <c>IVtHandler</c> callback below runs inside one <see cref="Feed"/> call, and
/// the reply/title/bell events fire on the thread that called <see cref="Feed"/> - subscribers
/// must marshal to their UI thread.
/// </para>
/// </summary>
public sealed class TerminalEmulator : IVtHandler
{
    /// <summary>The object callers lock on while reading or changing this emulator.</summary>
    public object Sync { get; } = new object();

    public int Columns { get; private set; }
    public int Rows { get; private set; }

    /// <summary>
    /// Whether a reflowed resize keeps the window stuck to the top of the buffer rather than
    /// pulled down to the still-relevant bottom rows.
    /// </summary>
    public bool KeepTopOnResize { get; set; }

    /// <summary>Cursor position on the visible screen. A pending wrap leaves the cursor on the last column.</summary>
    public int CursorRow { get; private set; }
    public int CursorCol { get; private set; }
    public bool CursorVisible { get; private set; } = true;

    /// <summary>Cursor shape as set by DECSCUSR (0 = default, 1-6 otherwise); purely a display hint.</summary>
    public int CursorStyle { get; private set; }

    public bool ApplicationCursorKeys { get; private set; }
    public bool BracketedPaste { get; private set; }
    public bool IsAlternateScreen => _screen == _alternate;
    public int MaxScrollback { get; }
    /// <summary>Number of lines currently held in scrollback.</summary>
    public int ScrollbackCount => _scrollback.Count;
    /// <summary>Lines evicted to respect <see cref="MaxScrollback"/>; the view uses it to keep selections anchored to content.</summary>
    public long DroppedLines { get; private set; }

    /// <summary>Bytes the emulator wants written back to the host (device reports, cursor position). Fired on <see cref="Feed"/>'s thread.</summary>
    public event Action<byte[]>? Reply;
    /// <summary>Title from OSC 0/2.</summary>
    public event Action<string>? TitleChanged;
    public event Action? Bell;
    public string Title { get; private set; } = "";

    private readonly List<Line> _scrollback = new();
    private int _oldest; // ring start index once _scrollback is full
    private Line[] _primary;
    private Line[] _alternate;
    private Line[] _screen;
    private bool[] _tabs;
    private int _top, _bottom; // scroll region, inclusive

    private Cell _pen = Cell.Blank;
    private bool _pendingWrap, _autoWrap = true, _origin, _insert;
    private int _lastRune;
    private bool _g0Graphics, _g1Graphics, _useG1;
    private readonly VtParser _parser;

    public TerminalEmulator(int columns = 80, int rows = 24, int maxScrollback = 100_000)
    {
        // At least 2 columns and rows, so a wide character has two columns to occupy and a scroll
        // region can have top below bottom.
        Columns = Math.Max(2, columns);
        Rows = Math.Max(2, rows);
        MaxScrollback = maxScrollback;
        _primary = NewScreen();
        _alternate = NewScreen();
        _screen = _primary;
        _tabs = NewTabs(Columns);
        _bottom = Rows - 1;
        _parser = new VtParser(this);
    }

    public void Feed(ReadOnlySpan<byte> data) => _parser.Feed(data);
    public void Feed(string text) => Feed(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// A line by absolute index: scrollback first (oldest at 0), then the visible screen. This
    /// is the numbering the view scrolls and selects in. Caller must hold <see cref="Sync"/> for
    /// the indices to stay valid.
    /// </summary>
    public Line GetLine(int index) => index < _scrollback.Count
        ? _scrollback[(_oldest + index) % _scrollback.Count]
        : _screen[index - _scrollback.Count];

    /// <summary>
    /// Plain text of a range spanning absolute indices. Soft-wrapped rows are joined without a
    /// newline, which is why clipboard round-trips paste as the original long lines.
    /// Caller must hold <see cref="Sync"/>.
    /// </summary>
    public string GetText(int firstLine, int firstCol, int lastLine, int lastCol)
    {
        var sb = new StringBuilder();
        // Clamping to the last absolute line makes a selection past the end stop at the screen's
        // last row.
        lastLine = Math.Min(lastLine, _scrollback.Count + Rows - 1);
        for (int n = firstLine; n <= lastLine; n++)
        {
            var line = GetLine(n);
            int from = n == firstLine ? firstCol : 0;
            // n + 1 exists here because n < lastLine.
            int to = n == lastLine ? lastCol : line.Wrapped ? line.LengthBefore(GetLine(n + 1)) : int.MaxValue;
            var seg = line.GetText(from, to);
            // Wrapped rows keep their trailing blanks, which are real spaces inside one logical
            // line; only the end of a logical line is trimmed.
            if (line.Wrapped && n < lastLine) sb.Append(seg);
            else sb.Append(seg.TrimEnd()).Append(n < lastLine ? "\r\n" : "");
        }
        return sb.ToString();
    }

    /// <summary>The visible screen alone (what the host is showing right now). Caller must hold <see cref="Sync"/>.</summary>
    public string GetScreenText() => string.Join('\n', _screen.Select(l => l.GetText(0, Columns).TrimEnd()))
        .TrimEnd('\n');

    public void Resize(int columns, int rows)
    {
        columns = Math.Max(2, columns);
        rows = Math.Max(2, rows);
        // An unchanged size returns early, so a redundant resize neither reflows nor resets the
        // region and tabs.
        if (columns == Columns && rows == Rows) return;
        int oldRow = CursorRow;
        bool alt = IsAlternateScreen;
        // On the primary screen the cursor lives in _primary; on the alternate it lives in
        // _screen but still belongs to the primary buffer being resized.
        int row = alt ? _savedPrimary.Row : oldRow;
        // The live buffer's cursor is followed through the reflow; the alternate stores its own.
        int col = alt ? _savedPrimary.Col : CursorCol + (_pendingWrap ? 1 : 0);
        Reflow(columns, rows, ref row, ref col);
        // A cursor one past the right edge was mid-wrap; after growing it belongs at the start
        // of the next logical line rather than dragging New content along.
        bool overflow = col >= columns;
        col = Math.Min(col, columns - 1);
        // The alternate buffer is a different program's window and never reflows; it is just
        // resized, anchored near its old cursor.
        _alternate = Fit(_alternate, alt ? Math.Max(0, oldRow - rows + 1) : 0, columns, rows);
        _screen = alt ? _alternate : _primary;
        // While the alternate screen is shown, the reflowed primary cursor is parked in the saved
        // slot, which leaving mode 1049 restores from.
        if (alt) (_savedPrimary.Row, _savedPrimary.Col) = (row, col);
        else _savedPrimary.Row = Math.Min(_savedPrimary.Row, rows - 1);
        CursorRow = alt ? Math.Min(oldRow, rows - 1) : row;
        CursorCol = alt ? Math.Min(CursorCol, columns - 1) : col;
        Columns = columns;
        Rows = rows;
        _top = 0;
        _bottom = rows - 1;
        // Custom tab stops are lost on resize, and the scroll region covers the whole screen
        // again.
        _tabs = NewTabs(columns);
        // Only wrap when the cursor is where the next character actually goes - out at the
        // right margin after printing on the main screen. Mis-stating this turns the next tick
        // into a spurious LF and pushes the whole screen into scrollback.
        _pendingWrap = !alt && overflow && _autoWrap;
    }

    private void Reflow(int columns, int rows, ref int cursorRow, ref int cursorCol)
    {
        int topLine = _scrollback.Count;
        // Only indices below topLine reach the modulo, so an empty scrollback never divides by
        // zero.
        Line At(int index) => index < topLine ? _scrollback[(_oldest + index) % topLine] : _primary[index - topLine];

        int cursorAbs = topLine + cursorRow;
        int last = _primary.Length - 1;
        while (last > cursorRow && _primary[last].UsedLength == 0) last--;

        var lines = new List<Line>(topLine + rows);
        var piece = new List<Cell>();

        int topAtCursor = 0, bottomAtCursor = 0;
        int hadColumn = cursorCol;
        for (int n = 0; n <= topLine + last; n++)
        {
            int end = n;
            while (end < topLine + last && At(end).Wrapped) end++;

            // Rows that were never wrapped and still fit pass through untouched, which keeps
            // ordinary shell output byte-for-byte identical across a resize.
            if (end == n && At(n).UsedLength <= columns)
            {
                if (n == topLine) topAtCursor = lines.Count;
                if (n == cursorAbs) bottomAtCursor = lines.Count;
                lines.Add(At(n));
                continue;
            }

            piece.Clear();
            int from = -1, to = -1;
            for (int i = n; i <= end; i++)
            {
                var old = At(i);
                if (i == topLine) from = piece.Count;
                if (i == cursorAbs) to = piece.Count + cursorCol;
                int used = i < end ? old.LengthBefore(At(i + 1)) : old.UsedLength;
                piece.AddRange(old.Cells.AsSpan(0, used));
            }
            while (piece.Count < to) piece.Add(Cell.Blank);

            for (int offset = 0; ;)
            {
                // The wide-tail step only shortens a take above 1. Each part before the last
                // therefore consumes at least one cell, and the loop always ends.
                int take = Math.Min(columns, piece.Count - offset);
                // Never split a wide character between physical lines.
                if (offset + take < piece.Count && (piece[offset + take].Flags & CellFlags.WideTail) != 0 && take > 1)
                    take--;
                bool lastPart = offset + take >= piece.Count;
                var line = new Line(columns, Cell.Blank) { Wrapped = !lastPart };
                piece.CopyTo(offset, line.Cells, 0, take);
                // from and to are -1 when the screen top or the cursor is not in this group. Since
                // offset is never negative, -1 never matches.
                if (from >= offset && (lastPart || from < offset + take))
                {
                    from = -1;
                    topAtCursor = lines.Count;
                }
                // A cursor exactly at the end of the logical line is matched by the last part
                // through lastPart, so hadColumn can equal columns. Resize reads that as overflow.
                // With 80 columns and 80 cells before the cursor, it lands at column 80 of the
                // single new row.
                if (to >= offset && (lastPart || to < offset + take))
                {
                    hadColumn = to - offset;
                    to = -1;
                    bottomAtCursor = lines.Count;
                }
                lines.Add(line);
                if (lastPart) break;
                offset += take;
            }
            n = end;
        }

        // Keep the cursor on screen while there is room, the way lines scroll up off the bottom.
        // When it is already on the bottom row, growing the window should reveal more history
        // above rather than pin the cursor to the current bottom line with no history shown -
        // the auto-fit case widens first, when the cursor sits near the top, and clamping to
        // that would strand the screen on one line of a much wider view.
        topAtCursor = cursorRow == _primary.Length - 1 && !KeepTopOnResize
            ? Math.Max(0, bottomAtCursor - rows + 1)
            : Math.Max(topAtCursor, bottomAtCursor - rows + 1);
        // Both branches above keep the cursor inside the window. With 24 rows and the cursor on
        // logical row 100, topAtCursor is at least 77, so the cursor ends on row 23. Rows before
        // start exceed MaxScrollback and are discarded: a cap of 1000 with topAtCursor 1500 drops
        // rows 0-499.
        int start = Math.Max(0, topAtCursor - MaxScrollback);
        _scrollback.Clear();
        _oldest = 0;
        for (int i = start; i < topAtCursor; i++)
        {
            lines[i].Trim();
            _scrollback.Add(lines[i]);
        }
        if (MaxScrollback > 0) DroppedLines += start;

        _primary = Fit(lines.Skip(topAtCursor).Take(rows).ToArray(), 0, columns, rows);
        // topAtCursor is at least bottomAtCursor - rows + 1, so this row always falls inside the
        // new screen.
        cursorRow = bottomAtCursor - topAtCursor;
        cursorCol = hadColumn;
    }

    private static Line[] Fit(Line[] source, int skip, int columns, int rows)
    {
        var screen = new Line[rows];
        for (int i = 0; i < rows; i++)
        {
            // Source lines are reused and resized in place, and missing rows become blanks.
            screen[i] = i + skip < source.Length ? source[i + skip] : new Line(columns, Cell.Blank);
            screen[i].Resize(columns);
        }
        return screen;
    }
    private Line[] NewScreen() => Enumerable.Range(0, Rows).Select(_ => new Line(Columns, Cell.Blank)).ToArray();
    /// <summary>
    /// Tab stops fall every 8 columns, starting at column 0.
    /// </summary>
    private static bool[] NewTabs(int columns) => Enumerable.Range(0, columns).Select(i => i % 8 == 0).ToArray();

    /// <summary>Cell used when erasing: keeps only the background the program has selected (xterm "back color erase").</summary>
    private Cell Eraser => Cell.Blank with { Bg = _pen.Bg };

    private void PushScrollback(Line line)
    {
        // A cap of 0 keeps no history, and the line is simply discarded.
        if (MaxScrollback == 0) return;
        line.Trim();
        // Once full, the list is a ring, and _oldest is both the slot overwritten next and
        // absolute index 0. With a cap of 3, a fourth push replaces slot 0 and sets _oldest to 1,
        // so GetLine(0) reads slot 1.
        if (_scrollback.Count < MaxScrollback) _scrollback.Add(line);
        else
        {
            _scrollback[_oldest] = line;
            _oldest = (_oldest + 1) % MaxScrollback;
            DroppedLines++;
        }
    }

    void IVtHandler.Print(int rune) => Put(rune);

    private void Put(int rune)
    {
        // LineDrawing holds one UTF-16 char for each code from 0x60 to 0x7e, 31 in all, indexed by
        // rune - 0x60.
        if ((_useG1 ? _g1Graphics : _g0Graphics) && rune is >= 0x60 and <= 0x7e)
            rune = LineDrawing[rune - 0x60];

        int width = CharWidth.Of(rune);
        if (width == 0) return; // combining marks are dropped

        // A wide character cannot start in the last column. It wraps first or, without autowrap,
        // moves back to Columns - 2 so both halves fit.
        if (_pendingWrap || (width == 2 && CursorCol == Columns - 1))
        {
            if (_autoWrap)
            {
                // Marking the row as soft-wrapped is what lets GetText join it and Reflow rejoin
                // it.
                _screen[CursorRow].Wrapped = true;
                CursorCol = 0;
                LineFeed();
            }
            else if (width == 2) CursorCol = Columns - 2;
            _pendingWrap = false;
        }

        var line = _screen[CursorRow];
        if (_insert) InsertCells(width);
        // Overwriting one half of a wide character would leave the other half orphaned, so its
        // partner is blanked first.
        ClearWide(line, CursorCol);
        line.Cells[CursorCol] = _pen with { Rune = rune, Flags = _pen.Flags | (width == 2 ? CellFlags.Wide : 0) };
        if (width == 2)
        {
            ClearWide(line, CursorCol + 1);
            line.Cells[CursorCol + 1] = _pen with { Rune = ' ', Flags = _pen.Flags | CellFlags.WideTail };
        }
        line.Touch();
        _lastRune = rune;

        // The cursor stays on the last column with a wrap pending, so the next printable wraps,
        // while CR or a cursor move cancels the wrap. Without autowrap, further text overwrites
        // the last column.
        if (CursorCol + width >= Columns) { CursorCol = Columns - 1; _pendingWrap = _autoWrap; }
        else CursorCol += width;
    }

    /// <summary>Blank out the other half of any wide character about to be overwritten at <paramref name="col"/>.</summary>
    private static void ClearWide(Line line, int col)
    {
        var flags = line.Cells[col].Flags;
        if ((flags & CellFlags.WideTail) != 0 && col > 0 && (line.Cells[col - 1].Flags & CellFlags.Wide) != 0)
            line.Cells[col - 1] = Cell.Blank;
        if ((flags & CellFlags.Wide) != 0 && col + 1 < line.Cells.Length)
            line.Cells[col + 1] = Cell.Blank;
    }

    void IVtHandler.Control(char c)
    {
        switch (c)
        {
            case '\a': Bell?.Invoke(); break;
            case '\b': MoveTo(CursorRow, CursorCol - 1); break;
            case '\t': Tab(1); break;
            case '\n' or '\v' or '\f': _pendingWrap = false; LineFeed(); break;
            case '\r': CursorCol = 0; _pendingWrap = false; break;
            case '\x0e': _useG1 = true; break;
            case '\x0f': _useG1 = false; break;
        }
    }

    void IVtHandler.Escape(char intermediate, char final)
    {
        if (intermediate == '#')
        {
            if (final == '8') // DEC screen alignment test
                foreach (var line in _screen) line.Fill(0, Columns, Cell.Blank with { Rune = 'E' });
            return;
        }
        if (intermediate == '(') { _g0Graphics = final == '0'; return; }
        if (intermediate == ')') { _g1Graphics = final == '0'; return; }
        if (intermediate != 0) return;
        switch (final)
        {
            case '7': SaveCursor(); break;
            case '8': RestoreCursor(); break;
            case 'D': _pendingWrap = false; LineFeed(); break;
            case 'E': CursorCol = 0; _pendingWrap = false; LineFeed(); break;
            case 'H': _tabs[CursorCol] = true; break;
            case 'M': // reverse index: up one, scrolling the region when it is already at the top
                _pendingWrap = false;
                if (CursorRow == _top) ScrollDown(_top, 1);
                else if (CursorRow > 0) CursorRow--;
                break;
            case 'c': Reset(); break;
        }
    }

    void IVtHandler.Osc(string text)
    {
        int split = text.IndexOf(';');
        // split <= 0 rejects text with no ';' and an empty selector. Controls are stripped and the
        // title is capped at 256 chars before the event sees it.
        if (split <= 0 || text[..split] is not ("0" or "2")) return; // 0 = title+icon, 2 = title
        var title = new string(text[(split + 1)..].Where(c => !char.IsControl(c)).Take(256).ToArray());
        Title = title;
        TitleChanged?.Invoke(title);
    }

    void IVtHandler.Csi(char prefix, char intermediate, char final, IReadOnlyList<int[]> p)
    {
        // int[] param helpers: lead subparameter value, CSI params are counts so 0/missing -> fallback
        int P(int i, int fallback = 1) => i < p.Count && p[i][0] > 0 ? p[i][0] : fallback;
        int Param(int i = 0) => i < p.Count && p[i][0] > 0 ? p[i][0] : 0; // for mode numbers where 0 is meaningful

        if (prefix == '?')
        {
            if (final is 'h' or 'l')
                foreach (var mode in p) SetPrivateMode(mode[0], final == 'h');
            else if (final == 'J') EraseDisplay(Param()); // selective; erase fully
            else if (final == 'K') EraseLine(Param());
            return;
        }
        if (prefix == '>')
        {
            // Device attributes as a VT220 with color: advertise ourselves and stop. Anything
            // else (kitty keyboard flags '>1u' legacy xterm resources '>0q') has no meaning
            // here and must never reach the default branch or it would echo as stray text.
            if (final == 'c' && Param() == 0) Send("\x1b[>0;10;0c");
            return;
        }
        if (prefix != 0) return;

        if (intermediate == ' ' && final == 'q')
        {
            // Values above 6 clamp to 6, and a missing or 0 parameter selects the default style.
            CursorStyle = Math.Min(P(0, 0), 6);
            return;
        }
        if (intermediate == '!' && final == 'p') { SoftReset(); return; }
        if (intermediate != 0) return;

        switch (final)
        {
            // CUU and CPL stop at the top margin only when the cursor starts at or below it; from
            // above the region they stop at row 0. With region 5-20, CSI 8 A from row 10 lands on
            // row 5.
            case 'A': MoveTo(Math.Max(CursorRow >= _top ? _top : 0, CursorRow - P(0)), CursorCol); break;
            case 'B' or 'e': MoveTo(Math.Min(CursorRow <= _bottom ? _bottom : Rows - 1, CursorRow + P(0)), CursorCol); break;
            case 'C' or 'a': MoveTo(CursorRow, CursorCol + P(0)); break;
            case 'D': MoveTo(CursorRow, CursorCol - P(0)); break;
            case 'E': MoveTo(Math.Min(CursorRow <= _bottom ? _bottom : Rows - 1, CursorRow + P(0)), 0); break;
            case 'F': MoveTo(Math.Max(CursorRow >= _top ? _top : 0, CursorRow - P(0)), 0); break;
            case 'G' or '`': MoveTo(CursorRow, P(0) - 1); break;
            case 'd': MoveAbsolute(P(0) - 1, CursorCol); break;
            case 'H' or 'f': MoveAbsolute(P(0) - 1, P(1) - 1); break;
            case 'I': Tab(P(0)); break;
            case 'Z': Tab(-P(0)); break;
            case 'J': EraseDisplay(Param()); break;
            case 'K': EraseLine(Param()); break;
            case 'L' when InRegion: ScrollDown(CursorRow, P(0)); break;
            case 'M' when InRegion: ScrollUp(CursorRow, P(0), keep: false); break;
            case 'S': ScrollUp(_top, P(0), keep: true); break;
            case 'T': ScrollDown(_top, P(0)); break;
            case '@': InsertCells(P(0)); break;
            case 'P': DeleteCells(P(0)); break;
            case 'X': _screen[CursorRow].Fill(CursorCol, CursorCol + P(0), Eraser); break;
            case 'b':
                if (_lastRune == 0) break;
                // Repetition is capped at one screen width. _lastRune is 0 only before the first
                // printed character.
                for (int r = Math.Min(P(0), Columns); r > 0; r--) Put(_lastRune);
                break;
            case 'c':
                if (Param() != 0) break;
                // VT220 with ANSI color: what every terminal answers, and what applications
                // gate escape sequences (colors, alternate screen) on actually seeing.
                Send("\x1b[?62;22c");
                break;
            case 'g' when Param() is 3: Array.Clear(_tabs); break;
            case 'g' when Param() == 0: _tabs[CursorCol] = false; break;
            // The when guard covers both h and l, so only mode 4 (insert) is handled.
            case 'h' or 'l' when Param() == 4: _insert = final == 'h'; break;
            case 'm': Sgr(p); break;
            case 'n' when Param() == 5: Send("\x1b[0n"); break;
            // Reports are 1-based and, in origin mode, relative to the region top. Cursor row 7
            // with region top 5 reports row 3.
            case 'n' when Param() == 6: Send($"\x1b[{CursorRow + 1 - (_origin ? _top : 0)};{CursorCol + 1}R"); break;
            case 'r':
            {
                // Bottom defaults to the last row: programs that only set the top expect the
                // region to run to the bottom, not stay pinned to where it was before.
                int top = P(0) - 1, bottom = Math.Min(P(1, Rows), Rows) - 1;
                // A region of fewer than two rows is ignored, and the cursor stays where it is.
                if (top >= bottom) break;
                (_top, _bottom) = (top, bottom);
                // Setting a region homes the cursor, to the region top when origin mode is on.
                MoveAbsolute(0, 0);
                break;
            }
            case 's': SaveCursor(); break;
            case 'u': RestoreCursor(); break;
        }
    }

    private bool InRegion => CursorRow >= _top && CursorRow <= _bottom;
    private void Send(string reply) => Reply?.Invoke(Encoding.ASCII.GetBytes(reply));

    private void MoveTo(int row, int col)
    {
        CursorRow = Math.Clamp(row, 0, Rows - 1);
        CursorCol = Math.Clamp(col, 0, Columns - 1);
        _pendingWrap = false;
    }

    private void MoveAbsolute(int row, int col)
    {
        if (_origin) row = Math.Min(row + _top, _bottom);
        MoveTo(row, col);
    }

    private void Tab(int count)
    {
        int step = Math.Sign(count), col = CursorCol;
        for (int n = Math.Min(Math.Abs(count), Columns); n > 0; n--)
        {
            // The cursor stops at the first or last column even without a tab stop there, and
            // count is capped at Columns.
            do col += step; while (col > 0 && col < Columns - 1 && !_tabs[col]);
        }
        MoveTo(CursorRow, col);
    }

    private void LineFeed()
    {
        // Below the region, the cursor moves down until the last row and then stays; only the
        // region's bottom row scrolls.
        if (CursorRow == _bottom) ScrollUp(_top, 1, keep: true);
        else if (CursorRow < Rows - 1) CursorRow++;
    }

    /// <summary>
    /// Scroll the region up; lines leaving the <em>whole</em> screen (not the alternate buffer,
    /// not a partial region) go to scrollback, which is where "copy whole buffer" gets its history from.
    /// </summary>
    private void ScrollUp(int top, int count, bool keep)
    {
        // Capping at the region height keeps a large CSI S from pushing a flood of blank lines
        // into scrollback.
        count = Math.Min(count, _bottom - top + 1);
        for (int i = 0; i < count; i++)
        {
            // The line object itself moves into scrollback, and a fresh line takes the bottom
            // slot, so scrollback and screen do not share a Line.
            if (keep && top == 0 && !IsAlternateScreen) PushScrollback(_screen[0]);
            Array.Copy(_screen, top + 1, _screen, top, _bottom - top);
            _screen[_bottom] = new Line(Columns, Eraser);
        }
    }

    private void ScrollDown(int top, int count)
    {
        count = Math.Min(count, _bottom - top + 1);
        for (int i = 0; i < count; i++)
        {
            Array.Copy(_screen, top, _screen, top + 1, _bottom - top);
            _screen[top] = new Line(Columns, Eraser);
        }
    }

    private void InsertCells(int count)
    {
        var line = _screen[CursorRow];
        count = Math.Min(count, Columns - CursorCol);
        Array.Copy(line.Cells, CursorCol, line.Cells, CursorCol + count, Columns - CursorCol - count);
        line.Fill(CursorCol, CursorCol + count, Eraser);
    }

    private void DeleteCells(int count)
    {
        var line = _screen[CursorRow];
        count = Math.Min(count, Columns - CursorCol);
        Array.Copy(line.Cells, CursorCol + count, line.Cells, CursorCol, Columns - CursorCol - count);
        line.Fill(Columns - count, Columns, Eraser);
        _pendingWrap = false;
    }

    private void EraseLine(int mode)
    {
        var line = _screen[CursorRow];
        switch (mode)
        {
            case 0: line.Fill(CursorCol, Columns, Eraser); break;
            case 1: line.Fill(0, CursorCol + 1, Eraser); break;
            case 2: line.Fill(0, Columns, Eraser); break;
        }
        if (mode != 1) line.Wrapped = false; // a wiped tail no longer flows into the next line
    }

    private void EraseDisplay(int mode)
    {
        if (mode == 3) // erase scrollback (clear -x)
        {
            // Cleared lines count as dropped, so absolute indices held by the view shift with the
            // removal.
            DroppedLines += _scrollback.Count; _scrollback.Clear(); _oldest = 0; return;
        }
        if (mode > 3) return;
        // For modes 0 and 1, whole rows strictly below or above the cursor are blanked here, and
        // the cursor row is then partly erased by EraseLine. Mode 2 blanks every row.
        int from = mode == 0 ? CursorRow + 1 : 0;
        int to = mode == 1 ? CursorRow : Rows;
        for (int row = from; row < to; row++)
        {
            _screen[row].Fill(0, Columns, Eraser);
            _screen[row].Wrapped = false;
        }
        if (mode is 0 or 1) EraseLine(mode);
    }

    private sealed class Saved
    {
        public int Row, Col;
        public Cell Pen = Cell.Blank;
        public bool Origin, G0Graphics, G1Graphics, UseG1;
    }
    private Saved _savedPrimary = new(), _savedAlternate = new();

    private void SaveCursor()
    {
        var saved = new Saved { Row = CursorRow, Col = CursorCol, Pen = _pen,
            Origin = _origin, G0Graphics = _g0Graphics, G1Graphics = _g1Graphics, UseG1 = _useG1 };
        if (IsAlternateScreen) _savedAlternate = saved; else _savedPrimary = saved;
    }

    private void RestoreCursor()
    {
        var s = IsAlternateScreen ? _savedAlternate : _savedPrimary;
        _pen = s.Pen;
        (_origin, _g0Graphics, _g1Graphics, _useG1) = (s.Origin, s.G0Graphics, s.G1Graphics, s.UseG1);
        MoveTo(s.Row, s.Col);
    }

    private void SetPrivateMode(int mode, bool on)
    {
        switch (mode)
        {
            case 1: ApplicationCursorKeys = on; break;
            case 6: _origin = on; MoveAbsolute(0, 0); break;
            case 7: _autoWrap = on; _pendingWrap = false; break;
            case 25: CursorVisible = on; break;
            case 1048: if (on) SaveCursor(); else RestoreCursor(); break;
            case 47 or 1047: SwitchScreen(on); break;
            case 1049:
                // A repeated set or reset is ignored, so a second enable cannot overwrite the
                // saved primary cursor.
                if (on == IsAlternateScreen) break;
                // Saving before the switch and restoring after switching back means both steps use
                // the primary's saved slot.
                if (on) SaveCursor();
                SwitchScreen(on);
                if (!on) RestoreCursor();
                break;
            case 2004: BracketedPaste = on; break;
        }
    }

    private void SwitchScreen(bool alternate)
    {
        if (alternate == IsAlternateScreen) return;
        _screen = alternate ? _alternate : _primary;
        // The alternate screen is blanked on every entry, while the primary keeps its content for
        // the return.
        if (alternate) foreach (var line in _alternate) line.Fill(0, Columns, Cell.Blank);
        _pendingWrap = false;
    }

    private void SoftReset()
    {
        _pen = Cell.Blank;
        _origin = _insert = _g0Graphics = _g1Graphics = _useG1 = _pendingWrap = false;
        _autoWrap = CursorVisible = true;
        ApplicationCursorKeys = false;
        CursorStyle = 0;
        (_top, _bottom) = (0, Rows - 1);
        // Soft reset also forgets both saved cursors, so a later restore goes home with a blank
        // pen.
        _savedPrimary = new Saved();
        _savedAlternate = new Saved();
    }

    private void Reset()
    {
        SoftReset();
        BracketedPaste = false;
        _screen = _primary;
        _tabs = NewTabs(Columns);
        // Only the primary screen is cleared; scrollback and the title survive a full reset.
        foreach (var line in _primary) line.Fill(0, Columns, Cell.Blank);
        MoveTo(0, 0);
    }

    private void Sgr(IReadOnlyList<int[]> p)
    {
        for (int i = 0; i < p.Count; i++)
        {
            // A negative value acts as 0 and resets the pen.
            int code = Math.Max(0, p[i][0]);
            switch (code)
            {
                case 0: _pen = Cell.Blank; break;
                case 1: _pen.Flags |= CellFlags.Bold; break;
                case 2: _pen.Flags |= CellFlags.Dim; break;
                case 3: _pen.Flags |= CellFlags.Italic; break;
                case 4: // plain underline only; subparameter 0 turns it off
                    if (p[i].Length > 1 && p[i][1] == 0) _pen.Flags &= ~CellFlags.Underline;
                    else _pen.Flags |= CellFlags.Underline;
                    break;
                case 5 or 6: _pen.Flags |= CellFlags.Blink; break;
                case 7: _pen.Flags |= CellFlags.Inverse; break;
                case 8: _pen.Flags |= CellFlags.Hidden; break;
                case 9: _pen.Flags |= CellFlags.Strike; break;
                case 21: _pen.Flags |= CellFlags.Underline; break;
                case 22: _pen.Flags &= ~(CellFlags.Bold | CellFlags.Dim); break;
                case 23: _pen.Flags &= ~CellFlags.Italic; break;
                case 24: _pen.Flags &= ~CellFlags.Underline; break;
                case 25: _pen.Flags &= ~CellFlags.Blink; break;
                case 27: _pen.Flags &= ~CellFlags.Inverse; break;
                case 28: _pen.Flags &= ~CellFlags.Hidden; break;
                case 29: _pen.Flags &= ~CellFlags.Strike; break;
                case >= 30 and <= 37: _pen.Fg = TermColor.Indexed(code - 30); break;
                case 39: _pen.Fg = TermColor.Default; break;
                case >= 40 and <= 47: _pen.Bg = TermColor.Indexed(code - 40); break;
                case 49: _pen.Bg = TermColor.Default; break;
                case >= 90 and <= 97: _pen.Fg = TermColor.Indexed(code - 90 + 8); break;
                case >= 100 and <= 107: _pen.Bg = TermColor.Indexed(code - 100 + 8); break;
                case 38: if (ExtendedColor(p, ref i) is { } fg) _pen.Fg = fg; break;
                case 48: if (ExtendedColor(p, ref i) is { } bg) _pen.Bg = bg; break;
                case 58: ExtendedColor(p, ref i); break; // underline color: read and ignored to stay in sync
            }
        }
    }

    /// <summary>
    /// Parse the tail of an SGR 38/48 color. Both spellings occur in the wild: subparameters
    /// (<c>38:5:n</c>) with colon tokens, and the semicolon form a host echoes back as
    /// <c>\e[38;2;r;g;bm</c>.
    /// </summary>
    private static TermColor? ExtendedColor(IReadOnlyList<int[]> p, ref int i)
    {
        var lead = p[i];
        if (lead.Length > 1)
        {
            if (lead[1] == 5 && lead.Length >= 3) return TermColor.Indexed(Math.Clamp(lead[2], 0, 255));
            // The colon form may carry a color-space id before r, g, b, so 38:2:0:10:20:30 gives
            // 10,20,30. Only the lead token is consumed, and the parameters after it are still
            // read.
            if (lead[1] == 2 && lead.Length >= 5)
                return Rgb(lead[^3], lead[^2], lead[^1]); // tolerate the optional color-space id
            return null;
        }
        // The semicolon form consumes its arguments by advancing i, so the SGR loop resumes after
        // them. 38;5;196;1 sets color 196, then bold.
        if (i + 2 < p.Count && p[i + 1][0] == 5)
        {
            i += 2;
            return TermColor.Indexed(Math.Clamp(p[i][0], 0, 255));
        }
        if (i + 4 < p.Count && p[i + 1][0] == 2)
        {
            i += 4;
            return Rgb(p[i - 2][0], p[i - 1][0], p[i][0]);
        }
        // A truncated 38;2;255 ends the SGR loop here instead of applying 2 and 255 as attributes.
        i = p.Count; // malformed; stop here rather than reinterpret
        return null;
    }

    internal static TermColor Rgb(int r, int g, int b)
    {
        static int C(int v) => Math.Clamp(v, 0, 255);
        return TermColor.Rgb(C(r), C(g), C(b));
    }

    /// <summary>DEC special graphics (G0/G1 = '0'), the box-drawing set full-screen TUIs used before UTF-8.</summary>
    private const string LineDrawing = "◆▒␉␌␍␊°±␤␋┘┐┌└┼⎺⎻─⎼⎽├┤┴┬│≤≥π≠£·";
}
