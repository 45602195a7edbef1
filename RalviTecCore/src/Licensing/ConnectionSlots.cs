namespace RalviTec.Core.Licensing;

/// <summary>
/// At most five connection tabs share the slot files in one directory.
/// OS file locks are released if the process crashes — no stale-counter bug.
/// </summary>
public sealed class ConnectionSlots
{
    private readonly string _directory;
    private readonly Func<bool> _isUnlimited;

    public const int FreeLimit = 5;

    public ConnectionSlots(string directory, Func<bool> isUnlimited) =>
        (_directory, _isUnlimited) = (directory, isUnlimited);

    /// <summary>Takes a free slot, or null if none is left; disposing it frees the slot.</summary>
    public IDisposable? TryAcquire()
    {
        // An empty stream stands in as a handle that holds no slot.
        if (_isUnlimited()) return new MemoryStream(0); // licensed or trialling: nothing to meter

        Directory.CreateDirectory(_directory);
        // Slots are tried in order, and the first file not held open by another handle wins.
        for (var i = 0; i < FreeLimit; i++)
        {
            var path = Path.Combine(_directory, $"slot{i}.lock");
            try
            {
                // FileShare.None makes the handle exclusive. The caller owns the stream, and
                // disposing it frees the slot.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                // locked by a tab that is still open — look at the next slot
            }
        }
        return null; // no free slot
    }
}
