using System.Collections.Generic;
using System.Linq;
using RalviTec.Core.Sessions;
using RalviTec.Core.Ssh;

namespace RalviTec.Core.Team;

/// <summary>
/// Exports the chosen profiles (with the routed profiles and credentials they depend on) and the trusted host keys together.
/// </summary>
public sealed record TeamBundle(
    List<SessionProfile> Sessions,
    List<Credential> Credentials,
    Dictionary<string, HostKey> HostKeys)
{
    /// <summary>Credentials are only included when both users and passwords are shared; otherwise the first connection asks for them.</summary>
    public static TeamBundle Create(
        IEnumerable<SessionProfile> chosen, IReadOnlyCollection<SessionProfile> all,
        IReadOnlyCollection<Credential> credentials, KnownHosts knownHosts, bool includeUsers, bool includePasswords)
    {
        // Route adds the profiles each chosen one depends on. DistinctBy keeps profiles shared by
        // several chosen ones only once.
        var sessions = chosen.SelectMany(s => SessionStore.Route(s, all)).DistinctBy(s => s.Id).ToList();
        // Only credentials referenced by a bundled session are sent.
        List<Credential> used = includeUsers && includePasswords
            // Key file paths differ between machines, so they are discarded. Key passphrases are tied to key files and must not be sent to multiple machines.
            ? credentials.Where(c => sessions.Any(s => s.CredentialId == c.Id)).Select(c => c with
                { KeyFile = null, KeyPassphrase = null })
                .ToList()
            : [];
        var hosts = new Dictionary<string, HostKey>();

        foreach (var s in sessions)
        {

            // Sessions without a known host key add nothing. Sessions on the same host and port
            // share one entry.
            if (knownHosts.Find(s.Host, s.Port) is { } host)
            {
                hosts[KnownHosts.Id(s.Host, s.Port)] = host;
            }
        }

        // A credential id is kept only when that credential is in the bundle, so no exported
        // session points at a missing one.
        return new([
            ..sessions.Select(s => s with
            {
                User = includeUsers ? s.User : "",
                // Key paths and tunnels refer to the sender's machine.
                KeyFile = null,
                Tunnels = null,
                CredentialId = used.Any(c => c.Id == s.CredentialId) ? s.CredentialId : null,
            }),
        ], used, hosts);
    }
}
