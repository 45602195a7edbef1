/*
 * Opens a serial port from SerialSettings and runs two loops on it: a background thread reads the
 * port's stream and raises DataReceived for each chunk, and a task drains a single-reader channel
 * of queued write actions, so sends and breaks run one at a time in queue order. Either loop,
 * ReportLost or a failed write can end the connection, but Closed is raised at most once. Dispose
 * completes the queue and disposes the port, and any closure reported after it carries no error.
 */
using System.Buffers;
using System.IO.Ports;
using System.Threading.Channels;
using RalviTec.Core.Ssh;

namespace RalviTec.Core.Serial;

/// <summary>One connection over a serial port, driven through <see cref="System.IO.Ports.SerialPort"/>.</summary>
public sealed class SerialConnection : ITerminalConnection
{
    /// <summary>
    /// Holds the write actions queued by Send and SendBreak. Only WriteLoop reads them, so a line
    /// delay or a break holds back every later write.
    /// </summary>
    private readonly Channel<Func<SerialPort, Task>> _outgoing = Channel.CreateUnbounded<Func<SerialPort, Task>>(new UnboundedChannelOptions { SingleReader = true });
    private SerialPort? _port;
    private SerialSettings _settings = new();
    /// <summary>
    /// Each flag is set once to 1 through Interlocked.Exchange, so closing and disposing each take
    /// effect at most once.
    /// </summary>
    private int _closed, _disposed;

    /// <summary>Whether DTR, and RTS when hardware flow control does not own it, are raised on open.</summary>
    internal bool ControlLines { get; init; } = true;

    public event Action<ReadOnlyMemory<byte>>? DataReceived;
    public event Action<Exception?>? Closed;

    public void Open(string name, SerialSettings settings)
    {
        _settings = settings;
        // Format characters are read by position: "7E1" gives 7 data bits, even parity and one
        // stop bit. Any parity letter other than E or O means no parity.
        var port = new SerialPort(name, settings.Speed)
        {
            DataBits = settings.Format[0] - '0',
            Parity = settings.Format[1] switch { 'E' => Parity.Even, 'O' => Parity.Odd, _ => Parity.None },
            StopBits = settings.Format[2] == '2' ? StopBits.Two : StopBits.One,
            Handshake = settings.Flow switch { SerialFlow.XonXoff => Handshake.XOnXOff, SerialFlow.RtsCts => Handshake.RequestToSend, _ => Handshake.None },
            DtrEnable = ControlLines,
            ReadBufferSize = 64 * 1024,
        };
        try
        {
            // Under RTS/CTS the handshake drives RTS, so RTS is only set here when flow control
            // leaves it free.
            if (settings.Flow != SerialFlow.RtsCts)
                port.RtsEnable = ControlLines;
            port.Open();
        }
        catch
        {
            // A port that fails to open is disposed before the exception is rethrown, and _port
            // stays unset.
            port.Dispose();
            throw;
        }

        _port = port;
        // Reads block, so they run on a dedicated background thread instead of a pool task.
        new Thread(() => ReadLoop(port)) { IsBackground = true, Name = "serial-read" }.Start();
        _ = Task.Run(() => WriteLoop(port));
    }

    private void ReadLoop(SerialPort port)
    {
        var buffer = new byte[16 * 1024];
        Exception? failure = null;
        try
        {
            var stream = port.BaseStream;
            while (_disposed == 0)
            {
                // A count of zero while the port is still open is treated as idle: the loop sleeps
                // 50 ms and reads again.
                var count = stream.Read(buffer, 0, buffer.Length);
                if (count > 0)
                {
                    // The memory is a view of the shared buffer, which the next read overwrites,
                    // so a handler must copy anything it keeps.
                    DataReceived?.Invoke(buffer.AsMemory(0, count));
                }
                else
                {
                    if (!port.IsOpen)
                        break;
                    Thread.Sleep(50);
                }
            }
        }
        catch (TimeoutException exception)
        {
            failure = exception;
        }
        catch (Exception exception) when (IsPortError(exception))
        {
            failure = exception;
        }
        RaiseClosed(failure);
    }

    private async Task WriteLoop(SerialPort port)
    {
        try
        {
            await foreach (var write in _outgoing.Reader.ReadAllAsync().ConfigureAwait(false))
                await write(port).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsPortError(exception))
        {
            // A failed write ends the loop and reports the closure; actions still queued are never
            // run.
            RaiseClosed(exception);
        }
    }

    private static bool IsPortError(Exception ex) => ex is
        IOException or InvalidOperationException or UnauthorizedAccessException or OperationCanceledException or TimeoutException;

    private void RaiseClosed(Exception? error)
    {
        // Only the first caller gets through; later calls from the other loop, from ReportLost or
        // repeats return at once.
        if (Interlocked.Exchange(ref _closed, 1) != 0)
            return;
        _outgoing.Writer.TryComplete();
        // After Dispose the error is withheld, so a closure caused by disposing is reported as a
        // plain close.
        Closed?.Invoke(Volatile.Read(ref _disposed) != 0 ? null : error);
    }

    /// <summary>Reports the connection as closed, without an error.</summary>
    public void ReportLost() => RaiseClosed(null);

    public void Send(byte[] data) => _outgoing.Writer.TryWrite(async port =>
    {
        var offset = 0;
        // Dispose stops a long send between chunks.
        while (offset < data.Length && Volatile.Read(ref _disposed) == 0)
        {
            // With a delay set, data is written up to and including each carriage return, followed
            // by a wait. For example, "ab\rcd" with a 50 ms delay writes "ab\r", waits 50 ms, then
            // writes "cd".
            var ending = _settings.LineDelay == 0 ? -1 : Array.IndexOf(data, (byte)'\r', offset);
            var count = (ending < 0 ? data.Length : ending + 1) - offset;
            port.BaseStream.Write(data, offset, count);
            offset += count;
            if (ending >= 0)
                await Task.Delay(_settings.LineDelay).ConfigureAwait(false);
        }
    });

    public void SendBreak() => _outgoing.Writer.TryWrite(async port =>
    {
        port.BreakState = true;
        // The break is held for 500 ms inside the queue, so data sent in the meantime waits until
        // the break ends.
        await Task.Delay(500).ConfigureAwait(false);
        port.BreakState = false;
    });

    public void Resize(int columns, int rows)
    {
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // Completing the channel lets WriteLoop finish once the queued actions have run.
        _outgoing.Writer.TryComplete();
        try { _port?.Dispose(); }
        catch (Exception ex) when (IsPortError(ex)) { /* the device went away first */ }
    }
}
