namespace RalviTec.Core.Agent;

/// <summary>
/// A page that may log in with a key: its origin, the signature namespace and the
/// fingerprint of the key.
/// </summary>
public sealed record WebSite(string Origin, string Namespace, string Fingerprint);
