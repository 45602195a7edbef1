namespace RalviTec.Core.Ssh;

/// <summary>Null cancels the login.</summary>
public delegate string? AuthPrompt(string address, string prompt, bool echo);

/// <summary>
/// Refuse is 0, so default(ForwardAnswer) refuses.
/// </summary>
public enum ForwardAnswer
{
    Refuse = 0,
    Once = 1,
    Connection = 2,
}

public delegate Task<ForwardAnswer> ForwardPrompt(ForwardQuestion question, CancellationToken ct);

public enum HostKeyStatus
{
    Trusted = 0,
    Unknown = 1,
    Changed = 2,
}

public interface ISshConnection : ITerminalConnection, IDisposable
{
    string CipherInfo { get; }

    string TerminalType { get; }

    Task ConnectAsync(IReadOnlyList<SshHop> route, int columns, int rows, CancellationToken ct);
}

public interface ITunnelHost
{
    Task<IDisposable> StartTunnelAsync(Tunnel tunnel, Action<Exception> onError);
}

public enum TunnelKind
{
    Local = 0,
    Remote = 1,
    Dynamic = 2,
}
