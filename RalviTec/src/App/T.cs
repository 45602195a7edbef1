using System.Globalization;
using System.Windows;
using RalviTec.Core.Localization;

namespace RalviTec.App;

/// <summary>UI texts in the chosen language, and the direction that language is written in.</summary>
internal static class T
{
    public static string S(string key, params object[] args) => Texts.Get(key, args);

    public static FlowDirection Direction =>
        CultureInfo.GetCultureInfo(Texts.Current).TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
}
