using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RalviTec.Core.Files;
using RalviTec.Core.Ssh;
using Microsoft.Win32;

namespace RalviTec.App;

/// <summary>One remote file area with a connection of its own, made on first use.</summary>
public partial class FilePanel : System.Windows.Controls.UserControl, IDisposable
{
    /// <summary>Reports progress straight from the worker thread, without posting it.</summary>
    private sealed class Sink(Action<TransferProgress> report) : IProgress<TransferProgress>
    {
        public void Report(TransferProgress value) => report(value);
    }
    private readonly Func<IReadOnlyList<SshHop>?> _route;
    private readonly AuthPrompt _prompt;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private string _path = "";
    /// <summary>Set by the worker; the timer shows it.</summary>
    private volatile TransferProgress? _progress;
    private RemoteFiles? _files;
    private CancellationTokenSource? _running;
    /// <summary>The folder being shown.</summary>
    public string CurrentPath => _path;
    private Action? _closeRequested;
    private bool _disposed;

    /// <summary>The close button shows once someone listens for it.</summary>
    public event Action? CloseRequested
    {
        add { _closeRequested += value; CloseButton.Visibility = Visibility.Visible; }
        remove => _closeRequested -= value;
    }

    private void OnClose(object sender, RoutedEventArgs e) => _closeRequested?.Invoke();

    public FilePanel(Func<IReadOnlyList<SshHop>?> route, AuthPrompt prompt,
                     Task<string?>? start = null)
    {
        InitializeComponent();
        FlowDirection = T.Direction;
        (_route, _prompt) = (route, prompt);
        _timer.Tick += (_, _) =>
        {
            if (_progress is { } p) StateText.Text = $"{p.File} · {FileSize.Format(p.Bytes)}";
        };
        // The first listing starts when the panel is first shown.
        Loaded += (_, _) =>
        {
            // Loaded can fire more than once. Only a panel with no link and nothing running
            // starts, so a failed first start is tried again the next time it is shown.
            if (_files is null && _running is null) Start(start);
        };
    }

    /// <summary>One operation at a time: while it runs the lists are off and the
    /// cancel button is there. Connects on first use.</summary>
    private async void Run(Func<RemoteFiles, CancellationToken, Task<string>> operation)
    {
        if (_running is not null || _disposed) return;
        var source = _running = new CancellationTokenSource();
        try
        {
            Tools.IsEnabled = PathBox.IsEnabled = List.IsEnabled = false;
            CancelButton.Visibility = Visibility.Visible;
            _progress = null;
            _timer.Start();
            string state;
            try
            {
                if (_files is not { IsConnected: true })
                {
                    // A link that dropped is thrown away and a new one is made before the
                    // operation runs.
                    _files?.Dispose();
                    _files = null;
                    // The route is asked for at connect time; none means the session is gone.
                    var route = _route() ?? throw new InvalidOperationException(T.S("session_closed"));
                    // The status shows the address from the last hop of the route.
                    StateText.Text = T.S("connecting", route[^1].Profile.Address);
                    var files = new RemoteFiles(App.KnownHosts, _prompt);
                    try { await files.ConnectAsync(route, source.Token); }
                    catch { files.Dispose(); throw; }
                    _files = files;
                }
                state = await operation(_files, source.Token);
            }
            catch (OperationCanceledException) { state = ""; }
            catch (Exception ex) { state = ex.Message; }
            _running = null;
            _timer.Stop();
            // No await separates clearing _running from this check, so Dispose on the UI thread
            // either saw the operation running and left the link to be closed here, or saw it
            // finished and closes the link itself.
            if (_disposed) { _files?.Dispose(); return; }   // the window went away meanwhile
            StateText.Text = state;
            CancelButton.Visibility = Visibility.Collapsed;
            Tools.IsEnabled = PathBox.IsEnabled = List.IsEnabled = true;
        }
        finally { source.Dispose(); }
    }

    /// <summary>First listing: the path the start task yields, else home. When that
    /// path fails to list, the problem is reported and home is shown.</summary>
    private void Start(Task<string?>? start) => Run(async (files, ct) =>
    {
        var problem = "";
        if (start is not null)
        {
            var path = await start;
            if (path is not null)
            {
                try { await Show(files, path, ct); return ""; }
                catch (Exception ex) when (files.IsConnected && ex is not OperationCanceledException)
                {
                    problem = path + ": " + ex.Message;   // home is shown below
                }
            }
        }
        await Show(files, files.Home, ct);
        return problem;
    });

    private void Go(string path) => Run(async (files, ct) =>
    {
        // An empty path stands for the home folder.
        await Show(files, path.Length > 0 ? path : files.Home, ct);
        return "";
    });

    private async Task Show(RemoteFiles files, string path, CancellationToken ct)
    {
        // The box is put back to the shown folder first, and _path only moves once the listing
        // succeeds, so a path that fails to list leaves the panel where it was.
        PathBox.Text = _path;
        var items = await files.ListAsync(path, ct);
        PathBox.Text = _path = path;
        List.ItemsSource = items;
    }

    private List<RemoteItem> Selected => [.. List.SelectedItems.Cast<RemoteItem>()];

    private void OnUp(object sender, RoutedEventArgs e) => Go(RemoteFiles.Parent(_path));
    private void OnHome(object sender, RoutedEventArgs e) => Go("");
    private void OnRefresh(object sender, RoutedEventArgs e) => Go(_path);
    private void OnCancel(object sender, RoutedEventArgs e) => _running?.Cancel();

    /// <summary>Breadcrumb typed directly; a relative path is relative to where we are.</summary>
    private void OnPathKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (PathBox.Text.Trim() is { Length: > 0 } typed)
            Go(typed.StartsWith('/') ? typed : RemoteFiles.Combine(_path, typed));
    }

    private void OnListKey(object sender, KeyEventArgs e)
    {
        // Enter opens only when exactly one item is selected; otherwise it is left unhandled.
        if (e.Key == Key.Enter && Selected is [var one]) { OpenItem(one); e.Handled = true; return; }
        switch (e.Key)
        {
            case Key.Back: OnUp(sender, e); break;
            case Key.Delete: OnDelete(sender, e); break;
            case Key.F2: OnRename(sender, e); break;
            case Key.F5: OnRefresh(sender, e); break;
            default: return;
        }
        e.Handled = true;
    }

    private void OnOpen(object sender, MouseButtonEventArgs e)
    {
        if ((e.OriginalSource as FrameworkElement)?.DataContext is RemoteItem item)
            OpenItem(item);
    }

    private void OpenItem(RemoteItem item)
    {
        // Links are followed as folders.
        if (item.IsDirectory || item.IsLink) Go(item.Path);
        else Download([item]);   // downloads are how files leave this panel
    }

    /// <summary>Asked on the UI thread: yes, no, or null for cancel.</summary>
    private bool? AskOverwrite(string file) => Dispatcher.Invoke(() =>
    {
        var box = new Notice(Window.GetWindow(this), T.S("overwrite_question", file),
                             "RalviTec", NoticeKind.Question,
                             [T.S("yes"), T.S("no"), T.S("cancel")], defaultButton: 2);
        box.ShowDialog();
        // Any other choice, including a box closed without choosing, counts as cancel.
        return box.Choice switch { 0 => true, 1 => false, _ => (bool?)null };
    });

    private static string Summary(TransferResult r) => T.S("transfer_done", r.Done, r.Skipped);

    // --- actions ---

    private void OnUpload(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Multiselect = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) Upload(dialog.FileNames);
    }

    /// <summary>The transfer runs on a worker; the listing is refreshed afterwards,
    /// whatever came of it.</summary>
    private void Upload(string[] paths) => Run(async (files, ct) =>
    {
        try
        {
            var question = new OverwriteQuestion(AskOverwrite);
            // Transfers run on a worker thread, so progress goes into a volatile field that the
            // 200 ms timer reads on the UI thread.
            var sink = new Sink(p => _progress = p);   // from the worker; the timer reads it
            return Summary(await Task.Run(() =>
                files.UploadAsync(paths, _path, question, sink, ct), ct));
        }
        finally
        {
            // CancellationToken.None lets the refresh happen even after a cancelled upload.
            if (files.IsConnected) await Show(files, _path, CancellationToken.None);
        }
    });

    private void OnDownload(object sender, RoutedEventArgs e) => Download(Selected);

    /// <summary>Asks for a local folder and fetches the items into it; a failure to
    /// write there is explained against that folder.</summary>
    private void Download(List<RemoteItem> items)
    {
        if (items.Count == 0) return;
        var dialog = new OpenFolderDialog { DefaultDirectory = SaveFolder.Default };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        Run(async (files, ct) =>
        {
            try
            {
                var question = new OverwriteQuestion(AskOverwrite);
                var sink = new Sink(p => _progress = p);
                return Summary(await Task.Run(() =>
                    files.DownloadAsync(items, dialog.FolderName, question, sink, ct), ct));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return SaveFolder.Explain(ex, dialog.FolderName);   // eg. protected directory
            }
        });
    }

    private void OnNewFolder(object sender, RoutedEventArgs e)
    {
        if (AskName("new_folder", "") is { } name)
            Change((files, ct) => files.CreateDirectoryAsync(RemoteFiles.Combine(_path, name), ct));
    }

    private void OnRename(object sender, RoutedEventArgs e)
    {
        if (Selected is not [var item]) return;
        // Keeping the same name sends no rename.
        if (AskName("rename", item.Name) is { } name && name != item.Name)
            Change((files, ct) => files.RenameAsync(item, name, ct));
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        var items = Selected;
        if (items.Count == 0) return;
        // At most ten names are listed, so for 12 items the message shows 10 names and "…".
        var names = string.Join("\n", items.Take(10).Select(i => i.Name))
                    + (items.Count > 10 ? "\n…" : "");
        if (Notice.Confirm(Window.GetWindow(this), T.S("delete_files", items.Count), NoticeKind.Warning,
                           "RalviTec", names))
            Change((files, ct) => files.DeleteAsync(items, ct));
    }

    /// <summary>An empty name, one with a slash, "." and ".." count as no answer.</summary>
    private string? AskName(string title, string value)
    {
        var name = PromptDialog.Ask(Window.GetWindow(this),
                                    T.S(title), T.S("name"), true, value)?.Trim();
        // A slash would move the entry into another folder, so any name containing one is refused.
        return name is { Length: > 0 } && !name.Contains('/') && name is not ("." or "..")
            ? name : null;
    }

    /// <summary>Mutations and the listing they change stay one queued operation;
    /// the listing is refreshed even when the change fails.</summary>
    private void Change(Func<RemoteFiles, CancellationToken, Task> change) => Run(async (files, ct) =>
    {
        try { await change(files, ct); }
        finally
        {
            // Same link, after the change, whatever came of it.
            if (files.IsConnected) await Show(files, _path, CancellationToken.None);
        }
        return "";
    });

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Drops are refused while an operation runs and before the first connection has been made.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && _running is null && _files is not null
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (_files is null || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        // An empty drop is ignored. A drop while an operation runs is turned away by Run.
        if (paths is { Length: > 0 }) Upload(paths);
    }

    /// <summary>A running operation is cancelled and closes the link itself when it
    /// ends; otherwise the link is closed off the UI thread.</summary>
    public void Dispose()
    {
        _disposed = true;
        if (_running is not null) { _running.Cancel(); return; }    // worker owns the lifetime then
        if (_files is { } files) Task.Run(files.Dispose);
    }
}
