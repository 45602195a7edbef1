// Stand-in for the SshNet.Keygen package, which no registry here serves: only the enum that
// KeyKind names. RalviTec.Core.Keys.KeyTool makes the keys itself.
namespace SshNet.Keygen;

public enum SshKeyType
{
    ED25519,
    RSA,
    ECDSA,
}
