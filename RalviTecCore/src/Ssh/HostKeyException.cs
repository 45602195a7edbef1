/*
 * Reports a host key check that did not pass, keeping host, port, status and key; the message says
 * changed for Changed and unknown for any other status.
 */
namespace RalviTec.Core.Ssh;

public sealed class HostKeyException(string host, int port, HostKeyStatus status, HostKey key)
    : Exception(status == HostKeyStatus.Changed
        ? $"host key for {host}:{port} changed ({key.Fingerprint})"
        : $"host key for {host}:{port} is unknown ({key.Fingerprint})")
{
    public string Host { get; } = host;
    public int Port { get; } = port;
    public HostKeyStatus Status { get; } = status;
    public HostKey Key { get; } = key;
}
