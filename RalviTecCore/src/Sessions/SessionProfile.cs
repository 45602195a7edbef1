using RalviTec.Core.Files;
using RalviTec.Core.Ssh;

namespace RalviTec.Core.Sessions;

/// <summary>Persisted connection profile.</summary>
public sealed record SessionProfile {
	/// <summary>Stable identity, so a jump route survives the host being renamed or its address
	/// changed.</summary>
	public Guid Id { get; init; } = Guid.NewGuid();

	public string Name { get; init; } = "";
	public string Host { get; init; } = "";
	public int Port { get; init; } = 22;
	public string User { get; init; } = "";
	public string? KeyFile { get; init; }
	/// <summary>Null means automatic: detected from the server.</summary>
	public string? TerminalType { get; init; }
	public bool ForwardAgent { get; init; } = true;
	public bool ForwardConfirm { get; init; } = true;

	/// <summary>The credential this host uses, when one is picked from the shared store.</summary>
	public Guid? CredentialId { get; init; }

	/// <summary>The host's own jump route, reached through the session of the profile with that id.</summary>
	public Guid? JumpSessionId { get; init; }

	/// <summary>Display folder. Purely cosmetic. Bounded, so a hostile payload must not weigh several
	/// megabytes; control characters and direction marks are dropped, and an empty name means none.</summary>
	public string? Folder {
		get;
		init {
			// Truncation happens before trimming, so a long name can end up shorter than 100. A
			// name that is blank after filtering, such as " \n ", is stored as null.
			var folder = string.Concat((value ?? "").Where(c => !char.IsControl(c) && !LocalName.IsDirectionMark(c)).Take(100)).Trim();
			field = folder.Length > 0 ? folder : null;
		}
	}

	/// <summary>Tunnel rules known to this profile. Only valid rules are kept, at most a hundred;
	/// none at all means no list.</summary>
	public IReadOnlyList<Tunnel>? Tunnels {
		get;
		init {
			// Null and invalid rules are dropped before the cap, so up to a hundred valid rules
			// survive even when invalid ones come first.
			var tunnels = value?.Where(t => t is not null && t.IsValid).Take(100).ToList();
			field = tunnels is { Count: > 0 } ? tunnels : null;
		}
	}

	public string DisplayName => Name.Length > 0 ? Name : Login;

	/// <summary>
	/// Port 22 is left out. For example, root@box stays as it is, but port 2222 gives
	/// root@box:2222.
	/// </summary>
	public string Address => Port == 22 ? Login : $"{Login}:{Port}";

	/// <summary>
	/// Without a user, the login is just the host.
	/// </summary>
	private string Login => User.Length > 0 ? $"{User}@{Host}" : Host;
}
