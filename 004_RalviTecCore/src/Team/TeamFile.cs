using System.Security.Cryptography;
using System.Text.Json;
using RalviTec.Core.Files;
using RalviTec.Core.Sessions;
using RalviTec.Core.Ssh;
using RalviTec.Core.Terminal;

namespace RalviTec.Core.Team;

// チームファイルの暗号化: PasswordFile の認証付き形式をパスワードで使う。
// パスワードを知る者へ配ることが目的で、独自の暗号学的防御を足すものではない。
public static class TeamFile
{
    /// <summary>
    /// Kept under the 64 MiB limit at 44.
    /// </summary>
    public const string Extension = ".gshteam";
    public const int MinPasswordLength = 10;

    static readonly byte[] Magic = "GSHTEAM1"u8.ToArray();

    const int MaxSize = 64 * 1024 * 1024;

    static readonly JsonSerializerOptions Json = new()
    {
        IgnoreReadOnlyProperties = true
    };

    public static byte[] Encrypt(TeamBundle bundle, string password)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(bundle, Json);
        return PasswordFile.Encrypt(plain, password, Magic);
    }

    public static TeamBundle Decrypt(byte[] file, string password)
        => PasswordFile.Decrypt(file, password, Magic, plain => Parse(plain));

    public static void Write(string path, TeamBundle bundle, string password)
        => AppPaths.WriteAtomic(path, Encrypt(bundle, password));

    public static TeamBundle Read(string path, string password)
    {
        // Size is checked before the whole file is read into memory. The cap is 64 MiB (67,108,864
        // bytes). An oversized file gets the same exception as a bad one.
        if (new FileInfo(path).Length > MaxSize)
        {
            throw new CryptographicException("Not a team file");
        }
        return Decrypt(File.ReadAllBytes(path), password);
    }

    // 渡されるのは認証済みの復号結果だけだが、中身は配った側の物なので Clean で整える。
    internal static TeamBundle Parse(ReadOnlySpan<byte> json)
    {
        TeamBundle? bundle;
        try
        {
            bundle = JsonSerializer.Deserialize<TeamBundle>(json, Json);
        }
        catch (JsonException ex)
        {
            // JSON errors are rethrown as CryptographicException, so callers handle wrong
            // passwords and unreadable content through one exception type.
            throw new CryptographicException(ex.Message, ex);
        }
        return Clean(bundle);
    }

    static TeamBundle Clean(TeamBundle? bundle)
    {
        // 取り込む項目: 接続先のホストとポート、名前、ユーザー名、資格情報とその割り当て、ホスト鍵。
        // 落とす項目: 鍵ファイルのパス、鍵のパスフレーズ、トンネル定義。
        // 端末の種類は既知の物だけを通す。
        return new TeamBundle(
            (bundle?.Sessions ?? []).Where(s => s is
            {
                // This pattern also rejects a null host. Ports outside 1..65535 are dropped.
                // Invalid entries are filtered before DistinctBy, so they cannot shadow a later
                // valid entry with the same Id.
                Host.Length: > 0,
                Name: not null,
                User: not null,
                Port: > 0 and <= 65535
            }
            // 制御文字や空白、方向制御文字を含むアドレスは、表示と実際の接続先を
            // 食い違わせられるため受け付けない。
            && !s.Host.Any(c => char.IsControl(c) || char.IsWhiteSpace(c) || LocalName.IsDirectionMark(c)))
                .DistinctBy(s => s.Id)
                .Select(s => s with
                {
                    Name = ServerTable.Clean(s.Name, 100),
                    User = ServerTable.Clean(s.User, 100),
                    KeyFile = null,
                    Tunnels = null,
                    // 取り込んだ接続先ではエージェント転送のたびに確認を求める。
                    ForwardConfirm = true,
                    // 既知の端末種別だけを通し、それ以外は既定に戻す。
                    TerminalType = TerminalType.All.Contains(s.TerminalType) ? s.TerminalType : null
                }).ToList(),
            (bundle?.Credentials ?? [])
                .Where(c => c is { Name: not null, User: not null })
                .DistinctBy(c => c.Id)
                .Select(c => c with
                {
                    Name = ServerTable.Clean(c.Name, 100),
                    User = ServerTable.Clean(c.User, 100),
                    KeyFile = null,
                    KeyPassphrase = null
                }).ToList(),
            // 方式が無い鍵や Base64 として読めない鍵は落とす。
            (bundle?.HostKeys ?? []).Where(k => k.Value is
            {
                // Decoded Base64 is never longer than its input, so a buffer of blob.Length always
                // suffices. The check only validates the text, and the decoded bytes are
                // discarded.
                Algorithm: not null,
                KeyBase64: not null and var blob
            } && Convert.TryFromBase64String(blob, new byte[blob.Length], out _))
                .ToDictionary(k => k.Key, k => k.Value));
    }
}

// 取り込む前に並べて比べる。既存との差を見えるようにして、受け入れ先を利用者が選ぶ。
public sealed record TeamItem(
    SessionProfile Session, TeamState State, string? OldAddress = null);

// 突き合わせは手元の一覧の写しで行い、Apply は取り込み後の一覧を返す。
public sealed class TeamImport
{
    readonly TeamBundle _bundle;
    readonly List<SessionProfile> _sessions;
    readonly List<Credential> _credentials;

    public IReadOnlyList<TeamItem> Items { get; }

    public TeamImport(TeamBundle bundle,
        IEnumerable<SessionProfile> sessions, IEnumerable<Credential> credentials)
    {
        _bundle = bundle;
        // These are copies of the caller's sequences, so the comparison and Apply never change the
        // caller's lists.
        _sessions = [.. sessions];
        _credentials = [.. credentials];

        var items = new List<TeamItem>();
        items.AddRange(bundle.Sessions.Select(s =>
        {
            var local = _sessions.Find(l => l.Id == s.Id);
            return new TeamItem(s, StateOf(s),
                // 接続先が変わるときだけ元のアドレスを添える。
                local is not null && !IsSameHost(local, s) ? local.Address : null);
        }));
        // States are fixed here. Apply reuses them for ordering even after its own working lists
        // change.
        Items = items;
    }

    TeamState StateOf(SessionProfile incoming)
    {
        var local = _sessions.Find(s => s.Id == incoming.Id);
        if (local is null)
        {
            return TeamState.New;
        }
        var credential = CredentialFor(incoming, local, _credentials);
        // Same requires two things: merging yields an equal record, and the chosen credential is
        // already in the local list by record equality. Tunnels are set aside: Merge keeps the
        // local ones, and record equality would compare the two lists by reference.
        var same = Merge(local, incoming, credential) with { Tunnels = null } == local with { Tunnels = null }
            && (credential is null || _credentials.Contains(credential));
        return same ? TeamState.Same : TeamState.Changed;
    }

    // 取り込みで使う資格情報を決める。届いた物が手元に無ければそのまま使う。
    Credential? CredentialFor(SessionProfile incoming, SessionProfile? local, List<Credential> current)
    {
        if (incoming.CredentialId is not { } id
            || _bundle.Credentials.Find(c => c.Id == id) is not { } fresh)
        {
            return null;
        }
        if (current.Find(c => c.Id == id) is not { } own)
        {
            return fresh;
        }
        // 同じ接続先で同じ資格情報を使っているなら届いた物へ寄せ、
        // ユーザー名が同じなら手元の鍵とパスフレーズを残す。
        if (local is not null && IsSameHost(local, incoming) && local.CredentialId == id)
        {
            // A different user means the local key and passphrase belong to another account, so
            // the whole credential is taken from the bundle.
            if (own.User != fresh.User)
            {
                return fresh;
            }
            return fresh with
            {
                // 届いたパスワードが無ければ手元の物を残す。
                Password = fresh.Password ?? own.Password,
                KeyFile = own.KeyFile,
                KeyPassphrase = own.KeyPassphrase
            };
        }
        // それ以外は手元の物が届いた物と一致しているときだけ使う。
        if (!KnowsPassword(own))
        {
            // With null, Merge decides the assignment without applying any credential.
            return null;
        }
        return own;
    }

    bool KnowsPassword(Credential local)
        => _bundle.Credentials.Find(c => c.Id == local.Id) is { } remote
            && remote.User == local.User && remote.Password == local.Password;

    // 接続先 (host:port) が同じか。ホスト名の大文字小文字は区別しない。
    static bool IsSameHost(SessionProfile a, SessionProfile b)
        => a.Host.Equals(b.Host, StringComparison.OrdinalIgnoreCase) && a.Port == b.Port;

    // 利用者ごとの設定（フォルダ、トンネル、エージェント転送）は手元の物を残す。
    // 接続先が変わるときは転送の確認を求め、鍵ファイルと資格情報の割り当てを外す。
    // ユーザー名が変わるときは資格情報の割り当てだけを外す。
    static SessionProfile Merge(SessionProfile local, SessionProfile incoming, Credential? credential)
    {
        // Changing either host or port counts as a new destination.
        var changed = !IsSameHost(local, incoming);
        incoming = incoming with
        {
            Folder = local.Folder ?? incoming.Folder,
            Tunnels = local.Tunnels,
            ForwardAgent = local.ForwardAgent,
            ForwardConfirm = local.ForwardConfirm || changed,
            // 端末の種類は届いた物に従う。
        };
        if (credential is not null)
        {
            // 資格情報があればそれを当てはめる。
            return credential.ApplyTo(incoming);
        }
        if (changed)
        {
            return incoming with
            {
                User = incoming.User.Length == 0 ? local.User : incoming.User,
                KeyFile = null,
                CredentialId = null
            };
        }
        if (incoming.User.Length != 0 && incoming.User != local.User)
        {
            return incoming with { CredentialId = null };
        }
        // Same destination and same (or empty) user: the local login settings are kept unchanged.
        return incoming with
        {
            User = local.User,
            KeyFile = local.KeyFile,
            CredentialId = local.CredentialId
        };
    }

    // 選んだ接続が踏み台として使う接続は、手元に無ければ一緒に取り込む。
    public (List<SessionProfile> Sessions, List<Credential> Credentials, List<SessionProfile> Merged)
        Apply(IEnumerable<Guid> chosen)
    {
        // This is a breadth-first walk over jump sessions. ids.Add returns false for ids already
        // seen, so a cycle such as A→B→A ends. Choosing A with A→B→C and none of them local gives
        // {A, B, C}. A jump missing from the bundle enters ids but matches no item.
        var ids = chosen.ToHashSet();
        var jumps = new Queue<Guid>(ids);
        while (jumps.TryDequeue(out var id))
        {
            if (_bundle.Sessions.Find(s => s.Id == id) is { JumpSessionId: { } jump }
                && _sessions.All(s => s.Id != jump) && ids.Add(jump))
            {
                jumps.Enqueue(jump);
            }
        }

        var sessions = _sessions.ToList();
        var merged = new List<SessionProfile>();
        var credentials = _credentials.ToList();
        // The sort is stable. Changed items run first, so any credential they replace is already
        // in the working list when later items look theirs up.
        foreach (var item in Items.Where(i => ids.Contains(i.Session.Id)).OrderByDescending(i => i.State == TeamState.Changed))
        {
            var incoming = item.Session;
            var at = sessions.FindIndex(s => s.Id == incoming.Id);
            // Lookups use the working lists, so earlier items in this loop affect later ones.
            var credential = CredentialFor(incoming, at >= 0 ? sessions[at] : null, credentials);
            if (credential is not null)
            {
                var slot = credentials.FindIndex(x => x.Id == credential.Id);
                if (slot < 0)
                {
                    credentials.Add(credential);
                }
                else
                {
                    credentials[slot] = credential;
                }
            }
            // A new session without a usable credential has its CredentialId cleared, so it never
            // points at a credential absent from the list.
            var result = at < 0
                ? credential?.ApplyTo(incoming) ?? incoming with { CredentialId = null }
                : Merge(sessions[at], incoming, credential);
            if (at < 0)
            {
                sessions.Add(result);
            }
            else
            {
                sessions[at] = result;
            }
            merged.Add(result);
        }

        return (CredentialStore.Sync(sessions, credentials), credentials, merged);
    }

    // 取り込んだ接続先のうち、まだホスト鍵を知らないものにだけ配られた鍵を信頼として加える。
    public void TrustHosts(KnownHosts knownHosts, IEnumerable<SessionProfile> imported)
    {
        foreach (var s in imported)
        {
            if (knownHosts.Find(s.Host, s.Port) is null
                && _bundle.HostKeys.TryGetValue(KnownHosts.Id(s.Host, s.Port), out var key))
            {
                knownHosts.Trust(s.Host, s.Port, key);
            }
        }
    }
}
