using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using Renci.SshNet;
using Renci.SshNet.Common;
using RalviTec.Core.Agent;
using RalviTec.Core.Files;
using RalviTec.Core.Sessions;
using RalviTec.Core.Terminal;

namespace RalviTec.Core.Ssh;

public sealed class SshNetConnection : ISshConnection, ITerminalConnection, IDisposable, ITunnelHost
{
    private AgentForwarding? _agent;
    private readonly ForwardPrompt? _forwardPrompt;

    /// <summary>
    /// All writes to the shell (input, terminal replies, resizes) pass through this one queue and
    /// run on the single writer task, so they reach the server in the order they were queued.
    /// </summary>
    private readonly Channel<Action<ShellStream>> _outgoing = Channel.CreateUnbounded<Action<ShellStream>>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly SshRoute _route;
    private readonly ManualResetEventSlim _ended = new();
    private readonly SemaphoreSlim _portRequests = new(1);
    // The client's list of forwarded ports is not thread-safe; tunnels start and stop in parallel.
    private readonly Lock _ports = new();
    private readonly CancellationTokenSource _forwarding = new();
    private SshClient? _client;
    private ShellStream? _shell;
    private Exception? _error;
    private int _closed;
    private int _disposed;
    private int _replies;

    /// <summary>
    /// At most this many terminal replies wait in the queue at once; further ones are dropped.
    /// </summary>
    private const int MaxReplies = 200;
    /// <summary>
    /// 512 × 1024 × 1024 = 536,870,912 bytes of received output not yet read.
    /// </summary>
    const long MaxUnread = 512 * 1024 * 1024;

    // Walks up from the command's own shell to the sshd serving this connection,
    // then takes its first child that has a terminal and prints the working
    // directory of that terminal's foreground process, falling back to the child
    // itself.
    private const string WorkingDirectoryScript =
        "exec 2>/dev/null; p=$$\nwhile [ \"$p\" -gt 1 ]; " +
        "do read -r n < /proc/$p/comm; case \"$n\" in sshd*) break;; esac; " +
        "set -- $(sed \"s/.*) //\" /proc/$p/stat); p=$2; done\n" +
        "[ \"$p\" -gt 1 ] || exit 1\n" +
        "for c in $(cat /proc/$p/task/$p/children); do\n" +
        "  set -- $(sed \"s/.*) //\" /proc/$c/stat)\n" +
        "  [ \"$5\" != 0 ] || continue\n" +
        "  readlink /proc/$6/cwd || readlink /proc/$c/cwd; exit\n" +
        "done";

    public SshNetConnection(KnownHosts knownHosts, AuthPrompt? prompt = null,
        ForwardPrompt? forwardPrompt = null)
    {
        _route = new SshRoute(knownHosts, prompt);
        _forwardPrompt = forwardPrompt;
        CipherInfo = "";
        TerminalType = "xterm-256color";
    }

    public event Action<ReadOnlyMemory<byte>>? DataReceived;
    public event Action<Exception?>? Closed;

    public string CipherInfo { get; private set; }
    public string TerminalType { get; private set; }

    public async Task ConnectAsync(IReadOnlyList<SshHop> route, int columns, int rows,
        CancellationToken ct)
    {
        SshNetAgentChannel.Initialize();
        _client = await _route.ConnectAsync(route, info =>
        {
            var client = new SshClient(info);
            // The callback runs on the SSH receive thread, where a throw would
            // tear the connection down — so record it instead of reporting it.
            client.ErrorOccurred += (_, e) => { _error ??= e.Exception; };
            return client;
        }, ct).ConfigureAwait(false);

        var connectionInfo = _client.ConnectionInfo;
        CipherInfo = $"{connectionInfo.CurrentKeyExchangeAlgorithm} · " +
                     $"{connectionInfo.CurrentServerEncryption} · {connectionInfo.CurrentHostKeyAlgorithm}";
        // A saved terminal type is used only when it is one of the known types; otherwise it is
        // detected from the server's version string.
        TerminalType = route[^1].Profile.TerminalType is { } saved
            && RalviTec.Core.Terminal.TerminalType.All.Contains(saved)
                ? saved
                : RalviTec.Core.Terminal.TerminalType.Detect(connectionInfo.ServerVersion);

        // Opening the shell blocks until the server answers, so it runs off the caller's thread.
        _shell = await Task.Run(() =>
            CreateShell(_client, route[^1].Profile, columns, rows), ct).ConfigureAwait(false);

        // Read blocks, so reading gets its own thread; it is a background thread so it does not
        // keep the process alive.
        new Thread(ReadLoop) { IsBackground = true, Name = "ssh-read" }.Start();
        _ = Task.Run(WriteLoop);
    }

    private ShellStream CreateShell(SshClient client, SessionProfile profile, int columns, int rows)
    {
        // Agent forwarding is only offered to OpenSSH and Dropbear servers.
        var server = client.ConnectionInfo.ServerVersion;
        var useAgent = profile.ForwardAgent && SshNetAgentChannel.IsSupported &&
            (server?.Contains("OpenSSH", StringComparison.OrdinalIgnoreCase) == true ||
             server?.Contains("dropbear", StringComparison.OrdinalIgnoreCase) == true);
        if (!useAgent)
            return client.CreateShellStream(TerminalType, (uint)columns, (uint)rows, 0, 0, 65536);

        _agent = new AgentForwarding(
            ForwardedKey.Find(client.ConnectionInfo, profile.KeyFile), ForwardedKey.FindReleased,
            profile.ForwardConfirm, _forwardPrompt, _forwarding.Token);
        return SshNetAgentChannel.CreateShell(client, TerminalType, columns, rows, 65536,
            _agent.Accept);
    }

    /// <summary>
    /// After this the agent forwarding ends and FindForwardedKeysAsync returns null.
    /// </summary>
    public void StopForwarding() => _forwarding.CancelAsync();

    /// <summary>The names of the keys available through the agent forwarding, or
    /// <c>null</c> when no forwarding is active.</summary>
    public async Task<IReadOnlyList<string>?> FindForwardedKeysAsync()
    {
        var agent = _agent;
        if (agent == null || _forwarding.IsCancellationRequested) return null;
        return (await Blocking.Run(agent.FindKeys).ConfigureAwait(false)).Select(k => SshRoute.CleanPrompt(k.Name)).ToList();
    }

    /// <summary>The working directory the shell is in, or <c>null</c> when it
    /// could not be found. Only tried on OpenSSH targets.</summary>
    public async Task<string?> FindWorkingDirectoryAsync(CancellationToken ct)
    {
        var client = _client;
        if (client is not { IsConnected: true } ||
            client.ConnectionInfo.ServerVersion?.Contains("OpenSSH", StringComparison.Ordinal) != true)
            return null;
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The caller's token still applies; the lookup gives up after 5 seconds at the latest.
        limit.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            // The script holds no single quote, so it stays one argument of sh -c.
            using var command = client.CreateCommand(
                "sh -c '" + WorkingDirectoryScript.ReplaceLineEndings("\n") + "'");
            await command.ExecuteAsync(limit.Token).ConfigureAwait(false);
            return ParseDirectory(command.Result);
        }
        catch (Exception ex) when (ex is SshException or OperationCanceledException
            or InvalidOperationException or IOException) { return null; }
    }

    /// <summary>Accepts the reply when it is a single absolute path without control
    /// characters, with at most one trailing line break.</summary>
    internal static string? ParseDirectory(string answer)
    {
        // Only one trailing "\n" is removed: "/srv\n" gives "/srv", while "/srv\r\n" keeps a '\r'
        // and is rejected as a control character.
        var text = answer.EndsWith('\n') ? answer[..^1] : answer;
        return text.StartsWith('/') && text.Length <= 4096 && !text.Any(char.IsControl) ? text : null;
    }

    // ---- tunneling --------------------------------------------------------
    public async Task<IDisposable> StartTunnelAsync(Tunnel tunnel, Action<Exception> onError)
    {
        if (!tunnel.IsValid) throw new ArgumentException("Invalid tunnel", nameof(tunnel));
        var client = _client;
        if (client is null || !client.IsConnected)
            throw new SshConnectionException("Not connected");

        // Shared tunnels listen on every interface, the others only on loopback.
        var bindAddress = tunnel.Shared ? IPAddress.Any : IPAddress.Loopback;
        ForwardedPort port = tunnel.Kind switch
        {
            TunnelKind.Local =>
                new ForwardedPortLocal(bindAddress.ToString(), (uint)tunnel.Port,
                    tunnel.Host, (uint)tunnel.TargetPort),
            TunnelKind.Remote =>
                new ForwardedPortRemote(bindAddress, (uint)tunnel.Port,
                    await Resolve(tunnel.Host).ConfigureAwait(false), (uint)tunnel.TargetPort),
            _ => new ForwardedPortDynamic(bindAddress.ToString(), (uint)tunnel.Port),
        };
        // Failures after the port has started are reported through onError, not thrown.
        port.Exception += (_, e) => onError(e.Exception);

        // A port that fails to start is removed again and the failure goes to the caller.
        await OnPort(tunnel, () =>
        {
            // The port is added to the client before it is started, and removed again if starting
            // fails.
            lock (_ports) client.AddForwardedPort(port);
            try { port.Start(); }
            catch { lock (_ports) client.RemoveForwardedPort(port); port.Dispose(); throw; }
        }).ConfigureAwait(false);

        // Disposing the returned object stops this tunnel only; the connection stays up.
        return new Cleanup(() =>
        {
            lock (_ports) client.RemoveForwardedPort(port);
            port.Dispose();
        });
    }

    // A remote forwarding waits for the server's answer to a global request;
    // such forwardings are started one at a time. The other kinds need no
    // request to the server and start right away.
    private async Task OnPort(Tunnel tunnel, Action action)
    {
        if (tunnel.Kind != TunnelKind.Remote)
        {
            await Task.Run(action).ConfigureAwait(false);
            return;
        }
        await _portRequests.WaitAsync().ConfigureAwait(false);
        try { await Task.Run(action).ConfigureAwait(false); }
        finally { _portRequests.Release(); }
    }

    private static async Task<IPAddress> Resolve(string host)
    {
        var addresses = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
        // IPv4 is preferred, then any other family; an empty answer counts as host not found.
        return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
            ?? addresses.FirstOrDefault() ?? throw new SocketException((int)SocketError.HostNotFound);
    }

    private sealed class Cleanup(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    // ---- shell I/O --------------------------------------------------------
    private void ReadLoop()
    {
        var buffer = new byte[64 * 1024];
        try
        {
            int read;
            while ((read = _shell!.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The buffer is reused by the next Read, so handlers must copy the data before
                // returning.
                DataReceived?.Invoke(buffer.AsMemory(0, read));
                // Unread output piling up beyond the limit ends the session.
                if (_shell.Length > MaxUnread)
                    throw new IOException("The server sends more than can be shown.");
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or SshException or IOException)
        {
            // Failures caused by Dispose are not recorded, so a deliberate close reports no error.
            if (_disposed == 0) _error ??= ex;
        }
        catch (Exception ex) { _error ??= ex; }
        // Reached on every exit, including the server ending the stream with a read of 0.
        RaiseClosed();
    }

    private async Task WriteLoop()
    {
        try
        {
            await foreach (var action in _outgoing.Reader.ReadAllAsync().ConfigureAwait(false))
                action(_shell!);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or SshException or IOException
            or InvalidOperationException)
        {
            if (_disposed == 0) _error ??= ex;
            RaiseClosed();
        }
    }

    private void RaiseClosed()
    {
        // Closed is raised at most once, by whichever loop ends first.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        // From here on Send, Reply and Resize drop their data silently.
        _outgoing.Writer.TryComplete();
        // Forwarded connections do not outlive the login they belong to.
        _forwarding.CancelAsync();
        // A null error means the session ended without a recorded failure.
        Closed?.Invoke(_error);
    }

    /// <summary>
    /// The array is written later on the writer task, so the caller must not change it after this
    /// call.
    /// </summary>
    public void Send(byte[] data) => _outgoing.Writer.TryWrite(shell =>
    {
        shell.Write(data, 0, data.Length);
        shell.Flush();
    });

    // Answers the terminal generates on its own are capped, so a server that
    // keeps asking cannot fill the queue; they share the queue with the input
    // so that both keep their order.
    public void Reply(byte[] data)
    {
        // The counter counts replies still in the queue; the one past MaxReplies is dropped and
        // the count restored.
        if (Interlocked.Increment(ref _replies) > MaxReplies)
        {
            Interlocked.Decrement(ref _replies);
            return;
        }
        _outgoing.Writer.TryWrite(shell =>
        {
            // Freed before writing, so a failing write does not keep its slot taken.
            Interlocked.Decrement(ref _replies);
            shell.Write(data, 0, data.Length);
            shell.Flush();
        });
    }

    public void Resize(int columns, int rows) => _outgoing.Writer.TryWrite(
        shell => shell.ChangeWindowSize((uint)columns, (uint)rows, 0, 0));

    public void Dispose()
    {
        // Only the first call disposes.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _outgoing.Writer.TryComplete();
        _forwarding.CancelAsync();
        try
        {
            // Disposing the shell ends the blocked Read in ReadLoop; since _disposed is already
            // set, that failure is not kept as the close reason.
            _shell?.Dispose();
            // The route disposes every client and key created for the jump hosts and the target.
            _route.Dispose();
        }
        finally
        {
            _ended.Set();
        }
    }
}
