using System.Diagnostics;
using RalviTec.Core.Keys;

namespace RalviTec.Tests;

/// <summary>The key generator's making and export, checked with OpenSSH's and PuTTY's own tools.</summary>
public class KeyToolTests
{
    private static string Write(string text)
    {
        var path = Path.Combine(TestData.Folder, Guid.NewGuid().ToString("N"));
        File.WriteAllText(path, text);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return path;
    }

    private static (int Code, string Output) Tool(string program, params string[] args)
    {
        var psi = new ProcessStartInfo(program, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(psi)!;
        var output = process.StandardOutput.ReadToEndAsync();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result);
    }

    public static TheoryData<string> Kinds => [.. KeyKind.All.Select(k => k.Name)];

    [Theory]
    [MemberData(nameof(Kinds))]
    public void GeneratedKeyIsWrittenAndReadBack(string name)
    {
        var entropy = new MouseEntropy();
        for (var i = 0; entropy.Progress < 1; i++) entropy.Add(i, i * 7 % 13, Stopwatch.GetTimestamp());
        using var key = KeyTool.Generate(KeyKind.All.Single(k => k.Name == name), "me@box", entropy.Take());
        var blob = KeyTool.PublicBlob(key);
        var line = KeyTool.PublicLine(key);
        Assert.EndsWith(" me@box", line);

        var plain = Write(KeyTool.ToOpenSsh(key, ""));
        var locked = Write(KeyTool.ToOpenSsh(key, "secret words"));
        Assert.False(KeyTool.NeedsPassphrase(plain));
        Assert.True(KeyTool.NeedsPassphrase(locked));
        using (var read = KeyTool.Open(locked, "secret words")) Assert.Equal(blob, KeyTool.PublicBlob(read));
        using (var read = KeyTool.Open(plain, null)) Assert.Equal("me@box", read.Key.Comment);
        var (code, derived) = Tool("ssh-keygen", "-y", "-P", "secret words", "-f", locked);
        Assert.Equal(0, code);
        Assert.Equal(string.Join(' ', line.Split(' ')[..2]), string.Join(' ', derived.Trim().Split(' ')[..2]));

        // puttygen must decrypt the private part to write it out as an OpenSSH file.
        var ppk = Write(KeyTool.ToPpk(key, "ppk words"));
        string Convert(string passphrase)
        {
            var output = Path.Combine(TestData.Folder, Guid.NewGuid().ToString("N"));
            var (code, _) = Tool("puttygen", ppk, "--old-passphrase", Write(passphrase), "--new-passphrase", Write(""), "-O", "private-openssh", "-o", output);
            return code == 0 ? output : "";
        }
        Assert.Equal("", Convert("wrong"));
        Assert.Equal(derived.Trim().Split(' ')[..2], Tool("ssh-keygen", "-y", "-f", Convert("ppk words")).Output.Trim().Split(' ')[..2]);
        using (var read = KeyTool.Open(Write(KeyTool.ToPpk(key, "")), null)) Assert.Equal(blob, KeyTool.PublicBlob(read));
    }

    [Fact]
    public void MissingFileOrNoKeyNeedsNoPassphrase()
    {
        Assert.False(KeyTool.NeedsPassphrase(Path.Combine(TestData.Folder, "missing-key")));
        Assert.False(KeyTool.NeedsPassphrase(Write("no key at all")));
    }
}
