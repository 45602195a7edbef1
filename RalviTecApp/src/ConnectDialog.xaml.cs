/*
 * Dialog that edits a SessionProfile and gathers the secrets for one connection. The constructor
 * fills the fields from the profile and loads the other saved sessions (jump host choices),
 * folders, terminal types and stored credentials. Accept validates the input, builds the resulting
 * Profile from the untouched original with a with-expression, then either applies a chosen
 * credential or keeps the typed secrets, optionally storing them as a new credential. When secrets
 * of an already-connected session are passed in, the dialog turns into a save-only form.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalviTec.Core.Sessions;
using RalviTec.Core.Ssh;
using RalviTec.Core.Terminal;

namespace RalviTec.App;

public partial class ConnectDialog : Window
{
    public SessionProfile Profile { get; private set; }
    public SshSecrets Secrets { get; private set; } = new(null, null);
    /// <summary>
    /// Pressing Save always saves; connecting saves only if the box is ticked.
    /// </summary>
    public bool SaveProfile => !Connect || SaveBox.IsChecked == true;
    /// <summary>False when the dialog only edited the profile and left connecting to the caller.</summary>
    public bool Connect { get; private set; }

    private readonly SessionProfile _original;
    private readonly TunnelSet _tunnels;

    public ConnectDialog(SessionProfile? profile = null, SshSecrets? active = null)
    {
        InitializeComponent();
        ((FrameworkElement)Content).FlowDirection = T.Direction;
        Profile = profile ?? new SessionProfile();
        // Kept so the with-expression in Accept carries over profile fields this dialog has no
        // controls for.
        _original = Profile;
        // TunnelWindow edits this set in place; the button caption shows its entry count.
        _tunnels = new TunnelSet(Profile.Tunnels, true);
        ShowTunnels();
        HostBox.Text = Profile.Host;
        PortBox.Text = Profile.Port.ToString();
        UserBox.Text = Profile.User;
        KeyBox.Text = Profile.KeyFile ?? "";
        NameBox.Text = Profile.Name;
        ForwardBox.IsChecked = Profile.ForwardAgent;
        ForwardConfirmBox.IsChecked = Profile.ForwardConfirm;
        ForwardBox.ToolTip = new ToolTip { MaxWidth = 380, Content = new TextBlock { Text = T.S("forward_hint"), TextWrapping = TextWrapping.Wrap } };
        if (active != null) // a session already connected with key and password typed this time: store what was given
        {
            PasswordBox.Password = active.Password ?? "";
            PassphraseBox.Password = active.KeyPassphrase ?? "";
            // With connecting hidden, Save becomes the default button, so Enter saves.
            SaveBox.Visibility = TunnelButton.Visibility = ConnectButton.Visibility = Visibility.Collapsed;
            ConnectButton.IsDefault = false; SaveButton.IsDefault = true;
            SaveButton.SetResourceReference(StyleProperty, "AccentButtonStyle");
        }

        // Placeholder with an empty Guid; Accept turns it back into a null JumpSessionId.
        var none = new SessionProfile { Id = Guid.Empty, Name = T.S("jump_none") };
        var all = App.Sessions.Load();
        FolderBox.ItemsSource = SessionStore.Folders(all);
        FolderBox.Text = Profile.Folder ?? "";
        var others = new List<SessionProfile> { none };
        // The profile being edited is left out so it cannot be chosen as its own jump host.
        others.AddRange(all.Where(s => s.Id != Profile.Id));
        JumpBox.ItemsSource = others;
        JumpBox.SelectedItem = others.Find(s => s.Id == Profile.JumpSessionId) ?? none;
        TerminalBox.ItemsSource = new[] { T.S("terminal_auto") }.Concat(TerminalType.All).ToList();
        // IndexOf returns -1 for an unset or unlisted type, which Max turns into 0, the automatic
        // entry; Accept maps index 0 back to null.
        TerminalBox.SelectedIndex = Math.Max(0, TerminalBox.Items.IndexOf(Profile.TerminalType ?? ""));
        var credentials = new List<Credential> { new() { Id = Guid.Empty, Name = T.S("credential_none") } };
        // If the credential store cannot be decrypted, only the placeholder is listed and an error
        // is shown, but the dialog stays usable.
        try { credentials.AddRange(App.Credentials.Load().OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)); }
        catch (System.Security.Cryptography.CryptographicException) { ErrorText.Text = T.S("credentials_unreadable"); }
        CredentialBox.ItemsSource = credentials;
        CredentialBox.SelectedItem = credentials.Find(c => c.Id == Profile.CredentialId) ?? credentials[0];
        // Focus goes to the host field when it is empty or a credential supplies the secrets;
        // otherwise to the password field, or to the passphrase field when a key file is set.
        Loaded += (_, _) => (Profile.Host.Length == 0 ? HostBox
            : Selected != null ? HostBox
            : Profile.KeyFile == null ? PasswordBox
            : (UIElement)PassphraseBox).Focus();
    }

    // The <account>@<host>:<port> form belongs in the host field.
    private void OnHostLeft(object sender, KeyboardFocusChangedEventArgs e) => SplitHost();

    internal void SplitHost()
    {
        // Parts that Parse returns as null leave the user and port fields as they were.
        var (host, user, port) = HostInput.Parse(HostBox.Text);
        if (host != HostBox.Text) HostBox.Text = host;
        if (user != null) UserBox.Text = user;
        if (port != null) PortBox.Text = port.ToString();
    }

    /// <summary>
    /// Null when nothing is selected or the placeholder is.
    /// </summary>
    private Credential? Selected => CredentialBox.SelectedItem is Credential c && c.Id != Guid.Empty ? c : null;
    private void OnCredential(object sender, SelectionChangedEventArgs e) =>
        ManualPanel.Visibility = Selected == null ? Visibility.Visible : Visibility.Collapsed;

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var path = KeyFileDialog.Ask(this);
        if (path != null) KeyBox.Text = path;
    }

    private void ShowTunnels() => TunnelButton.Content = $"{T.S("tunnels")} ({_tunnels.Entries.Count}) …";

    private void OnTunnels(object sender, RoutedEventArgs e)
    {
        new TunnelWindow(_tunnels, NameBox.Text.Trim(), live: false, save: null) { Owner = this }.ShowDialog();
        ShowTunnels();
    }

    private void OnConnect(object sender, RoutedEventArgs e) => Accept(connect: true);
    private void OnSave(object sender, RoutedEventArgs e) => Accept(connect: false);

    private void Accept(bool connect)
    {
        SplitHost();
        var host = HostBox.Text.Trim();
        var user = UserBox.Text.Trim();
        // Surrounding quotes are removed, so a path pasted as "C:\keys\id" still resolves.
        var key = KeyBox.Text.Trim().Trim('"');
        // The first failing check sets the message: host, then user (only without a credential),
        // port in 1–65535, then key file existence (only without a credential).
        ErrorText.Text = host.Length == 0 ? T.S("err_host")
            : Selected == null && user.Length == 0 ? T.S("err_user")
            : !int.TryParse(PortBox.Text, out var port) || port is < 1 or > 65535 ? T.S("err_port")
            : Selected == null && key.Length > 0 && !File.Exists(key) ? T.S("err_keyfile")
            : "";
        if (ErrorText.Text.Length > 0) return;
        Connect = connect;
        // Fields this dialog does not manage survive the trip.
        Profile = _original with
        {
            Host = host, Port = int.Parse(PortBox.Text), User = user,
            Name = NameBox.Text.Trim(),
            KeyFile = key.Length > 0 ? key : null,
            CredentialId = null,
            JumpSessionId = JumpBox.SelectedItem is SessionProfile jump && jump.Id != Guid.Empty ? jump.Id : null,
            Folder = FolderBox.Text,
            Tunnels = _tunnels.Tunnels,
            ForwardAgent = ForwardBox.IsChecked == true,
            ForwardConfirm = ForwardConfirmBox.IsChecked == true,
            TerminalType = TerminalBox.SelectedIndex > 0 ? (string)TerminalBox.SelectedItem : null,
        };
        // A chosen credential is applied to the profile and no typed secrets are kept.
        if (Selected is { } credential) Profile = credential.ApplyTo(Profile);
        else
        {
            Secrets = new SshSecrets(PasswordBox.Password, PassphraseBox.Password);
            // Only stored when the profile is being saved, the box is ticked and at least one
            // secret is non-empty; concatenating two nulls gives "", which counts as empty.
            if (SaveProfile && SavePasswordBox.IsChecked == true && (Secrets.Password + Secrets.KeyPassphrase).Length > 0)
                Profile = StoreSecrets();
        }
        DialogResult = true;
    }

    /// <summary>Lifts what was typed into an account shared by every connection; the profile remembers only which.</summary>
    private SessionProfile StoreSecrets()
    {
        var credential = new Credential
        {
            Name = Profile.DisplayName,
            User = Profile.User,
            KeyFile = Profile.KeyFile,
            Password = Nonempty(Secrets.Password),
            KeyPassphrase = Nonempty(Secrets.KeyPassphrase),
        };
        var list = new List<Credential>();
        // When the store cannot be decrypted, the list stays empty and the store is rewritten with
        // only the new credential.
        try { list = App.Credentials.Load(); }
        catch (System.Security.Cryptography.CryptographicException) { }
        App.Credentials.Save(list.Concat([credential]));
        return credential.ApplyTo(Profile);
    }

    /// <summary>
    /// Turns "" into null, so empty fields are not stored as secrets.
    /// </summary>
    internal static string? Nonempty(string? s) => string.IsNullOrEmpty(s) ? null : s;
}
