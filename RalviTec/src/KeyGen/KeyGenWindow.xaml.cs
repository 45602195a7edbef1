/*
 * Lets the user create an SSH key from a chosen kind, a comment and mouse entropy, or load one
 * from a file with a passphrase. It shows the public line and fingerprint and saves the key as
 * OpenSSH or PuTTY .ppk. Generation has two steps: OnGenerate starts the entropy field, and Create
 * runs either when the field raises Completed or when the button is pressed again. Both generating
 * and opening go through Work, which runs the job on a pool thread and replaces the held key. Save
 * checks the repeated passphrase and writes through WritePrivate, which gives the file an
 * owner-only ACL.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using RalviTec.App;
using RalviTec.Core.Keys;
using Microsoft.Win32;
using Renci.SshNet;
using Path = System.IO.Path;

namespace RalviTec.KeyGen;

/// Generate, import and export of ssh keys. Every export produces a standard format,
/// OpenSSH or PuTTY (.ppk).
public partial class KeyGenWindow : Window
{
    /// <summary>
    /// Owned by the window and disposed when replaced. Save and copy stay disabled while it is
    /// null.
    /// </summary>
    private PrivateKeyFile? _key;

    public KeyGenWindow()
    {
        InitializeComponent();
        ((FrameworkElement)Content).FlowDirection = T.Direction;
        Title = "GrabKEYgen v" + Product.Version.ToString(3);
        VersionButton.Content = "v" + Product.Build;

        var frames = BitmapDecoder.Create(new Uri("pack://application:,,,/Assets/keygen.ico"),
                                          BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames;
        // Shows the largest frame of the multi-size icon.
        Logo.Source = frames.MaxBy(f => f.PixelWidth);

        // Generation starts on its own once enough entropy is collected.
        Entropy.Completed += Create;
        KindBox.ItemsSource = KeyKind.All;
        KindBox.SelectedIndex = 0;
        CommentBox.Text = Environment.UserName + "@" + Environment.MachineName;
        SaveOpenSshButton.Content = T.S("save") + " (OpenSSH) …";
        SavePpkButton.Content = T.S("save") + " (.ppk) …";
    }

    private async Task Work(Func<PrivateKeyFile> create)
    {
        // Disabling everything prevents a second Work from starting while one runs.
        GenerateButton.IsEnabled = OpenButton.IsEnabled = SavePanel.IsEnabled = CopyButton.IsEnabled = false;
        Busy.IsIndeterminate = true;
        Busy.Visibility = Visibility.Visible;
        MessageText.Text = "";
        try
        {
            // The previous key is disposed only after success, so a failed generate or open leaves
            // the old key in place.
            var result = await Task.Run(create);
            _key?.Dispose();
            _key = result;
            PublicBox.Text = KeyTool.PublicLine(result);
            FingerprintBox.Text = KeyTool.Fingerprint(KeyTool.PublicBlob(result));
        }
        catch (Exception ex)
        { MessageText.Text = T.S("key_error", ex.Message); }

        GenerateButton.IsEnabled = OpenButton.IsEnabled = true;
        Busy.IsIndeterminate = false;
        Busy.Visibility = Visibility.Collapsed;
        // Save and copy are enabled only if a key is held, whether the job succeeded or not.
        SavePanel.IsEnabled = CopyButton.IsEnabled = _key != null;
    }

    private async void OnGenerate(object sender, RoutedEventArgs e)
    {
        // A second press while collecting skips the wait; Create uses whatever entropy has been
        // gathered so far.
        if (Entropy.IsCollecting)
        {
            Create();
            return;
        }

        // The entropy field fills up with mouse movement; its bytes go into the key generation.
        GenerateButton.IsEnabled = OpenButton.IsEnabled = SavePanel.IsEnabled = CopyButton.IsEnabled = false;
        MessageText.Text = "";
        GenerateButton.Content = T.S("entropy_skip");
        Entropy.Start();
        // The button is re-enabled only after the delay and only if collection is still running.
        // If Completed already fired, Work manages the button instead.
        await Task.Delay(700);
        if (Entropy.IsCollecting) GenerateButton.IsEnabled = true;
    }

    private async void Create()
    {
        byte[] extra = Entropy.Take();
        GenerateButton.Content = T.S("generate");
        // Kind and comment are read on the UI thread before the lambda runs on a pool thread.
        var kind = (KeyKind)KindBox.SelectedItem;
        string comment = CommentBox.Text.Trim();
        await Work(() => KeyTool.Generate(kind, comment, extra));
    }

    private async void OnOpen(object sender, RoutedEventArgs e)
    {
        string? path = KeyFileDialog.Ask(this);
        if (path is null) return;
        // The passphrase is read before awaiting; the lambda captures this string.
        string passphrase = PassphraseBox.Password;
        await Work(() => KeyTool.Open(path, passphrase));
    }

    internal void OnAbout(object sender, RoutedEventArgs e) =>
        InfoWindow.OpenFree(this, "GrabKEYgen", "Assets/keygen.ico", T.S("keygen_about"),
            afterInstall: () => Application.Current.Shutdown());

    private void OnCopy(object sender, RoutedEventArgs e) => WindowsClipboard.Set(PublicBox.Text);

    private void OnSaveOpenSsh(object sender, RoutedEventArgs e)
    {
        string filter = T.S("all_files") + "|*.*";
        // Maps the key type to a default file name: id_ed25519, id_rsa, or id_ecdsa for any other
        // type. The null-forgiving operator relies on the save buttons being disabled without a
        // key.
        string kind = KeyTool.TypeOf(KeyTool.PublicBlob(_key!)) switch
        {
            "ssh-ed25519" => "ed25519",
            "ssh-rsa" => "rsa",
            _ => "ecdsa"
        };
        // OpenSSH export also writes a matching .pub file.
        Save(filter, "id_" + kind, KeyTool.ToOpenSsh, withPublic: true);
    }

    private void OnSavePpk(object sender, RoutedEventArgs e) =>
        Save(T.S("putty_keys") + "|*.ppk", "key.ppk", KeyTool.ToPpk, withPublic: false);

    private void Save(string filter, string name, Func<PrivateKeyFile, string, string> export, bool withPublic)
    {
        MessageText.Text = "";
        string passphrase = PassphraseBox.Password;
        // A mismatch stops before any dialog is shown.
        if (passphrase != RepeatBox.Password)
        { MessageText.Text = T.S("passphrase_mismatch"); return; }
        // An empty passphrase saves the key unencrypted only after the user confirms a warning.
        if (passphrase.Length == 0 && !Notice.Confirm(this, T.S("passphrase_empty"), NoticeKind.Warning, "GrabKEYgen"))
            return;

        var dialog = new SaveFileDialog { Filter = filter, FileName = name, DefaultDirectory = SaveFolder.Default, CreateTestFile = false };

        // Keys go into ~/.ssh when that folder exists.
        string ssh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
        // Overrides the default folder when .ssh exists.
        if (Directory.Exists(ssh)) dialog.InitialDirectory = ssh;

        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The private key goes through WritePrivate; the .pub file is written with default
            // permissions and a trailing newline.
            WritePrivate(dialog.FileName, export(_key!, passphrase));
            if (withPublic) File.WriteAllText(dialog.FileName + ".pub", PublicBox.Text + "\n");
            MessageText.Text = T.S("key_saved", dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { MessageText.Text = SaveFolder.Explain(ex, dialog.FileName); }
    }

    /// Only the owner may read the key file.
    private static void WritePrivate(string path, string content)
    {
        var acl = new FileSecurity();
        // Blocks inheritance and copies no inherited rules, so the single explicit rule below is
        // the only access granted.
        acl.SetAccessRuleProtection(true, false);
        using var identity = WindowsIdentity.GetCurrent();
        acl.AddAccessRule(new FileSystemAccessRule(identity.User!, FileSystemRights.FullControl, AccessControlType.Allow));

        string temp = path + ".tmp";
        // Removes any leftover temp file, because CreateNew fails when the file exists.
        File.Delete(temp);
        // The ACL is applied at creation, so the temp file never exists with inherited
        // permissions.
        using (var fs = new FileInfo(temp).Create(FileMode.CreateNew, FileSystemRights.FullControl,
                                                  FileShare.None, 4096, FileOptions.None, acl))
            fs.Write(Encoding.UTF8.GetBytes(content));
        // Overwrites an existing key at the chosen path with the finished file.
        File.Move(temp, path, overwrite: true);
    }
}
