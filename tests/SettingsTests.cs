using RalviTec.Core;

namespace RalviTec.Tests;

/// <summary>Settings, theme colours, clipboard history and the pane layout.</summary>
public class SettingsTests
{
    [Fact]
    public void SettingsLoadClampsTheFontSizeAndSurviveADamagedFile()
    {
        var path = AppPaths.File("settings.json");
        (new AppSettings() with { FontSize = 40, SidebarRight = true, HiddenShells = ["WSL"] }).Save();
        var loaded = AppSettings.Load();
        Assert.Equal((28, true), (loaded.FontSize, loaded.SidebarRight));
        Assert.Equal(["WSL"], loaded.HiddenShells);
        (loaded with { FontSize = 3 }).Save();
        Assert.Equal(10, AppSettings.Load().FontSize);

        File.WriteAllText(path, "{ damaged");
        Assert.Equal(14, AppSettings.Load().FontSize);
        AppSettings.ReadOnly = true;
        try { new AppSettings().Save(); }
        finally { AppSettings.ReadOnly = false; }
        Assert.Equal("{ damaged", File.ReadAllText(path));
    }

    [Fact]
    public void ThemeColoursStayReadable()
    {
        Assert.All(ThemeColors.Presets.Values, theme =>
        {
            Assert.True(theme.AccentColor.Contrast(theme.BackgroundColor) >= 4.5);
            Assert.True(theme.TextColor.Contrast(theme.TerminalColor) >= 4.5);
            Assert.True(theme.IsDark);
        });
        var odd = new ThemeColors { Accent = "no colour", Background = "#FFFFFF", Text = "#FEFEFE" };
        Assert.Equal("#22D3F5", odd.Accent);
        Assert.False(odd.IsDark);
        Assert.True(odd.TextColor.Contrast(odd.TerminalColor) >= 4.5);
        Assert.True(Rgb.TryParse("#0B5FE0", out var blue));
        Assert.Equal(21, Rgb.White.Contrast(Rgb.Black), 3);
        Assert.Equal(Rgb.White, blue.TextOn);
        var (h, s, v) = blue.ToHsv();
        Assert.Equal(blue, Rgb.FromHsv(h, s, v));
    }

    [Fact]
    public void ClipboardHistoryKeepsRecentUniqueClips()
    {
        var clips = new ClipboardHistory(maxEntries: 3);
        foreach (var text in new[] { "one", " ", "two\r\n", "three", "one", "four" }) clips.Add(text);
        Assert.Equal(["four", "one", "three"], clips.Entries.Select(c => c.Text));
        Assert.Equal("three\r\none\r\nfour", clips.Join(clips.Entries));
        var many = new Clip("\n\nfirst line\nsecond\n", 1);
        Assert.Equal(("first line", 4), (many.Preview, many.Lines));
    }

    [Fact]
    public void PanesSplitCloseAndCycle()
    {
        var layout = new PaneLayout<string>();
        layout.Show("a");
        Assert.Equal(PaneEdge.Right, PaneEdges.At(0.9, 0.5, 1, 1));
        Assert.Null(PaneEdges.At(0.5, 0.5, 1, 1));
        Assert.Equal(PaneEdge.Bottom, PaneEdges.At(0.9, 0.95, 2, 1));

        Assert.Equal((2, 1), layout.Split("b", 0, 1, 1, PaneEdge.Right, ["a", "b"]));
        Assert.Equal(["a", "b"], layout.Slots);
        Assert.Equal((2, 2), layout.Split("c", 1, 2, 1, PaneEdge.Bottom, ["a", "b", "c"]));
        Assert.Equal(["a", "b", null!, "c"], layout.Slots);
        Assert.Equal("a", layout.Neighbour(-1, -1, 2));
        Assert.Equal("a", layout.Cycle(1));
        Assert.Equal("b", layout.Cycle(-1));

        layout.Remove("c", ["a", "b", "c", "d"]);
        Assert.Equal(["a", "b", null!, "d"], layout.Slots);
        layout.Remove("d", ["a", "b", "d"]);
        Assert.Equal("a", layout.ActiveItem);
    }
}
