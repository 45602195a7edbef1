/*
 * Feeds mouse positions, each stamped with a Stopwatch timestamp, into a MouseEntropy accumulator
 * while collection is on, and draws a rounded panel with the recent pointer trail, a hint text and
 * a progress bar. Start switches collection on and changes the cursor. Each mouse move goes
 * through Add, which keeps the last 70 points for drawing and raises Completed on every accepted
 * move once Progress is at least 1. Until a handler calls Take, further moves raise Completed
 * again. Take switches collection off, clears the trail and returns the bytes gathered by
 * MouseEntropy.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RalviTec.App;
using RalviTec.Core.Keys;

namespace RalviTec.KeyGen;

/// Surface that collects mouse entropy while it is active.
internal sealed class EntropyField : FrameworkElement
{
    /// <summary>
    /// Gates Add; Start sets it and Take clears it.
    /// </summary>
    public bool IsCollecting { get; private set; }
    public event Action? Completed;

    /// <summary>
    /// Older points are dropped from the front, so the drawn tail covers only the last 70 moves.
    /// </summary>
    private const int TrailLength = 70;

    private readonly MouseEntropy _entropy = new();
    private readonly Queue<Point> _trail = new();

    public EntropyField()
    {
        ClipToBounds = true;
        // Subscribing on Loaded and removing on Unloaded limits theme redraws to the time the
        // element is in the tree; without the removal the handler would stay registered.
        Loaded += (_, _) => Theme.Changed += InvalidateVisual;
        Unloaded += (_, _) => Theme.Changed -= InvalidateVisual;
    }

    public void Start()
    {
        IsCollecting = true;
        Cursor = Cursors.Cross;
        InvalidateVisual();
    }

    /// Deactivates the entropy field and returns the collected quantity.
    public byte[] Take()
    {
        // Collection stops before the bytes are returned, so later mouse moves are ignored and
        // cannot raise Completed again.
        IsCollecting = false;
        Cursor = null;
        _trail.Clear();
        InvalidateVisual();
        return _entropy.Take();
    }

    internal void Add(Point position)
    {
        if (!IsCollecting) return;
        _entropy.Add(position.X, position.Y, Stopwatch.GetTimestamp());
        _trail.Enqueue(position);
        // Keeps the queue bounded at TrailLength.
        if (_trail.Count > TrailLength) _trail.Dequeue();
        InvalidateVisual();
        if (_entropy.Progress >= 1) Completed?.Invoke();
    }

    /// <summary>
    /// Positions are relative to this element, matching the coordinates used when drawing the
    /// trail.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) => Add(e.GetPosition(this));

    protected override void OnRender(DrawingContext dc)
    {
        // Uses the brand brush colour only if it is a SolidColorBrush; otherwise falls back to
        // DodgerBlue.
        var accent = (TryFindResource("BrandTextBrush") as SolidColorBrush)?.Color
                     ?? Colors.DodgerBlue;
        Brush Resource(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;
        Brush Tint(byte alpha) => new SolidColorBrush(Color.FromArgb(alpha, accent.R, accent.G, accent.B));

        // A half-pixel inset keeps the 1-pixel border sharp; Math.Max prevents a negative size
        // when the element is smaller than one pixel.
        var box = new Rect(0.5, 0.5, Math.Max(0, ActualWidth - 1), Math.Max(0, ActualHeight - 1));
        // Active state uses a stronger fill (alpha 32 instead of 12) and an opaque, thicker
        // border.
        dc.DrawRoundedRectangle(Tint(IsCollecting ? (byte)32 : (byte)12),
                                new Pen(Tint(IsCollecting ? (byte)255 : (byte)80), IsCollecting ? 1.5 : 1),
                                box, 7, 7);

        // Trail drawn in layers: wide, translucent glow in back, sharp stroke in front.
        var points = _trail.ToArray();
        for (int i = 1; i < points.Length; i++)
        {
            // Age grows toward the newest point. With 70 points, segment 1 gets 1/70 and segment
            // 69 gets 69/70, so the alphas fade toward the oldest end. For example, the glow at
            // the middle gets 24 × 0.5 = 12.
            double age = (double)i / points.Length;
            foreach (var layer in new[] { (Width: 9.0, Alpha: 24), (Width: 4.5, Alpha: 64), (Width: 1.6, Alpha: 255) })
                dc.DrawLine(new Pen(Tint((byte)(layer.Alpha * age)), layer.Width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                            points[i - 1], points[i]);
        }
        // The head marker at the newest point is a faint halo of radius 11 with an opaque dot of
        // radius 3.5.
        if (points.Length > 0)
        {
            dc.DrawEllipse(Tint(48), null, points[^1], 11, 11);
            dc.DrawEllipse(Tint(255), null, points[^1], 3.5, 3.5);
        }

        double progress = _entropy.Progress;
        // The flip reverses x about the centre. Under it, the origin x of ActualWidth - 20 maps
        // back to 20, the same margin the left-to-right case uses.
        if (FlowDirection == FlowDirection.RightToLeft)
            dc.PushTransform(new ScaleTransform(-1, 1, ActualWidth / 2, 0));
        // Key, weight, size and brush all follow the state. MaxTextWidth leaves 20 pixels on each
        // side, with a minimum of 1 so the width stays positive.
        var hint = new FormattedText(T.S(IsCollecting ? "entropy_move" : "entropy_hint"), System.Globalization.CultureInfo.CurrentUICulture,
                                     FlowDirection, new Typeface(SystemFonts.MessageFontFamily,
                                     FontStyles.Normal, IsCollecting ? FontWeights.SemiBold : FontWeights.Normal,
                                     FontStretches.Normal), IsCollecting ? 15 : 13,
                                     Resource(IsCollecting ? "TextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush"),
                                     VisualTreeHelper.GetDpi(this).PixelsPerDip)
        { MaxTextWidth = Math.Max(1, ActualWidth - 40), TextAlignment = TextAlignment.Center };
        // Centres the text vertically, then raises it 4 pixels, clear of the progress bar.
        dc.DrawText(hint, new Point(FlowDirection == FlowDirection.RightToLeft ? ActualWidth - 20 : 20,
                                    (ActualHeight - hint.Height) / 2 - 4));
        // Pops only under the same condition that pushed, keeping the push/pop pair balanced.
        if (FlowDirection == FlowDirection.RightToLeft) dc.Pop();

        // The bar is inset 14 pixels on each side. For example, a width of 428 gives a 400-pixel
        // track, and a progress of 0.25 fills 100 pixels.
        double barWidth = Math.Max(0, ActualWidth - 28);
        dc.DrawRoundedRectangle(Tint(40), null, new Rect(14, ActualHeight - 14, barWidth, 4), 2, 2);
        // Skips the fill at zero progress, so only the track shows.
        if (progress > 0) dc.DrawRoundedRectangle(Tint(255), null, new Rect(14, ActualHeight - 14, barWidth * progress, 4), 2, 2);
    }
}
