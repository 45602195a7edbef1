namespace RalviTec.Core.Files;

/// <summary>Asks whether the given file may be overwritten.</summary>
public delegate System.Nullable<bool> OverwriteQuestion(string file);

/// <summary>One entry of a remote folder.</summary>
public sealed class RemoteItem(Renci.SshNet.Sftp.ISftpFile entry, string directory)
{
    public Renci.SshNet.Sftp.ISftpFile Entry { get; } = entry;
    public string Name => Entry.Name;
    public string Path { get; } = RemoteFiles.Combine(directory, entry.Name);
    public bool IsDirectory => Entry.IsDirectory;
    public bool IsFile => Entry.IsRegularFile;
    public bool IsLink => Entry.IsSymbolicLink;
    public DateTime Modified => Entry.LastWriteTime;
}

/// <summary>Files transferred and files left out.</summary>
public sealed record TransferResult(int Done, int Skipped);

/// <summary>The file being moved and the bytes of the whole transfer so far.</summary>
public sealed class TransferProgress(string file, long bytes)
{
    public string File { get; } = file;
    public long Bytes { get; } = bytes;
}
