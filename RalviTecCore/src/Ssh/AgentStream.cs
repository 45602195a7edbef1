using System.Threading.Channels;

namespace RalviTec.Core.Ssh;

/// <summary>One agent request at a time, answered in the order the program sent them.</summary>
internal sealed class AgentStream
{
    /// <summary>
    /// Never fed any data. Callers check IsRefused to turn the channel down.
    /// </summary>
    public static AgentStream Refused { get; } = new((_, _) => Task.FromResult(Array.Empty<byte>()))
    { IsRefused = true };
    public bool IsRefused { get; private init; }

    // Bounded: a client that piles up more unanswered requests than this has its stream ended.
    private const int MaxWaiting = 4;
    /// <summary>
    /// 256 KiB, or 262144 bytes, for the body without its length prefix.
    /// </summary>
    private const int MaxMessage = 256 * 1024;
    private readonly Func<byte[], CancellationToken, Task<byte[]>> _handle;
    private readonly Action? _released;
    private readonly Channel<byte[]> _messages = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(MaxWaiting) { SingleReader = true });
    /// <summary>
    /// Holds the 4-byte big-endian length, then the body of the message being assembled.
    /// </summary>
    private readonly List<byte> _buffer = [];
    // A connection-scoped stream also ends with the connection it answers, not just with its own peer.
    private readonly CancellationTokenRegistration _connection;

    private readonly CancellationTokenSource _ended = new();

    public AgentStream(
        Func<byte[], CancellationToken, Task<byte[]>> handle,
        Action? released = null,
        CancellationToken connection = default)
    {
        _handle = handle;
        _released = released;
        // A default token registers nothing. A token already cancelled runs End at once.
        _connection = connection.Register(End);
    }

    public void Receive(ReadOnlySpan<byte> data)
    {
        while (data.Length > 0 && !_ended.IsCancellationRequested)
        {
            // Until 4 bytes are in, only the length is wanted. After that, the rest of the body
            // is. For length 10 with 4 bytes held, 10 more are wanted.
            var wanted = 4 - _buffer.Count;
            if (wanted <= 0)
            {
                var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(
                    System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_buffer));
                // An oversized message is as much a violation as an empty one.
                if (length is 0 or > MaxMessage) { End(); return; }
                wanted = (int)length + 4 - _buffer.Count;
            }
            var take = Math.Min(wanted, data.Length);
            _buffer.AddRange(data[..take]);
            data = data[take..];
            // Count > 4 keeps a just-completed length prefix from passing as a whole message.
            if (_buffer.Count > 4 && take >= wanted)
            {
                // A full queue means the client keeps sending without waiting for answers: end the
                // stream rather than let it queue more.
                var message = _buffer.Skip(4).ToArray();
                _buffer.Clear();
                if (!_messages.Writer.TryWrite(message)) { End(); return; }
            }
        }
    }

    public void End()
    {
        _messages.Writer.TryComplete();
        // Not awaited. End may run more than once, from Receive, RunAsync or the connection, and
        // TryComplete tolerates that.
        _ended.CancelAsync();
    }

    /// <summary>Answers each request in turn: the user's prompt may linger well past a
    /// signing, and every message already on the wire must still get its answer.</summary>
    public async Task RunAsync(Action<byte[]> send)
    {
        try
        {
            await foreach (var message in _messages.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                var answer = await _handle(message, _ended.Token).ConfigureAwait(false);
                // Answers get the same 4-byte big-endian length prefix as requests.
                var framed = new byte[4 + answer.Length];
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(framed, (uint)answer.Length);
                answer.CopyTo(framed, 4);
                await Blocking.Run(() => send(framed)).ConfigureAwait(false);
            }
        }
        finally { End(); }
    }

    /// <summary>Frees the stream's hold on our shared connection once its peer is gone.</summary>
    public void Release()
    {
        // Dispose first, so a connection closing later no longer calls End on this stream.
        _connection.Dispose();
        _released?.Invoke();
    }
}
