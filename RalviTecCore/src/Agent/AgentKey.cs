using RalviTec.Core.Keys;
using Renci.SshNet;
using Renci.SshNet.Security;

namespace RalviTec.Core.Agent;

/// <summary>
/// One key the agent holds. The public part is always at hand; the rest only exists
/// between unlocking and relocking.
/// </summary>
public sealed class AgentKey : IDisposable
{
	/// <summary>The form a key takes next: eight hours.</summary>
	public const KeyRetention DefaultRetention = KeyRetention.Hours8;

	private readonly TimeProvider _clock;
	private PrivateKeyFile? _key;
	private KeyRetention? _retention;
	private long _unlockedAt;
	private bool _disposed;

	/// <summary>A key read from a file without a passphrase; it stays unlocked.</summary>
	public AgentKey(PrivateKeyFile key, string path, bool confirm)
		: this(path, KeyTool.PublicBlob(key), NameOf(key, path), confirm, null, null)
	{
		// No retention was passed, so this key never locks. LockNow, expiry and Retention changes
		// leave it alone.
		_key = key;
	}

	public AgentKey(string path, byte[] publicBlob, string name, bool confirm,
		KeyRetention retention, TimeProvider? clock = null)
		: this(path, publicBlob, name, confirm, (KeyRetention?)retention, clock) { }

	private AgentKey(
		string path, byte[] publicBlob, string name, bool confirm,
		KeyRetention? retention, TimeProvider? clock)
	{
		Path = path; PublicBlob = publicBlob; Name = name; Confirm = confirm;
		// Expiry is measured with the provider's elapsed timestamps, not wall-clock dates, so
		// changing the system clock neither shortens nor stretches a retention.
		_retention = retention; _clock = clock ?? TimeProvider.System;
		Type = KeyTool.TypeOf(publicBlob);
	}

	public static AgentKey Unlocked(
		PrivateKeyFile key, string path, bool confirm,
		KeyRetention retention, TimeProvider? clock = null)
	{
		var unlocked = new AgentKey(
			path, KeyTool.PublicBlob(key), NameOf(key, path), confirm, retention, clock);
		unlocked.Keep(key);
		return unlocked;
	}

	private static string NameOf(PrivateKeyFile key, string path) =>
		string.IsNullOrWhiteSpace(key.Key.Comment) ? System.IO.Path.GetFileName(path) : key.Key.Comment;

	/// <summary>Held while asking for confirmation or a passphrase, so a burst of requests asks only once.</summary>
	internal Lock Asking { get; } = new();

	/// <summary>Held around reads, swaps and signing with the kept form.</summary>
	private readonly Lock _lock = new();

	public string Path { get; }
	public string Name { get; }

	/// <summary>Ask before each use.</summary>
	public bool Confirm { get; set; }

	/// <summary>Listed to clients that ask for the released keys.</summary>
	public bool Released { get; set; }

	public byte[] PublicBlob { get; }
	public string Type { get; }
	public string Fingerprint => KeyTool.Fingerprint(PublicBlob);

	public string PublicLine =>
		$"{Type} {Convert.ToBase64String(PublicBlob)} {Name}";

	/// <summary>
	/// Null for a key without a passphrase, which never locks and ignores changes. A new
	/// value that would already have expired locks the key at once; set while it's locked,
	/// it comes into effect at the next unlock.
	/// </summary>
	public KeyRetention? Retention
	{
		get { using (_lock.EnterScope()) return _retention; }
		set
		{
			using (_lock.EnterScope())
			{
				// A null retention marks a plain key, and a locking key can't be turned into one,
				// so either side being null ignores the change.
				if (_retention is null || value is null) return;
				_retention = value;
				LockIfExpired();
			}
		}
	}

	public bool IsUnlocked { get { using (_lock.EnterScope()) { LockIfExpired(); return _key != null; } } }

	/// <summary>Time left before it locks on its own, or null if it won't.</summary>
	public TimeSpan? Remaining
	{
		get
		{
			using (_lock.EnterScope())
			{
				LockIfExpired();
				// LockIfExpired has just run, so this is never negative. For example, Hours2
				// unlocked 30 minutes ago leaves 1:30.
				return _key is null || Limit is null ? null : Limit - _clock.GetElapsedTime(_unlockedAt);
			}
		}
	}

	/// <summary>How long the current form applies. Null means it never expires.</summary>
	private TimeSpan? Limit => _retention switch
	{
		null => null,
		KeyRetention.Minutes30 => TimeSpan.FromMinutes(30),
		KeyRetention.Hours2 => TimeSpan.FromHours(2),
		KeyRetention.Hours4 => TimeSpan.FromHours(4),
		KeyRetention.Hours8 => TimeSpan.FromHours(8),
		KeyRetention.UntilExit => null,
		_ => TimeSpan.Zero
	};

	/// <summary>Opens the file with the passphrase and checks that it still holds this key.</summary>
	public PrivateKeyFile Open(string? passphrase)
	{
		var key = KeyTool.Open(Path, passphrase);
		// A file swapped for another key must not sign under this key's identity, so the mismatch
		// is disposed and refused.
		if (!KeyTool.PublicBlob(key).AsSpan().SequenceEqual(PublicBlob))
		{
			key.Dispose();
			throw new FormatException("The file contains a different key: " + Path);
		}
		return key;
	}

	/// <summary>The agent keeps the parsed form so signing needs no passphrase again.</summary>
	internal void Keep(PrivateKeyFile key)
	{
		using (_lock.EnterScope())
		{
			_key?.Dispose();
			_key = key;
			// Every Keep restarts the retention period from now.
			_unlockedAt = _clock.GetTimestamp();
			// An unlock that finishes after Dispose must not leave a parsed form alive in a key
			// nobody holds.
			if (_disposed) Forget();
			// A retention outside the named values has a zero limit, so such a form is forgotten
			// at once.
			LockIfExpired();
		}
	}

	/// <summary>
	/// Signs under the lock, so the key can't be forgotten mid-sign. False if locked,
	/// and the caller reads the passphrase and tries again.
	/// </summary>
	internal bool TrySign(string algorithm, byte[] data, out byte[]? signature)
	{
		using (_lock.EnterScope())
		{
			LockIfExpired();
			// Sign yields null when the key offers no such algorithm. That still returns true, so
			// the caller fails the request instead of asking for a passphrase.
			signature = _key is null ? null : Sign(_key, algorithm, data);
			return _key is not null;
		}
	}

	internal static byte[]? Sign(PrivateKeyFile key, string algorithm, byte[] data)
		=> key.HostKeyAlgorithms.FirstOrDefault(a => a.Name == algorithm)?.Sign(data);

	/// <summary>Forget the parsed form now; the next use reads the passphrase again. No effect on a plain key.</summary>
	public void LockNow()
	{
		using (_lock.EnterScope())
		{
			// A plain key has no retention, so it is only ever forgotten by Dispose.
			if (_retention is not null) Forget();
		}
	}

	/// <summary>Forgets the parsed form once its time is up. Called with the lock held.</summary>
	private void LockIfExpired()
	{
		// Limit is null for UntilExit and for plain keys, so those never expire here.
		if (_key is not null && Limit is { } limit && _clock.GetElapsedTime(_unlockedAt) >= limit) Forget();
	}

	private void Forget()
	{
		_key?.Dispose();
		_key = null;
	}

	public void Dispose()
	{
		using (_lock.EnterScope())
		{
			_disposed = true;
			Forget();
		}
	}
}
