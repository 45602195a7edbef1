/*
 * Runs a single-instance tray application that hosts an SSH key agent. The agent is served over
 * two named pipes and a Pageant window. The constructor routes the agent's confirm and passphrase
 * prompts onto the UI dispatcher and backs web logins with an encrypted site list. OnStartup
 * claims a per-data-directory mutex, starts the services and keeps retrying the ones that failed,
 * polls for unlock changes, then loads stored keys and schedules update checks. Every started
 * service is collected in _services, and OnExit disposes them and then every key.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using RalviTec.App;
using RalviTec.Core;
using RalviTec.Core.Agent;
using RalviTec.Core.Localization;
using RalviTec.Core.Updates;
using Microsoft.Win32;
using Renci.SshNet;
using DpapiProtector = RalviTec.App.DpapiProtector;

namespace RalviTec.Agent;

public partial class App : Application
{
    /// <summary>
    /// Owns the named single-instance mutex for the life of the process.
    /// </summary>
    private Mutex? _single;
    private AgentWindow? _window;
    private System.Windows.Forms.NotifyIcon? _tray;
    public UpdateInfo? Update { get; private set; }
    /// <summary>
    /// Pipe servers, the Pageant window and the tray icon, in start order; OnExit disposes each of
    /// them.
    /// </summary>
    private readonly List<IDisposable> _services = [];

    public KeyAgent Keys { get; }
    public EncryptedList<WebSite> Sites { get; } = new(AppPaths.File("agent-sites.dat"), new DpapiProtector());
    public EncryptedList<StoredKey> Stored { get; } = new(AppPaths.File("agent-keys.dat"), new DpapiProtector());

    public bool RalviTecActive { get; private set; }
    public bool OpenSshActive { get; private set; }
    public bool PuttyActive { get; private set; }

    public App()
    {
        // Both callbacks block the calling thread until the UI-thread dialog finishes; a sign is
        // confirmed only when button 0 (Yes) is chosen.
        Keys = new KeyAgent(
            key => Dispatcher.Invoke(() => Confirm(key)).GetAwaiter().GetResult() == 0,
            key => Dispatcher.Invoke(() => AskPassphrase(key)).GetAwaiter().GetResult());
        // A site list that cannot be decrypted or read loads as empty rather than failing the
        // login, and a failed save is dropped.
        Keys.WebLogin = new(Keys, new WebLoginPrompt(Dispatcher), () =>
        {
            try { return Sites.Load(); }
            catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or
                                              IOException or UnauthorizedAccessException)
            {
                return Array.Empty<WebSite>();
            }
        }, sites =>
        {
            try { Sites.Save(sites); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        });
        // Unlocked can be raised off the UI thread, so the refresh is posted to the dispatcher.
        Keys.Unlocked += () => Dispatcher.BeginInvoke(() => _window?.Refresh());
    }

    private void OnStartup(object sender, StartupEventArgs e)
    {
        var tray = e.Args.Contains("--tray");
        // the data directory names this instance and its show-event, unique per user and profile
        var instance = "RalviTecAgent-" + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(AppPaths.DataDirectory)))[..16];
        // The name uses the first 16 hex characters (8 bytes) of the SHA-256 of the data
        // directory. The event is auto-reset, so each Set wakes the wait once.
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\" + instance + "-show");
        // first is false when another instance already owns the name; that instance is signalled
        // to show its window, and this one exits.
        _single = new Mutex(true, @"Local\" + instance, out var first);
        if (!first)
        {
            show.Set();
            Shutdown();
            return;
        }

        // Marked handled so that an error in a UI handler shows a notice instead of ending the
        // agent.
        DispatcherUnhandledException += (_, e) =>
        {
            Notice.ShowError(e.Exception, "RalviTecAgent");
            e.Handled = true;
        };

        // Timeout -1 waits forever, and executeOnlyOnce false re-arms the wait after each signal;
        // the pool callback posts ShowWindow to the UI thread.
        ThreadPool.RegisterWaitForSingleObject(show, (_, _) =>
            Dispatcher.BeginInvoke(ShowWindow), null, -1, false);

        // Texts must be ready before CreateTrayIcon, whose menu labels come from T.S.
        Texts.Initialize();
        Theme.Initialize();
        StartServices();

        // the SSH agent may start after us (another client holds the pipe): keep retrying
        var retry = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // The window refreshes only when StartServices reports a change, and the timer stops once
        // all three services run.
        retry.Tick += (_, _) => { if (StartServices()) _window?.Refresh(); if (RalviTecActive && OpenSshActive && PuttyActive) retry.Stop(); };
        retry.Start();

        // keys are unlocked without UI (ssh-add), so the window only learns by polling
        var watch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // With no window, the nullable count never equals the unlocked count, but the
        // null-conditional Refresh then does nothing.
        watch.Tick += (_, _) => { if (Keys.Keys.Count(k => k.IsUnlocked) != _window?.UnlockedCount) _window?.Refresh(); };
        watch.Start();

        CreateTrayIcon();
        LoadStoredKeys();
        // --tray starts hidden; the Run-key command written by Autostart passes it.
        if (!tray) ShowWindow();
        StartUpdateChecks();
    }

    /// <returns>True when a service started in this call.</returns>
    private bool StartServices()
    {
        // The result compares this snapshot to the final state, e.g. (true,false,true) before and
        // (true,true,true) after returns true.
        var was = (RalviTecActive, OpenSshActive, PuttyActive);
        if (!RalviTecActive) RalviTecActive = StartPipe(AgentPipeServer.DefaultName);
        if (!OpenSshActive) OpenSshActive = StartPipe(AgentPipeServer.OpenSshName);
        if (!PuttyActive)
            // another pageant running as this user keeps its clients on that one instead
            try
            {
                // TryCreate returns null when a window with class and title "Pageant" already
                // exists.
                if (PageantWindow.TryCreate(Keys) is { } putty)
                {
                    _services.Add(putty);
                    PuttyActive = true;
                }
            }
            catch (System.ComponentModel.Win32Exception) { } // window class busy: a session agent
        return (RalviTecActive, OpenSshActive, PuttyActive) != was;
    }

    private bool StartPipe(string name)
    {
        try
        {
            // Added to _services only if the constructor succeeded, so a name that is still busy
            // is retried on the next tick.
            _services.Add(new AgentPipeServer(Keys, name));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false; // another agent runs on it, or it is busy for now
        }
    }

    private void CreateTrayIcon()
    {
        // The stream is disposed when the method returns, after the Icon has been built from it.
        using var iconStream = GetResourceStream(new Uri("Assets/agent.ico", UriKind.Relative))!.Stream;
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(T.S("open"), null, (_, _) => ShowWindow());
        // A single & would become a menu mnemonic, so it is doubled to show literally.
        menu.Items.Add(T.S("about").Replace("&", "&&"), null, (_, _) => ShowAbout());
        menu.Items.Add(T.S("exit"), null, (_, _) => Shutdown());
        var tray = _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(iconStream,
                System.Windows.Forms.SystemInformation.SmallIconSize),
            Text = "RalviTecAgent v" + Product.Version.ToString(3),
            Visible = true,
            ContextMenuStrip = menu
        };
        tray.MouseClick += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) ShowWindow(); };
        tray.BalloonTipClicked += (_, _) => ShowAbout();
        // Disposed in OnExit, which removes the icon from the notification area.
        _services.Add(tray);
    }

    private async void LoadStoredKeys()
    {
        var errors = new List<string>();
        try
        {
            var all = Stored.Load();
            // The rewrite runs off the UI thread and is saved once, before any key is loaded.
            if (all.Exists(k => k.OldPassphrase is not null))
            {
                // entries still holding an old passphrase are rewritten without it
                all = await Task.Run(() => all.ConvertAll(k => k.WithoutPassphrase()));
                Stored.Save(all);
            }
            // Keys load one at a time off the UI thread; a failing key adds its path and message
            // to the error list, and the rest still load.
            foreach (var stored in all)
                try { Keys.Add(await Task.Run(stored.Load)); }
                catch (Exception e) { errors.Add($"{stored.Path}: {e.Message}"); }
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // The store itself could not be decrypted, so one general message replaces the per-key
            // list.
            errors.Add(T.S("credentials_unreadable"));
        }
        _window?.Refresh();
        if (errors.Count > 0) Notice.Show(_window, T.S("key_error", string.Join("\n", errors)), NoticeKind.Warning, "RalviTecAgent");
    }

    private void ShowWindow()
    {
        if (_window is null)
        {
            _window = new AgentWindow(this);
            // Clearing the field lets the next ShowWindow build a fresh window.
            _window.Closed += (_, _) => _window = null;
        }
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    public void ShowAbout() => InfoWindow.OpenFree(_window, "RalviTecAgent",
        "Assets/agent.ico", T.S("agent_about"), Update, Shutdown);

    // checked at startup (1 minute in, off the launch) and every few hours while running
    private void StartUpdateChecks()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        timer.Tick += async (_, _) =>
        {
            // Only the first check comes one minute after start; each later one waits 6 hours.
            timer.Interval = TimeSpan.FromHours(6);
            var interval = AppSettings.Load().Updates;
            // Once an update is known, or checks are set to Never, no further check runs.
            if (Update is not null || interval == UpdateInterval.Never) return;
            // another RalviTec component may have just checked: show its finding
            if (!UpdateFlow.Checker.IsDue(interval, DateOnly.FromDateTime(DateTime.Today)))
                Update = UpdateFlow.Checker.Cached(Product.Version);
            else
                try { Update = await UpdateFlow.CheckAsync(); }
                catch (Exception e) when (e is System.Net.Http.HttpRequestException or
                                                  IOException or UnauthorizedAccessException)
                {
                    return;
                }
            // No update found: nothing is shown.
            if (Update is not { } found) return;
            _window?.ShowUpdate(found);
            // The balloon shows for 15000 ms; clicking it opens About, which receives Update.
            _tray?.ShowBalloonTip(15000,
                T.S("update_available", $"{UpdateFlow.Target.Name} {found.Version}"),
                T.S("update_click"), System.Windows.Forms.ToolTipIcon.Info);
        };
        timer.Start();
    }

    private Task<PrivateKeyFile?> AskPassphrase(AgentKey key)
    {
        // RunContinuationsAsynchronously keeps SetResult in the Closed handler from running the
        // waiting caller's continuation inline on the UI thread.
        var result = new TaskCompletionSource<PrivateKeyFile?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var dialog = new PassphraseDialog(key);
        // remember the retention only once a passphrase actually unlocked the key
        dialog.Closed += (_, _) =>
        {
            // A null Key means the dialog closed without unlocking, so the retention is neither
            // applied nor stored.
            if (dialog.Key is not null && key.Retention != dialog.Retention)
            {
                key.Retention = dialog.Retention;
                UpdateStored(key);
            }
            result.SetResult(dialog.Key);
        };
        dialog.Show();
        return result.Task;
    }

    public void UpdateStored(AgentKey key)
    {
        try
        {
            var all = Stored.Load();
            // Paths match case-insensitively; a key that is not in the store is not added by this
            // method.
            var index = all.FindIndex(k =>
                string.Equals(k.Path, key.Path, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return;
            all[index] = StoredKey.From(key);
            Stored.Save(all);
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or
                                          IOException or UnauthorizedAccessException)
        {
            // not being able to remember the passphrase must not fail a running sign
        }
    }

    /// <summary>
    /// Yes is index 0 and No index 1; the constructor's callback treats only 0 as approval. With no
    /// owner, the dialog is topmost, centered and in the taskbar.
    /// </summary>
    private static Task<int> Confirm(AgentKey key) => new Notice(
        null,
        T.S("agent_question", key.Name),
        "RalviTecAgent",
        NoticeKind.Question,
        [T.S("yes"), T.S("no")],
        defaultButton: 1, // No: a mistake must not authorize a sign
        detail: key.Fingerprint)
    { Owner = null, Topmost = true, ShowInTaskbar = true,
      WindowStartupLocation = WindowStartupLocation.CenterScreen }.AskAsync();

    protected override void OnExit(ExitEventArgs e)
    {
        // Services stop first so that no request reaches a key while the keys are being disposed.
        foreach (var service in _services) service.Dispose();
        foreach (var key in Keys.Keys) key.Dispose();
        base.OnExit(e);
    }
}
