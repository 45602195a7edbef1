using System.Security.Cryptography;

namespace RalviTec.Core.Keys;

/// <summary>Randomness gathered from the mouse: where it went and when.</summary>
public sealed class MouseEntropy
{
    /// <summary>Moves to a new place that fill the collection.</summary>
    private const int Needed = 256;

    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
    private (double X, double Y)? _last;
    private int _count;

    /// <summary>From 0 to 1, where 1 means enough moves were gathered.</summary>
    public double Progress => Math.Min(1.0, (double)_count / Needed);

    /// <summary>A move counts only when the mouse is somewhere new.</summary>
    public void Add(double x, double y, long timestamp)
    {
        if (_last == (x, y)) return;
        _last = (x, y);
        Span<byte> sample = stackalloc byte[24];
        BitConverter.TryWriteBytes(sample, x);
        BitConverter.TryWriteBytes(sample[8..], y);
        BitConverter.TryWriteBytes(sample[16..], timestamp);
        _hash.AppendData(sample);
        _count++;
    }

    /// <summary>The hash of all moves gathered, empty when there were none; the collection starts over.</summary>
    public byte[] Take()
    {
        var result = _count > 0 ? _hash.GetHashAndReset() : [];
        (_count, _last) = (0, null);
        return result;
    }
}
