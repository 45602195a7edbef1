/*
 * Builds a vertical editor of theme template buttons, five color fields and a glow check box, and
 * reports edits through Changed. Field changes, glow clicks and template clicks all start one
 * shared 60 ms DispatcherTimer, and its tick raises Changed. Value reads the controls into a new
 * ThemeColors and writes a ThemeColors back into them.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RalviTec.Core;

namespace RalviTec.App;

/// <summary>Five color pickers, glow, and one-click templates — live preview.</summary>
internal sealed class ThemeEditor : StackPanel
{
    /// <summary>
    /// Ordered as Accent, Button, Background, Terminal, Text; the Value getter and setter use the
    /// same pairing.
    /// </summary>
    private readonly ColorField _accent, _button, _background, _terminal, _text;
    private readonly CheckBox _glow;
    private readonly DispatcherTimer _timer;

    public ThemeEditor()
    {
        _accent = new ColorField(T.S("color_accent"));
        _button = new ColorField(T.S("color_button"));
        _background = new ColorField(T.S("color_background"));
        _terminal = new ColorField(T.S("color_terminal"));
        _text = new ColorField(T.S("color_text"));
        _glow = new CheckBox { Content = T.S("color_glow") };
        // Delay between an edit and the Changed event; the tick handler below makes it fire once
        // per start.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };

        // Templates — choosing one fills the pickers.
        var templates = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        templates.Children.Add(new TextBlock { Text = T.S("color_template"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        // Each preset gets a button whose swatch shows its terminal color framed by its accent
        // color.
        foreach (var (choice, colors) in ThemeColors.Presets)
        {
            var swatch = new Border
            {
                Width = 22, Height = 16, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(2),
                Background = new SolidColorBrush(Theme.ToColor(colors.TerminalColor)),
                BorderBrush = new SolidColorBrush(Theme.ToColor(colors.AccentColor)),
            };
            var button = new Button { Content = swatch, ToolTip = choice.ToString(), Padding = new Thickness(7, 5, 7, 5), Margin = new Thickness(0, 0, 6, 0) };
            // The button's content is only a colored Border, so screen readers need this name.
            AutomationProperties.SetName(button, choice.ToString());
            // Assigning Value does not start the timer itself, so the timer is started here to
            // report the template choice.
            button.Click += (_, _) => { Value = colors; _timer.Start(); };
            templates.Children.Add(button);
        }
        Children.Add(templates);

        foreach (var field in new[] { _accent, _button, _background, _terminal, _text })
        {
            field.Changed += _timer.Start;
            Children.Add(field);
        }
        _glow.Click += (_, _) => _timer.Start();
        Children.Add(_glow);

        // Stopping first makes each tick a one-shot notification rather than a repeating one.
        _timer.Tick += (_, _) => { _timer.Stop(); Changed?.Invoke(); };
    }

    public event Action? Changed;

    public ThemeColors Value
    {
        // A fresh object is built on every read; Glow is true only when IsChecked is exactly true,
        // so an indeterminate null counts as off.
        get => new()
        {
            Accent = _accent.Value.ToString(),
            Button = _button.Value.ToString(),
            Background = _background.Value.ToString(),
            Terminal = _terminal.Value.ToString(),
            Text = _text.Value.ToString(),
            Glow = _glow.IsChecked == true,
        };
        set
        {
            foreach (var (picker, text) in new (ColorField, string)[]
            { (_accent, value.Accent), (_button, value.Button), (_background, value.Background), (_terminal, value.Terminal), (_text, value.Text) })
            {
                // Strings that Rgb cannot parse are skipped, leaving that picker at its current
                // color.
                if (Rgb.TryParse(text, out var rgb)) picker.Show(rgb);
            }
            _glow.IsChecked = value.Glow;
        }
    }
}
