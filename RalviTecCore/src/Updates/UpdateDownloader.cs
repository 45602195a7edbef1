using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace RalviTec.Core.Updates;

/// <summary>
/// Downloads an update and refuses to hand it over if the size or checksum don't match.
/// There's no other integrity check.
/// </summary>
public static partial class UpdateDownloader
{
    /// <summary>Upper bound on the download, so a bogus manifest can't fill the disk.</summary>
    public const long MaxSize = 1024L * 1024 * 1024;

    /// <summary>
    /// The first character must be a letter or digit, so a name can't start with a dot or dash.
    /// Only letters, digits, dot, underscore and hyphen are allowed, so no path separators, and at
    /// most 100 characters come before ".exe".
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,99}\.exe$")]
    private static partial Regex SafeName();

    /// <summary>Where a downloaded update is kept; <see cref="DownloadAsync"/> empties it.</summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalviTec", "Updates");

    /// <summary>
    /// The name <see cref="DownloadAsync"/> saves the download under, or null if the URL's last
    /// segment isn't a plain <c>.exe</c> name (no separators, no <c>..</c>).
    /// </summary>
    public static string? FileName(Uri download)
    {
        var segments = download.Segments;
        // Unescaped before matching, so an encoded slash or dot sequence is judged in decoded
        // form. A URL ending in "/" leaves a last segment with a slash, which fails the match.
        var name = Uri.UnescapeDataString(segments[^1]);
        // The pattern alone would accept a name such as "a..exe"; this rejects any "..".
        return SafeName().IsMatch(name) && !name.Contains("..") ? name : null;
    }

    /// <summary>
    /// Downloads the update into <paramref name="directory"/> and returns the verified file,
    /// still open for reading.
    /// </summary>
    public static async Task<FileStream> DownloadAsync(
        UpdateInfo update, string directory, IProgress<double>? progress = null,
        HttpMessageHandler? handler = null, CancellationToken ct = default)
    {
        // Validated first: the file name comes from the URL.
        if (update.Download.Scheme != Uri.UriSchemeHttps || FileName(update.Download) is not { } name
            || update.Size is <= 0 or > MaxSize)
        {
            throw new InvalidDataException("Invalid update");
        }

        // Clear out earlier downloads.
        Directory.CreateDirectory(directory);
        // Files that are locked or in use are left in place; the later move overwrites the target
        // anyway.
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            try { File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        var target = Path.Combine(directory, name);
        // The body goes to ".part" first, so a partial download never sits under the installer's
        // name.
        var part = target + ".part";

        try
        {
            // A passed-in handler is not disposed here; it stays with the caller.
            using var client = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
            client.Timeout = TimeSpan.FromMinutes(30); // HttpClient's default cut anything longer than 100s
            // Headers only, so the body streams to disk instead of being buffered in memory, up to
            // MaxSize.
            using var response = await client.GetAsync(update.Download, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // Content-Length is optional; when it is missing, only the byte count in the loop
            // enforces the size.
            if (response.Content.Headers.ContentLength is { } length && length != update.Size)
            {
                throw new InvalidDataException("Wrong size");
            }

            await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    // Checked before writing, so at most Size bytes ever reach the disk.
                    if (total > update.Size)
                    {
                        // Stop as soon as it exceeds the expected size, even without a Content-Length.
                        throw new InvalidDataException("Wrong size");
                    }
                    await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    // Reported as a fraction from 0 to 1, e.g. 81920 of 163840 bytes gives 0.5.
                    progress?.Report((double)total / update.Size);
                }

                // Also rejects a body that ends early.
                if (total != update.Size)
                {
                    throw new InvalidDataException("Wrong size");
                }
            }

            File.Move(part, target, overwrite: true);

            // Still open, so nothing else can touch it between the check and the launch.
            var handle = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                // The hash is taken through the same handle that is returned, so the bytes checked
                // are the bytes handed over.
                if (handle.Length != update.Size
                    || !CryptographicOperations.FixedTimeEquals(await SHA256.HashDataAsync(handle, ct).ConfigureAwait(false), update.Sha256))
                {
                    throw new InvalidDataException("Wrong checksum");
                }
                // Hashing read to the end; the caller gets the stream from the start.
                handle.Position = 0;
                return handle;
            }
            catch
            {
                handle.Dispose();
                throw;
            }
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as a cancellation; surface it as a request failure.
            Delete(part, target);
            throw new HttpRequestException("Timeout", ex);
        }
        catch
        {
            // Both names are removed, so a file that fails the size or checksum check is never
            // left behind.
            Delete(part, target);
            throw;
        }
    }

    private static void Delete(params string[] files)
    {
        foreach (var file in files)
        {
            try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
