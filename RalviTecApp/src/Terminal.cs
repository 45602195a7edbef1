/*
 * Shows a terminal emulator's grid in a WPF element and turns keyboard, mouse and clipboard
 * actions into terminal input. Every read or resize of the emulator happens under its Sync lock.
 * Painting runs on CompositionTarget frames only while _dirty is set, and each screen row is a
 * cached DrawingVisual that is redrawn only when its line object, version or selection span
 * changes. Typed input is encoded separately for each control in Targets and then for this one,
 * and each of them raises Input. Selection positions are absolute line numbers (dropped lines plus
 * emulator index), so they stay on the same text as output scrolls.
 */
using System.Runtime;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RalviTec.Core.Terminal;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using Terminal = RalviTec.Core.Terminal.TerminalEmulator;

namespace RalviTec.App;

public sealed class TerminalControl : FrameworkElement

{

/// <summary>
/// Frozen brushes shared by all instances and keyed by color; Brush wipes the cache once it holds
/// more than 4096 entries.
/// </summary>
static readonly Dictionary<Color, SolidColorBrush> Brushes = new();
static double _fontSize = 14;

/// <summary>
/// Starts at 80 by 24; UpdateGrid resizes it to fit once the font is known.
/// </summary>
readonly Terminal _terminal = new(80, 24, 100000);
readonly List<Row> _rows = new();
readonly DrawingVisual _cursor = new();
readonly VisualCollection _visuals;
/// <summary>
/// Indexed by style bits: bit 1 is bold and bit 2 is italic, so 0 is regular, 1 bold, 2 italic and
/// 3 bold italic.
/// </summary>
readonly GlyphTypeface[] _faces = new GlyphTypeface[4];
FontFamily _family = new("Consolas");
TerminalColors _colors = TerminalColors.Current;

/// <summary>
/// Cell metrics are in device-independent units snapped to whole device pixels; _cellW stays 0
/// until LoadFont runs, and that zero is the "not ready" guard.
/// </summary>
double _cellW, _cellH, _baseline;
float _dip = 1;

/// <summary>Lines scrolled back into history; 0 = showing the live display.</summary>
int _scroll;
/// <summary>
/// Dropped plus scrollback count seen on the previous frame, so OnFrame can shift _scroll by the
/// number of lines added since then.
/// </summary>
long _lastTotal;
/// <summary>Wheel delta not yet turned into whole lines, so small touchpad steps add up.</summary>
int _wheel;

/// <summary>
/// Anchor and moving end of a mouse selection, in absolute line numbers; they may be in either
/// order.
/// </summary>
Pos? _selStart;
Pos? _selEnd;

/// <summary>Set when the display needs repainting on the next frame.</summary>
volatile bool _dirty = true;

/// <summary>Further terminals that receive the same typed input.</summary>
public Func<IReadOnlyList<TerminalControl>> Targets { get; set; } = () => Array.Empty<TerminalControl>();

/// <summary>Terminal type used to encode keys.</summary>
public string TerminalType { get; set; } = "xterm-256color";

/// <summary>The emulator behind this display.</summary>
public Terminal Terminal => _terminal;
public event Action<string>? Input;
public event Action<int, int>? GridResized;
static event Action? FontSizeChanged;

/// <summary>
/// The cursor visual is added first and rows are always inserted before it, so the cursor stays
/// last and is drawn on top.
/// </summary>
public TerminalControl()
{
	_visuals = new VisualCollection(this);
	_visuals.Add(_cursor);

	Focusable = true;
	FocusVisualStyle = null;
	ClipToBounds = true;
	Cursor = Cursors.IBeam;
	InputMethod.SetIsInputMethodEnabled(this, true);
	// Static events hold a reference to each subscriber, so the handlers are attached on Loaded
	// and detached on Unloaded.
	Loaded += (_, _) =>
	{
		ApplyColors();
		LoadFont();
		CompositionTarget.Rendering += OnFrame;
		Theme.Changed += ApplyColors;
		FontSizeChanged += LoadFont;
	};
	Unloaded += (_, _) =>
	{
		CompositionTarget.Rendering -= OnFrame;
		Theme.Changed -= ApplyColors;
		FontSizeChanged -= LoadFont;
	};
	// The cursor is drawn hollow without focus and filled with it, so focus changes need a
	// repaint.
	GotKeyboardFocus += (_, _) => Invalidate();
	LostKeyboardFocus += (_, _) => Invalidate();
}

/// <summary>Changes the font size for all open terminals.</summary>
public static void SetFontSize(double size)
{
	// Each loaded control is subscribed to FontSizeChanged and reloads its font and grid.
	_fontSize = size;
	FontSizeChanged?.Invoke();
}

void ApplyColors()
{
	_colors = TerminalColors.Current;
	InvalidateVisual();
	// Cached rows keep their old colors, so all of them are marked stale; InvalidateVisual
	// repaints the background drawn in OnRender.
	RedrawAll();
}

/// <summary>Requests a display update.</summary>
public void Invalidate() => _dirty = true;

/// <summary>Display visual count.</summary>
protected override int VisualChildrenCount => _visuals.Count;

/// <summary>Gets a display visual child.</summary>

protected override Visual GetVisualChild(int index) => _visuals[index];

#region Font and grid

/// <summary>
/// Tries each family in turn and keeps the first whose four styles all resolve to a glyph typeface
/// whose family names include the requested name. If none match, the faces from the last family
/// tried remain.
/// </summary>
void LoadFont()
{
	_dip = (float)VisualTreeHelper.GetDpi(this).PixelsPerDip;

	foreach (var name in new[] { "Cascadia Mono", "Consolas", "Courier New" })
	{
		_family = new FontFamily(name);
		var ok = true;
		for (int i = 0; i < 4; i++)
		{
			var tf = new Typeface(_family, (i & 2) != 0 ? FontStyles.Italic : FontStyles.Normal,
				(i & 1) != 0 ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
			GlyphTypeface gtf;
			ok &= tf.TryGetGlyphTypeface(out gtf) && gtf.FamilyNames.Values.Contains(name);
			_faces[i] = gtf;
		}
		if (ok)
			break;
	}

	// Cell width is the advance of '0'. For example, an advance of 0.55 em at size 14 and 1.25
	// pixels per DIP gives 9.625, rounded to 10 device pixels, which is 8 DIP.
	_cellW = Math.Round(_faces[0].AdvanceWidths[_faces[0].CharacterToGlyphMap['0']] * _fontSize * _dip) / _dip;
	// Height is rounded up, so a cell is never shorter than the font's line height.
	_cellH = Math.Ceiling(_faces[0].Height * _fontSize * _dip) / _dip;
	_baseline = Math.Round(_faces[0].Baseline * _fontSize * _dip) / _dip;

	UpdateGrid();
	RedrawAll();
}

protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
{
	base.OnDpiChanged(oldDpi, newDpi);
	if (IsLoaded)
		LoadFont();
}

protected override void OnRenderSizeChanged(SizeChangedInfo info)
{
	base.OnRenderSizeChanged(info);
	// Until LoadFont has set the cell size there is no grid to compute.
	if (_cellW > 0)
		UpdateGrid();
}

void UpdateGrid()
{
	// Sizes under 20 in either direction leave the current grid unchanged.
	if (ActualWidth < 20 || ActualHeight < 20)
		return;
	// Whole cells only: 805 DIP at 8 DIP per cell gives 100 columns, with a minimum of 2.
	int cols = Math.Max(2, (int)(ActualWidth / _cellW));
	int rows = Math.Max(2, (int)(ActualHeight / _cellH));
	lock (_terminal.Sync)
	{
		// An unchanged grid returns early, so GridResized fires only on a real change.
		if (cols == _terminal.Columns && rows == _terminal.Rows)
			return;
		_terminal.Resize(cols, rows);
	}
	ClearSelection();
	Invalidate();
	GridResized?.Invoke(cols, rows);
}

void RedrawAll()
{
	// A version of -1 fails the comparison in OnFrame, so every row redraws on the next frame.
	foreach (var r in _rows)
		r.Version = -1;
	Invalidate();
}
#endregion
#region Rendering

/// <summary>Draws a terminal display frame.</summary>
protected override void OnRender(DrawingContext dc)
{
	// Only the background is painted here; rows and the cursor are child visuals.
	dc.DrawRectangle(Brush(_colors.Background), null, new Rect(RenderSize));
}

/// <summary>Draws visible terminal lines.</summary>
void OnFrame(object? sender, EventArgs e)
{
	if (!_dirty || _cellW == 0 || !IsVisible)
		return;
	// The flag is cleared before drawing, so an Invalidate that arrives during the draw schedules
	// another frame.
	_dirty = false;

	lock (_terminal.Sync)
	{
		// Line count gets adjusted to the display grid.
		while (_rows.Count < _terminal.Rows)
		{
			var r = new Row();
			_rows.Add(r);
			// Inserted before the last visual, which is the cursor.
			_visuals.Insert(_visuals.Count - 1, r);
		}
		while (_rows.Count > _terminal.Rows)
		{
			_visuals.Remove(_rows[^1]);
			_rows.RemoveAt(_rows.Count - 1);
		}

		long total = _terminal.DroppedLines + _terminal.ScrollbackCount;
		// While scrolled back, the view moves by the number of lines added since the last frame.
		// For example, with scroll 10 and 3 new lines it becomes 13 and shows the same text; the
		// cap keeps the int cast in range.
		if (_scroll > 0)
			_scroll += (int)Math.Min(int.MaxValue / 2, total - _lastTotal);
		_scroll = Math.Clamp(_scroll, 0, _terminal.ScrollbackCount);
		_lastTotal = total;

		// Emulator index of the top shown line; with scroll 0 this is ScrollbackCount, the first
		// live screen row.
		int origin = _terminal.ScrollbackCount - _scroll;
		for (int i = 0; i < _rows.Count; i++)
		{
			var line = _terminal.GetLine(origin + i);
			var (selFrom, selTo) = SelectionOn(_terminal.DroppedLines + origin + i);
			var row = _rows[i];

			if (!ReferenceEquals(row.Line, line) || row.Version != line.Version
				|| row.SelFrom != selFrom || row.SelTo != selTo)
			{
				row.Line = line;
				row.Version = line.Version;
				row.SelFrom = selFrom;
				row.SelTo = selTo;
				// The offset is set on every redraw because a row's position can follow a grid
				// change.
				row.Offset = new Vector(0, i * _cellH);

				using var rowDc = row.RenderOpen();
				DrawLine(rowDc, line, selFrom, selTo);
			}
		}

		DrawCursor();
	}
}

void DrawCursor()
{
	using var dc = _cursor.RenderOpen();
	// The cursor moves down as the view scrolls back. With 24 rows, cursor row 20 and scroll 5, y
	// is 25 and nothing is drawn.
	int y = _terminal.CursorRow + _scroll;
	if (!_terminal.CursorVisible || y >= _terminal.Rows)
		return;

	double x = _terminal.CursorCol * _cellW;
	double top = y * _cellH;
	double pen = 1f / _dip;
	var brush = Brush(_colors.Cursor);

	if (!IsKeyboardFocused)
	{
		// The rectangle is inset by half the one-device-pixel pen so the stroke stays inside the
		// cell.
		dc.DrawRectangle(null, new Pen(brush, pen), new Rect(x + pen / 2, top + pen / 2, _cellW - pen, _cellH - pen));
		return;
	}

	// Styles 3 and 4 draw a 2-DIP underline and 5 and 6 a 2-DIP bar; any other value draws a block
	// that repeats the cell's character in the background color.
	switch (_terminal.CursorStyle)
	{
		case 3 or 4:
			dc.DrawRectangle(brush, null, new Rect(x, top + _cellH - 2, _cellW, 2));
			break;
		case 5 or 6:
			dc.DrawRectangle(brush, null, new Rect(x, top, 2, _cellH));
			break;
		default:
			dc.DrawRectangle(brush, null, new Rect(x, top, _cellW, _cellH));
			var cell = _terminal.GetLine(_terminal.ScrollbackCount + _terminal.CursorRow).Cells[_terminal.CursorCol];
			// DrawText positions text relative to a row's top, so the cursor drawing is shifted
			// down to the cursor's row.
			dc.PushTransform(new TranslateTransform(0, top));
			DrawText(dc, new[] { cell }, 0, 1, x, Brush(_colors.Background), cell.Flags);
			dc.Pop();
			break;
	}
}

/// <summary>
/// Groups neighbouring cells with equal colors and flags into runs. Each run gets a background only
/// if it differs from the default, then its text, underline and strike. For example, "ab" in red
/// followed by "cd" in default color makes two runs.
/// </summary>
void DrawLine(DrawingContext dc, Line line, int selFrom, int selTo)
{
	var cells = line.Cells;
	for (int start = 0; start < cells.Length;)
	{
		var (fg, bg, flags) = Attrs(start);
		int end = start + 1;
		while (end < cells.Length && Attrs(end) == (fg, bg, flags))
			end++;
		double x = start * _cellW;
		double w = (end - start) * _cellW;

		if (bg != _colors.Background)
			dc.DrawRectangle(Brush(bg), null, new Rect(x, 0, w, _cellH));

		if ((flags & CellFlags.Hidden) == 0)
		{
			var brush = Brush(fg);
			DrawText(dc, cells, start, end, x, brush, flags);
			// Line thickness is at least one device pixel: at 1.5 pixels per DIP, round(1.5) is 2,
			// which is 1.33 DIP, or 2 pixels.
			double bar = Math.Max(1, Math.Round(_dip)) / _dip;
			if ((flags & CellFlags.Underline) != 0)
				dc.DrawRectangle(brush, null, new Rect(x, _baseline + bar, w, bar));
			if ((flags & CellFlags.Strike) != 0)
				dc.DrawRectangle(brush, null, new Rect(x, Math.Round(_baseline * 0.68 * _dip) / _dip, w, bar));
		}
		start = end;
	}

	// Colors and drawn flags of one cell; equal neighbours share a run.
	(Color fg, Color bg, CellFlags flags) Attrs(int i)
	{
		var c = cells[i];
		// Blink and Wide are never drawn, so they are masked out to avoid splitting runs
		// of cells that look the same.
		var flags = c.Flags & ~(CellFlags.Blink | CellFlags.Wide);
		bool bold = (flags & CellFlags.Bold) != 0;
		// Only the foreground gets the bold brightening in Resolve.
		var fg = Resolve(c.Fg, _colors.Foreground, bold);
		var bg = Resolve(c.Bg, _colors.Background, false);
		if ((flags & CellFlags.Inverse) != 0)
			(fg, bg) = (bg, fg);
		if ((flags & CellFlags.Dim) != 0)
			fg = Color.FromRgb((byte)((fg.R + bg.R) / 2), (byte)((fg.G + bg.G) / 2), (byte)((fg.B + bg.B) / 2));
		// Selection overrides the background after inverse; a selection to the end of the line
		// gives a selTo of int.MaxValue, which covers every cell.
		if (i >= selFrom && i < selTo)
			bg = _colors.Selection;
		return (fg, bg, flags);
	}
}

/// <summary>
/// Draws one run of equally styled cells, falling back to other fonts for glyphs the font lacks.
/// </summary>
void DrawText(DrawingContext dc, Cell[] cells, int start, int end, double x, Brush brush, CellFlags flags)
{
	// Same bold and italic bit layout as in LoadFont.
	var face = _faces[((flags & CellFlags.Bold) != 0 ? 1 : 0) | ((flags & CellFlags.Italic) != 0 ? 2 : 0)];
	List<ushort>? glyphs = null;
	List<double>? advances = null;
	double runX = x;

	// Every glyph in a run advances by exactly one cell width, so text stays on the grid whatever
	// the font's own advances are.
	void Flush()
	{
		if (glyphs is { Count: > 0 })
			dc.DrawGlyphRun(brush, new GlyphRun(face, 0, false, _fontSize, _dip, glyphs,
				new Point(runX, _baseline), advances!, null, null, null, null, null, null));
		glyphs = null;
		advances = null;
	}

	for (int i = start; i < end; i++)
	{
		int c = cells[i].Rune;
		double cx = x + (i - start) * _cellW;

		// Spaces end the current glyph run; backgrounds are drawn separately, so a space needs no
		// glyph.
		if (c == ' ')
		{
			Flush();
			continue;
		}
		if (face.CharacterToGlyphMap.TryGetValue(c, out ushort glyph))
		{
			glyphs ??= new(); advances ??= new();
			// A new run starts at the cell of its first glyph.
			if (glyphs.Count == 0) runX = cx;
			glyphs.Add(glyph);
			advances.Add(_cellW);
			continue;
		}

		// Glyphs missing from the font are drawn singly through fallback fonts.
		Flush();
		// The fallback text is aligned by its own baseline to the row baseline; it isn't clipped
		// to the cell width.
		var ft = new FormattedText(char.ConvertFromUtf32(c), System.Globalization.CultureInfo.InvariantCulture,
			FlowDirection.LeftToRight,
			new Typeface(_family.Source + ", Segoe UI Symbol, Segoe UI Emoji, MS Gothic"),
			_fontSize, brush, _dip);
		dc.DrawText(ft, new Point(cx, _baseline - ft.Baseline));
	}
	Flush();
}

Color Resolve(TermColor c, Color fallback, bool bold)
{
	if (c.IsDefault)
		return fallback;
	if (c.IsIndexed)
		return _colors.Palette[bold && c.Index < 8 ? c.Index + 8 : c.Index];
	uint v = c.RgbValue;
	// The packed value is 0xRRGGBB: 0x336699 gives R 0x33, G 0x66 and B 0x99.
	return Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
}

static SolidColorBrush Brush(Color color)
{
	if (Brushes.TryGetValue(color, out var b))
		return b;
	// Keeps the cache bounded when many distinct true-color values appear.
	if (Brushes.Count > 4096)
		Brushes.Clear();
	b = new SolidColorBrush(color);
	b.Freeze();
	return Brushes[color] = b;
}
#endregion
#region Input

/// <summary>Sends character data to shown terminals.</summary>
void Type(string text) => Type(_ => text);

/// <summary>Encodes keys as terminal input for each shown target.</summary>
void Type(Func<TerminalControl, string> encode)
{
	// Each target is encoded with its own modes, such as cursor keys and bracketed paste; this
	// control comes last.
	foreach (var target in Targets())
		target.Receive(encode(target));
	Receive(encode(this));
}

/// <summary>Receives transmitted character data and keeps the display live.</summary>
void Receive(string text)
{
	// Any input returns the view to the live screen and drops the selection.
	_scroll = 0;
	ClearSelection();
	Invalidate();
	Input?.Invoke(text);
}

protected override void OnTextInput(TextCompositionEventArgs e)
{
	base.OnTextInput(e);
	// System text from Alt+character is sent with an ESC prefix: Alt+x becomes ESC x.
	var text = e.Text.Length > 0 ? e.Text : e.SystemText.Length > 0 ? "\x1b" + e.SystemText : "";
	if (text.Length == 0)
		return;
	Type(text);
	e.Handled = true;
}

protected override void OnKeyDown(KeyEventArgs e)
{
	base.OnKeyDown(e);
	var key = e.Key == Key.System ? e.SystemKey : e.Key;
	var modifiers = Keyboard.Modifiers;
	bool ctrl = modifiers.HasFlag(ModifierKeys.Control);
	bool shift = modifiers.HasFlag(ModifierKeys.Shift);
	bool alt = modifiers.HasFlag(ModifierKeys.Alt);

	// Alt+F4 is left to the window.
	if (alt && key == Key.F4)
		return;
	// Keys are treated as handled by default; at the end this is undone for unmatched keys so they
	// can still arrive through OnTextInput.
	e.Handled = true;

	// Plain Ctrl+C isn't a copy shortcut; it falls through to the control-character branch and
	// sends 3.
	if (ctrl && shift && key == Key.C || ctrl && !shift && key == Key.Insert)
	{
		Copy();
		return;
	}
	if (ctrl && shift && key == Key.V || shift && !ctrl && key == Key.Insert)
	{
		Paste(WindowsClipboard.Get());
		return;
	}

	if (shift && !ctrl && key is Key.PageUp or Key.PageDown)
	{
		// A positive count scrolls back into history; paging moves by one line less than the
		// screen, so one line stays visible from the previous page.
		ScrollBy(key == Key.PageUp ? _terminal.Rows - 1 : 1 - _terminal.Rows);
		return;
	}

	var termKey = key switch
	{
		Key.Up => TermKey.Up,
		Key.Down => TermKey.Down,
		Key.Right => TermKey.Right,
		Key.Left => TermKey.Left,
		Key.Home => TermKey.Home,
		Key.End => TermKey.End,
		Key.Insert => TermKey.Insert,
		Key.Delete => TermKey.Delete,
		Key.PageUp => TermKey.PageUp,
		Key.PageDown => TermKey.PageDown,
		>= Key.F1 and <= Key.F12 => TermKey.F1 + (key - Key.F1),
		Key.Back => TermKey.Backspace,
		Key.Enter => TermKey.Enter,
		Key.Escape => TermKey.Escape,
		Key.Tab => TermKey.Tab,
		_ => (TermKey?)null,
	};
	// Ctrl+Tab and Alt+Tab skip encoding and are left unhandled.
	if (termKey is { } code && !(key == Key.Tab && (ctrl || alt)))
	{
		var termModifiers = (alt ? TermModifiers.Alt : 0) | (shift ? TermModifiers.Shift : 0) | (ctrl ? TermModifiers.Ctrl : 0);
		Type(target =>
		{
			bool application;
			lock (target._terminal.Sync)
				application = target._terminal.ApplicationCursorKeys;
			return KeyEncoder.Encode(code, termModifiers, application, target.TerminalType);
		});
		return;
	}

	// Ctrl+letter and Ctrl+Space send control characters.
	if (ctrl && !alt)
	{
		if (key >= Key.A && key <= Key.Z)
		{
			// The letter's offset plus one gives the control code: Ctrl+A is 1 and Ctrl+Z is 26.
			Type(((char)(key - Key.A + 1)).ToString());
			return;
		}
		if (key == Key.Space)
		{
			Type("\0");
			return;
		}
	}
	e.Handled = false;
}

void ScrollBy(int lines)
{
	lock (_terminal.Sync)
		_scroll = Math.Clamp(_scroll + lines, 0, _terminal.ScrollbackCount);
	Invalidate();
}

protected override void OnMouseWheel(MouseWheelEventArgs e)
{
	// One 120-unit wheel notch gives 3 lines. Smaller steps add up: touchpad steps of 40 give 120,
	// or 1 line each. Integer division truncates toward zero, so -50 gives -1 line and leaves -30.
	_wheel += e.Delta * 3;
	int lines = _wheel / 120;
	_wheel -= lines * 120;
	bool alternate, application;
	lock (_terminal.Sync)
	{
		alternate = _terminal.IsAlternateScreen;
		application = _terminal.ApplicationCursorKeys;
	}
	// On the alternate screen the wheel sends arrow keys instead of scrolling, only through this
	// control's Input event.
	if (!alternate)
		ScrollBy(lines);
	else if (lines != 0)
		Input?.Invoke(string.Concat(Enumerable.Repeat(KeyEncoder.Encode(
			lines > 0 ? TermKey.Up : TermKey.Down, 0, application, TerminalType), Math.Abs(lines))));
	e.Handled = true;
}

Pos HitTest(Point p)
{
	lock (_terminal.Sync)
	{
		int row = Math.Clamp((int)(p.Y / _cellH), 0, _terminal.Rows - 1);
		// The column is rounded to the nearest cell boundary in 0..Columns, so clicking the right
		// half of cell 4 gives 5 and includes that cell.
		int col = Math.Clamp((int)Math.Round(p.X / _cellW), 0, _terminal.Columns);
		return new Pos(_terminal.DroppedLines + _terminal.ScrollbackCount - _scroll + row, col);
	}
}
#endregion
#region Selection and clipboard

protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
{
	Focus();
	var pos = HitTest(e.GetPosition(this));
	// A double click selects a word; a single click starts a drag with the mouse captured so moves
	// outside the control are tracked.
	if (e.ClickCount == 2)
		SelectWord(pos);
	else
	{
		_selStart = _selEnd = pos;
		CaptureMouse();
	}
	Invalidate();
	e.Handled = true;
}

protected override void OnMouseMove(MouseEventArgs e)
{
	if (!IsMouseCaptured)
		return;
	var p = e.GetPosition(this);
	// Dragging above or below the control scrolls one line per mouse move.
	if (p.Y < 0) ScrollBy(1);
	else if (p.Y > ActualHeight) ScrollBy(-1);
	_selEnd = HitTest(p);
	Invalidate();
}

protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
{
	ReleaseMouseCapture();
}

protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
{
	Focus();
	// A right click copies and clears any selection, or else pastes.
	if (_selStart != _selEnd)
	{
		Copy();
		ClearSelection();
	}
	else
	{
		Paste(WindowsClipboard.Get());
	}
	e.Handled = true;
}

void SelectWord(Pos pos)
{
	lock (_terminal.Sync)
	{
		// Converts the absolute line number back to an emulator index.
		var cells = _terminal.GetLine((int)(pos.Line - _terminal.DroppedLines)).Cells;
		bool Word(int c) => c >= 0 && c < cells.Length
			&& (cells[c].Rune > 127 || char.IsLetterOrDigit((char)cells[c].Rune) || "_-./~:@%+".Contains((char)cells[c].Rune));
		// At the end boundary the column is clamped onto the last cell.
		int at = Math.Max(0, Math.Min(pos.Col, cells.Length - 1));
		int from = at;
		while (Word(from - 1))
			from--;
		int to = at;
		while (Word(to))
			to++;
		// The start is inclusive and the end exclusive. A click on a non-word cell right after a
		// word selects that word; elsewhere the ends are equal and Selection stays null.
		_selStart = pos with { Col = from };
		_selEnd = pos with { Col = to };
	}
}

void ClearSelection()
{
	_selStart = _selEnd = null;
	Invalidate();
}

(Pos Start, Pos End)? Selection =>
	_selStart is { } a && _selEnd is { } b && a != b
		? (a.CompareTo(b) < 0 ? (a, b) : (b, a))
		: null;

/// <summary>Returns the selected column level range for a display line.</summary>
(int From, int To) SelectionOn(long line) =>
	Selection is var ((sLine, sCol), (eLine, eCol)) && line >= sLine && line <= eLine
		? (line == sLine ? sCol : 0, line == eLine ? eCol : int.MaxValue)
		: (0, 0);

/// <summary>Current display text.</summary>
public string GetAllText()
{
	// Covers all of the scrollback and the screen, with trailing whitespace removed.
	lock (_terminal.Sync)
		return _terminal.GetText(0, 0, _terminal.ScrollbackCount + _terminal.Rows - 1, int.MaxValue).TrimEnd();
}

/// <summary>Copies selected display text to the clipboard.</summary>
void Copy()
{
	if (Selection is not var ((sLine, sCol), (eLine, eCol)))
		return;
	string text;
	lock (_terminal.Sync)
	{
		// If the end has been dropped from history nothing is copied; if only the start was
		// dropped, copying starts at the first remaining line, column 0.
		long a = sLine - _terminal.DroppedLines;
		long b = eLine - _terminal.DroppedLines;
		if (b < 0)
			return;
		text = _terminal.GetText(
			(int)Math.Max(0, a), (a < 0 ? 0 : sCol),
			(int)b, eCol);
	}
	if (text.Length == 0)
		return;
	// The text goes to App.Clips as well as the system clipboard.
	App.Clips.Add(text);
	WindowsClipboard.Set(text);
}

/// <summary>Sends text to shown terminals as pasted input.</summary>
public void Paste(string text)
{
	if (text.Length == 0)
		return;
	// Bracketed mode applies only if this control and every target have it enabled.
	bool bracketed = IsBracketedPaste(this) && Targets().All(IsBracketedPaste);
	if (!bracketed)
	{
		// Without bracketing, trailing line breaks are removed so "ls\n" is sent without running
		// it, and text that still has a line break must be confirmed.
		var trimmed = text.TrimEnd('\r', '\n');
		if (trimmed.AsSpan().ContainsAny('\r', '\n') && !Notice.Confirm(Window.GetWindow(this), T.S("paste_warning"),
			NoticeKind.Warning, T.S("paste"), text.Trim('\r', '\n')))
			return;
		text = trimmed;
		if (text.Length == 0)
			return;
	}
	Type(target => KeyEncoder.EncodePaste(text, IsBracketedPaste(target)));
}

internal static bool IsBracketedPaste(TerminalControl target)
{
	lock (target._terminal.Sync)
		return target._terminal.BracketedPaste;
}
#endregion

/// <summary>
/// One per screen row. It remembers the line object, version and selection span it last drew, so
/// OnFrame can skip rows that are unchanged.
/// </summary>
sealed class Row : DrawingVisual
{
	public Line? Line;
	public int SelFrom;
	public int SelTo;
	public int Version = -1;
}

/// <summary>
/// Ordered by line first and then by column.
/// </summary>
readonly record struct Pos(long Line, int Col) : IComparable<Pos>
{
	public int CompareTo(Pos o) => Line == o.Line ? Col.CompareTo(o.Col) : Line.CompareTo(o.Line);
}
}
