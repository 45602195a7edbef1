using RalviTec.Core.Sessions;
using RalviTec.Core.Team;
using Microsoft.Win32;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace RalviTec.App;

/// <summary>Export and import of team bundles: a tree of profiles by folder to choose from.</summary>
public partial class TeamDialog : Window
{
    static string Filter => $"RalviTec Team (*{TeamFile.Extension})|*{TeamFile.Extension}";

    private readonly List<Row> _rows;
    private readonly IReadOnlyCollection<SessionProfile>? _export;

    /// <summary>Shared setup: title, hint and the profile tree grouped by folder.</summary>
    private TeamDialog(string title, string hint, List<Row> rows)
    {
        InitializeComponent();
        Root.FlowDirection = T.Direction;
        OkButton.Content = Title = T.S(title);
        HintText.Text = T.S(hint);
        _rows = rows;

        // Folders and the profiles inside each are sorted case-insensitively by the current
        // culture. Each Folder subscribes to its rows, so folder checks follow row checks.
        List.ItemsSource = rows
            .GroupBy(r => r.Session.Folder)
            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new Folder(g.Key, g.OrderBy(r => r.Session.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList())).ToList();
    }

    /// <summary>Export: all profiles, those of the given folder (or all without one) chosen.</summary>
    public TeamDialog(IReadOnlyCollection<SessionProfile> sessions, string? folder = null) : this(
        "team_export", "team_hint", sessions.Select(s => new Row(s, s.Address, folder == null || s.Folder == folder, true)).ToList())
    {
        // A non-null _export marks export mode for OnOk. The full set goes to the bundle next to
        // the chosen profiles.
        _export = sessions;
    }

    /// <summary>Import: per-profile state new/changed/unchanged; new ones are chosen, unchanged ones can't be.</summary>
    public TeamDialog(TeamImport import) : this(
        "team_import", "team_import_hint", import.Items.Select(i => new Row(i.Session,
            T.S(i.State switch { TeamState.New => "team_new", TeamState.Changed => "team_changed", _ => "team_same" }) + " · " +
            (i.OldAddress == null ? "" : i.OldAddress + " → ") + i.Session.Address,
            i.State == TeamState.New, i.State != TeamState.Same)).ToList())
    {
        // Import shows no password or credential options, only the choice to trust server keys.
        ExportOptions.Visibility = Visibility.Collapsed;
        HostKeysBox.Visibility = Visibility.Visible;
    }

    /// <summary>Trust server keys on import.</summary>
    public bool TrustHostKeys => HostKeysBox.IsChecked == true;

    /// <summary>Which profiles were chosen.</summary>
    public List<Guid> Chosen => _rows.Where(r => r.Chosen).Select(r => r.Session.Id).ToList();

    /// <summary>Asks for a bundle or database file and its password and reads it.</summary>
    public static async Task<ImportFile?> OpenFile(Window owner)
    {
        var dialog = new OpenFileDialog { Filter = "RalviTec (*.gshteam;*.gshdb)|*.gshteam;*.gshdb" };
        if (dialog.ShowDialog(owner) != true) return null;

        // The password comes after the dialog is closed.
        var password = PromptDialog.Ask(owner, T.S("db_import"), T.S("team_file_password"));
        // A null answer ends without reading the file.
        if (password == null) return null;

        string message;
        // Reading runs off the UI thread. Only crypto, I/O and access errors become a notice; any
        // other exception reaches the caller.
        try { return await Task.Run(() => ImportFile.Read(dialog.FileName, password)); }
        catch (CryptographicException) { message = T.S("team_invalid"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { message = ex.Message; }
        Notice.Show(owner, message, NoticeKind.Warning, "RalviTec");
        return null;
    }

    /// <summary>Export: confirm the file and the password, import: only the tree.</summary>
    private async void OnOk(object sender, RoutedEventArgs e)
    {
        // With nothing chosen, OK does nothing and the dialog stays open.
        if (Chosen.Count == 0) return;

        // On import the caller reads Chosen and TrustHostKeys after the dialog returns true.
        if (_export == null)
        {
            DialogResult = true;
            return;
        }

        // The password needs at least TeamFile.MinPasswordLength characters and must match its
        // repeat. This is checked before the save dialog appears.
        ErrorText.Text = FilePasswordBox.Password.Length < TeamFile.MinPasswordLength ? T.S("team_password_short", TeamFile.MinPasswordLength)
            : FilePasswordBox.Password != RepeatBox.Password ? T.S("team_password_mismatch") : "";
        if (ErrorText.Text.Length > 0) return;

        var dialog = new SaveFileDialog { Filter = Filter, DefaultExt = TeamFile.Extension,
            FileName = "Team" + TeamFile.Extension, DefaultDirectory = SaveFolder.Default, CreateTestFile = false };
        if (dialog.ShowDialog(this) != true) return;

        // The bundle consists of the chosen profiles.
        var chosen = _rows.Where(r => r.Chosen).Select(r => r.Session).ToList();
        var users = UsersBox.IsChecked == true;
        // Passwords are only exported together with user names; the password box alone has no
        // effect.
        var passwords = users && PasswordsBox.IsChecked == true;
        // Control values are read here because the worker thread must not touch WPF controls.
        var password = FilePasswordBox.Password;
        // Disabling the whole tree blocks edits and a second OK while writing.
        Root.IsEnabled = false;
        try
        {
            // Stored credentials are only loaded when passwords go into the bundle.
            await Task.Run(() => TeamFile.Write(dialog.FileName, TeamBundle.Create(chosen, _export,
                passwords ? App.Credentials.Load() : new(), App.KnownHosts, users, passwords), password));
            // The window may have closed during the write, and setting DialogResult then would
            // throw.
            if (IsVisible) DialogResult = true;
        }
        catch (InvalidRouteException) { ErrorText.Text = T.S("jump_invalid"); }
        catch (CryptographicException) { ErrorText.Text = T.S("credentials_unreadable"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ErrorText.Text = SaveFolder.Explain(ex, dialog.FileName); }
        // Reached only after a failure, so the user can correct the input and retry.
        Root.IsEnabled = true;
    }

    /// <summary>Checkable row of a profile.</summary>
    private sealed class Row(SessionProfile session, string detail, bool chosen, bool enabled) : INotifyPropertyChanged
    {
        private bool _chosen = chosen;
        public SessionProfile Session { get; } = session;
        public string Detail { get; } = detail;
        public bool Enabled { get; } = enabled;
        public bool Chosen { get => _chosen; set { _chosen = value; PropertyChanged?.Invoke(this, new(nameof(Chosen))); } }

        /// <summary>INotifyPropertyChanged of the per-profile check.</summary>
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>A folder of the tree with its profiles and one joint <see cref="Chosen"/>.</summary>
    private sealed class Folder : INotifyPropertyChanged
    {
        public Folder(string name, List<Row> rows)
        {
            Name = name;
            Rows = rows;
            foreach (var row in rows)
                row.PropertyChanged += (_, _) => { if (!_changing) Notify(); };
        }

        public string Name { get; }
        public List<Row> Rows { get; }
        /// <summary>
        /// A folder whose rows are all disabled, such as one with only unchanged imports, can't be
        /// checked.
        /// </summary>
        public bool Enabled => Rows.Any(r => r.Enabled);

        /// <summary>Joint check: null when mixed, otherwise yes or no.</summary>
        public bool? Chosen
        {
            // Only enabled rows count. Mixed values give null, a single value gives that value,
            // and no enabled rows give false.
            get { var list = Rows.Where(r => r.Enabled).Select(r => r.Chosen).Distinct().ToList(); return list.Count == 2 ? null : list.Count == 1 && list[0]; }
            // Null counts as no. Disabled rows keep their state, so unchanged imports stay
            // unchosen.
            set { _changing = true; foreach (var r in Rows.Where(r => r.Enabled)) r.Chosen = value == true; _changing = false; Notify(); }
        }

        /// <summary>INotifyPropertyChanged of the joint check of a folder.</summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        private bool _changing;

        /// <summary>Reports a change of the joint check.</summary>
        private void Notify() => PropertyChanged?.Invoke(this, new(nameof(Chosen)));
    }
}
