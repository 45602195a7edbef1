using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RalviTec.Core.Updates;

namespace RalviTec.App;

/// <summary>The window itself: header, tabs for the overview, the licence terms and the third-party
/// notices, and the close button.</summary>
internal partial class InfoWindow
{
    private InfoWindow(Window? owner, string name, string icon, string description,
        IReadOnlyList<KeyValuePair<string, string>> details, UpdateInfo? update)
    {
        Title = name;
        Owner = owner;
        Width = 900;
        Height = 640;
        WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        FlowDirection = T.Direction;

        _check = new Button { Content = T.S("update_check"), Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
        _check.Click += OnCheck;
        _install = new Button { Content = T.S("update_install_button"), Padding = new Thickness(12, 5, 12, 5), Visibility = Visibility.Collapsed };
        _install.SetResourceReference(StyleProperty, "AccentButtonStyle");
        _install.Click += OnInstall;
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        _tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 12) };
        _pages = new Grid();

        var logo = new Image
        {
            Source = BitmapFrame.Create(new Uri("pack://application:,,,/" + icon)),
            Width = 48, Height = 48, Margin = new Thickness(0, 0, 14, 0),
        };
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(logo);
        header.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = name, FontSize = 22, FontWeight = FontWeights.SemiBold },
                new WrapPanel { Margin = new Thickness(0, 6, 0, 0), Children = { Pill("v" + Product.Build, true), Pill(".NET " + Environment.Version.ToString(2), false) } },
            },
        });
        var close = new Button { Content = T.S("close"), IsCancel = true, MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        close.Click += OnClose;

        AddPage(T.S("overview"), Overview(name, description, details));
        AddPage(T.S("license"), TextPage(Product.LegalText("license")));
        AddPage(T.S("third_party"), ThirdParty());

        var root = new DockPanel { Margin = new Thickness(24, 20, 24, 20) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_tabs, Dock.Top);
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(_tabs);
        root.Children.Add(close);
        root.Children.Add(_pages);
        Content = root;
        SelectPage(0);
        if (update is not null) ShowUpdate(update);
    }

    /// <summary>Opens the window for a program that needs no licence.</summary>
    public static void OpenFree(Window? owner, string name, string icon, string description, UpdateInfo? update = null,
        Action? afterInstall = null) =>
        Open(owner, name, icon, description, [], update, afterInstall);

    /// <summary>afterInstall runs once an update's installer has started; the callers close their program there.</summary>
    public static InfoWindow Open(Window? owner, string name, string icon, string description,
        IReadOnlyList<KeyValuePair<string, string>> details, UpdateInfo? update = null, Action? afterInstall = null)
    {
        var window = new InfoWindow(owner, name, icon, description, details, update) { AfterInstall = afterInstall ?? (() => { }) };
        window.Show();
        return window;
    }
}
