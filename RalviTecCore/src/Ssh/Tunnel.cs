using System.Linq;
using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace RalviTec.Core.Ssh;

/// <summary>One port forward over a client session. The local side is a loopback listener, or one on all
/// interfaces when Shared; -L/-R forwards also carry a target host and port.</summary>
public sealed record Tunnel(TunnelKind Kind, int Port, string Host = "", int TargetPort = 0, bool Shared = false)
{
    public bool IsValid => Enum.IsDefined(Kind) && Port is > 0 and <= 65535
        && (Kind == TunnelKind.Dynamic || (TargetPort is > 0 and <= 65535 && IsHost(Host)));

    /// <summary>A host for a -L/-R forward: 1–255 characters, with no control characters and no spaces.</summary>
    public static bool IsHost(string host) =>
        host is { Length: > 0 and <= 255 } && !host.Any(c => char.IsControl(c) || char.IsWhiteSpace(c));

    public override string ToString() => $"{(Shared ? "*" : "127.0.0.1")}:{Port}"
        + (Kind == TunnelKind.Dynamic ? "" : $" → {(Host.Contains(':') ? $"[{Host}]" : Host)}:{TargetPort}");
}

/// <summary>A tunnel in the list, with the machinery that keeps it applied — entries are long-lived handles.</summary>
public sealed class TunnelEntry
{
    internal Task Work = Task.CompletedTask;
    internal IDisposable? Running;
    internal ITunnelHost? RunningHost;

    public TunnelEntry(Tunnel tunnel, bool enabled)
    {
        Tunnel = tunnel;
        Enabled = enabled;
    }

    public Tunnel Tunnel { get; }
    public bool Enabled { get; internal set; }

    /// <summary>True while a forward is up on the current host.</summary>
    public bool IsRunning => Running is not null;

    /// <summary>Why the tunnel isn't applied: a start failure, or a forward that dropped on error.</summary>
    public Exception? Error { get; internal set; }
}

/// <summary>The saved tunnels plus an attachment point for a host. Every change (added, removed, enabled,
/// disabled, host attached, host detached) queues a task per entry that stops what's running on the wrong
/// host and starts what's enabled on the right one, so changes to one entry never race.</summary>
public sealed class TunnelSet
{
    private readonly Lock _lock = new();
    private readonly List<TunnelEntry> _entries;
    private ITunnelHost? _host;

    public TunnelSet(IEnumerable<Tunnel>? tunnels = null, bool enabled = true) =>
        _entries = (tunnels ?? []).Select(t => new TunnelEntry(t, enabled)).ToList();

    public List<TunnelEntry> Entries { get { lock (_lock) return _entries.ToList(); } }

    public IReadOnlyList<Tunnel>? Tunnels
    {
        get
        {
            var entries = Entries;
            if (entries.Count <= 0)
                return null;

            return entries.Select(e => e.Tunnel).ToList().AsReadOnly();
        }
    }

    /// <summary>Raised whenever the list or the state of an entry changes.</summary>
    public event Action? Changed;

    public void Add(Tunnel tunnel) { var e = new TunnelEntry(tunnel, true); lock (_lock) _entries.Add(e); Update(e); }
    public void Remove(TunnelEntry entry) { lock (_lock) _entries.Remove(entry); Update(entry); }
    public void Enable(TunnelEntry entry, bool on) { lock (_lock) { entry.Enabled = on; entry.Error = null; } Update(entry); }

    public void Attach(ITunnelHost host) => SetHost(host);

    /// <summary>Only detaches if this host is still the attached one — a stale session's Dispose must not
    /// rip the tunnels off a newer session that attached in between.</summary>
    public void Detach(ITunnelHost host) => SetHost(null, host);

    private void SetHost(ITunnelHost? host, ITunnelHost? attached = null)
    {
        lock (_lock)
        {
            if (attached is not null && _host != attached) return;
            _host = host;
            foreach (var e in _entries) e.Error = null;
        }
        foreach (var e in Entries) Update(e);
    }

    private void Update(TunnelEntry entry)
    {
        Task previous;
        lock (_lock)
        {
            previous = entry.Work;
            entry.Work = Task.Run(async () => { await previous.ConfigureAwait(false); await Work(entry).ConfigureAwait(false); });
        }
        Changed?.Invoke();
    }

    private async Task Work(TunnelEntry entry)
    {
        IDisposable? stale = null;
        ITunnelHost? wanted;
        lock (_lock)
        {
            wanted = entry.Enabled && _entries.Contains(entry) ? _host : null;
            if (wanted != entry.RunningHost) { stale = entry.Running; entry.Running = null; entry.RunningHost = null; }
        }
        stale?.Dispose();

        if (wanted is not null && entry.Running is null)
        {
            try
            {
                var running = await wanted.StartTunnelAsync(entry.Tunnel, error =>
                {
                    lock (_lock) entry.Error = error;
                    Changed?.Invoke();
                }).ConfigureAwait(false);
                lock (_lock) { entry.Running = running; entry.RunningHost = wanted; }
            }
            catch (Exception ex) { lock (_lock) entry.Error = ex; }
        }
        Changed?.Invoke();
    }

    internal Task Settled() => Task.WhenAll(Entries.Select(e => e.Work));
}
