using System.Security.Cryptography;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace RalviTec.Core.Agent;

/// <summary>
/// Holds keys for SSH clients. Speaks the SSH agent protocol —
/// https://datatracker.ietf.org/doc/html/draft-miller-ssh-agent — plus two extensions: one lists
/// the released keys, the other passes a web login on to <see cref="WebLogin"/>.
///
/// A Renci key carries no encryptor, so once parsed it signs without another passphrase; <see cref="AgentKey"/>
/// holds those forms and hands them out only under the confirm-before-use setting.
/// </summary>
public sealed class KeyAgent(Func<AgentKey, bool> confirm, Func<AgentKey, PrivateKeyFile?>? unlock = null)
{
	private readonly Lock _lock = new();
	private readonly List<AgentKey> _keys = [];

	/// <summary>Raised after a key was unlocked to sign.</summary>
	public event Action? Unlocked;

	/// <summary>
	/// A copy, so callers can enumerate while keys are added or removed.
	/// </summary>
	public IReadOnlyList<AgentKey> Keys { get { using (_lock.EnterScope()) return [.. _keys]; } }

	public void Add(AgentKey key)
	{
		using (_lock.EnterScope())
		{
			// A key with the same public part replaces the old one.
			foreach (var old in _keys.Where(k => k != key && k.PublicBlob.AsSpan().SequenceEqual(key.PublicBlob)).ToList())
			{
				_keys.Remove(old);
				old.Dispose();
			}
			// Removing first means a re-added key is listed once, at the end.
			_keys.Remove(key);
			_keys.Add(key);
		}
	}
	public void Remove(AgentKey key) { using (_lock.EnterScope()) _keys.Remove(key); }

	/// <summary>
	/// Never throws on a bad request: such a failure becomes a failure reply, so one bad
	/// request can't take the agent down with it.
	/// </summary>
	public byte[] Handle(ReadOnlySpan<byte> request)
	{
		try
		{
			if (request.IsEmpty) return [AgentMessage.Failure];
			return request[0] switch
			{
				AgentMessage.RequestIdentities => ListKeys(Keys),
				AgentMessage.SignRequest => Sign(request[1..]),
				AgentMessage.Extension => Extension(request[1..]),
				_ => [AgentMessage.Failure]
			};
		}
		catch (Exception e) when (e is FormatException or SshException or ObjectDisposedException or CryptographicException)
		{ return [AgentMessage.Failure]; }
	}

	public WebLogin? WebLogin { get; set; }

	private byte[] Extension(ReadOnlySpan<byte> body)
	{
		var r = new WireReader(body);
		switch (Encoding.UTF8.GetString(r.Bytes()))
		{
			case AgentMessage.ReleasedKeys:
				return ListKeys([.. Keys.Where(k => k.Released)]);
			// Without a WebLogin set, this falls through to a failure reply.
			case AgentMessage.WebLogin when WebLogin is { } login:
				return new WireWriter(AgentMessage.Success).Bytes(Encoding.UTF8.GetBytes(login.Handle(r.Bytes()))).ToArray();
		}
		return [AgentMessage.Failure];
	}

	private static byte[] ListKeys(IReadOnlyList<AgentKey> keys)
	{
		var w = new WireWriter(AgentMessage.Identities).UInt32((uint)keys.Count);
		foreach (var k in keys)
			w.Bytes(k.PublicBlob).Bytes(Encoding.UTF8.GetBytes(k.Name));
		return w.ToArray();
	}

	private byte[] Sign(ReadOnlySpan<byte> body)
	{
		var r = new WireReader(body);
		var blob = r.Bytes();
		var data = r.Bytes();
		var flags = r.UInt32();
		// Add keeps public parts unique, so at most one key matches.
		var key = Keys.FirstOrDefault(k => k.PublicBlob.AsSpan().SequenceEqual(blob));
		byte[]? sig = key is null ? null : Sign(key, data, flags, false);
		return sig is null ? [AgentMessage.Failure] : new WireWriter(AgentMessage.SignResponse).Bytes(sig).ToArray();
	}

	/// <summary>
	/// Signs for a caller that has already confirmed, so no confirmation is asked. Null when
	/// the key can't sign.
	/// </summary>
	internal byte[]? SignConfirmed(AgentKey key, byte[] data)
	{
		// The flag asks for rsa-sha2-512 from an RSA key. Other key types ignore it.
		try { return Sign(key, data, AgentMessage.RsaSha512, true); }
		catch (Exception e) when (e is SshException or ObjectDisposedException or CryptographicException)
		{ return null; }
	}

	private byte[]? Sign(AgentKey key, byte[] data, uint flags, bool confirmed)
	{
		// SHA-512 when the client offers it, else SHA-256: SHA-1 only when the client chose it.
		var algorithm = key.Type != "ssh-rsa" ? key.Type
			: (flags & AgentMessage.RsaSha512) != 0 ? "rsa-sha2-512"
			: (flags & AgentMessage.RsaSha256) != 0 ? "rsa-sha2-256" : "ssh-rsa";
		// The confirm-before-use setting, and common sense: an SHA-1 signature from a key
		// that can make better ones shouldn't be handed out by a stray process.
		bool ask = !confirmed && (key.Confirm || algorithm == "ssh-rsa");
		byte[]? sig;
		// Fast path without the Asking lock: nothing to confirm and the key is unlocked.
		if (!ask && key.TrySign(algorithm, data, out sig)) return sig;

		// Once at a time: a burst of signing requests while the key is locked would
		// otherwise show a dialog for every one of them.
		using (key.Asking.EnterScope())
		{
			// Another request may have unlocked the key while this one waited for Asking.
			if (key.IsUnlocked)
			{
				// A locked key gets no separate confirmation. The unlock prompt is the only
				// question asked.
				if (ask && !confirm(key)) return null;
				if (key.TrySign(algorithm, data, out sig)) return sig;
			}
			var parsed = unlock?.Invoke(key);
			if (parsed is null) return null;
			try { sig = AgentKey.Sign(parsed, algorithm, data); }
			finally { key.Keep(parsed); }
		}
		// Raised outside Asking, and only on the path that unlocked the key.
		Unlocked?.Invoke();
		return sig;
	}
}
