using System.Windows;
using System.Windows.Media;

namespace RalviTec.App;

// A layered focus glow around the panel: wide soft halos plus a bright edge.
// Nothing is painted when the theme has no glow or the element is too small.
internal sealed class Glow : FrameworkElement
{
    /// <summary>
    /// Drawn in order, widest and faintest first, so the narrow 255 layer lands on top as the
    /// bright edge.
    /// </summary>
    private static readonly (double Size, byte Alpha)[] Layers = [(9, 16), (6, 28), (3.5, 56), (1.4, 255)];

    // A line along the bottom edge that steps up to the top edge near its end,
    // instead of a rounded frame.
    public bool IsLine { get; set; }

    private bool _active = true;

    // Nothing is painted while this is false.
    public bool IsActive
    {
        get => _active;
        set { _active = value; InvalidateVisual(); }
    }

    public Glow()
    {
        // Clicks pass through to the panel underneath.
        IsHitTestVisible = false;
        Loaded += (_, _) =>
        {
            // Subscribing only while loaded keeps the theme event from holding an unloaded glow;
            // the repaint picks up theme changes made meanwhile.
            Theme.Changed += InvalidateVisual;
            InvalidateVisual();
        };
        Unloaded += (_, _) => Theme.Changed -= InvalidateVisual;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var colors = Theme.Colors;
        if (colors is not { Glow: true } || ActualWidth < 40 || ActualHeight < 4) return;

        foreach (var (size, alpha) in Layers)
        {
            if (!_active) return;
            var pen = new Pen(new SolidColorBrush(Theme.ToColor(colors.AccentColor, alpha)), size)
            {
                LineJoin = PenLineJoin.Round,
            };
            pen.Freeze();

            if (IsLine)
            {
                // Flat along the bottom up to 78% of the width, then diagonally up
                // to the top edge and on to the end.
                var fade = ActualWidth * .78;
                // Width 200, height 10: fade 156, drop 8, so the path runs (0,8) to (156,8) to
                // (164,1) to (200,1).
                var drop = ActualHeight - 2;
                var geometry = new StreamGeometry();
                using (var ctx = geometry.Open())
                {
                    ctx.BeginFigure(new(0, drop), isFilled: false, isClosed: false);
                    ctx.PolyLineTo([new(fade, drop), new(fade + drop, 1), new(ActualWidth, 1)], true, true);
                }

                geometry.Freeze();
                dc.DrawGeometry(null, pen, geometry);
            }
            else dc.DrawRoundedRectangle(null, pen,
                new(.5, .5, ActualWidth - 1, ActualHeight - 1), 7, 7);
        }
    }
}
