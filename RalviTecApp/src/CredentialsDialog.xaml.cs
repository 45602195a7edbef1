using RalviTec.Core;
using RalviTec.Core.Sessions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RalviTec.App;

/// <summary>Saved credentials. Edit, save, and store them again.</summary>
public partial class CredentialsDialog : Window
{
    /// <summary>Whether anything was changed.</summary>
    public bool Changed { get; private set; }

    /// <summary>List of credentials in the store.</summary>
    private List<Credential> _all = [];

    /// <summary>List of credentials, and how to create or edit one.</summary>
    public CredentialsDialog()
    {
        InitializeComponent();
        ((FrameworkElement)Content).FlowDirection = T.Direction;
        try
        {
            // If the store can't be decrypted, _all stays empty and only the message is shown.
            _all = App.Credentials.Load();
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            ErrorText.Text = T.S("credentials_unreadable");
        }
        Refresh();
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>Refresh the list, selecting the given credential.</summary>
    private void Refresh(Guid? select = null)
    {
        List.ItemsSource = _all.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Find returns null when select is null, which clears the selection.
        List.SelectedItem = _all.Find(c => c.Id == select);
        DeleteButton.IsEnabled = List.SelectedItem != null;
    }

    /// <summary>Fill the form with a credential.</summary>
    private void Show(Credential? c)
    {
        NameBox.Text = c?.Name ?? "";
        UserBox.Text = c?.User ?? "";
        PasswordBox.Password = c?.Password ?? "";
        KeyBox.Text = c?.KeyFile ?? "";
        PassphraseBox.Password = c?.KeyPassphrase ?? "";
    }

    /// <summary>Load the selected credential.</summary>
    private void OnSelect(object sender, SelectionChangedEventArgs e)
    {
        DeleteButton.IsEnabled = List.SelectedItem != null;
        // A null selection leaves the form as it is, so callers clear it themselves.
        if (List.SelectedItem is not Credential c) return;
        ErrorText.Text = "";
        Show(c);
    }

    /// <summary>Clear the form, to create a new credential.</summary>
    private void OnNew(object sender, RoutedEventArgs e)
    {
        List.SelectedItem = null;
        ErrorText.Text = "";
        Show(null);
        NameBox.Focus();
    }

    /// <summary>Browse for a key file.</summary>
    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        if (KeyFileDialog.Ask(this) is string path) KeyBox.Text = path;
    }

    /// <summary>Check and save the credential.</summary>
    private void OnSave(object sender, RoutedEventArgs e)
    {
        string name = NameBox.Text.Trim();
        string user = UserBox.Text.Trim();
        // Surrounding quotes are removed so a pasted quoted path still passes the File.Exists
        // check.
        string key = KeyBox.Text.Trim().Trim('"');

        // Only the first failing check is shown; an empty text means the input is valid.
        ErrorText.Text =
            name.Length == 0 ? T.S("err_name") :
            user.Length == 0 ? T.S("err_user") :
            key.Length > 0 && !File.Exists(key) ? T.S("err_keyfile") :
            "";
        if (ErrorText.Text.Length > 0) return;

        // Copying the selected credential keeps its Id, so the save below replaces that entry
        // instead of adding a second one.
        var credential = (List.SelectedItem as Credential ?? new Credential()) with
        {
            Name = name,
            User = user,
            Password = NullIfEmpty(PasswordBox.Password),
            KeyFile = NullIfEmpty(key),
            KeyPassphrase = NullIfEmpty(PassphraseBox.Password),
        };

        var all = new List<Credential>();
        // Dropping the old entry by Id and appending the edited one keeps each Id once in the
        // list.
        all.AddRange(_all.Where(c => c.Id != credential.Id));
        all.Add(credential);
        Store(all, credential.Id);
    }

    /// <summary>Delete the selected credential.</summary>
    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is not Credential doomed) return;

        if (!Notice.Confirm(this, T.S("delete_credential", doomed.Name), NoticeKind.Question, "RalviTec", null)) return;

        Store(_all.Where(c => c.Id != doomed.Id).ToList());
        // Deleting clears the selection, and OnSelect doesn't clear the form for that.
        Show(null);
    }

    /// <summary>Store the credentials, and refresh the list.</summary>
    private void Store(List<Credential> credentials, Guid? select = null)
    {
        // Save runs before _all and Changed are updated, so if it throws, the dialog keeps the
        // last stored list.
        App.Credentials.Save(credentials);
        _all = credentials;
        Changed = true;
        Refresh(select);
    }

    /// <summary>Empty text as null.</summary>
    internal static string? NullIfEmpty(string s) => s.Length > 0 ? s : null;
}
