using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace RalviTec.App;

/// <summary>Picks private key files, starting in ~/.ssh when it exists.</summary>
internal static class KeyFileDialog
{
    private static OpenFileDialog Create(bool many)
    {
        var dialog = new OpenFileDialog { Multiselect = many, Filter = T.S("key_files") + "|*.*|PuTTY (*.ppk)|*.ppk" };
        var ssh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
        if (Directory.Exists(ssh)) dialog.InitialDirectory = ssh;
        return dialog;
    }

    /// <summary>Null when cancelled.</summary>
    public static string? Ask(Window? owner)
    {
        var dialog = Create(false);
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    /// <summary>Empty when cancelled.</summary>
    public static string[] AskMany(Window? owner)
    {
        var dialog = Create(true);
        return dialog.ShowDialog(owner) == true ? dialog.FileNames : [];
    }
}
