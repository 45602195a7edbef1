using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace RalviTec.Core.Team;

/// <summary>
/// AES-256-GCM with an Argon2id key derivation for password-protected files. A file is a format identifier
/// (magic), followed by a 16-byte salt, a 12-byte nonce, a 16-byte tag and the ciphertext. The magic is
/// authenticated alongside the content (AAD), so swapping the prefix of an otherwise valid file makes decryption
/// fail. Argon2id cost: 64 MiB, 3 iterations, parallelism 1.
/// </summary>
internal static class PasswordFile
{
	private const int SaltSize = 16, NonceSize = 12, TagSize = 16;

	/// <summary>Encrypt bytes with a password, producing a file body (magic + salt + nonce + tag + ciphertext); the input is cleared.</summary>
	public static byte[] Encrypt(byte[] plain, string password, byte[] magic)
	{
		// A new salt gives a new key, so key and nonce never repeat together.
		var salt = RandomNumberGenerator.GetBytes(SaltSize);
		var nonce = RandomNumberGenerator.GetBytes(NonceSize);
		var tag = new byte[TagSize];
		var key = DeriveKey(password, salt);
		try
		{
			var cipher = new byte[plain.Length];
			using var aes = new AesGcm(key, TagSize);
			aes.Encrypt(nonce, plain, cipher, tag, magic);

			var output = new System.Collections.Generic.List<byte>();
			output.AddRange(magic);
			output.AddRange(salt);
			output.AddRange(nonce);
			output.AddRange(tag);
			output.AddRange(cipher);
			return output.ToArray();
		}
		finally
		{
			// The input is cleared even when encryption throws, so callers must not reuse it
			// afterwards.
			CryptographicOperations.ZeroMemory(plain);
			CryptographicOperations.ZeroMemory(key);
		}
	}

	/// <summary>Decrypt a file body and hand the plaintext to a parser; the plaintext is cleared afterwards.</summary>
	public static T Decrypt<T>(byte[] file, string password, byte[] magic, Func<byte[], T> parse)
	{
		// With an 8-byte magic the header is 52 bytes. A file of exactly that length holds empty
		// content.
		var headerLength = magic.Length + SaltSize + NonceSize + TagSize;
		if (file.Length < headerLength || !file.AsSpan(0, magic.Length).SequenceEqual(magic))
			throw new CryptographicException("Unknown file");

		// The salt is copied into its own array for DeriveKey. Nonce and tag stay views over the
		// file.
		var salt = file[magic.Length..(magic.Length + SaltSize)];
		var nonce = file.AsSpan(magic.Length + SaltSize, NonceSize);
		var tag = file.AsSpan(magic.Length + SaltSize + NonceSize, TagSize);
		var key = DeriveKey(password, salt);
		var plain = new byte[file.Length - headerLength];
		try
		{
			using var aes = new AesGcm(key, TagSize);
			// A wrong password or altered bytes make this throw before parse runs. The buffers are
			// cleared either way.
			aes.Decrypt(nonce, file.AsSpan(headerLength), tag, plain, magic);
			// The plaintext is zeroed after parse returns, so parse must not keep a reference to
			// it.
			return parse(plain);
		}
		finally
		{
			CryptographicOperations.ZeroMemory(plain);
			CryptographicOperations.ZeroMemory(key);
		}
	}

	private static byte[] DeriveKey(string password, byte[] salt)
	{
		var generator = new Argon2BytesGenerator();
		// Files written with other cost settings derive a different key and fail to decrypt.
		generator.Init(new Argon2Parameters.Builder(Argon2Parameters.Argon2id)
			.WithVersion(Argon2Parameters.Version13)
			.WithMemoryAsKB(65_536)
			.WithIterations(3)
			.WithParallelism(1)
			.WithSalt(salt)
			.Build());

		// Passwords are normalized to NFC, so differently composed input derives the same key.
		var passwordBytes = Encoding.UTF8.GetBytes(password.Normalize());
		// 32 bytes gives the AES-256 key.
		var key = new byte[32];
		generator.GenerateBytes(passwordBytes, key);
		CryptographicOperations.ZeroMemory(passwordBytes);
		return key;
	}
}
