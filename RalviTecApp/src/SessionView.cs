using System.IO;
using System.Text;
using System.Threading.Channels;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using RalviTec.Core.Keys;
using RalviTec.Core.Licensing;
using RalviTec.Core.Serial;
using RalviTec.Core.Sessions;
using RalviTec.Core.Ssh;
using RalviTec.Core.Terminal;
using Renci.SshNet.Common;

namespace RalviTec.App;

public sealed class SessionView : Grid, IDisposable
{
    private readonly TerminalControl _terminal = new() { Margin = new Thickness(6, 4, 0, 0) };
    private readonly CancellationTokenSource _cts = new();
    private readonly Dictionary<Guid, SshSecrets> _jumpSecrets = [];
    private readonly Dictionary<Guid, string> _jumpUsers = [];
    private SshSecrets _secrets;
    private IReadOnlyList<SshHop>? _route;
    private FilePanel? _files;
    private readonly LocalShell? _shell;
    private ITerminalConnection? _connection;
    private IDisposable? _slot;
    private bool _connecting;
    private bool _connected;
    private bool _disposed;
    private bool _promptCancelled;
    private Task _closing = Task.CompletedTask;

    public SessionProfile Profile { get; private set; }
    public SshSecrets Secrets => _secrets;
    public SerialTarget? Serial { get; private set; }
    public bool IsLocal => _shell is not null || Serial is not null;
    public LocalShell? Shell => _shell;
    public bool IsConnected => _connected;
    public bool Renamed { get; set; }
    public bool CanRestart => !_connecting;
    public TunnelSet Tunnels { get; private init; }

    public string TunnelInfo
    {
        get
        {
            var enabled = Tunnels.Entries.Where(e => e.Enabled).ToList();
            if (enabled.Count == 0) return "";
            var failed = enabled.Exists(e => !e.IsRunning && e.Error is not null);
            // Example: three enabled tunnels, one running and one failed, show "⚠ " before the
            // tunnels label and "1/3" after it.
            return $"{(failed ? "⚠ " : "")}{T.S("tunnels")} {enabled.Count(e => e.IsRunning)}/{enabled.Count}";
        }
    }
    public IReadOnlyList<SshHop>? Route => _connected ? _route : null;

    public event Action? StatusChanged;

    public string Status { get; private set; } = "";

    /// <summary>A local shell (ConPTY) in the tab.</summary>
    public SessionView(LocalShell shell) : this(new SessionProfile { Name = shell.Name }, new SshSecrets())
    {
        _shell = shell;
        _terminal.Terminal.KeepTopOnResize = true;
    }

    /// <summary>A serial console on the given port; its settings can be changed later.</summary>
    public SessionView(SerialTarget target) : this(new SessionProfile { Name = target.Port }, new SshSecrets())
    {
        Serial = target;
    }

    public SessionView(SessionProfile profile, SshSecrets secrets, bool tunnels = true)
    {
        Profile = profile;
        Tunnels = new TunnelSet(profile.Tunnels, tunnels);
        // Any tunnel can change its state without the session doing anything, from a tunnel thread
        // in the background. It is always shown on the UI thread.
        Tunnels.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            // The dispatched callback can run after Dispose.
            if (_disposed) return;
            // Tunnel state is copied into the profile, so saving the entry keeps it.
            Profile = Profile with { Tunnels = Tunnels.Tunnels };
            StatusChanged?.Invoke();
        });
        _secrets = secrets;

        // The terminal on the left with a minimum width; the splitter and the file panel on the right, filled only when shown.
        ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 200 });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });

        // The background follows the colour theme; the layout is always left to right.
        Loaded += (_, _) => { ApplyTheme(); Theme.Changed += ApplyTheme; };
        // Theme.Changed is a static event. Unsubscribing lets an unloaded tab stop reacting and be
        // collected. Loaded subscribes again.
        Unloaded += (_, _) => Theme.Changed -= ApplyTheme;
        FlowDirection = FlowDirection.LeftToRight;

        Children.Add(_terminal);

        _terminal.Input += OnInput;
        _terminal.GridResized += (cols, rows) => _connection?.Resize(cols, rows);
        _terminal.Terminal.Reply += data => _connection?.Reply(data);

        // Connects only once the tab is actually shown, so ConPTY starts at the known size and
        // sessions in the background cost nothing at startup.
        var started = false;
        Loaded += (_, _) =>
        {
            // Loaded fires again each time the tab returns to the visual tree, but the session
            // connects only once.
            if (started) return;
            started = true;
            // Loaded priority runs after layout, so the terminal already has its column and row
            // count. The tab may have been closed in the meantime.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => { if (!_disposed) Connect(); });
        };
    }

    /// <summary>Drops the running connection and opens a new one in the same tab.
    /// The terminal screen is reset; the scrollback stays.</summary>
    public void Restart()
    {
        // Ignored while a connect is in flight. CanRestart reports the same condition.
        if (_connecting || _disposed) return;
        var connection = _connection;
        // The field is cleared before the old connection closes. Its late data and Closed events
        // then fail the connection != _connection check and are ignored.
        _connection = null;
        _connected = false;
        ReleaseSlot();
        StatusChanged?.Invoke();
        // StartSerial awaits _closing before it reopens the port, so the same port is only opened
        // again after this cleanup.
        if (connection is not null) _closing = Close(connection);
        lock (_terminal.Terminal.Sync)
            _terminal.Terminal.Feed("\x1b[!p\x1b[?1049l\r\n");
        Connect();
    }

    /// <summary>Cleanup may take a while, so it never runs on the UI thread.</summary>
    private Task Close(ITerminalConnection connection) => Task.Run(() =>
    {
        connection.Dispose();
        if (connection is ITunnelHost host) Tunnels.Detach(host);
    });

    /// <summary>Opens the port again with new settings in the same tab.</summary>
    public void Restart(SerialTarget target)
    {
        Serial = target;
        Restart();
    }

    /// <summary>Sends a serial break, for devices that use it as a command.</summary>
    public void SendBreak() => (_connection as SerialConnection)?.SendBreak();

    /// <summary>Tells the open serial connection when its port has disappeared from the list.</summary>
    public void CheckSerial(List<SerialTarget> ports)
    {
        // Serial is set whenever a SerialConnection exists, because StartSerial creates it from
        // Serial. Ports are compared by name only.
        if (_connected && _connection is SerialConnection serial
            && !ports.Exists(p => p.Port == Serial!.Port))
            serial.ReportLost();
    }

    /// <summary>A second session with the same settings; for a local shell, simply another one.
    /// The jump-host answers are carried over; tunnels are not started.</summary>
    public SessionView Duplicate()
    {
        if (_shell is not null) return new SessionView(_shell);
        // tunnels: false leaves the copy's tunnels stopped. The copied jump-host answers spare the
        // copy the same prompts.
        var copy = new SessionView(Profile, _secrets, tunnels: false);
        foreach (var (id, secret) in _jumpSecrets) copy._jumpSecrets[id] = secret;
        foreach (var (id, user) in _jumpUsers) copy._jumpUsers[id] = user;
        return copy;
    }

    /// <summary>Asks for the current working directory of the SSH session.</summary>
    public Task<string?> FindWorkingDirectory()
    {
        if (!_connected || _connection is not SshNetConnection ssh) return Task.FromResult<string?>(null);
        // This runs off the UI thread. Dispose cancels it through _cts.
        return Task.Run(() => ssh.FindWorkingDirectoryAsync(_cts.Token));
    }

    /// <summary>The keys the running connection offers through agent forwarding.</summary>
    public Task<IReadOnlyList<string>?> FindForwardedKeys() =>
        _connected && _connection is SshNetConnection ssh ? ssh.FindForwardedKeysAsync() : Task.FromResult<IReadOnlyList<string>?>(null);

    /// <summary>Turns agent forwarding on or off; turning it off also takes effect at once for the running connection.</summary>
    public void SetForwarding(bool on)
    {
        Profile = Profile with { ForwardAgent = on };
        // Switching on only changes the profile and takes effect with the next connection.
        if (!on) (_connection as SshNetConnection)?.StopForwarding();
    }

    /// <summary>When a named entry is saved, its current values take effect.</summary>
    public void Update(SessionProfile profile, SshSecrets secrets)
    {
        Profile = profile;
        _secrets = secrets;
    }

    private void ApplyTheme() => Background = new System.Windows.Media.SolidColorBrush(TerminalColors.Current.Background);

    public void ToggleFiles()
    {
        if (Serial is not null) return; // a serial line has no files
        if (_shell is not null)
        {
            // Locally there is nothing to transfer, so the same folder is shown in Explorer.
            System.Diagnostics.Process.Start(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                [_shell.Folder])?.Dispose();
            return;
        }
        if (_files is null)
        {
            // The panel is only created while connected. Once it exists, it can be toggled even
            // when disconnected.
            if (!_connected) return;
            _files = new FilePanel(() => _connected ? _route : null, AskUser, FindWorkingDirectory());
            _files.CloseRequested += HideFiles;
            var split = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Center };
            Grid.SetColumn(split, 1);
            Grid.SetColumn(_files, 2);
            Children.Add(split);
            Children.Add(_files);
            ColumnDefinitions[2].Width = new GridLength(430);
            return;
        }
        var show = _files.Visibility != Visibility.Visible;
        // Column 0 holds the terminal. Everything to its right is the splitter and the panel.
        foreach (UIElement element in Children)
            if (Grid.GetColumn(element) > 0)
                element.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ColumnDefinitions[2].Width = new GridLength(show ? 430 : 0);
        if (!show) FocusTerminal();
    }

    /// <summary>Whether the file panel is shown.</summary>
    public bool FilesVisible => _files?.Visibility == Visibility.Visible;

    /// <summary>The folder of the shown file panel, otherwise null.</summary>
    public string? FilesPath => FilesVisible && _files!.CurrentPath.Length > 0 ? _files.CurrentPath : null;

    public void HideFiles()
    {
        if (FilesVisible) ToggleFiles();
    }

    /// <summary>Builds the chain of hops from the profile; null when the user cancels a prompt.</summary>
    private List<SshHop>? ResolveRoute()
    {
        var route = new List<SshHop>();
        foreach (var profile in SessionStore.Route(Profile, App.Sessions.Load()))
        {
            var own = profile.Id == Profile.Id;
            if (App.Credentials.Find(profile.CredentialId) is { } credential)
            {
                var prepared = credential.ApplyTo(profile);
                // The own profile with a stored account replaces Profile and _secrets. Later
                // retries and the status line then use the prepared values.
                if (own) (Profile, _secrets) = (prepared, credential.ToSecrets());
                route.Add(new SshHop(prepared, credential.ToSecrets()));
                continue;
            }
            if (own) { route.Add(new SshHop(profile, _secrets)); continue; }

            // A jump host without a stored account: a missing user name and the password or key
            // passphrase are asked for and kept for this session.
            var hop = profile;
            if (hop.User.Length == 0)
            {
                if (!_jumpUsers.TryGetValue(hop.Id, out var user))
                {
                    user = PromptDialog.Ask(Window.GetWindow(this), T.S("jump_host"),
                        T.S("user") + " (" + hop.Address + ")")?.Trim();
                    // A cancelled or blank user name aborts the whole route, and the caller
                    // reports the session as closed.
                    if (string.IsNullOrEmpty(user)) return null;
                    _jumpUsers[hop.Id] = user;
                }
                hop = hop with { User = user };
            }

            var keyFile = hop.KeyFile;
            // A key file without a passphrase needs no prompt. An empty secret is stored and
            // replaces any earlier answer.
            if (keyFile is not null && !KeyTool.NeedsPassphrase(keyFile))
                _jumpSecrets[hop.Id] = new SshSecrets();
            if (!_jumpSecrets.TryGetValue(hop.Id, out var secrets))
            {
                var answer = PromptDialog.Ask(Window.GetWindow(this), T.S("jump_host"), T.S("jump_password", hop.Address), echo: false);
                // Only cancel aborts. An empty answer is kept as the password or passphrase.
                if (answer is null) return null;
                secrets = hop.KeyFile is null ? new SshSecrets(answer) : new SshSecrets(KeyPassphrase: answer);
                _jumpSecrets[hop.Id] = secrets;
            }
            route.Add(new SshHop(hop, secrets));
        }
        return route;
    }

    public void FocusTerminal() => _terminal.Focus();

    /// <summary>The sessions whose terminals this session's typing is mirrored to; sets
    /// <see cref="TerminalControl.Targets"/>.</summary>
    public Func<IReadOnlyList<SessionView>> SyncTargets
    {
        set => _terminal.Targets = () =>
        {
            // The siblings may change afterwards, so the list is built at once.
            return value().Select(v => v._terminal).ToList();
        };
    }

    /// <summary>Direct access to the terminal, for tests only.</summary>
    internal TerminalControl TerminalForTests => _terminal;

    /// <summary>The emulator, whose title and bell the tab shows.</summary>
    public TerminalEmulator Emulator => _terminal.Terminal;

    public string GetAllText() => _terminal.GetAllText();

    /// <summary>Pastes clipboard text into the session, as a right click in the terminal does.</summary>
    public void Paste(string text)
    {
        // Focus returns to the terminal even when nothing is pasted.
        if (_connected) _terminal.Paste(text);
        FocusTerminal();
    }

    /// <summary>Sends text to the session without a line break at the end.</summary>
    public void SendText(string text) => _connection?.Send(Encoding.UTF8.GetBytes(text));

    // Typing goes only to a connected session. Once the session has ended, Enter connects it
    // again, so the user need not leave the keyboard.
    private void OnInput(string text)
    {
        // While disconnected, only Enter does anything. Other keys are dropped.
        if (_connected) SendText(text);
        else if (!_connecting && text == "\r") Connect();
    }

    private void Connect()
    {
        // A serial console, a local shell or SSH.
        if (Serial is not null) { _ = StartSerial(Serial); return; }
        if (_shell is not null) { StartShell(_shell); return; }
        _ = ConnectAsync();
    }

    /// <summary>Starts the local shell over ConPTY at the current terminal size, as StartSerial
    /// connects the serial port.</summary>
    private void StartShell(LocalShell shell)
    {
        var connection = new ConPtyConnection();
        connection.DataReceived += data => OnData(connection, data);
        connection.Closed += error => Dispatcher.BeginInvoke(() => OnClosed(connection, error));
        _connection = connection;
        int cols, rows;
        lock (_terminal.Terminal.Sync) { cols = _terminal.Terminal.Columns; rows = _terminal.Terminal.Rows; }
        try
        {
            connection.Start(shell.CommandLine, shell.Folder, cols, rows);
            _connected = true;
            SetStatus($"{shell.Name} · {shell.Detail}");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or COMException or IOException)
        {
            connection.Dispose();
            Fail(ex.Message);
        }
    }

    private async Task StartSerial(SerialTarget target)
    {
        _connecting = true;
        var settings = target.Settings ?? new SerialSettings();
        var connection = new SerialConnection();
        connection.DataReceived += data => OnData(connection, data);
        connection.Closed += error => Dispatcher.BeginInvoke(() => OnClosed(connection, error));
        _connection = connection; // OnData and OnClosed accept only the current connection
        SetStatus(T.S("connecting", target.Port));

        try
        {
            // A restart opens the same port again, and the port is only really free once the
            // previous connection has been cleaned up.
            await _closing;
            await Task.Run(() => connection.Open(target.Port, settings));
            // The tab was closed while the port was opening. The port is released again and
            // nothing is shown.
            if (_disposed) { connection.Dispose(); return; }

            _connected = true;
            // This drops the separator when the device is empty. "COM3 · 9600 · " becomes "COM3 ·
            // 9600".
            var status = $"{target.Port} · {settings} · {target.Device}".TrimEnd(' ', '·');
            SetStatus(status);
            // Control characters are removed before the status is echoed into the terminal in
            // green.
            OnData(connection, Encoding.UTF8.GetBytes("\x1b[32m" + new string([.. status.Where(c => !char.IsControl(c))]) + "\x1b[0m\r\n"));
        }
        catch (Exception ex)
        {
            // A failure releases the port at once.
            connection.Dispose();
            // A closed tab gets no error output. Access denied and file-not-found get
            // port-specific messages.
            if (!_disposed)
                Fail(ex is UnauthorizedAccessException ? T.S("serial_busy", target.Port)
                   : ex is FileNotFoundException ? T.S("serial_missing", target.Port)
                   : ex.Message);
        }
        finally
        {
            _connecting = false;
        }
    }

    private async Task ConnectAsync()
    {
        _connecting = true;
        try
        {
            // Concurrent connections are limited. The check comes before the jump-host prompts,
            // which would otherwise be answered only to run into the same limit.
            _slot = App.Slots.TryAcquire();
            if (_slot is null)
            {
                Fail(T.S("free_limit", ConnectionSlots.FreeLimit));
                return;
            }
            try
            {
                _route = ResolveRoute();
                if (_route is null) { Fail(T.S("session_closed")); return; }
            }
            catch (InvalidRouteException)
            {
                Fail(T.S("jump_invalid")); // an invalid jump-host chain fails the session, not the program
                return;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                Fail(T.S("credentials_unreadable")); // encrypted by another Windows account
                return;
            }
            // Cleared after the route is resolved, so a prompt cancelled in an earlier attempt
            // does not block the password retry below.
            _promptCancelled = false;

            // The loop only repeats after a trusted host key or a new password. Every other path
            // returns.
            while (!_disposed)
            {
                SetStatus(T.S("connecting", Profile.Address));
                // The last hop is the target, so the forwarding question names the final server
                // rather than a jump host.
                var server = _route[^1].Profile.Address;
                var connection = new SshNetConnection(App.KnownHosts, AskUser,
                    (question, ct) => ConfirmForward(server, question, ct));
                try
                {
                    connection.DataReceived += data => OnData(connection, data);
                    // Closing is reported from the background and handled on the UI thread.
                    connection.Closed += error => Dispatcher.BeginInvoke(() => OnClosed(connection, error));
                    _connection = connection;

                    int cols, rows;
                    lock (_terminal.Terminal.Sync)
                    {
                        cols = _terminal.Terminal.Columns;
                        rows = _terminal.Terminal.Rows;
                    }
                    await connection.ConnectAsync(_route, cols, rows, _cts.Token);
                    // Dispose ran during the handshake. It has already released the slot and could
                    // not reach this connection, because it may have seen an older one.
                    if (_disposed) { connection.Dispose(); return; }

                    // The size may have changed while the connection was being made.
                    lock (_terminal.Terminal.Sync) { cols = _terminal.Terminal.Columns; rows = _terminal.Terminal.Rows; }
                    connection.Resize(cols, rows);
                    _connected = true;
                    Tunnels.Attach(connection);

                    _terminal.TerminalType = connection.TerminalType;
                    SetStatus($"{Profile.Address} · {connection.TerminalType} · {connection.CipherInfo}");
                    return;
                }
                catch (HostKeyException ex)
                {
                    connection.Dispose();
                    if (_disposed) return;
                    if (!ConfirmHostKey(ex)) { Fail(T.S("hostkey_rejected")); return; }
                    App.KnownHosts.Trust(ex.Host, ex.Port, ex.Key);
                    // The route stays as it is; the key now trusted lets the next attempt through.
                }
                catch (SshAuthenticationException ex) when (!_disposed && MayAskPassword)
                {
                    connection.Dispose();
                    // The password was refused, so it is asked for again without a default.
                    if (PromptDialog.Ask(Window.GetWindow(this), Profile.Address, T.S("password"), echo: false) is not { Length: > 0 } answer)
                    {
                        if (!_disposed) Fail(ex.Message);
                        return;
                    }
                    _secrets = _secrets with { Password = answer };
                    // MayAskPassword guarantees the route has a single hop, so rebuilding it from
                    // Profile with the new password loses no jump hosts.
                    _route = [new SshHop(Profile, _secrets)];
                }
                catch (Exception ex)
                {
                    connection.Dispose();
                    // Forgotten so that the next attempt asks for jump-host users and passwords
                    // again, for example after a wrong one.
                    _jumpUsers.Clear();
                    _jumpSecrets.Clear();
                    if (!_disposed) Fail(ex.Message);
                    return;
                }
            }
        }
        finally
        {
            _connecting = false;
        }
    }

    /// <summary>Writes received data into the terminal in pieces of 8 KiB.</summary>
    private void OnData(ITerminalConnection connection, ReadOnlyMemory<byte> data)
    {
        // Data of a superseded connection is dropped.
        if (connection != _connection) return;

        var terminal = _terminal.Terminal;
        while (data.Length > 0)
        {
            // 8 << 10 is 8192 bytes. A 20000-byte block goes in as 8192, 8192 and 3616 bytes, each
            // under its own lock.
            var part = data.Span[..Math.Min(8 << 10, data.Length)];
            // The lock is released every 8 KiB, so typing need not wait for a backlog and the UI
            // thread is never blocked for long.
            lock (terminal.Sync) terminal.Feed(part);
            data = data[part.Length..];
        }
        _terminal.Invalidate();
    }

    private void OnClosed(ITerminalConnection connection, Exception? error)
    {
        var closing = Close(connection);
        // A superseded connection no longer changes the state.
        if (_disposed || connection != _connection) return;
        // Only the current connection's cleanup becomes _closing. A superseded connection must not
        // replace the cleanup that a pending reopen waits for.
        _closing = closing;
        _connected = false;
        Fail(error?.Message ?? T.S("session_closed"));
    }

    private void Fail(string message)
    {
        // A failed session never keeps a slot that other sessions could use.
        ReleaseSlot();
        // Control characters are removed from the message, which goes into the terminal and the status line.
        message = new string([.. message.Select(c => char.IsControl(c) ? ' ' : c)]);
        lock (_terminal.Terminal.Sync)
            _terminal.Terminal.Feed($"\x1b[!p\x1b[?1049l\r\n\x1b[93m{message}\x1b[0m\r\n{T.S("press_enter")}\r\n");
        _terminal.Invalidate();
        SetStatus(message);
    }

    private void ReleaseSlot()
    {
        _slot?.Dispose();
        _slot = null;
    }

    private void SetStatus(string status)
    {
        Status = status;
        StatusChanged?.Invoke();
    }

    // An unknown or changed host key is confirmed by the user.
    private bool ConfirmHostKey(HostKeyException ex)
    {
        var changed = ex.Status == HostKeyStatus.Changed;
        var text = T.S(changed ? "hostkey_changed" : "hostkey_unknown");
        return Notice.Confirm(Window.GetWindow(this),
            $"{text}\n\n{T.S("hostkey_trust")}",
            changed ? NoticeKind.Warning : NoticeKind.Question,
            "RalviTec – Host-Key",
            $"{ex.Host}:{ex.Port}\n{ex.Key.Algorithm}\n{ex.Key.Fingerprint}");
    }

    /// <summary>An agent forwarding request is confirmed on the UI thread: once, for the
    /// connection, or not at all.</summary>
    private Task<ForwardAnswer> ConfirmForward(string server, ForwardQuestion question, CancellationToken ct) =>
        Dispatcher.InvokeAsync(async () =>
        {
            // The dialog defaults to refusal, and any other result, such as a closed dialog, also
            // refuses.
            if (_disposed || ct.IsCancellationRequested) return ForwardAnswer.Refuse;
            var detail = question.KeyName + "\n" + question.Fingerprint
                + (question.LoginUser is { } user ? "\n" + T.S("user") + ": " + user : "");
            var once = T.S("forward_once");
            var forever = T.S("forward_connection");
            var refuse = T.S("forward_refuse");
            var dialog = new Notice(Window.GetWindow(this), T.S("forward_question", server),
                T.S("forward_title"), NoticeKind.Question, [once, forever, refuse],
                defaultButton: 2, detail);
            return await dialog.AskAsync(ct) switch
            {
                0 => ForwardAnswer.Once,
                1 => ForwardAnswer.Connection,
                _ => ForwardAnswer.Refuse
            };
        }).Task.Unwrap();

    // The password is asked for again only when the user cancelled no prompt, no stored account
    // applies and the route leads straight to the target.
    private bool MayAskPassword => !_promptCancelled
                                   && Profile.CredentialId is null
                                   && _route is { Count: 1 };

    /// <summary>A prompt from the background, shown on the UI thread; null when the user cancels or
    /// the session is already closed.</summary>
    private string? AskUser(string address, string prompt, bool echo) =>
        Dispatcher.Invoke(() =>
        {
            // Dispatcher.Invoke blocks the background caller until the user answers.
            var answer = _disposed ? null : PromptDialog.Ask(Window.GetWindow(this), address, prompt, echo, "");
            // A cancelled prompt stops the automatic password retry for this attempt.
            if (answer is null) _promptCancelled = true;
            return answer;
        });

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so that queued dispatcher callbacks and running connects bail out.
        _disposed = true;
        _cts.Cancel();
        ReleaseSlot();
        _files?.Dispose();
        // Closing may take long and runs off the UI thread.
        if (_connection is { } doomed) _ = Close(doomed);
    }
}
