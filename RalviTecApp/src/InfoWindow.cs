/*
 * Builds an information window whose pages sit stacked in one grid and are switched by a row of
 * radio-button tabs, so only the checked tab's page is visible. The overview page shows a
 * description card, an optional grid of license details and an updates card. That card's buttons
 * drive an update check and install through UpdateFlow, and both share one cancellation source
 * that is cancelled when the window closes. A separate third-party page splits a legal text into
 * components at banner headers and shows them in a searchable list beside a reading pane.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using RalviTec.Core.Updates;

namespace RalviTec.App;

/// <summary>Tabs, logo, live updates; the third-party block is separate.</summary>
internal partial class InfoWindow : Window
{
    /// <summary>
    /// Holds every page added by AddPage in one cell. The pages overlap, and their visibility alone
    /// decides which one shows.
    /// </summary>
    private readonly Grid _pages;
    private readonly StackPanel _tabs;
    /// <summary>
    /// Pairs each tab with its page in the order they were added. SelectPage indexes into it, and
    /// each tab's Checked handler walks it to show one page and collapse the rest.
    /// </summary>
    private readonly List<(RadioButton Tab, FrameworkElement Page)> _all = [];
    private readonly Button _check;
    private readonly Button _install;
    private readonly TextBlock _status;
    /// <summary>
    /// Its token goes to every UpdateFlow call, so closing the window signals any check or install
    /// that is still running.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// The update last offered to the user. ShowUpdate sets it, and a check that finds nothing
    /// clears it. While it is null, OnInstall does nothing.
    /// </summary>
    private UpdateInfo? _update;

    protected override void OnClosed(EventArgs e)
    {
        // Cancellation comes before the base call. An awaited CheckAsync that ends with
        // OperationCanceledException then leaves OnCheck through its early return.
        _closing.Cancel();
        base.OnClosed(e);
    }

    /// <summary>
    /// The default is an empty delegate, so OnInstall can invoke it without a null check.
    /// </summary>
    public Action AfterInstall { get; init; } = () => { };

    /// <summary>
    /// The index is clamped to the valid range. With three pages, 7 selects page 2 and -1 selects
    /// page 0. With no pages the upper bound is -1, below the lower bound, and Math.Clamp throws.
    /// </summary>
    public void SelectPage(int index) =>
        _all[Math.Clamp(index, 0, _all.Count - 1)].Tab.IsChecked = true;

    private void AddPage(string title, FrameworkElement page)
    {
        // The hash code suffix gives this window's tabs their own group name, so checking one tab
        // unchecks the others of this instance.
        var tab = new RadioButton
        {
            Content = title,
            GroupName = "info" + GetHashCode(),
            Template = TabTemplate(),
            Cursor = Cursors.Hand,
            FontSize = 14,
            MinWidth = 0,
        };
        tab.Checked += (_, _) =>
        {
            // Runs when this tab becomes checked. Its page is made visible and every other page is
            // collapsed, leaving exactly one page shown.
            foreach (var (t, p) in _all) p.Visibility = t == tab ? Visibility.Visible : Visibility.Collapsed;
        };
        // A new page starts hidden, so nothing is visible until some tab is checked, for example
        // through SelectPage.
        page.Visibility = Visibility.Collapsed;
        _all.Add((tab, page));
        _tabs.Children.Add(tab);
        _pages.Children.Add(page);
    }

    // ── pages ───────────────────────────────────────────────────────────────

    private FrameworkElement Overview(string name, string description,
        IReadOnlyList<KeyValuePair<string, string>> details)
    {
        // Stacks a description card, then a license card only when details are given, then the
        // updates card, all inside a vertical scroller.
        var text = new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap, LineHeight = 20 };
        var stack = new StackPanel();
        stack.Children.Add(Card(name, text));
        if (details.Count > 0)
        {
            // Each detail gets one row: the key in a fixed 230-pixel column and the value wrapping
            // in the rest of the width.
            var grid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(230) }, new ColumnDefinition() } };
            // Pairs each detail with its position so the key and value land in the same grid row.
            foreach (var (d, i) in details.Select((d, i) => (d, i)))
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var key = new TextBlock
                {
                    Text = d.Key,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 12, 3),
                };
                key.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
                var value = new TextBlock
                {
                    Text = d.Value,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 3),
                };
                Grid.SetRow(key, i); Grid.SetRow(value, i); Grid.SetColumn(value, 1);
                grid.Children.Add(key);
                grid.Children.Add(value);
            }
            stack.Children.Add(Card(T.S("license"), grid, 14));
        }
        // The updates card holds the window's own _check, _install and _status fields, so OnCheck,
        // OnInstall and ShowUpdate change exactly the controls shown here.
        stack.Children.Add(Card(T.S("updates"), new StackPanel
        {
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Children = { _check, _install } },
                _status,
            },
        }, 14));
        return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Stores the update so OnInstall can use it, names the target and version in the status line,
    /// and reveals the install button.
    /// </summary>
    public void ShowUpdate(UpdateInfo update)
    {
        _update = update;
        _status.Text = T.S("update_available", $"{UpdateFlow.Target.Name} {update.Version}");
        _install.Visibility = Visibility.Visible;
    }

    private async void OnCheck(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the request runs, so a second check cannot start before
        // the first ends.
        _check.IsEnabled = false;
        try
        {
            // A null result means no update, so the stored update is cleared and the install
            // button hidden. Only HTTP, IO and access errors turn into the update_failed message.
            // Cancellation returns at once without re-enabling anything.
            if (await UpdateFlow.CheckAsync(_closing.Token) is { } update) ShowUpdate(update);
            else { _status.Text = UpdateFlow.UpToDate; _update = null; _install.Visibility = Visibility.Collapsed; }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException)
        { _status.Text = T.S("update_failed"); }
        // The button is re-enabled only while the window is still loaded.
        if (IsLoaded) _check.IsEnabled = true;
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        // Without an offered update there is nothing to install.
        if (_update is not { } update) return;
        // Both buttons stay disabled for the whole run, so neither a check nor a second install
        // can start meanwhile.
        _check.IsEnabled = _install.IsEnabled = false;
        // RunAsync receives this window and a callback that writes its progress messages into the
        // status line. A true result counts as a finished install.
        if (await UpdateFlow.RunAsync(this, update, text => _status.Text = text, _closing.Token))
        {
            // Close comes first, which also cancels _closing through OnClosed. Then the caller's
            // AfterInstall action runs.
            Close();
            AfterInstall();
        }
        else
            if (IsLoaded) _check.IsEnabled = _install.IsEnabled = true;
    }

    // ── rest ────────────────────────────────────────────────────────────────

    private static FrameworkElement TextPage(string text)
    {
        // A read-only TextBox, not a TextBlock, so the user can select and copy the trimmed text.
        // Left-to-right flow is forced whatever the window's direction.
        var box = new TextBox
        {
            Text = text.Trim(),
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(22, 18, 22, 18),
            FontSize = 13.5,
            FlowDirection = FlowDirection.LeftToRight,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // The line height is set as the attached TextBlock property, which the box's text picks
        // up.
        TextBlock.SetLineHeight(box, 21);
        return CardFrame(box);
    }

    /// <summary>
    /// Matches a banner header: a line of ten or more '=', a title line captured as group 1, then
    /// another line of ten or more '='. Multiline makes ^ match at each line start.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^={10,}\r?\n(.+?)\r?\n={10,}\r?\n", System.Text.RegularExpressions.RegexOptions.Multiline)]
    private static partial System.Text.RegularExpressions.Regex ComponentHead();

    private sealed record Component(string Name, string Version, string License, string Text)
    {
        /// <summary>
        /// A zero-width space after every dot gives long dotted names break points, so they can
        /// wrap in the narrow list.
        /// </summary>
        public string Display => Name.Replace(".", ".\u200B"); // let long names wrap
    }

    /// <summary>
    /// Each component's body runs from the end of its header to the start of the next header. Text
    /// before the first header becomes the intro.
    /// </summary>
    private static (string Intro, List<Component> Items) Components(string text)
    {
        var heads = ComponentHead().Matches(text);
        var items = new List<Component>();
        for (var i = 0; i < heads.Count; i++)
        {
            var start = heads[i].Index + heads[i].Length;
            // The last component's body runs to the end of the text.
            var end = i + 1 < heads.Count ? heads[i + 1].Index : text.Length;
            var body = text[start..end].Trim();
            var name = heads[i].Groups[1].Value.Trim();
            // The title splits at its last space, so "Foo.Bar 1.2.3" gives name "Foo.Bar" and
            // version "1.2.3". A title without a space keeps the whole title as the name and an
            // empty version.
            var sep = name.LastIndexOf(' ');
            // Only the first 400 characters are searched for a license keyword. A license word
            // further down the body does not count.
            var header = body.Length > 400 ? body[..400] : body;
            var found = System.Text.RegularExpressions.Regex.Match(header, @"\b(MIT|Apache|BSD|MPL|ISC)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The first keyword found wins. "apache" in any case becomes "Apache", others are
            // upper-cased ("mit" gives "MIT"), and no match gives an en dash.
            var license = found is { Success: true } f ? f.Value.ToUpperInvariant() == "APACHE" ? "Apache" : f.Value.ToUpperInvariant() : "–";
            items.Add(new Component(sep > 0 ? name[..sep] : name, sep > 0 ? name[(sep + 1)..] : "", license, Reflow(body)));
        }
        // With no headers at all, the whole trimmed text becomes the intro and the component list
        // is empty.
        return ((heads.Count > 0 ? text[..heads[0].Index] : text).Trim(), items);
    }

    /// The report wraps at a fixed width; within a paragraph that only gets in the
    /// way of reading, across paragraphs it has to stay.
    private static string Reflow(string text) =>
        string.Join("\n\n", System.Text.RegularExpressions.Regex.Split(text.Replace("\r\n", "\n"), @"\n\s*\n")
            .Select(paragraph =>
            {
                // Paragraphs were split on blank lines, even ones holding only whitespace. A
                // paragraph is joined into one line only if it has several lines and every line
                // but the last is at least 60 characters after trimming. Lines of 72 and 30
                // characters join with a space, while a list of short lines stays as it is.
                var lines = paragraph.Split('\n');
                return lines.Length > 1 && lines[..^1].All(l => l.Trim().Length >= 60)
                    ? string.Join(" ", lines.Select(l => l.Trim())) : paragraph;
            }));

    /// <summary>
    /// Lays out a master-detail page: search box, filtered list and counter on the left, and a card
    /// with title, version and license line, and body text on the right.
    /// </summary>
    private static FrameworkElement ThirdParty()
    {
        var (intro, items) = Components(Product.LegalText("third_party"));
        var search = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties(search, T.S("search"));
        // The hint lies over the empty search box as a placeholder. It ignores hit tests so clicks
        // reach the box beneath.
        var hint = new TextBlock { Text = T.S("search"), IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        var bar = new Grid { Margin = new Thickness(0, 0, 0, 8), Children = { search, hint } };
        DockPanel.SetDock(bar, Dock.Top);
        var count = new TextBlock { FontSize = 12, Margin = new Thickness(4, 8, 0, 0) };
        count.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        DockPanel.SetDock(count, Dock.Bottom);
        var list = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent, ItemTemplate = ComponentTemplate() };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        var title = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        var meta = new TextBlock { FontSize = 12, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap };
        meta.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        var reading = new Border
        {
            Padding = new Thickness(22, 16, 22, 14),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new StackPanel { Children = { title, meta } },
        };
        reading.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        DockPanel.SetDock(reading, Dock.Top);
        var body = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontSize = 12.5,
            Padding = new Thickness(18, 12, 18, 12),
            FlowDirection = FlowDirection.LeftToRight,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        var card = CardFrame(new DockPanel { Children = { reading, body } });
        // Column 2 puts the reading card after the 18-pixel gap column.
        Grid.SetColumn(card, 2);
        void Refresh()
        {
            // Filters on the name and license joined by a space, case-insensitively in the current
            // culture, so "mit" lists every MIT component. An empty query matches all items.
            var q = search.Text.Trim();
            hint.Visibility = q.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
            var shown = items.Where(c => (c.Name + " " + c.License).Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
            list.ItemsSource = shown;
            // Shows matches over total, for example "3 / 42".
            count.Text = $"{shown.Count} / {items.Count}";
            // The first match is selected so the reading pane fills at once.
            if (shown.Count > 0) list.SelectedIndex = 0;
        }
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is Component it)
            {
                title.Text = it.Name;
                meta.Text = it.Version + " · " + it.License;
                body.Text = it.Text;
            }
            else
            {
                // With no selected component the pane shows the section heading and the intro
                // text.
                title.Text = T.S("third_party"); meta.Text = ""; body.Text = intro;
            }
        };
        search.TextChanged += (_, _) => Refresh();
        var introText = new TextBlock { Text = intro, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 0, 0, 12) };
        introText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        DockPanel.SetDock(introText, Dock.Top);
        var left = new DockPanel { Children = { bar, count, list } };
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(300) },
                new ColumnDefinition { Width = new GridLength(18) },
                new ColumnDefinition(),
            },
            Children = { left, card },
        };
        // The first Refresh runs only after both handlers are attached, so selecting item 0
        // already fills the reading pane.
        Refresh();
        return new DockPanel { Children = { introText, grid } };
    }

    /// <summary>
    /// The list item template is built in code. It shows the wrapped Display name and below it the
    /// version and a rounded license badge, bound by property name to Component.
    /// </summary>
    private static DataTemplate ComponentTemplate()
    {
        var license = new FrameworkElementFactory(typeof(Border));
        license.SetValue(Border.MarginProperty, new Thickness(8, 0, 0, 0));
        license.SetValue(Border.PaddingProperty, new Thickness(7, 1, 7, 1));
        license.SetValue(Border.VerticalAlignmentProperty, VerticalAlignment.Center);
        license.SetResourceReference(Border.BackgroundProperty, "BrandSoftBrush");
        license.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        var badge = new FrameworkElementFactory(typeof(TextBlock));
        badge.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("License"));
        badge.SetValue(TextBlock.FontSizeProperty, 11.0);
        badge.SetResourceReference(TextBlock.ForegroundProperty, "BrandTextBrush");
        license.AppendChild(badge);
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Display"));
        name.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        name.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        var version = new FrameworkElementFactory(typeof(TextBlock));
        version.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Version"));
        version.SetValue(TextBlock.FontSizeProperty, 12.0);
        version.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        var second = new FrameworkElementFactory(typeof(StackPanel));
        second.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        second.SetValue(StackPanel.MarginProperty, new Thickness(0, 2, 0, 0));
        second.AppendChild(version);
        second.AppendChild(license);
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.MarginProperty, new Thickness(2, 3, 2, 3));
        row.AppendChild(name);
        row.AppendChild(second);
        return new DataTemplate { VisualTree = row };
    }

    /// <summary>
    /// Gives the element an accessible name. The search box has no visible label, only the overlay
    /// hint.
    /// </summary>
    private static void AutomationProperties(UIElement element, string name) =>
        System.Windows.Automation.AutomationProperties.SetName(element, name);

    /// <summary>
    /// Strong pills use the brand brushes and semibold text. Other pills use a subtle fill and the
    /// secondary text colour.
    /// </summary>
    private static Border Pill(string text, bool strong)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal,
            FlowDirection = FlowDirection.LeftToRight,
        };
        var pill = new Border
        {
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(10, 2, 10, 3),
            Margin = new Thickness(0, 0, 6, 6),
            BorderThickness = new Thickness(1),
            Child = label,
        };
        pill.SetResourceReference(Border.BackgroundProperty,
            strong ? "BrandSoftBrush" : "SubtleFillColorSecondaryBrush");
        pill.SetResourceReference(Border.BorderBrushProperty,
            strong ? "BrandBrush" : "CardStrokeColorDefaultBrush");
        if (!strong) label.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return pill;
    }

    /// <summary>
    /// The glyph is drawn from the Segoe icon fonts listed. The tooltip shows the target with any
    /// mailto: prefix removed.
    /// </summary>
    private static Button Link(string glyph, string text, string target)
    {
        var icon = new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "BrandTextBrush");
        var button = new Button
        {
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = target.Replace("mailto:", ""),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { icon, new TextBlock { Text = text, Margin = new Thickness(8, 0, 0, 0) } },
            },
        };
        // Shell execution lets the system open the URL or mail target with its registered handler.
        // The returned process object, if any, is disposed at once.
        button.Click += (_, _) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        return button;
    }

    /// <summary>
    /// The top argument spaces stacked cards apart. Overview passes 14 for each card after the
    /// first.
    /// </summary>
    private static Border Card(string title, UIElement content, double top = 0)
    {
        var header = new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 8),
        };
        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(content);
        var card = CardFrame(stack);
        card.Padding = new Thickness(20, 16, 20, 16);
        card.Margin = new Thickness(0, top, 0, 0);
        return card;
    }

    private static Border CardFrame(UIElement content)
    {
        // The brushes are dynamic resource references, so the card follows theme changes.
        var border = new Border { Child = content, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10) };
        border.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        return border;
    }

    /// <summary>
    /// Parsed anew for each tab. When checked, the underline takes the brand brush and the label
    /// turns primary and semibold. Hovering alone only changes the label colour.
    /// </summary>
    private static ControlTemplate TabTemplate() =>
        (ControlTemplate)XamlReader.Parse(
            """
            <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="RadioButton">
              <Border Background="Transparent" Padding="2,10,2,0" Margin="0,0,26,0">
                <StackPanel>
                  <ContentPresenter x:Name="Text" HorizontalAlignment="Center" TextElement.Foreground="{DynamicResource TextFillColorSecondaryBrush}" />
                  <Border x:Name="Line" Height="3" CornerRadius="1.5" Margin="0,8,0,0" Background="Transparent" />
                </StackPanel>
              </Border>
              <ControlTemplate.Triggers>
                <Trigger Property="IsChecked" Value="True">
                  <Setter TargetName="Line" Property="Background" Value="{DynamicResource BrandBrush}" />
                  <Setter TargetName="Text" Property="TextElement.Foreground" Value="{DynamicResource TextFillColorPrimaryBrush}" />
                  <Setter TargetName="Text" Property="TextElement.FontWeight" Value="SemiBold" />
                </Trigger>
                <Trigger Property="IsMouseOver" Value="True">
                  <Setter TargetName="Text" Property="TextElement.Foreground" Value="{DynamicResource TextFillColorPrimaryBrush}" />
                </Trigger>
              </ControlTemplate.Triggers>
            </ControlTemplate>
            """);

    /// <summary>
    /// Closing runs OnClosed, which cancels any update work still pending.
    /// </summary>
    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
