using System.Diagnostics;
using System.Text;
using System.Text.Json;
using RalviTec.Core.Agent;

namespace RalviTec.Tests;

/// <summary>The console host a browser starts, and its way to the agent's pipe.</summary>
[Collection("agent pipe")]
public class HostTests
{
    private static Process StartHost()
    {
        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "RalviTecHost.dll"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        return Process.Start(psi)!;
    }

    private static void Send(Process host, int length, byte[] body)
    {
        var stdin = host.StandardInput.BaseStream;
        stdin.Write(BitConverter.GetBytes(length));
        stdin.Write(body);
        stdin.Flush();
    }

    private static int ExitCode(Process host)
    {
        Assert.True(host.WaitForExit(30_000));
        return host.ExitCode;
    }

    [Fact]
    public void GoodFrameIsAnsweredAndClosedInputEndsWithZero()
    {
        using var host = StartHost();
        var body = "{\"op\":\"status\"}"u8.ToArray();
        Send(host, body.Length, body);

        var stdout = host.StandardOutput.BaseStream;
        var length = new byte[4];
        stdout.ReadExactly(length);
        var reply = new byte[BitConverter.ToInt32(length)];
        stdout.ReadExactly(reply);
        Assert.Equal("{\"error\":\"no_agent\"}", Encoding.UTF8.GetString(reply));

        host.StandardInput.Close();
        Assert.Equal(0, ExitCode(host));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(64 * 1024 + 1)]
    public void BadLengthEndsWithOne(int length)
    {
        using var host = StartHost();
        Send(host, length, []);
        Assert.Equal(1, ExitCode(host));
    }

    private sealed class NoPrompt : IWebLoginPrompt
    {
        public AgentKey? ChooseKey(string origin, IReadOnlyList<AgentKey> keys, AgentKey? last) => null;
        public bool Connect(string origin, string nameSpace, string message, IReadOnlyList<string> others) => false;
    }

    [Fact]
    public void StatusTravelsThroughTheAgentPipe()
    {
        var agent = new KeyAgent(_ => true);
        agent.WebLogin = new WebLogin(agent, new NoPrompt(), () => [], _ => { });
        using (new AgentPipeServer(agent, AgentPipeServer.DefaultName))
        {
            var reply = Program.HandleMessage("{\"op\":\"status\"}"u8.ToArray());
            using var json = JsonDocument.Parse(reply);
            Assert.True(json.RootElement.GetProperty("ok").GetBoolean());
            Assert.Equal(0, json.RootElement.GetProperty("keys").GetInt32());
        }
    }

    [Fact]
    public void NoAgentRunningAnswersNoAgent() =>
        Assert.Equal("{\"error\":\"no_agent\"}", Encoding.UTF8.GetString(Program.HandleMessage("{\"op\":\"status\"}"u8.ToArray())));
}
