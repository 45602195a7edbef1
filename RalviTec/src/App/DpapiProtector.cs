using System.Security.Cryptography;
using RalviTec.Core;

namespace RalviTec.App;

internal sealed class DpapiProtector : ISecretProtector
{
    /// <summary>
    /// Used as DPAPI entropy: changing it leaves every blob protected earlier unreadable, and
    /// CurrentUser scope ties blobs to this Windows user.
    /// </summary>
    private static readonly byte[] Purpose = "RalviTec.Credentials.v1"u8.ToArray();
    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, Purpose, DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, Purpose, DataProtectionScope.CurrentUser);
}
