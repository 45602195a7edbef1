namespace RalviTec.Core;

/// <summary>
/// Unprotect takes bytes that Protect returned.
/// </summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] data);

    byte[] Unprotect(byte[] data);
}
