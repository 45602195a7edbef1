using System.Text;
using RalviTec.Core.Agent;
using Renci.SshNet;

namespace RalviTec.Core.Ssh;

// 転送する鍵。公開鍵と名前、エージェント要求を処理する関数を組にして渡す。
internal sealed record ForwardedKey(byte[] Blob, string Name, Func<byte[], byte[]> Handle)
{
    // ログインに使った鍵を探す。鍵ファイルならその鍵だけを持つエージェントを作り、
    // エージェント経由なら署名に使った鍵の要求をそのエージェントへ回す。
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

    // 見つかったエージェントの鍵をすべて、そのエージェントへ要求を回す形で並べる。
    public static IReadOnlyList<ForwardedKey> FindReleased()
    {
        // Every key shares the same client, so all requests go to that one agent.
        var (client, identities) = AgentClient.FindReleased();
        return [.. identities.Select(k =>
            new ForwardedKey(k.Blob, Encoding.UTF8.GetString(k.Comment), client.Forward))];
    }
}
