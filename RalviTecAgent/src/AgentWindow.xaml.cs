/*
 * Shows the agent's keys with their lock state and lets the user add, lock, remove and copy keys,
 * and change each key's confirm, release and retention settings. Adding or removing a key goes to
 * `_app.Keys` and to the app's stored-key list, and setting changes go through
 * `_app.UpdateStored`. After most changes, `Refresh` rebuilds every row from `_app.Keys` and keeps
 * the current selection. Adding a key first tries to open it without a passphrase, then with the
 * last passphrase that worked, and only then asks the user. The autostart and update-interval
 * controls save their new value as soon as they change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalviTec.App;
using RalviTec.Core;
using RalviTec.Core.Agent;
using RalviTec.Core.Keys;
using RalviTec.Core.Updates;

namespace RalviTec.Agent;

public partial class AgentWindow : Window
{
    readonly App _app;

    // One displayed row: the {key, unlocked?, state} triple.
    private sealed partial record Row(AgentKey Key, bool Unlocked, string State)
    {
        public IReadOnlyDictionary<KeyRetention, string> Retentions => PassphraseDialog.Retentions;

        /// <summary>
        /// The state text depends on the key. An unlocked key with time remaining shows its expiry
        /// as a short local time, so 30 minutes left at 14:00 shows 14:30. An unlocked key with no
        /// limit shows key_ready, and a locked key shows key_locked.
        /// </summary>
        public static Row From(AgentKey key)
        {
            var remaining = key.Remaining;
            return new(key, key.IsUnlocked,
                key.IsUnlocked
                    ? remaining is { } r ? T.S("key_until", (DateTime.Now + r).ToString("t")) : T.S("key_ready")
                    : T.S("key_locked"));
        }
    }

    AgentKey? Selected => (List.SelectedItem as Row)?.Key;

    /// <summary>
    /// This counts the rows built by the last `Refresh`, not the live key collection.
    /// </summary>
    public int UnlockedCount => List.Items.Cast<Row>().Count(r => r.Unlocked);

    public AgentWindow(App app)
    {
        InitializeComponent();
        ((FrameworkElement)Content).FlowDirection = T.Direction;

        _app = app;
        Title = "RalviTecAgent v" + Product.Version.ToString(3);
        VersionButton.Content = "v" + Product.Build;

        AutostartBox.IsChecked = Autostart.Enabled;
        UpdateBox.ItemsSource = new Dictionary<UpdateInterval, string>
        {
            [UpdateInterval.Daily] = T.S("update_daily"),
            [UpdateInterval.Weekly] = T.S("update_weekly"),
            [UpdateInterval.Monthly] = T.S("update_monthly"),
            [UpdateInterval.Never] = T.S("update_never"),
        };
        UpdateBox.SelectedValue = AppSettings.Load().Updates;
        // Settings are loaded again on each change and saved with only `Updates` replaced, so the
        // other saved settings stay as they are.
        UpdateBox.SelectionChanged += (_, _) =>
            (AppSettings.Load() with { Updates = (UpdateInterval)UpdateBox.SelectedValue! }).Save();

        if (app.Update is { } found) ShowUpdate(found);
        Refresh();
    }

    // An update was found: the about button announces it.
    public void ShowUpdate(UpdateInfo update)
    {
        VersionButton.Content = T.S("update_available", update.Version);
        VersionButton.SetResourceReference(StyleProperty, "AccentButtonStyle");
    }

    // The selection survives a refresh.
    public void Refresh()
    {
        static string Mark(bool on) => on ? "✓" : "✗";
        StatusText.Text = $"RalviTec {Mark(_app.RalviTecActive)} · OpenSSH {Mark(_app.OpenSshActive)}"
            + $" · PuTTY {Mark(_app.PuttyActive)}";
        StatusText.ToolTip = _app.RalviTecActive && _app.OpenSshActive && _app.PuttyActive
            ? null : T.S("agent_busy");

        // The selection is read before `ItemsSource` is replaced, because the new rows replace the
        // old ones. If the selected key is gone, `Find` returns null and no row is selected.
        var selected = Selected;
        var rows = _app.Keys.Keys.Select(Row.From).ToList();
        List.ItemsSource = rows;
        List.SelectedItem = rows.Find(r => r.Key == selected);
        // This is called directly so the buttons match the restored selection; `OnSelect` never
        // reads its event arguments.
        OnSelect(this, null!);
    }

    void OnSelect(object sender, SelectionChangedEventArgs e)
    {
        CopyButton.IsEnabled = RemoveButton.IsEnabled = Selected is not null;
        // Lock is offered only for rows marked `Protected` that are currently unlocked.
        LockButton.IsEnabled = List.SelectedItem is Row { Protected: true, Unlocked: true };
    }

    // Many at once: every selected key file is loaded in turn.
    async void OnAdd(object sender, RoutedEventArgs e)
    {
        var errors = new List<string>();

        PassphraseDialog? last = null;     // the last passphrase that worked

        // The button stays disabled while the async loop runs, so a second click cannot start
        // another pass over the files.
        AddButton.IsEnabled = false;
        foreach (var path in KeyFileDialog.AskMany(this))
        {
            // A key without a passphrase opens plain and skips the ask.
            try
            {
                // Opening runs off the UI thread. A non-null result means the file needs no
                // passphrase, and a null result falls through to the passphrase steps. An
                // exception records the error and moves on to the next file.
                if (await Task.Run(() => KeyTool.OpenPlain(path)) is { } plain)
                {
                    Add(new AgentKey(plain, path, false));
                    continue;
                }
            }
            catch (Exception ex) { errors.Add(path + ": " + ex.Message); continue; }

            // The last passphrase is tried on the next key first.
            if (last is not null)
                try
                {
                    // The values are copied out of the dialog before the background lambda uses
                    // them. If this passphrase fails, the error is ignored and the user is asked.
                    var (passphrase, confirm, retention) = (last.Passphrase, last.Confirm, last.Retention);
                    Add(await Task.Run(() => AgentKey.Unlocked(KeyTool.Open(path, passphrase), path, confirm, retention)));
                    continue;
                }
                catch (Exception) { }

            // The ask needs a live window to own it.
            if (!IsLoaded) return;

            var dialog = new PassphraseDialog(path) { Owner = this };
            dialog.ShowDialog();
            // A cancelled dialog leaves `Key` null, so the file is skipped and the last working
            // passphrase stays the same.
            if (dialog.Key is { } key) { Add(AgentKey.Unlocked(key, path, dialog.Confirm, dialog.Retention)); last = dialog; }
        }
        AddButton.IsEnabled = true;

        if (errors.Count > 0) Notice.Show(this, T.S("key_error", string.Join("\n", errors)),
            NoticeKind.Warning, "RalviTecAgent");
    }

    // Offer and remember, wherever the key came from.
    void Add(AgentKey key)
    {
        _app.Keys.Add(key);
        Store(key.Path, StoredKey.From(key));
        Refresh();
    }

    void OnConfirm(object sender, RoutedEventArgs e)
    {
        var box = (CheckBox)sender;
        // Nothing is written when the key's setting already matches the check box.
        if (box.DataContext is not Row { Key: var key } || key.Confirm == box.IsChecked) return;
        key.Confirm = box.IsChecked ?? false;
        _app.UpdateStored(key);
    }

    void OnReleased(object sender, RoutedEventArgs e)
    {
        var box = (CheckBox)sender;
        if (box.DataContext is not Row { Key: var key } || key.Released == box.IsChecked) return;
        key.Released = box.IsChecked ?? false;
        _app.UpdateStored(key);
    }

    void OnRetention(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox { DataContext: Row { Key: var key } } box
            || box.SelectedValue is not KeyRetention retention || key.Retention == retention) return;
        key.Retention = retention;
        _app.UpdateStored(key);
        // The refresh is queued instead of run here, so the list is not rebuilt while the combo
        // box inside it is still raising this event.
        Dispatcher.BeginInvoke(new Action(Refresh));   // the row's label follows it
    }

    // Replaces the stored entry for the path; a null entry only removes it.
    void Store(string path, StoredKey? entry)
    {
        List<StoredKey> stored;
        try { stored = _app.Stored.Load(); }
        catch (System.Security.Cryptography.CryptographicException) { stored = new(); }

        // Paths are compared without regard to case, so C:\a.ppk and c:\A.PPK are one entry. The
        // list is saved only if an entry was added or removed.
        var changed = stored.RemoveAll(k => string.Equals(k.Path, path,
            StringComparison.OrdinalIgnoreCase)) > 0;
        if (entry is not null) stored.Add(entry);
        if (entry is not null || changed) _app.Stored.Save(stored);
    }

    void OnLock(object sender, RoutedEventArgs e)
    {
        // Locking changes only the key in memory; the label catches up on refresh.
        Selected?.LockNow();
        Refresh();
    }

    void OnRemove(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } key) return;
        // The key is taken out of the agent and the stored list before it is disposed.
        _app.Keys.Remove(key);
        Store(key.Path, null);
        key.Dispose();
        Refresh();
    }

    void OnCopy(object sender, RoutedEventArgs e)
    {
        if (Selected is { } key) WindowsClipboard.Set(key.PublicLine);
    }

    void OnSites(object sender, RoutedEventArgs e) =>
        new WebSitesWindow(_app.Sites) { Owner = this, Icon = Icon }.ShowDialog();

    void OnAbout(object sender, RoutedEventArgs e) => _app.ShowAbout();

    void OnAutostart(object sender, RoutedEventArgs e) => Autostart.Enabled = AutostartBox.IsChecked ?? false;
}
