using RalviTec.Core.Ssh;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace RalviTec.Core.Files;

/// <summary>
/// Files on a remote host over SFTP, reached through a route of SSH hops.
/// A file that already exists is not replaced without asking. The answer
/// applies to the rest of the transfer.
/// </summary>
public sealed class RemoteFiles : IDisposable
{
    private const int MaxDepth = 100;
    private const int MaxEntries = 250_000;
    private readonly SshRoute _route;
    private SftpClient? _client;

    public RemoteFiles(KnownHosts knownHosts, AuthPrompt? prompt = null)
    {
        _route = new SshRoute(knownHosts, prompt);
        // Until a connection is made, the home is the root.
        Home = "/";
    }

    private SftpClient Client =>
        _client ?? throw new InvalidOperationException("Not connected");

    public bool IsConnected => _client?.IsConnected ?? false;

    /// <summary>The home directory of the account reached by the SFTP channel.</summary>
    public string Home { get; private set; }

    public async Task ConnectAsync(IReadOnlyList<SshHop> route, CancellationToken ct)
    {
        _client = await _route.ConnectAsync(route, info => new SftpClient(info), ct)
            .ConfigureAwait(false);
        // Read right after connecting, so it is the directory the session starts in.
        Home = _client.WorkingDirectory;
    }

    /// <summary>
    /// Trailing slashes are dropped first, so "/" and "a" give "/a", and "/home/" and "x" give
    /// "/home/x".
    /// </summary>
    public static string Combine(string directory, string name) =>
        directory.TrimEnd('/') + "/" + name;

    /// <summary>
    /// Without a slash after the first character the result is the root: "/a/b/" gives "/a", while
    /// "/a" and "a" give "/".
    /// </summary>
    public static string Parent(string path)
    {
        int i = path.TrimEnd('/').LastIndexOf('/');
        return i > 0 ? path[..i] : "/";
    }

    /// <summary>Directories above the files, each group sorted by name.</summary>
    public async Task<List<RemoteItem>> ListAsync(string path, CancellationToken ct)
    {
        var items = new List<RemoteItem>();
        await foreach (var file in Client.ListDirectoryAsync(path, ct).ConfigureAwait(false))
        {
            // Without this, the recursive delete and download would visit a folder itself or its
            // parent.
            if (file.Name is "." or "..")
                continue;
            // A huge directory must not fill the memory.
            if (items.Count == MaxEntries)
                throw new IOException($"More than {MaxEntries} entries: {path}");
            items.Add(new RemoteItem(file, path));
        }
        // Directories come first because true orders above false when descending. Names compare
        // without regard to case.
        return [.. items
            .OrderByDescending(i => i.IsDirectory)
            .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)];
    }

    // ------------------------ editing ------------------------

    public Task CreateDirectoryAsync(string path, CancellationToken ct)
    {
        return Client.CreateDirectoryAsync(path, ct);
    }

    public Task RenameAsync(RemoteItem item, string newName, CancellationToken ct)
    {
        // MoveTo is synchronous, so it runs on the thread pool. The new name is joined to the
        // item's parent folder.
        return Task.Run(() => item.Entry.MoveTo(Combine(Parent(item.Path), newName)), ct);
    }

    /// <summary>A symlink is removed, not the tree at the other end.</summary>
    public Task DeleteAsync(IEnumerable<RemoteItem> items, CancellationToken ct) =>
        Delete(items, 0, ct);

    // A deeply nested tree must not exhaust the stack of the recursion; the
    // path in the message is cut short.
    private static void CheckDepth(int depth, string path)
    {
        if (depth > MaxDepth)
            throw new IOException($"More than {MaxDepth} nested folders: {path[..Math.Min(path.Length, MaxDepth)]}…");
    }

    /// <summary>
    /// Removed depth-first: the SFTP command has no recursive form. What is
    /// removed before a failure stays removed.
    /// </summary>
    private async Task Delete(IEnumerable<RemoteItem> items, int depth, CancellationToken ct)
    {
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            // Checked before the listing, so a tree that is too deep fails before its contents are
            // requested.
            CheckDepth(depth, item.Path);
            // A link to a folder is deleted as an entry of its own. Following it would delete the
            // contents at the other end.
            if (item.IsDirectory && !item.IsLink)
            {
                var children = await ListAsync(item.Path, ct).ConfigureAwait(false);
                await Delete(children, depth + 1, ct).ConfigureAwait(false);
            }
            await item.Entry.DeleteAsync(ct).ConfigureAwait(false);
        }
    }

    // ------------------------ transfers ------------------------

    /// <summary>
    /// Uploads into an existing directory. Linked folders are skipped: a
    /// target could be anything.
    /// </summary>
    public async Task<TransferResult> UploadAsync(IEnumerable<string> localPaths,
        string remoteDirectory, OverwriteQuestion question,
        IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        // One Transfer serves all paths, so the first overwrite answer and the running byte total
        // cover the whole set.
        var transfer = new Transfer(question, progress);
        foreach (string local in localPaths)
            await Upload(local, remoteDirectory, transfer, ct).ConfigureAwait(false);
        return transfer.Result;
    }

    private async Task Upload(string local, string remoteDirectory, Transfer transfer,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Separators are trimmed so that a path such as "C:\data\" yields the name "data", not an
        // empty one.
        string name = Path.GetFileName(local.TrimEnd(Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar));
        string remote = Combine(remoteDirectory, name);
        // An existing remote folder is written into without a question. Only files are asked
        // about.
        bool exists = await Client.ExistsAsync(remote, ct).ConfigureAwait(false);

        if (Directory.Exists(local))
        {
            if (new DirectoryInfo(local).LinkTarget != null)
            {
                transfer.Skipped++; // the target could be anything
                return;
            }
            if (!exists)
                await Client.CreateDirectoryAsync(remote, ct).ConfigureAwait(false);
            foreach (string child in Directory.EnumerateFileSystemEntries(local))
                await Upload(child, remote, transfer, ct).ConfigureAwait(false);
            return;
        }

        if (exists && !transfer.MayOverwrite(name))
        {
            transfer.Skipped++;
            return;
        }

        await using var stream = new FileStream(local, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite, 4096, useAsync: true);
        // Overwrite is true because the question, where one was needed, is already answered.
        await Client.UploadFileAsync(stream, remote, canOverride: true,
            new Relay<Renci.SshNet.UploadFileProgressReport>(
                r => transfer.Report(name, r.TotalBytesUploaded)),
            ct).ConfigureAwait(false);
        // Counts the file as done and adds its size to the base of later progress reports.
        transfer.Finish(name, stream.Length);
    }

    public async Task<TransferResult> DownloadAsync(IEnumerable<RemoteItem> items,
        string localDirectory, OverwriteQuestion question,
        IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        var transfer = new Transfer(question, progress);
        foreach (var item in items)
            await Download(item, localDirectory, transfer, 0, ct).ConfigureAwait(false);
        return transfer.Result;
    }

    private async Task Download(RemoteItem item, string localDirectory, Transfer transfer, int depth, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        CheckDepth(depth, item.Path);
        // A name reported by the server must not address a location outside
        // the requested directory.
        string local = Path.Combine(localDirectory, LocalName.Make(item.Name));
        // Different file names may coincide after the change.
        for (int copy = 2; !transfer.Created.Add(local); copy++)
            local = Path.Combine(localDirectory, LocalName.Make(item.Name) + " (" + copy + ")");

        // Here local is unique within the transfer, compared without case. Two server names that
        // become "x" give "x" and "x (2)", and the suffix follows any extension, as in "a.txt
        // (2)".
        if (item.IsDirectory)
        {
            // Does nothing when the folder exists, so the contents merge into it.
            Directory.CreateDirectory(local);
            var children = await ListAsync(item.Path, ct).ConfigureAwait(false);
            foreach (var child in children)
                await Download(child, local, transfer, depth + 1, ct).ConfigureAwait(false);
            return;
        }
        // Other entry types are counted as skipped.
        if (!item.IsFile && !item.IsLink)
        {
            transfer.Skipped++;
            return;
        }
        // The question names the local file, which may carry a " (n)" suffix.
        if (File.Exists(local) && !transfer.MayOverwrite(Path.GetFileName(local)))
        {
            transfer.Skipped++;
            return;
        }

        // The download goes into a file of its own and becomes the target
        // on success: a stop or a failure must not empty what was there.
        string part = local + "." + Guid.NewGuid().ToString("N") + ".part";
        // The random part name keeps downloads of the same file apart, and CreateNew fails rather
        // than reuse a file that is already there.
        try
        {
            long length;
            await using (var stream = new FileStream(part, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None, 65536, useAsync: true))
            {
                await Client.DownloadFileAsync(item.Path, stream,
                    new Relay<Renci.SshNet.DownloadFileProgressReport>(
                        r => transfer.Report(item.Name, r.TotalBytesDownloaded)),
                    ct).ConfigureAwait(false);
                // Read before the stream is disposed.
                length = stream.Length;
            }
            // The mark and the remote date go on before the file takes its place.
            MarkOfTheWeb.Set(part);
            File.SetLastWriteTime(part, item.Modified);
            // An existing file is replaced only here, after the question allowed it or when the
            // path was free.
            File.Move(part, local, overwrite: true);
            transfer.Finish(item.Name, length);
        }
        catch (Renci.SshNet.Common.SshException) when (item.IsLink && IsConnected)
        {
            // Most often a link to a folder: the file command has nothing to
            // fetch and the channel carries on. Other failures go on up.
            transfer.Skipped++;
        }
        finally
        {
            // After a successful move the part file is gone, and File.Delete does nothing for a
            // missing file.
            File.Delete(part);
        }
    }

    public void Dispose() => _route.Dispose();

    /// <summary>
    /// The answer about existing files and the progress over the whole set.
    /// </summary>
    private sealed class Transfer(OverwriteQuestion question, IProgress<TransferProgress>? progress)
    {
        /// <summary>Local paths the transfer has already given out.</summary>
        public HashSet<string> Created { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until the first question; after that the answer holds for every later file.
        /// </summary>
        private bool? _overwrite;
        private long _finishedBytes;
        public int Done;
        public int Skipped;

        public bool MayOverwrite(string file)
        {
            if (_overwrite is bool decided)
                return decided;
            bool? answer = question(file);
            // No answer stops the whole transfer as a cancellation.
            if (answer is not bool decision)
                throw new OperationCanceledException();
            _overwrite = decision;
            return decision;
        }

        public void Report(string file, ulong bytes)
        {
            // A file's bytes are added to those of files already finished: after files of 100 and
            // 200 bytes, 50 bytes into the third reports 350.
            progress?.Report(new TransferProgress(file, _finishedBytes + (long)bytes));
        }

        public void Finish(string file, long bytes)
        {
            Done++;
            // Reported before the size is added, so the file's last report is not counted twice:
            // with a base of 300, a 100-byte file reports 400, then the base becomes 400.
            Report(file, (ulong)bytes);
            _finishedBytes += bytes;
        }

        public TransferResult Result => new(Done, Skipped);
    }

    /// <summary>Hands each report at once to a stored action.</summary>
    private sealed class Relay<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
