using SshNet.Keygen;

namespace RalviTec.Core.Keys;

/// <summary>
/// One entry of the new-key dialog's selector. <see cref="Bits"/> for Ed25519
/// is <c>256</c>, the size fixed by the curve.
/// </summary>
public sealed record KeyKind(string Name, SshKeyType Type, int Bits)
{
    /// <summary>
    /// For RSA, Bits is the modulus length. For ECDSA it names the curve: 256, 384 or 521.
    /// </summary>
    public static IReadOnlyList<KeyKind> All { get; } =
    [
        new("Ed25519", SshKeyType.ED25519, 256),
        new("RSA 4096", SshKeyType.RSA, 4096),
        new("RSA 3072", SshKeyType.RSA, 3072),
        new("ECDSA P-256", SshKeyType.ECDSA, 256),
        new("ECDSA P-384", SshKeyType.ECDSA, 384),
        new("ECDSA P-521", SshKeyType.ECDSA, 521),
    ];
}
