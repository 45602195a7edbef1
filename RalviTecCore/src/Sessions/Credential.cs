using System.Text.Json.Serialization;
using RalviTec.Core.Ssh;

namespace RalviTec.Core.Sessions;

/// <summary>A reusable login — user and secret (password or key + passphrase), kept in a file by itself and
/// handed to sessions, which then mirror it into their own fields for editing. Deleting one leaves those
/// copies in place; sessions stop pointing at it. The list is encrypted with the given secret protector.</summary>
public sealed record Credential
{
    /// <summary>
    /// Sessions link to a credential by this id, so it must stay the same once saved. A new record
    /// gets a fresh one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public string User { get; init; } = "";
    public string Password { get; init; }
    public string KeyFile { get; init; }
    public string KeyPassphrase { get; init; }

    /// <summary>
    /// Only the password and key passphrase travel as secrets. The user and key path reach a
    /// session through ApplyTo.
    /// </summary>
    public SshSecrets ToSecrets() => new(Password, KeyPassphrase);

    /// <summary>Copies the login into a session — the user name and key path into their fields, plus the
    /// link itself.</summary>
    public SessionProfile ApplyTo(SessionProfile s) =>
        s with { CredentialId = Id, User = User, KeyFile = KeyFile };

    public override string ToString() => Name;
}

/// <summary>
/// Find reloads the whole list on each call, so a credential deleted since the last load comes back
/// as null.
/// </summary>
public sealed class CredentialStore(string path, ISecretProtector protector) : EncryptedList<Credential>(path, protector)
{
    /// <summary>The credential with that id, or null when it's been deleted (the stale link to unhook,
    /// as <see cref="Sync"/> does).</summary>
    public Credential? Find(Guid? id) => id is { } wanted ? Load().Find(c => c.Id == wanted) : null;

    /// <summary>Copies every linked credential's current login into its sessions. Pure: returns copies to
    /// save back (a changed session is a new value) and unhooks links that no longer resolve.</summary>
    public static List<SessionProfile> Sync(IEnumerable<SessionProfile> sessions, IReadOnlyCollection<Credential> credentials) =>
        sessions.Select(s => s.CredentialId is { } id
            ? credentials.FirstOrDefault(c => c.Id == id)?.ApplyTo(s) ?? s with { CredentialId = null }
            : s).ToList();
}
