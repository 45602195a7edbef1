using System.Runtime.InteropServices;
using System.Windows;

namespace RalviTec.App;

/// <summary>The clipboard, tried again while another program holds it open.</summary>
internal static class WindowsClipboard
{
    public static string Get() => Retry(() => Clipboard.ContainsText() ? Clipboard.GetText() : "");

    public static void Set(string text) => Retry(() => { Clipboard.SetText(text); return text; });

    private static T Retry<T>(Func<T> action)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { return action(); }
            catch (COMException) when (attempt < 10) { Thread.Sleep(20); }
        }
    }
}
