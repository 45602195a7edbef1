/*
 * Keeps trusted host keys in a JSON file, keyed by lowercased host and port. Each call rereads the
 * file under the instance's lock, and Trust writes the whole updated map back through
 * AppPaths.WriteAtomic, so Check and Find see keys trusted earlier.
 */
using System.Text.Json;

namespace RalviTec.Core.Ssh;

/// <summary>The host keys we trust, keyed by host and port, persisted as JSON.</summary>
public sealed class KnownHosts(string path)
{
    private Dictionary<string, HostKey> Load() =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, HostKey>>(File.ReadAllText(path)) ?? []
            : [];

    internal static string Id(string host, int port) => $"{host.ToLowerInvariant()}:{port}";

    private readonly Lock _lock = new();

    public HostKeyStatus Check(string host, int port, HostKey key)
    {
        using var _ = _lock.EnterScope();
        if (!Load().TryGetValue(Id(host, port), out var trusted)) return HostKeyStatus.Unknown;
        // Only the base64 text is compared, so a stored key with equal bytes but another algorithm
        // name still counts as Trusted.
        return trusted.KeyBase64 == key.KeyBase64 ? HostKeyStatus.Trusted : HostKeyStatus.Changed;
    }

    public HostKey? Find(string host, int port)
    {
        using var _ = _lock.EnterScope();
        return Load().GetValueOrDefault(Id(host, port));
    }

    public void Trust(string host, int port, HostKey key)
    {
        using var _ = _lock.EnterScope();
        var keys = Load();
        keys[Id(host, port)] = key;
        AppPaths.WriteAtomic(path, JsonSerializer.Serialize(keys, new JsonSerializerOptions { WriteIndented = true }));
    }
}
