using System.Security.Cryptography;
using System.Text.Json;
using RalviTec.Core.Files;
using RalviTec.Core.Sessions;
using RalviTec.Core.Ssh;
using RalviTec.Core.Terminal;

namespace RalviTec.Core.Team;

// Team file encryption: PasswordFile's authenticated format, keyed by a password. It is meant for
// handing the file to whoever knows the password, and adds no cryptographic defence of its own.
public static class TeamFile
{
    /// <summary>The file name extension of a team file.</summary>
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

    // Only authenticated plaintext arrives here, but its content is the sender's, so Clean tidies it.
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
        // Taken in: each destination's host and port, name and user name, the credentials and
        // their assignment, and the host keys. Dropped: key file paths, key passphrases and tunnel
        // definitions. Only known terminal types pass.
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
            // An address with control characters, white space or direction marks could show one
            // destination and connect to another, so it is refused.
            && !s.Host.Any(c => char.IsControl(c) || char.IsWhiteSpace(c) || LocalName.IsDirectionMark(c)))
                .DistinctBy(s => s.Id)
                .Select(s => s with
                {
                    Name = ServerTable.Clean(s.Name, 100),
                    User = ServerTable.Clean(s.User, 100),
                    KeyFile = null,
                    Tunnels = null,
                    // An imported destination asks before every agent forwarding.
                    ForwardConfirm = true,
                    // Only known terminal types pass; any other falls back to the default.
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
            // Keys without an algorithm or whose data is not valid Base64 are dropped.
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

// Compared side by side before the import, so the user sees what differs from the local list and chooses what to take.
public sealed record TeamItem(
    SessionProfile Session, TeamState State, string? OldAddress = null);

// The comparison works on copies of the local lists, and Apply returns the lists after the import.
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
                // The old address is added only when the destination changes.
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

    // The credential the import uses. One that is not in the local list is used as it arrived.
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
        // The same destination with the same credential follows the incoming one, keeping the
        // local key and passphrase when the user name is the same.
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
                // Without an incoming password the local one is kept.
                Password = fresh.Password ?? own.Password,
                KeyFile = own.KeyFile,
                KeyPassphrase = own.KeyPassphrase
            };
        }
        // Otherwise the local credential is used only when it matches the incoming one.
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

    // Whether the destination (host:port) is the same; host names compare without case.
    static bool IsSameHost(SessionProfile a, SessionProfile b)
        => a.Host.Equals(b.Host, StringComparison.OrdinalIgnoreCase) && a.Port == b.Port;

    // Each user's own settings (folder, tunnels, agent forwarding) stay as they are locally. A new
    // destination asks before forwarding again and drops the key file and the credential link; a
    // new user name drops only the credential link.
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
            // The terminal type follows the incoming profile.
        };
        if (credential is not null)
        {
            // A credential, when there is one, is applied.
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

    // The jump hosts a chosen connection goes through are imported with it when they are not local.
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

    // The shared host keys are trusted only for imported destinations whose host key is not yet known.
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
