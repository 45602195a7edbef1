/*
 * Holds a server's host key as algorithm plus base64 bytes; the fingerprint is the SHA-256 of the
 * decoded bytes, unpadded.
 */
using System.Security.Cryptography;

namespace RalviTec.Core.Ssh;

/// <summary>A server's host key.</summary>
public sealed record HostKey(string Algorithm, string KeyBase64)
{
    public string Fingerprint => "SHA256:" +
        Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(KeyBase64))).TrimEnd('=');
}
