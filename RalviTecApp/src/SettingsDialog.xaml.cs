/*
 * Builds a settings window in which each combo box and check box saves its own setting as soon as
 * it changes. Every handler reloads the saved settings, replaces one field in a `with` copy and
 * saves that copy, so a save keeps whatever other handlers have already written. Theme choices and
 * custom color edits are also applied live. Custom colors are saved when the theme selection
 * changes or the window closes, and a shared edited flag tracks whether there is anything to save.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalviTec.Core;
using RalviTec.Core.Localization;
using RalviTec.Core.Updates;

namespace RalviTec.App;

public partial class SettingsDialog : Window
{
    /// <summary>
    /// Raised after a shell check box click, once the updated hidden list has been saved.
    /// </summary>
    public event System.Action? ShellsChanged;
    public SettingsDialog()
    {
        InitializeComponent();
        ((FrameworkElement)Content).FlowDirection = T.Direction;
        var s = AppSettings.Load();
        ThemeBox.ItemsSource = new Dictionary<ThemeChoice, string>
        {
            [ThemeChoice.System] = T.S("theme_system"), [ThemeChoice.Light] = T.S("theme_light"),
            [ThemeChoice.Dark] = T.S("theme_dark"), [ThemeChoice.Neon] = "Neon",
            [ThemeChoice.Synthwave] = "Synthwave", [ThemeChoice.Matrix] = "Matrix", [ThemeChoice.Amber] = "Amber",
            [ThemeChoice.Custom] = T.S("theme_custom"),
        };
        ThemeBox.SelectedValue = s.Theme;
        var editor = new ThemeEditor { Value = s.CustomTheme ?? new ThemeColors() };
        EditorPlace.Content = editor;
        EditorPlace.Visibility = s.Theme == ThemeChoice.Custom ? Visibility.Visible : Visibility.Collapsed;
        // True while custom color edits are unsaved; the Closed, editor Changed and theme
        // SelectionChanged handlers all read or reset it.
        var edited = false;
        Closed += (_, _) => { if (edited) (AppSettings.Load() with { CustomTheme = editor.Value }).Save(); };
        editor.Changed += () =>
        {
            edited = true;
            // Edits are previewed only while Custom is selected; otherwise they are just kept
            // until the next save.
            if (ThemeBox.SelectedValue is ThemeChoice.Custom)
                RalviTec.App.Theme.Apply(ThemeChoice.Custom, editor.Value);
        };
        ThemeBox.SelectionChanged += (_, _) =>
        {
            var choice = (ThemeChoice)ThemeBox.SelectedValue;
            if (edited) (AppSettings.Load() with { CustomTheme = editor.Value }).Save();
            edited = false;
            // The first time Custom is picked with no saved colors, the editor starts from the
            // current theme colors (or defaults), and these are saved at once.
            if (choice == ThemeChoice.Custom && AppSettings.Load().CustomTheme is null)
            {
                editor.Value = RalviTec.App.Theme.Colors ?? new ThemeColors();
                edited = true;
                (AppSettings.Load() with { CustomTheme = editor.Value }).Save();
                edited = false;
            }
            (AppSettings.Load() with { Theme = choice }).Save();
            RalviTec.App.Theme.Apply(choice, editor.Value);
            EditorPlace.Visibility = choice == ThemeChoice.Custom ? Visibility.Visible : Visibility.Collapsed;
        };
        FontBox.ItemsSource = AppSettings.FontSizes;
        FontBox.SelectedItem = s.FontSize;
        FontBox.SelectionChanged += (_, _) =>
        {
            (AppSettings.Load() with { FontSize = (int)FontBox.SelectedItem }).Save();
            TerminalControl.SetFontSize((int)FontBox.SelectedItem);
        };
        // An empty code is put first as the automatic option; picking it saves "" through
        // SaveChoice.
        LanguageBox.ItemsSource = (new Language[] { new("", T.S("language_auto")) })
            .Concat(Texts.Languages).ToList();
        LanguageBox.SelectedValue = Texts.LoadChoice();
        LanguageBox.SelectionChanged += (_, _) =>
        {
            Texts.SaveChoice((string)LanguageBox.SelectedValue);
            // The new language is only stored here; the handler changes nothing else on screen
            // except this notice.
            RestartText.Text = T.S("language_restart");
        };
        UpdateBox.ItemsSource = new Dictionary<UpdateInterval, string>
        {
            [UpdateInterval.Daily] = T.S("update_daily"), [UpdateInterval.Weekly] = T.S("update_weekly"),
            [UpdateInterval.Monthly] = T.S("update_monthly"), [UpdateInterval.Never] = T.S("update_never"),
        };
        UpdateBox.SelectedValue = s.Updates;
        UpdateBox.SelectionChanged += (_, _) =>
            (AppSettings.Load() with { Updates = (UpdateInterval)UpdateBox.SelectedValue }).Save();
        // Keys are the stored SidebarRight value; under right-to-left the labels swap, so false is
        // shown as "list_right".
        var rightToLeft = T.Direction == FlowDirection.RightToLeft;
        SidebarBox.ItemsSource = new Dictionary<bool, string>
        {
            [false] = T.S(rightToLeft ? "list_right" : "list_left"),
            [true] = T.S(rightToLeft ? "list_left" : "list_right"),
        };
        SidebarBox.SelectedValue = s.SidebarRight;
        SidebarBox.SelectionChanged += (_, _) =>
        {
            // An owning MainWindow handles the move itself; without one the choice is only saved.
            if (Owner is MainWindow mw) mw.SetSidebarSide((bool)SidebarBox.SelectedValue);
            else (AppSettings.Load() with { SidebarRight = (bool)SidebarBox.SelectedValue }).Save();
        };
        foreach (var key in LocalShells.VisibilityKeys.Append(SerialPorts.VisibilityKey))
        {
            // A box starts checked unless its key is in HiddenShells; a null list means nothing is
            // hidden.
            var box = new CheckBox { Content = key, IsChecked = s.HiddenShells is null || !s.HiddenShells.Contains(key), Margin = new Thickness(0, 0, 18, 4) };
            box.Click += (_, _) =>
            {
                var current = AppSettings.Load();
                // The key is removed first, so it appears at most once: unchecking appends it
                // back, checking leaves it out.
                var keep = (current.HiddenShells ?? []).Where(k => k != key);
                (current with { HiddenShells = [.. box.IsChecked == true ? keep : keep.Append(key)] }).Save();
                ShellsChanged?.Invoke();
            };
            ShellPanel.Children.Add(box);
        }
        foreach (var (combo, desc) in new[]
        {
            ("Ctrl+Tab", "hk_next"), ("Ctrl+Shift+←↑↓→", "hk_pane"),
            ("Ctrl+Shift+PgUp / PgDn", "hk_tab"), ("Ctrl+Shift+F", "fullscreen"),
            ("Ctrl+Shift+L", "list_toggle"), ("Ctrl+Shift+I", "sync_input"),
        })
        {
            KeyPanel.Children.Add(new TextBlock { Text = combo, FlowDirection = FlowDirection.LeftToRight,
                Margin = new Thickness(0, 0, 14, 4), FontWeight = FontWeights.SemiBold, FontSize = 12 });
            KeyPanel.Children.Add(new TextBlock { Text = T.S(desc), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4), FontSize = 12 });
            // Each pair of text blocks gets a new auto-height row whose index is the row count
            // before adding, e.g. the third pair goes to row 2; ^2 and ^1 are the two blocks just
            // added.
            var row = KeyPanel.RowDefinitions.Count;
            KeyPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            foreach (var (el, col) in new[] { (KeyPanel.Children[^2], 0), (KeyPanel.Children[^1], 1) })
            { Grid.SetRow(el, row); Grid.SetColumn(el, col); }
        }
    }

    /// <summary>
    /// The About button hands this window to App.ShowAbout.
    /// </summary>
    private void OnAbout(object sender, RoutedEventArgs e) => App.ShowAbout(this);
}
