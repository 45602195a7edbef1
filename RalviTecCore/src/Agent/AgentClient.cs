using RalviTec.Core.Keys;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RalviTec.Core.Agent;

/// <summary>
/// What an agent says a key is.
/// </summary>
internal sealed record AgentIdentity(byte[] Blob, byte[] Comment);

/// <summary>
/// The agent on the other end of the pipe.
/// </summary>
public sealed class AgentClient
{
    private readonly string _pipe;
    private readonly bool _ownerOnly;

    public AgentClient(string pipeName, bool ownUserOnly)
    {
        _pipe = pipeName;
        _ownerOnly = ownUserOnly;
    }

    /// <summary>
    /// What the agents answer with at this moment, ours first. An agent that
    /// is not there or refuses gives an empty list, not an exception.
    /// </summary>
    public static IPrivateKeySource[] FindKeys()
    {
        // The first agent that lists at least one key wins, and lists are not merged. Our pipe is
        // opened for the current user only; the other is checked by owner on Windows.
        var clients = new[] { new AgentClient(AgentPipeServer.DefaultName, true),
                              new AgentClient(AgentPipeServer.OpenSshName, false) };
        foreach (var client in clients)
            try
            {
                var keys = client.ListKeys();
                if (keys is { Length: > 0 })
                    return keys;
            }
            catch (Exception ex) when (ex is System.IO.IOException or TimeoutException
                or UnauthorizedAccessException or FormatException)
            {
                // Not there, or refuses. The next one is asked.
            }
        return [];
    }

    /// <summary>
    /// The keys our agent has released. When it can not be asked, the list
    /// is empty.
    /// </summary>
    internal static (AgentClient Client, List<AgentIdentity> Keys) FindReleased()
    {
        var client = new AgentClient(AgentPipeServer.DefaultName, true);
        try
        {
            // The request carries only the extension name, and the reply is read like a key list.
            return (client, client.List(new WireWriter(AgentMessage.Extension)
                .Bytes(Encoding.ASCII.GetBytes(AgentMessage.ReleasedKeys)).ToArray()));
        }
        catch (Exception ex) when (ex is System.IO.IOException or TimeoutException
            or UnauthorizedAccessException or FormatException)
        {
            // The client is returned on failure as well, so the caller still has the agent to ask.
            return (client, []);
        }
    }

    /// <summary>
    /// The login JSON answered by the agent, or null when it refused.
    /// </summary>
    public static byte[] WebLogin(byte[] json)
    {
        var agent = new AgentClient(AgentPipeServer.DefaultName, true);
        // Waits up to five minutes, against three seconds for a lookup. Failures here are not
        // caught and reach the caller.
        byte[] reply = agent.Request(new WireWriter(AgentMessage.Extension)
            .Bytes(Encoding.ASCII.GetBytes(AgentMessage.WebLogin)).Bytes(json).ToArray(), TimeSpan.FromMinutes(5));
        // Any first byte other than Success counts as a refusal.
        return reply[0] == AgentMessage.Success
            ? new WireReader(reply.AsSpan(1)).Bytes() : null;
    }

    public IPrivateKeySource[] ListKeys()
    {
        return List([AgentMessage.RequestIdentities])
            .Select(k => new RemoteKey(this, k))
            .ToArray();
    }

    private List<AgentIdentity> List(byte[] request)
    {
        // A lookup must not hang.
        var reply = Request(request, TimeSpan.FromSeconds(3));
        // A reply of any other type is taken as no keys.
        if (reply[0] != AgentMessage.Identities)
            return [];
        var wire = new WireReader(reply.AsSpan(1));
        var keys = new List<AgentIdentity>();
        // Each entry is the key blob followed by its comment.
        for (uint count = wire.UInt32(); count > 0; count--)
            keys.Add(new AgentIdentity(wire.Bytes(), wire.Bytes()));
        return keys;
    }

    /// <summary>An exchange that runs out of time is reported as a timeout.</summary>
    private byte[] Request(byte[] message, TimeSpan timeout)
    {
        // Covers the write and the read. Connecting has its own 300 ms limit and throws a
        // TimeoutException itself.
        using var waiter = new CancellationTokenSource(timeout);
        try
        {
            return Exchange(message, waiter.Token);
        }
        catch (OperationCanceledException ex)
        {
            throw new TimeoutException("The agent does not respond", ex);
        }
    }

    private byte[] Exchange(byte[] message, CancellationToken ct)
    {
        // Identification lets the agent learn who the client is but not act as it.
        using var pipe = new NamedPipeClientStream(".", _pipe, PipeDirection.InOut,
            PipeOptions.Asynchronous | (_ownerOnly ? PipeOptions.CurrentUserOnly : 0),
            TokenImpersonationLevel.Identification);
        pipe.Connect(300);
        if (!_ownerOnly && OperatingSystem.IsWindows())
            CheckOwner(pipe);
        // Runs on the thread pool and is waited for, so the method stays synchronous while the
        // token can stop a stuck write or read. A null read means the pipe closed before a full
        // reply.
        return Task.Run(async () =>
        {
            await AgentMessage.WriteAsync(pipe, message, ct).ConfigureAwait(false);
            return await AgentMessage.ReadAsync(pipe, ct).ConfigureAwait(false);
        }).GetAwaiter().GetResult()
            ?? throw new System.IO.IOException("The agent closed the connection");
    }

    // Without PipeOptions.CurrentUserOnly the owner of the pipe is checked
    // here: the current user, the system or the administrators.
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void CheckOwner(NamedPipeClientStream pipe)
    {
        using var me = WindowsIdentity.GetCurrent();
        if (pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier))
                is not SecurityIdentifier owner
            || (owner != me.User
                && !owner.IsWellKnown(WellKnownSidType.LocalSystemSid)
                && !owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)))
            throw new UnauthorizedAccessException("The agent belongs to another user");
    }

    internal byte[] Forward(byte[] request) => Request(request, TimeSpan.FromMinutes(2));

    private byte[] Sign(byte[] blob, byte[] data, uint flags)
    {
        var reply = Forward(new WireWriter(AgentMessage.SignRequest).Bytes(blob).Bytes(data).UInt32(flags).ToArray());
        // A refusal becomes an authentication failure, never an empty signature.
        if (reply[0] != AgentMessage.SignResponse)
            throw new SshAuthenticationException("The agent refused to use the key.");
        return new WireReader(reply.AsSpan(1)).Bytes();
    }

    /// <summary>One key held by the agent.</summary>
    private sealed class RemoteKey : IPrivateKeySource, IAgentLoginKey
    {
        public RemoteKey(AgentClient client, AgentIdentity identity)
        {
            Client = client;
            Identity = identity;
            // An RSA key offers the SHA-2 signatures, rsa-sha2-512 first, and the RFC 8332 flags
            // select those hashes. Other types sign under their own name with no flags.
            HostKeyAlgorithms = KeyTool.TypeOf(identity.Blob) switch
            {
                "ssh-rsa" => [
                    new RemoteAlgorithm("rsa-sha2-512", this, AgentMessage.RsaSha512),
                    new RemoteAlgorithm("rsa-sha2-256", this, AgentMessage.RsaSha256)],
                var type => [new RemoteAlgorithm(type, this, 0)],
            };
        }

        public AgentClient Client { get; }
        public AgentIdentity Identity { get; }
        public bool HasSigned { get; set; }
        public IReadOnlyCollection<HostAlgorithm> HostKeyAlgorithms { get; }
    }

    /// <summary>An algorithm of a key that the agent signs with.</summary>
    private sealed class RemoteAlgorithm(string name, RemoteKey key, uint flags) : HostAlgorithm(name)
    {
        public override byte[] Data => key.Identity.Blob;

        public override byte[] Sign(byte[] data)
        {
            var signature = key.Client.Sign(Data, data, flags);
            // Set only once the agent returned a signature; a refusal throws before it.
            key.HasSigned = true;
            return signature;
        }

        public override bool VerifySignature(byte[] data, byte[] signature) => throw new NotSupportedException();
    }
}
