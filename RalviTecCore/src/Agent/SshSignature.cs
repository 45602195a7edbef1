using System.Security.Cryptography;
using System.Text;

namespace RalviTec.Core.Agent;

/// <summary>
/// OpenSSH's sshsig: the data an ssh-keygen -Y sign would hash and the armored blob it would
/// write.
/// </summary>
internal static class SshSignature
{
	private const string Hash = "sha512";

	/// <summary>"SSHSIG" + namespace + reserved + hash algorithm + H(message).</summary>
	public static byte[] DataToSign(string nameSpace, byte[] message)
	{
		ReadOnlySpan<byte> preamble = "SSHSIG"u8;
		var fields = Fields(w => w.Bytes(Encoding.UTF8.GetBytes(nameSpace))
			.Bytes([])
			.Bytes(Encoding.ASCII.GetBytes(Hash))
			.Bytes(SHA512.HashData(message)));
		// The preamble is six raw bytes. Only the fields after it are length-prefixed.
		return [.. preamble, .. fields];
	}

	/// <summary>Version 1, the key, namespace, reserved and hash, then the SSH-signed signature.</summary>
	public static string Armor(byte[] publicKey, string nameSpace, byte[] signature)
	{
		ReadOnlySpan<byte> preamble = "SSHSIG"u8;
		var fields = Fields(w => w.UInt32(1).Bytes(publicKey).Bytes(Encoding.UTF8.GetBytes(nameSpace))
			.Bytes([]).Bytes(Encoding.ASCII.GetBytes(Hash)).Bytes(signature));
		var base64 = Convert.ToBase64String([.. preamble, .. fields]);
		// The base64 is broken into lines of 70 characters.
		var lines = base64.Chunk(70).Select(c => new string(c));
		return "-----BEGIN SSH SIGNATURE-----\n" + string.Join('\n', lines) + "\n-----END SSH SIGNATURE-----\n";
	}

	// The writer opens with a message type byte, which is not part of the fields.
	private static byte[] Fields(Func<WireWriter, WireWriter> write) =>
		write(new WireWriter(0)).ToArray()[1..];
}
