using System.IO;

namespace RalviTec.App;

/// <summary>Where saved files go first, and why a save failed.</summary>
internal static class SaveFolder
{
    public static string Default =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    /// <summary>A refused folder is often one that ransomware protection guards.</summary>
    public static string Explain(Exception error, string path) => error is UnauthorizedAccessException
        ? T.S("save_denied", path)
        : T.S("save_failed", path, error.Message);
}
