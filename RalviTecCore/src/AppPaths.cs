using System.Text;

namespace RalviTec.Core;

/// <summary>Where the program keeps its files, and how it writes them.</summary>
public static class AppPaths
{
    /// <summary>The user's roaming application data folder for RalviTec.</summary>
    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalviTec");

    public static string File(string name) => Path.Combine(DataDirectory, name);

    public static void WriteAtomic(string path, string text) =>
        WriteAtomic(path, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Written to a file of its own beside the target, which then takes the target's place, so a
    /// reader sees the old file or the new one, never half of one.
    /// </summary>
    public static void WriteAtomic(string path, byte[] data)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(folder);
        var part = Path.Combine(folder, Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(part, FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(data);
                stream.Flush(flushToDisk: true);
            }
            System.IO.File.Move(part, path, overwrite: true);
        }
        finally
        {
            System.IO.File.Delete(part);
        }
    }
}
