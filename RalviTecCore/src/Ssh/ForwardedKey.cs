using System.Text;
using RalviTec.Core.Agent;
using Renci.SshNet;

namespace RalviTec.Core.Ssh;

// A key to forward: its public blob and name, paired with the function that handles agent requests for it.
internal sealed record ForwardedKey(byte[] Blob, string Name, Func<byte[], byte[]> Handle)
{
    // The key the login used. A key file gets an agent that holds only that key; a login through
    // an agent passes the requests for the key that signed on to that agent.
    public static ForwardedKey? Find(ConnectionInfo info, string? path)
    {
        foreach (var method in info.AuthenticationMethods.OfType<PrivateKeyAuthenticationMethod>())
        {
            // The first private-key method that holds a key file wins. The forwarding agent holds
            // only that one key.
            if (method.KeyFiles.OfType<PrivateKeyFile>().FirstOrDefault() is { } file)
            {
                var key = new AgentKey(file, path ?? "", false);
                var agent = new KeyAgent(_ => false, null);
                agent.Add(key);
                return new ForwardedKey(key.PublicBlob, key.Name, request => agent.Handle(request));
            }
            // The agent path applies only when the server accepted that method. Among its keys,
            // the last one that signed is used.
            if (SshNetAgentChannel.WasAccepted(method)
                && method.KeyFiles.OfType<IAgentLoginKey>().LastOrDefault(k => k.HasSigned) is { } login)
            {
                return new ForwardedKey(login.Identity.Blob,
                    Encoding.UTF8.GetString(login.Identity.Comment), login.Client.Forward);
            }
        }
        // Null when no private-key method matched.
        return null;
    }

    // Lists every key our agent releases, each passing its requests on to that agent.
    public static IReadOnlyList<ForwardedKey> FindReleased()
    {
        // Every key shares the same client, so all requests go to that one agent.
        var (client, identities) = AgentClient.FindReleased();
        return [.. identities.Select(k =>
            new ForwardedKey(k.Blob, Encoding.UTF8.GetString(k.Comment), client.Forward))];
    }
}
