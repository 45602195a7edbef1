namespace RalviTec.App;

internal sealed class DpapiProtector : RalviTec.Core.ISecretProtector
{
    /// <summary>
    /// Used as DPAPI entropy: changing it leaves every blob protected earlier unreadable, and
    /// CurrentUser scope ties blobs to this Windows user.
    /// </summary>
    private static readonly byte[] Purpose = "RalviTec.Credentials.v1"u8.ToArray();
    public byte[] Protect(byte[] data) => System.Security.Cryptography.ProtectedData.Protect(data, Purpose, System.Security.Cryptography.DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] data) => System.Security.Cryptography.ProtectedData.Unprotect(data, Purpose, System.Security.Cryptography.DataProtectionScope.CurrentUser);
}
