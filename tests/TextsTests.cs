/*
 * Checks how Texts picks a language. Without a saved choice, a de-AT UI culture still starts in
 * English. A saved code with no text table loads back as no choice. Both tests touch the shared
 * language file, and the "texts" collection keeps them from running in parallel with each other.
 */
using System.Globalization;
using RalviTec.Core;
using RalviTec.Core.Localization;

namespace RalviTec.Tests;

[Collection("texts")]
public class TextsTests
{
    [Fact]
    public void NoSavedChoiceFallsToEnglishAndFormats()
    {
        if (File.Exists(AppPaths.File("language.txt"))) File.Delete(AppPaths.File("language.txt"));
        var before = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("de-AT");
        try { Texts.Initialize(); }
        finally { CultureInfo.CurrentUICulture = before; }

        Assert.Equal("en", Texts.Current);
        Assert.Equal("3 transferred, 1 skipped.", Texts.Get("transfer_done", 3, 1));
    }

    [Fact]
    public void SavedChoiceWithNoTableIsNoChoice()
    {
        Texts.SaveChoice("en");
        Assert.Equal("en", Texts.LoadChoice());
        Texts.SaveChoice("xx-unknown");
        Assert.Equal("", Texts.LoadChoice());
    }
}
