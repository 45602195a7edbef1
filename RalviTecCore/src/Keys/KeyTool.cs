using System.Buffers.Binary;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;
using SshNet.Keygen;

namespace RalviTec.Core.Keys;

/// <summary>Makes, reads and writes key files, and tells what a public key is.</summary>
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

    /// <summary>Whether the file opens only with a passphrase. A file that fails to open for any
    /// other reason, missing or no key, needs none: opening it fails later with its own message.</summary>
    public static bool NeedsPassphrase(string path)
    {
        try
        {
            using var key = OpenPlain(path);
            return key is null;
        }
        catch (Exception) { return false; }
    }

    /// <summary>"type base64 comment", the line of an authorized_keys or .pub file.</summary>
    public static string PublicLine(PrivateKeyFile key)
    {
        var blob = PublicBlob(key);
        return $"{TypeOf(blob)} {Convert.ToBase64String(blob)} {key.Key.Comment}".TrimEnd();
    }

    /// <summary>
    /// A new key of the kind. The entropy is added to the seed of the generator's randomness,
    /// which the system's own randomness has already seeded, so it can only add to it.
    /// </summary>
    public static PrivateKeyFile Generate(KeyKind kind, string comment, byte[] entropy)
    {
        var random = new SecureRandom();
        random.SetSeed(entropy);
        Key key;
        if (kind.Type == SshKeyType.ED25519)
        {
            var secret = new Ed25519PrivateKeyParameters(random);
            key = new ED25519Key([.. secret.GetEncoded(), .. secret.GeneratePublicKey().GetEncoded()]);
        }
        else if (kind.Type == SshKeyType.RSA)
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new RsaKeyGenerationParameters(Org.BouncyCastle.Math.BigInteger.ValueOf(65537), random, kind.Bits, 100));
            var rsa = (RsaPrivateCrtKeyParameters)generator.GenerateKeyPair().Private;
            key = new RsaKey(Number(rsa.Modulus), Number(rsa.PublicExponent), Number(rsa.Exponent),
                Number(rsa.P), Number(rsa.Q), Number(rsa.QInv));
        }
        else
        {
            var curve = "nistp" + kind.Bits;
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(
                ECNamedDomainParameters.LookupOid(NistNamedCurves.GetOid("P-" + kind.Bits)), random));
            var pair = generator.GenerateKeyPair();
            var point = ((ECPublicKeyParameters)pair.Public).Q.GetEncoded(false);
            var secret = ((ECPrivateKeyParameters)pair.Private).D.ToByteArrayUnsigned();
            // The scalar fills the field's whole width, as the curve's import expects.
            key = new EcdsaKey(curve, point, [.. new byte[(kind.Bits + 7) / 8 - secret.Length], .. secret]);
        }
        key.Comment = comment;
        return new PrivateKeyFile(key);
    }

    private static System.Numerics.BigInteger Number(Org.BouncyCastle.Math.BigInteger value) =>
        new(value.ToByteArrayUnsigned(), isUnsigned: true, isBigEndian: true);

    /// <summary>
    /// The key's private part in the order that both file formats share after the key type: the
    /// OpenSSH form when openSsh, else PuTTY's.
    /// </summary>
    private static void WritePrivate(SshDataStream data, PrivateKeyFile file, byte[] blob, bool openSsh)
    {
        var parts = new SshDataStream(blob);
        parts.ReadBinary(); // the type name
        switch (file.Key)
        {
            case ED25519Key ed when openSsh:
                data.WriteBinary(ed.PublicKey);
                data.WriteBinary([.. ed.PrivateKey.AsSpan(0, 32), .. ed.PublicKey]);
                break;
            case ED25519Key ed:
                data.WriteBinary(ed.PrivateKey[..32]);
                break;
            case RsaKey rsa when openSsh:
                foreach (var n in new[] { rsa.Modulus, rsa.Exponent, rsa.D, rsa.InverseQ, rsa.P, rsa.Q }) data.Write(n);
                break;
            case RsaKey rsa:
                foreach (var n in new[] { rsa.D, rsa.P, rsa.Q, rsa.InverseQ }) data.Write(n);
                break;
            case EcdsaKey ec:
                if (openSsh)
                {
                    data.WriteBinary(parts.ReadBinary()); // the curve's name
                    data.WriteBinary(parts.ReadBinary()); // the public point
                }
                data.Write(new System.Numerics.BigInteger(ec.PrivateKey, isUnsigned: true, isBigEndian: true));
                break;
            default:
                throw new NotSupportedException(file.Key.ToString());
        }
    }

    /// <summary>OpenSSH's key file; with a passphrase, encrypted as ssh-keygen does (bcrypt, AES-256-CTR).</summary>
    public static string ToOpenSsh(PrivateKeyFile file, string passphrase)
    {
        var blob = PublicBlob(file);
        bool encrypt = passphrase.Length > 0;
        var check = RandomNumberGenerator.GetBytes(4);
        var secret = new SshDataStream(0);
        secret.Write(check);
        secret.Write(check);
        secret.Write(TypeOf(blob), Encoding.ASCII);
        WritePrivate(secret, file, blob, openSsh: true);
        secret.Write(file.Key.Comment ?? "", Encoding.UTF8);
        // Padded with 1, 2, 3 … to the cipher's block.
        for (byte pad = 1; secret.Length % (encrypt ? 16 : 8) != 0; pad++) secret.WriteByte(pad);
        var plain = secret.ToArray();

        var salt = RandomNumberGenerator.GetBytes(16);
        var options = new SshDataStream(0);
        if (encrypt)
        {
            const uint rounds = 16;
            options.WriteBinary(salt);
            options.Write(rounds);
            var derived = BcryptPbkdf(Encoding.UTF8.GetBytes(passphrase), salt, (int)rounds, 48);
            var aes = CipherUtilities.GetCipher("AES/CTR/NoPadding");
            aes.Init(true, new ParametersWithIV(new KeyParameter(derived, 0, 32), derived, 32, 16));
            plain = aes.DoFinal(plain);
        }
        var outer = new SshDataStream(0);
        outer.Write("openssh-key-v1\0"u8);
        outer.Write(encrypt ? "aes256-ctr" : "none", Encoding.ASCII);
        outer.Write(encrypt ? "bcrypt" : "none", Encoding.ASCII);
        outer.WriteBinary(options.ToArray());
        outer.Write(1u);
        outer.WriteBinary(blob);
        outer.WriteBinary(plain);
        return "-----BEGIN OPENSSH PRIVATE KEY-----\n"
            + string.Join('\n', Convert.ToBase64String(outer.ToArray()).Chunk(70).Select(c => new string(c)))
            + "\n-----END OPENSSH PRIVATE KEY-----\n";
    }

    /// <summary>OpenSSH's bcrypt key derivation, which SSH.NET holds to read such files but does not expose.</summary>
    private static byte[] BcryptPbkdf(byte[] password, byte[] salt, int rounds, int length)
    {
        var type = typeof(PrivateKeyFile).Assembly.GetType("Renci.SshNet.Security.Cryptography.BCrypt", true)!;
        var output = new byte[length];
        type.GetMethod("Pbkdf")!.Invoke(Activator.CreateInstance(type, true), BindingFlags.DoNotWrapExceptions,
            null, [password, salt, rounds, output], null);
        return output;
    }

    /// <summary>PuTTY's key file (version 3); with a passphrase, encrypted as puttygen does (Argon2id, AES-256-CBC).</summary>
    public static string ToPpk(PrivateKeyFile file, string passphrase)
    {
        var blob = PublicBlob(file);
        var type = TypeOf(blob);
        bool encrypt = passphrase.Length > 0;
        var encryption = encrypt ? "aes256-cbc" : "none";
        var comment = file.Key.Comment ?? "";
        var secret = new SshDataStream(0);
        WritePrivate(secret, file, blob, openSsh: false);
        if (encrypt) secret.Write(RandomNumberGenerator.GetBytes((16 - (int)secret.Length % 16) % 16));
        var plain = secret.ToArray();

        var text = new StringBuilder();
        text.Append($"PuTTY-User-Key-File-3: {type}\nEncryption: {encryption}\nComment: {comment}\n");
        Lines(text, "Public-Lines", blob);
        byte[] macKey = [];
        var priv = plain;
        if (encrypt)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            text.Append($"Key-Derivation: Argon2id\nArgon2-Memory: 8192\nArgon2-Passes: 13\nArgon2-Parallelism: 1\nArgon2-Salt: {Convert.ToHexStringLower(salt)}\n");
            var argon = new Argon2BytesGenerator();
            argon.Init(new Argon2Parameters.Builder(Argon2Parameters.Argon2id).WithVersion(Argon2Parameters.Version13)
                .WithMemoryAsKB(8192).WithIterations(13).WithParallelism(1).WithSalt(salt).Build());
            var derived = new byte[80];
            argon.GenerateBytes(Encoding.UTF8.GetBytes(passphrase), derived);
            using var aes = Aes.Create();
            aes.Key = derived[..32];
            priv = aes.EncryptCbc(plain, derived[32..48], PaddingMode.None);
            macKey = derived[48..];
        }
        Lines(text, "Private-Lines", priv);
        var mac = new SshDataStream(0);
        foreach (var field in new[] { type, encryption, comment }) mac.Write(field, Encoding.UTF8);
        mac.WriteBinary(blob);
        mac.WriteBinary(plain);
        text.Append($"Private-MAC: {Convert.ToHexStringLower(HMACSHA256.HashData(macKey, mac.ToArray()))}\n");
        return text.ToString();
    }

    private static void Lines(StringBuilder text, string name, byte[] data)
    {
        var lines = Convert.ToBase64String(data).Chunk(64).Select(c => new string(c)).ToList();
        text.Append($"{name}: {lines.Count}\n");
        foreach (var line in lines) text.Append(line).Append('\n');
    }
}
