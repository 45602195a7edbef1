namespace RalviTec.Core.Ssh;

/// <param name="KeyName">the comment the user gave the key</param>
/// <param name="Fingerprint">how the key is identified, <c>SHA256:…</c></param>
/// <param name="LoginUser">the login that made the request, <c>null</c> when it did not say</param>
public sealed record ForwardQuestion(string KeyName, string Fingerprint, string? LoginUser);
