using System.Diagnostics;
using System.Text;
using RalviTec.Core.Sessions;
using RalviTec.Core.Ssh;

namespace RalviTec.Tests;

/// <summary>The OpenSSH server that tests/run.sh starts on loopback, and ways to reach it.</summary>
internal static class SshServer
{
    public const string Host = "127.0.0.1";
    public const int Port = 22922;
    public const string User = "ralvitest";
    public const string Password = "Test-Pass-2026";
    public const string Home = "/home/ralvitest";

    public static SessionProfile Profile(string? keyFile = null) =>
        new() { Name = "test", Host = Host, Port = Port, User = User, KeyFile = keyFile };

    public static List<SshHop> Route(SshSecrets? secrets = null, string? keyFile = null) =>
        [new SshHop(Profile(keyFile), secrets ?? new SshSecrets(Password))];

    /// <summary>A known-hosts file of its own that trusts the server, as the program does once the user agrees.</summary>
    public static async Task<KnownHosts> TrustedHosts()
    {
        var hosts = new KnownHosts(Path.Combine(TestData.Folder, Guid.NewGuid() + ".json"));
        using var probe = new SshNetConnection(hosts);
        var unknown = await Assert.ThrowsAsync<HostKeyException>(() => probe.ConnectAsync(Route(), 80, 24, default));
        hosts.Trust(unknown.Host, unknown.Port, unknown.Key);
        return hosts;
    }

    /// <summary>Lets the public key in a ".pub" file log in as the test user.</summary>
    public static void Authorize(string publicKeyFile) =>
        File.AppendAllText(Home + "/.ssh/authorized_keys", File.ReadAllText(publicKeyFile).Trim() + "\n");

    /// <summary>Runs a program and gives its output; a non-zero exit fails the test.</summary>
    public static string Run(string program, params string[] args)
    {
        var psi = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{program} failed: {error}");
        return output.Result;
    }

    /// <summary>A new OpenSSH key file, authorized on the server.</summary>
    public static string NewKey(string type, string passphrase = "")
    {
        var path = Path.Combine(TestData.Folder, Guid.NewGuid().ToString("N"));
        Run("ssh-keygen", "-q", "-t", type, "-N", passphrase, "-C", "test key", "-f", path);
        Authorize(path + ".pub");
        return path;
    }
}

/// <summary>What a shell session shows, collected for the test to wait on.</summary>
internal sealed class ShellOutput
{
    private readonly StringBuilder _text = new();

    public ShellOutput(ITerminalConnection connection) =>
        connection.DataReceived += data => { lock (_text) _text.Append(Encoding.UTF8.GetString(data.Span)); };

    public string Text { get { lock (_text) return _text.ToString(); } }

    public async Task WaitFor(string text, int seconds = 20)
    {
        for (var wait = Stopwatch.StartNew(); !Text.Contains(text); await Task.Delay(50))
            if (wait.Elapsed.TotalSeconds > seconds) Assert.Fail($"'{text}' never came; the shell showed:\n{Text}");
    }

    /// <summary>Sends a command that prints the product of two numbers, and waits for it.</summary>
    public async Task Run(ITerminalConnection connection, string command, string expected)
    {
        connection.Send(Encoding.UTF8.GetBytes(command + "\n"));
        await WaitFor(expected);
    }
}
