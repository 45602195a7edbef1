using System.Windows;
using System.Windows.Controls;

namespace RalviTec.App;

/// <summary>Asks for one line of text, shown or hidden as it is typed.</summary>
internal sealed class PromptDialog : Window
{
    private readonly TextBox _text = new() { MinWidth = 320 };
    private readonly PasswordBox _secret = new() { MinWidth = 320 };

    private PromptDialog(Window? owner, string title, string label, bool echo, string value)
    {
        Title = title;
        Owner = owner;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        FlowDirection = T.Direction;
        _text.Text = value;
        _secret.Password = value;
        Control input = echo ? _text : _secret;
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
        ok.SetResourceReference(StyleProperty, "AccentButtonStyle");
        ok.Click += (_, _) => DialogResult = true;
        var cancel = new Button { Content = T.S("cancel"), IsCancel = true, MinWidth = 90 };
        Content = new StackPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, Margin = new Thickness(0, 0, 0, 8) },
                input,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 14, 0, 0), Children = { ok, cancel } },
            },
        };
        Loaded += (_, _) => input.Focus();
    }

    /// <summary>The answer, or null when cancelled.</summary>
    public static string? Ask(Window? owner, string title, string label, bool echo = true, string value = "")
    {
        var dialog = new PromptDialog(owner, title, label, echo, value);
        return dialog.ShowDialog() == true ? echo ? dialog._text.Text : dialog._secret.Password : null;
    }
}
