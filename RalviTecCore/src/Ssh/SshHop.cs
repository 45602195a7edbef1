using RalviTec.Core.Sessions;

namespace RalviTec.Core.Ssh;

/// <summary>One machine on a route: how to reach it and how it authenticates there.</summary>
/// <param name="Profile">where and how to log in</param>
/// <param name="Secrets">what to authenticate with there</param>
public sealed record SshHop(SessionProfile Profile, SshSecrets Secrets);
