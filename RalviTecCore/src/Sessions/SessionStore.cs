using System.Text.Json;

namespace RalviTec.Core.Sessions;

/// <summary>A jump chain points at a profile that no longer exists.</summary>
public sealed class InvalidRouteException() : Exception("Invalid jump host");

/// <summary>The list of SSH connection profiles.</summary>
public sealed class SessionStore(string path) {
	private readonly string _path = path;

	public List<SessionProfile> Load()
		=> File.Exists(_path)
			? JsonSerializer.Deserialize<List<SessionProfile>>(File.ReadAllText(_path), Json) ?? []
			: [];

	/// <summary>Every folder named anywhere, once each, in case-insensitive order.</summary>
	public static List<string> Folders(IEnumerable<SessionProfile> sessions)
		=> sessions
			.Select(s => s.Folder)
			.OfType<string>()
			.Distinct()
			.Order(StringComparer.CurrentCultureIgnoreCase)
			.ToList();

	/// <summary>Every profile a route passes through, outermost host first, the target last.
	/// A jump to a host that no longer exists, or a loop, fails before anything opens.</summary>
	public static List<SessionProfile> Route(SessionProfile target, IReadOnlyCollection<SessionProfile> sessions) {
		var route = new List<SessionProfile> { target };

		// Each pass prepends the jump of the current outermost host, so the list grows outward
		// from the target.
		while (route[0].JumpSessionId is { } id) {
			var jump = sessions.FirstOrDefault(s => s.Id == id);
				// Seeing an id already on the route means a loop, including a host that jumps to
				// itself. Without this check the walk would never end.
				if (jump is null || route.Any(s => s.Id == id))
					throw new InvalidRouteException();

			route.Insert(0, jump);
		}

		return route;
	}

	public void Save(IEnumerable<SessionProfile> sessions) {
		AppPaths.WriteAtomic(_path, JsonSerializer.Serialize(sessions, Json));
	}

	/// <summary>
	/// Skips get-only members such as DisplayName and Address, which are derived rather than
	/// stored.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, IgnoreReadOnlyProperties = true };
}
