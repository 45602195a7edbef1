using System.Collections.Generic;
using Renci.SshNet;
using Renci.SshNet.Common;
using RalviTec.Core.Agent;
using RalviTec.Core.Files;
using RalviTec.Core.Sessions;

namespace RalviTec.Core.Ssh;

/// <summary>
/// A chain of jump hosts: each earlier hop forwards a local port to the next one, and
/// only the client of the last hop is handed out. Everything created on the way is
/// disposed together with the route.
/// </summary>
internal sealed class SshRoute : IDisposable
{
    private static readonly string[] WeakKex =
    [
        "diffie-hellman-group-exchange-sha1", "diffie-hellman-group14-sha1",
        "diffie-hellman-group1-sha1",
    ];
    private static readonly string[] WeakCiphers = ["3des-cbc", "aes128-cbc", "aes192-cbc", "aes256-cbc"];
    private static readonly string[] WeakMacs = ["hmac-sha1", "hmac-sha1-etm@openssh.com"];
    private static readonly string[] WeakHostKeys = ["ssh-rsa"];

    private readonly KnownHosts _knownHosts;
    private readonly AuthPrompt? _prompt;
    /// <summary>
    /// A stack, so resources are disposed in reverse order: the last login before the hops it runs
    /// through.
    /// </summary>
    private readonly Stack<IDisposable> _resources;
    /// <summary>
    /// Read without the lock in the prompt callback.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Questions passed to the user per connection settings; one more fails the login.
    /// </summary>
    private const int MaxQuestions = 10;

    public SshRoute(KnownHosts knownHosts, AuthPrompt? prompt)
    {
        _knownHosts = knownHosts;
        _prompt = prompt;
        _resources = new Stack<IDisposable>();
    }

    /// <summary>
    /// Logs in through every hop and returns the client of the last one, built by
    /// <paramref name="create"/>.
    /// </summary>
    public async Task<T> ConnectAsync<T>(IReadOnlyList<SshHop> hops,
        Func<ConnectionInfo, T> create, CancellationToken ct) where T : BaseClient
    {
        // The first hop is reached directly; an empty list fails here.
        var target = hops[0].Profile;
        var host = target.Host;
        var port = target.Port;
        for (var i = 0; i < hops.Count - 1; i++)
        {
            var jump = await Login(hops[i], host, port, info => new SshClient(info), ct)
                .ConfigureAwait(false);
            var next = hops[i + 1].Profile;
            // Port 0 lets the system pick a free local port, read back after Start.
            var tunnel = new ForwardedPortLocal("127.0.0.1", 0, next.Host, (uint)next.Port);
            jump.AddForwardedPort(tunnel);
            tunnel.Start();
            // The next hop is reached through this tunnel: with hops A, B, C, B is reached via A's
            // local port and C via B's.
            port = (int)tunnel.BoundPort;
            host = "127.0.0.1";
        }
        return await Login(hops[^1], host, port, create, ct).ConfigureAwait(false);
    }

    private async Task<T> Login<T>(SshHop hop, string host, int port,
        Func<ConnectionInfo, T> create, CancellationToken ct) where T : BaseClient
    {
        // Building the settings may read a key file and query the agent, so it runs off the
        // caller's thread.
        var connectionInfo = await Task.Run(() => BuildConnectionInfo(hop, host, port), ct).ConfigureAwait(false);
        var client = create(connectionInfo);
        // Keep-alives notice a connection that died without a word.
        client.KeepAliveInterval = TimeSpan.FromSeconds(30);
        // Registered right away, so disposing the route also ends a login still in progress.
        Track(client);

        // A rejected host key only shows as a generic connection failure; the
        // reason is kept so it can be thrown instead.
        HostKeyException? rejected = null;
        client.HostKeyReceived += (_, e) =>
        {
            var key = new HostKey(e.HostKeyName, Convert.ToBase64String(e.HostKey));
            var status = _knownHosts.Check(hop.Profile.Host, hop.Profile.Port, key);
            // Only a trusted key is accepted; every other status rejects the connection.
            e.CanTrust = status == HostKeyStatus.Trusted;
            if (!e.CanTrust) rejected = new HostKeyException(hop.Profile.Host, hop.Profile.Port, status, key);
        };
        try { await client.ConnectAsync(ct).ConfigureAwait(false); }
        catch when (rejected is not null) { throw rejected; }
        return client;
    }

    /// <summary>
    /// The connection settings of one hop: the key file or the agent's keys, the
    /// password, and keyboard-interactive prompts passed on to the user.
    /// </summary>
    internal ConnectionInfo BuildConnectionInfo(SshHop hop, string host, int port)
    {
        var (profile, secrets) = hop;
        var methods = new List<AuthenticationMethod>();
        if (!string.IsNullOrEmpty(profile.KeyFile))
        {
            var key = new PrivateKeyFile(profile.KeyFile, secrets.KeyPassphrase ?? "");
            Track(key);
            methods.Add(new PrivateKeyAuthenticationMethod(profile.User, key));
        }
        else if (string.IsNullOrEmpty(secrets.Password))
        {
            // Without a key file or a password, the agent's keys are offered.
            var sources = AgentClient.FindKeys();
            if (sources is { Length: > 0 }) methods.Add(new PrivateKeyAuthenticationMethod(profile.User, sources));
        }
        if (!string.IsNullOrEmpty(secrets.Password))
            methods.Add(new PasswordAuthenticationMethod(profile.User, secrets.Password));

        var keyboard = new KeyboardInteractiveAuthenticationMethod(profile.User);
        var passwordUsed = false; // so that a wrong password is not sent again into another prompt
        var questions = 0;
        keyboard.AuthenticationPrompt += (_, e) =>
        {
            foreach (var prompt in e.Prompts)
            {
                // A hidden prompt mentioning "password" or "passwort" gets the stored password,
                // but only once.
                if (!prompt.IsEchoed
                    && (prompt.Request.Contains("password", StringComparison.OrdinalIgnoreCase)
                        || prompt.Request.Contains("passwort", StringComparison.OrdinalIgnoreCase))
                    && !passwordUsed && !string.IsNullOrEmpty(secrets.Password))
                {
                    passwordUsed = true;
                    prompt.Response = secrets.Password;
                }
                else if (_prompt is null)
                {
                    prompt.Response = ""; // no way to ask: refuse rather than hang
                }
                else
                {
                    // Stops asking once the route is disposed.
                    if (_disposed || ++questions > MaxQuestions)
                        throw new SshAuthenticationException("The server asks too many questions.");
                    // A null answer from the user cancels the login.
                    prompt.Response = _prompt(profile.Address, CleanPrompt(prompt.Request),
                        prompt.IsEchoed) ?? throw new SshAuthenticationException("The login was cancelled.");
                }
            }
        };
        methods.Add(keyboard);

        var info = new ConnectionInfo(host, port, profile.User, methods.ToArray())
        {
            Timeout = TimeSpan.FromSeconds(60),
        };
        // Weak algorithms and host key certificates are not offered.
        foreach (var item in WeakKex) info.KeyExchangeAlgorithms.Remove(item);
        foreach (var item in WeakCiphers) info.Encryptions.Remove(item);
        foreach (var item in WeakMacs) info.HmacAlgorithms.Remove(item);
        // The names are copied first because removing while enumerating the dictionary would
        // throw.
        foreach (var item in info.HostKeyAlgorithms.Keys.Where(n => WeakHostKeys.Contains(n) || n.Contains("-cert-")).ToList())
            info.HostKeyAlgorithms.Remove(item);
        return info;
    }

    /// <summary>Registers an object as belonging to a login; disposed together with the route.</summary>
    private void Track(IDisposable resource)
    {
        lock (_resources)
        {
            // The flag is checked under the same lock Dispose sets it under, so a resource is
            // either pushed before disposal or disposed right here.
            if (!_disposed) { _resources.Push(resource); return; }
        }
        resource.Dispose();
        throw new OperationCanceledException();
    }

    /// <summary>Cleans a text from the server for display: at most 500 characters,
    /// control characters and direction marks removed, line breaks kept.</summary>
    internal static string CleanPrompt(string text) => new(text.Take(500)
        .Where(c => c == '\n' || (!char.IsControl(c) && !LocalName.IsDirectionMark(c))).ToArray());

    public void Dispose()
    {
        // No resource is pushed after the flag is set, so popping outside the lock misses none.
        lock (_resources) _disposed = true;
        while (_resources.TryPop(out var resource)) resource.Dispose();
    }
}
