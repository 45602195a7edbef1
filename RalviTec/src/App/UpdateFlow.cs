using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using RalviTec.Core;
using RalviTec.Core.Updates;

namespace RalviTec.App;

/// <summary>What an update replaces: every RalviTec program comes with one installer.</summary>
internal sealed record UpdateTarget(string Name);

/// <summary>Checks for, downloads and starts updates; the programs share one check state.</summary>
internal static class UpdateFlow
{
    public static UpdateTarget Target { get; } = new("RalviTec");

    public static UpdateChecker Checker { get; } = new(UpdateChecker.DefaultUrl, AppPaths.File("update-check.json"));

    public static string UpToDate => T.S("update_none");

    public static Task<UpdateInfo?> CheckAsync(CancellationToken ct = default) =>
        Checker.CheckAsync(Product.Version, DateOnly.FromDateTime(DateTime.Today), ct);

    /// <summary>Downloads the installer and, once the user agrees, starts it; true when it started.</summary>
    public static async Task<bool> RunAsync(Window owner, UpdateInfo update, Action<string> status, CancellationToken ct)
    {
        try
        {
            var progress = new Progress<double>(done => status(T.S("update_downloading", (int)(done * 100))));
            // The verified file stays open until the installer has started, so it can't be swapped.
            await using var file = await UpdateDownloader.DownloadAsync(update, UpdateDownloader.DefaultDirectory, progress, null, ct);
            if (!Notice.Confirm(owner, T.S("update_install", update.Version), NoticeKind.Question, Target.Name)) return false;
            Process.Start(new ProcessStartInfo(file.Name) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or Win32Exception)
        {
            status(T.S("update_failed"));
            return false;
        }
    }
}
