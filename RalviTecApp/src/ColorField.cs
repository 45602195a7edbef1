/*
 * A labelled colour picker: a hex code box and a swatch button whose popup holds hue (0–360),
 * saturation and brightness (0–100) sliders, all bound to one Rgb value. User edits from either
 * the box or the sliders go through Set, which stores Value, repaints the swatch, rewrites the
 * other control and raises Changed. Show runs the same update from outside without raising
 * Changed. The _updating flag makes the controls ignore the events fired by these programmatic
 * writes, so one edit does not echo back through the other control.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using RalviTec.Core;

namespace RalviTec.App;

/// <summary>
/// Swatch plus hex code plus hue, saturation and brightness: the three sliders steer the same colour
/// as the code field, and either can steer the other.
/// </summary>
internal sealed class ColorField : DockPanel
{
    /// <summary>
    /// Last colour accepted; while the code box holds text that does not parse, Value keeps the
    /// previous colour.
    /// </summary>
    public Rgb Value { get; private set; }

    private readonly Border _sample;
    private readonly TextBox _code;
    private readonly Slider[] _sliders;
    /// <summary>
    /// True only inside Update; the slider and text handlers check it so their own writes do not
    /// start another Set.
    /// </summary>
    private bool _updating;

    internal Slider[] SlidersForTests => _sliders;

    public event Action? Changed;

    public ColorField(string label)
    {
        Margin = new Thickness(0, 0, 0, 6);
        _sample = new Border { Width = 26, Height = 18, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1) };
        _sample.SetResourceReference(Border.BorderBrushProperty, "TextFillColorSecondaryBrush");
        var button = new ToggleButton { Content = _sample, Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(8, 0, 0, 0) };
        _code = new TextBox { Width = 96, FlowDirection = FlowDirection.LeftToRight, MaxLength = 7 };
        _sliders = new Slider[]
        {
            Slider(360, 1, "color_hue"),
            Slider(100, 1, "color_saturation"),
            Slider(100, 1, "color_brightness"),
        };
        foreach (var element in new FrameworkElement[] { _code, button })
            AutomationProperties.SetName(element, label);
        var panel = new StackPanel { Width = 230 };
        foreach (var slider in _sliders)
        {
            panel.Children.Add(new TextBlock { Text = (string)slider.Tag, FontSize = 12 });
            panel.Children.Add(slider);
            // Saturation and brightness come back to the 0–1 range, e.g. a slider at 50 gives 0.5;
            // moveSliders is false so the slider being dragged is not rewritten from a converted
            // value.
            slider.ValueChanged += delegate { if (!_updating) Set(Rgb.FromHsv(_sliders[0].Value, _sliders[1].Value / 100, _sliders[2].Value / 100), moveSliders: false); };
        }
        var card = new Border
        {
            Child = panel,
            Padding = new Thickness(14, 10, 14, 6),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            FlowDirection = T.Direction,
        };
        card.SetResourceReference(Border.BackgroundProperty, "SolidBackgroundFillColorBaseBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        var popup = new Popup { Child = card, PlacementTarget = button, StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Bottom };
        button.Checked += delegate { popup.IsOpen = true; };
        // With StaysOpen false, a click on the button closes the popup; switching off hit testing
        // keeps that click from reaching the button and toggling it again.
        popup.Opened += delegate { button.IsHitTestVisible = false; _sliders[0].Focus(); };
        // Unchecking here lets the next click raise Checked and reopen the popup.
        popup.Closed += delegate { button.IsChecked = false; button.IsHitTestVisible = true; };
        card.KeyDown += (_, e) => { if (e.Key == Key.Escape) { popup.IsOpen = false; button.Focus(); e.Handled = true; } };
        _code.TextChanged += delegate { if (!_updating && Rgb.TryParse(_code.Text, out var rgb)) Set(rgb, writeCode: false); };
        // Leaving the box rewrites it from Value, dropping any half-typed code that never parsed.
        _code.LostKeyboardFocus += (_, _) => Show(Value);
        // Both dock right in this order, so the button sits at the far right with the code box to
        // its left; the label added last fills the remaining width.
        foreach (var element in new FrameworkElement[] { button, _code })
        {
            DockPanel.SetDock(element, Dock.Right);
            Children.Add(element);
        }
        Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
    }

    /// <summary>
    /// LargeChange is a twelfth of the range: 30 degrees for hue, about 8.3 for the percent
    /// sliders.
    /// </summary>
    private static Slider Slider(double maximum, double step, string text) => new()
    {
        Maximum = maximum,
        SmallChange = step,
        LargeChange = maximum / 12,
        IsMoveToPointEnabled = true,
        Tag = T.S(text),
        Margin = new Thickness(0, 0, 0, 6),
    };

    /// <summary>
    /// Applies a colour without raising Changed.
    /// </summary>
    public void Show(Rgb color) => Update(color, moveSliders: true, writeCode: true);

    private void Set(Rgb color, bool moveSliders = true, bool writeCode = true)
    {
        Update(color, moveSliders, writeCode);
        Changed?.Invoke();
    }

    private void Update(Rgb color, bool moveSliders, bool writeCode)
    {
        _updating = true;
        Value = color;
        _sample.Background = new SolidColorBrush(Theme.ToColor(color));
        if (writeCode) _code.Text = color.ToString();
        if (moveSliders)
        {
            // ToHsv gives saturation and brightness as fractions, scaled by 100 here to match the
            // slider ranges.
            var (hue, saturation, brightness) = color.ToHsv();
            (_sliders[0].Value, _sliders[1].Value, _sliders[2].Value) = (hue, saturation * 100, brightness * 100);
        }
        _updating = false;
    }
}
