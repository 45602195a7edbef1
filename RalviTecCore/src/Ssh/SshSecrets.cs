namespace RalviTec.Core.Ssh;

/// <summary>What one connection was authenticated with.</summary>
/// <param name="Password">the password, when the session uses one</param>
/// <param name="KeyPassphrase">the key's passphrase, <c>null</c> when it is not encrypted</param>
public sealed record SshSecrets(string? Password = null, string? KeyPassphrase = null)
{
    /// <summary>
    /// Keeps the password and passphrase out of any text built from ToString, which a record would
    /// otherwise print.
    /// </summary>
    public override string ToString() => "SshSecrets";
}
