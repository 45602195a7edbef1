using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace RalviTec.Core.Agent;

/// <summary>Big-endian readers and writers for the agent protocol's framed messages.</summary>
internal ref struct WireReader(ReadOnlySpan<byte> data)
{
    /// <summary>
    /// Every read advances past what it consumed.
    /// </summary>
    private ReadOnlySpan<byte> _rest = data;

    public uint UInt32()
    {
        // Running short throws rather than returning partial data.
        if (this._rest.Length < 4) throw new FormatException("Truncated agent message");
        uint value = BinaryPrimitives.ReadUInt32BigEndian(this._rest);
        this._rest = this._rest[4..];
        return value;
    }

    public byte[] Bytes()
    {
        uint length = this.UInt32();
        // Compared as uint, so a length above int.MaxValue is rejected before the int casts.
        if (length > (uint)this._rest.Length) throw new FormatException("Truncated agent message");
        byte[] value = this._rest[..(int)length].ToArray();
        this._rest = this._rest[(int)length..];
        return value;
    }
}

/// <summary>
/// Builds a message body: the type byte, then fields. The outer length is added by
/// AgentMessage.WriteAsync.
/// </summary>
internal sealed class WireWriter
{
    private readonly MemoryStream _stream = new();

    public WireWriter(byte type) => this._stream.WriteByte(type);

    public WireWriter UInt32(uint value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
        this._stream.Write(buffer);
        return this;
    }

    public WireWriter Bytes(ReadOnlySpan<byte> value)
    {
        // A string is a uint32 length followed by that many bytes.
        this.UInt32((uint)value.Length);
        this._stream.Write(value);
        return this;
    }

    public byte[] ToArray() => this._stream.ToArray();
}

/// <summary>SSH-protocol framing: a big-endian length, then the message.</summary>
internal static class AgentMessage
{
    /// <summary>
    /// Message numbers of the SSH agent protocol.
    /// </summary>
    public const byte Failure = 5;
    public const byte Success = 6;
    public const byte RequestIdentities = 11;
    public const byte Identities = 12;
    public const byte SignRequest = 13;
    public const byte SignResponse = 14;
    public const byte Extension = 27;

    // Names of the extensions this agent answers.
    public const string ReleasedKeys = "released-keys@fenreno.net";
    public const string WebLogin = "web-login@fenreno.net";

    // RFC 8332 flag bits of a sign request, which is how a server asks for the
    // stronger RSA hash algorithms.
    public const uint RsaSha256 = 2;
    public const uint RsaSha512 = 4;

    /// <summary>
    /// 256 KiB: a longer or zero length throws instead of allocating.
    /// </summary>
    public const int MaxLength = 256 * 1024;

    /// <summary>Reads one framed message, or null when the client has gone away.</summary>
    public static async Task<byte[]?> ReadAsync(Stream stream, CancellationToken ct)
    {
        byte[] header = new byte[4];
        // End of stream before a full header, even partway, counts as the client leaving.
        if (await stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, ct).ConfigureAwait(false) < 4) return null;
        uint length = BinaryPrimitives.ReadUInt32BigEndian(header);
        if (length > MaxLength || length == 0) throw new FormatException("Invalid agent message length");
        byte[] body = new byte[length];
        // Throws if the stream ends inside the body.
        await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        return body;
    }

    public static async Task WriteAsync(Stream stream, byte[] body, CancellationToken ct)
    {
        // Header and body go out in one write.
        byte[] framed = new byte[4 + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(framed, (uint)body.Length);
        body.CopyTo(framed, 4);
        await stream.WriteAsync(framed, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }
}
