using System.Text.Json.Serialization;
using RalviTec.Core.Keys;

namespace RalviTec.Core.Agent;

/// <summary>
/// What is stored of a key the agent holds, so it can be loaded again.
/// </summary>
public sealed record StoredKey
{
	public required string Path { get; init; }
	public bool Confirm { get; init; }
	/// <summary>See <see cref="AgentKey.Released"/>.</summary>
	public bool Released { get; init; }
	public byte[]? PublicKey { get; init; }
	public string? Name { get; init; }
	/// <summary>How long the agent keeps an unlocked key's parsed form; null for a key without a passphrase.</summary>
	public KeyRetention? Retention { get; init; }
	/// <summary>
	/// With no getter, an older file's passphrase is read in but never serialized back out.
	/// </summary>
	public string? Passphrase { init => OldPassphrase = value; }
	/// <summary>A passphrase read from an older file; never written back.</summary>
	[JsonIgnore] public string? OldPassphrase { get; private init; }

	public static StoredKey From(AgentKey key) => new()
	{
		Path = key.Path, Confirm = key.Confirm, Released = key.Released,
		PublicKey = key.PublicBlob, Name = key.Name, Retention = key.Retention
	};

	/// <summary>Drops <see cref="OldPassphrase"/>, filling in the public part and name from the key when it opens with it.</summary>
	public StoredKey WithoutPassphrase()
	{
		// An empty passphrase can't open anything, so it is only cleared.
		if (string.IsNullOrEmpty(OldPassphrase)) return this with { OldPassphrase = null };
		try
		{   // disposed at once: only its public part and name are taken
			// Any retention makes From record the key as passphrase-protected. Eight hours is
			// simply the retention it is stored with.
			using var key = AgentKey.Unlocked(KeyTool.Open(Path, OldPassphrase), Path, Confirm, KeyRetention.Hours8);
			return From(key);
		}
		catch (Exception) { return this with { OldPassphrase = null }; }   // unreadable: the passphrase is dropped all the same
	}

	public AgentKey Load()
	{
		var key = LoadHeld();
		// The constructors don't take Released, so it is set after loading.
		key.Released = Released;
		return key;
	}

	/// <summary>A key stored without retention opens as a plain key; otherwise only its public part loads, to be unlocked on use.</summary>
	private AgentKey LoadHeld()
	{
		if (Retention is null)
		{
			var plain = KeyTool.OpenPlain(Path);
			if (plain is not null) return new(plain, Path, Confirm);
			// A locked key couldn't be listed without a stored public part. The file is opened
			// once more without a passphrase, and whatever KeyTool.Open raises ends the load.
			if (PublicKey is null) KeyTool.Open(Path, null).Dispose();  // no public part to fall back on
		}
		// A key stored as plain that no longer opens without a passphrase loads as locked with the
		// default retention.
		return new(Path, PublicKey!, Name ?? System.IO.Path.GetFileName(Path), Confirm,
			Retention ?? AgentKey.DefaultRetention);
	}

	public override string ToString() => Path;
}
