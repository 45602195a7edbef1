/*
 * Runs a command line inside a Windows pseudo console and exposes it as a terminal connection.
 * Start connects two anonymous pipes to a new pseudo console, launches the process on it, then
 * starts three workers. A reader thread raises DataReceived with console output until the pipe
 * ends, then completes the send queue and raises Closed. A writer task copies bytes queued by Send
 * into the input pipe. A waiter thread closes the console and the process handle once the process
 * exits.
 */
using RalviTec.Core.Ssh;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Microsoft.Win32.SafeHandles;

namespace RalviTec.App;

internal sealed partial class ConPtyConnection : ITerminalConnection
{
    public event Action<ReadOnlyMemory<byte>>? DataReceived;
    public event Action<Exception?>? Closed;

    public ConPtyConnection()
    {
        // Only WriteLoop reads this queue, and being unbounded means Send never blocks while the
        // queue is open.
        _outgoing = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
        _lock = new Lock();
    }

    public void Start(string commandLine, string? directory, int columns, int rows)
    {
        Check(CreatePipe(out var inputRead, out var inputWrite, nint.Zero, 0));
        _input = new FileStream(inputWrite, FileAccess.Write, bufferSize: 0);
        try
        {
            Check(CreatePipe(out var outputRead, out var outputWrite, nint.Zero, 0));
            _output = new FileStream(outputRead, FileAccess.Read, bufferSize: 0);
            try
            {
                Marshal.ThrowExceptionForHR(CreatePseudoConsole(Size(columns, rows), inputRead, outputWrite, 0, out _console));
            }
            finally
            {
                // The ends handed to the console are closed here whether or not creation
                // succeeded; if outputWrite stayed open, reads on _output would never see the end
                // of the pipe.
                outputWrite.Dispose();
            }
        }
        finally
        {
            inputRead.Dispose();
        }

        try
        {
            _process = StartProcess(commandLine, directory);
        }
        catch
        {
            // Undo the pipes and console before rethrowing, since no worker exists yet to release
            // them.
            _input.Dispose();
            _output.Dispose();
            CloseConsole();
            throw;
        }

        new Thread(ReadLoop) { IsBackground = true, Name = "conpty-read" }.Start();
        new Thread(WaitLoop) { IsBackground = true, Name = "conpty-wait" }.Start();
        _ = Task.Run(WriteLoop);
    }

    private nint StartProcess(string commandLine, string? directory)
    {
        nint size = 0;
        // The first call, with no list, only reports the size to allocate into size; its failure
        // result is expected and not checked.
        InitializeProcThreadAttributeList(nint.Zero, 1, 0, ref size);
        var attributes = Marshal.AllocHGlobal(size);
        try
        {
            Check(InitializeProcThreadAttributeList(attributes, 1, 0, ref size));
            try
            {
                Check(UpdateProcThreadAttribute(
                    attributes, 0, PseudoConsoleAttribute, _console, nint.Size, nint.Zero, nint.Zero));
                var startup = new StartupInfoEx
                {
                    Size = Marshal.SizeOf<StartupInfoEx>(),
                    Flags = UseStdHandles,
                    Attributes = attributes,
                };
                // CreateProcess takes a writable, null-terminated buffer for the command line, so
                // a fresh char array is passed rather than the string.
                var command = (commandLine + "\0").ToCharArray();
                Check(CreateProcess(
                    null, command, nint.Zero, nint.Zero, false,
                    ExtendedStartupInfo, nint.Zero, directory, ref startup,
                    out var process));
                // Only the process handle is kept, for WaitLoop to wait on and close.
                CloseHandle(process.Thread);
                return process.Process;
            }
            finally
            {
                DeleteProcThreadAttributeList(attributes);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(attributes);
        }
    }

    private void ReadLoop()
    {
        // The buffer is reused, so the memory given to DataReceived is only valid during that
        // handler call.
        var buffer = new byte[64 * 1024];
        try
        {
            int read;
            while ((read = _output.Read(buffer, 0, buffer.Length)) > 0)
            {
                DataReceived?.Invoke(buffer.AsMemory(0, read));
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
        // Completing the queue lets WriteLoop finish and dispose the input pipe once output has
        // ended.
        _outgoing.Writer.TryComplete();
        _output.Dispose();
        Closed?.Invoke(null);
    }

    private void WaitLoop()
    {
        // uint.MaxValue waits without a timeout; closing the console after exit ends its output,
        // which lets ReadLoop finish.
        WaitForSingleObject(_process, uint.MaxValue);
        CloseConsole();
        CloseHandle(_process);
    }

    private async Task WriteLoop()
    {
        try
        {
            await foreach (var bytes in _outgoing.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                _input.Write(bytes);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
        _input.Dispose();
    }

    /// <summary>
    /// After the queue is completed TryWrite returns false, so data sent after close is dropped.
    /// </summary>
    public void Send(byte[] data) => _outgoing.Writer.TryWrite(data);

    public void Resize(int columns, int rows)
    {
        lock (_lock)
        {
            // The handle is checked under the lock so a resize never uses a console that
            // CloseConsole has already released.
            if (_console != nint.Zero) ResizePseudoConsole(_console, Size(columns, rows));
        }
    }

    private void CloseConsole()
    {
        nint console;
        lock (_lock)
        {
            // Swapping to zero under the lock means only one caller of Dispose or WaitLoop closes
            // the handle; the close itself runs outside the lock.
            console = _console;
            _console = nint.Zero;
        }
        if (console != nint.Zero) ClosePseudoConsole(console);
    }

    public void Dispose()
    {
        _outgoing.Writer.TryComplete();
        CloseConsole();
    }

    /// <summary>
    /// Sizes are clamped to fit the short fields: 0 columns becomes 1 and 40000 rows becomes 32767.
    /// </summary>
    private static Coord Size(int columns, int rows) => new()
    {
        X = (short)Math.Clamp(columns, 1, short.MaxValue),
        Y = (short)Math.Clamp(rows, 1, short.MaxValue),
    };

    private static void Check(bool ok)
    {
        if (!ok) throw new Win32Exception();
    }
}
