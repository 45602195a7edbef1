namespace RalviTec.Core.Ssh;

/// <summary>A shell channel: raw bytes out, raw bytes in. Rendering stays in the UI.</summary>
public interface ITerminalConnection : IDisposable
{
    event Action<ReadOnlyMemory<byte>>? DataReceived;
    event Action<Exception?>? Closed;

    /// <summary>
    /// Reply goes through Send unless overridden, so terminal answers and typed input share one
    /// path by default.
    /// </summary>
    void Send(byte[] data);
    void Resize(int columns, int rows);
    /// <summary>What the terminal itself answers; by default it is sent like any other input.</summary>
    void Reply(byte[] data) => Send(data);
}
