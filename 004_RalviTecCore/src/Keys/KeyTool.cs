using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;

namespace RalviTec.Core.Keys;

/// <summary>Reads key files and tells what a public key is.</summary>
public static class KeyTool
{
    /// <summary>The type named at the start of a public key blob, such as "ssh-ed25519".</summary>
    public static string TypeOf(byte[] blob)
    {
        int length = checked((int)BinaryPrimitives.ReadUInt32BigEndian(blob));
        return Encoding.ASCII.GetString(blob, 4, length);
    }

    /// <summary>The public key in the SSH wire form that agents and servers use.</summary>
    public static byte[] PublicBlob(PrivateKeyFile key) =>
        new KeyHostAlgorithm(key.Key.ToString(), key.Key).Data;

    /// <summary>"SHA256:" and the unpadded base64 of the blob's hash, as OpenSSH shows it.</summary>
    public static string Fingerprint(byte[] blob) =>
        "SHA256:" + Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('=');

    /// <summary>An encrypted key given no passphrase throws, as a wrong passphrase does.</summary>
    public static PrivateKeyFile Open(string path, string? passphrase) =>
        string.IsNullOrEmpty(passphrase) ? new PrivateKeyFile(path) : new PrivateKeyFile(path, passphrase);

    /// <summary>The key if it opens without a passphrase; null when it needs one.</summary>
    public static PrivateKeyFile? OpenPlain(string path)
    {
        try { return Open(path, null); }
        catch (SshPassPhraseNullOrEmptyException) { return null; }
    }
}
