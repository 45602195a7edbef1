using System.Security.Cryptography;
using System.Text.Json;

namespace RalviTec.Core;

/// <summary>A list that lives encrypted on disk.</summary>
public class EncryptedList<T>(string path, ISecretProtector protector)
{
	public List<T> Load()
	{
		if (!File.Exists(path))
			return [];

		var read = protector.Unprotect(File.ReadAllBytes(path));

		try
		{
			return JsonSerializer.Deserialize<List<T>>(read) ?? [];
		}
		catch (JsonException ex)
		{
			// Decrypted bytes that aren't a valid list are reported like bad ciphertext, so Save
			// sets them aside as well.
			throw new CryptographicException(ex.Message, ex);
		}
		finally
		{
			CryptographicOperations.ZeroMemory(read);
		}
	}

	public void Save(IEnumerable<T> items)
	{
		try
		{
			// Only checks that the existing file can be read; the list it returns is not used.
			Load();
		}
		catch (CryptographicException)
		{
			// Unreadable: set it aside instead of burying it under the new list.
			File.Move(path, $"{path}.{DateTime.Now:yyyyMMdd-HHmmss-fff}.bak");
		}

		var json = JsonSerializer.SerializeToUtf8Bytes(items);
		try
		{
			AppPaths.WriteAtomic(path, protector.Protect(json));
		}
		finally
		{
			// The plaintext JSON is wiped whether or not the write succeeds.
			CryptographicOperations.ZeroMemory(json);
		}
	}
}
