/*
 * Drives the key agent end to end, both through its own Handle method and through a pipe server
 * that OpenSSH's ssh-add, ssh and ssh-keygen reach via SSH_AUTH_SOCK. A hand-moved TimeProvider
 * stands in for time, so key retention and web-login ticket expiry can be stepped past without
 * waiting. Callbacks given to KeyAgent record confirmation and unlock requests, so each test can
 * count how often the agent asked. Tests that bind the shared default pipe name rely on the "agent
 * pipe" collection, which xUnit never runs in parallel.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using RalviTec.Core;
using RalviTec.Core.Agent;
using RalviTec.Core.Keys;
using Renci.SshNet;

namespace RalviTec.Tests;

/// <summary>The key agent as the agent program joins it, with OpenSSH's tools as its clients.</summary>
[Collection("agent pipe")]
public class AgentTests
{
    /// <summary>A clock the test moves by hand.</summary>
    private sealed class Clock : TimeProvider
    {
        public long Now;
        /// <summary>
        /// Making the frequency equal to ticks per second lets Now count plain TimeSpan ticks, so
        /// Advance of 30 minutes adds 30 × 60 × 10,000,000 = 18,000,000,000 to it.
        /// </summary>
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => Now;
        public void Advance(TimeSpan by) => Now += by.Ticks;
    }

    /// <summary>
    /// On Unix, .NET places a named pipe as a Unix domain socket in the temp folder under the
    /// CoreFxPipe_ prefix, which is the path OpenSSH tools need.
    /// </summary>
    private static string Socket(string pipe) => Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipe);

    /// <summary>Runs an OpenSSH tool against the agent's socket; gives the exit code and what it printed.</summary>
    private static (int Code, string Output) WithAgent(string pipe, string program, params string[] args)
    {
        var psi = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        psi.Environment["SSH_AUTH_SOCK"] = Socket(pipe);
        using var process = Process.Start(psi)!;
        // Standard output is drained asynchronously while standard error is read to the end, so a
        // child that fills either buffer cannot block the other read and hang the test.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error);
    }

    /// <summary>
    /// The result is framed by WireWriter: the SignRequest code, the key's public blob, the bytes
    /// of "data", then the flags word that picks the RSA hash.
    /// </summary>
    private static byte[] SignRequest(AgentKey key, uint flags) =>
        new WireWriter(AgentMessage.SignRequest).Bytes(key.PublicBlob).Bytes("data"u8).UInt32(flags).ToArray();

    [Fact]
    public void KeysFromFilesAreListedAndLogIn()
    {
        var agent = new KeyAgent(_ => true);
        var plain = SshServer.NewKey("rsa");
        var locked = SshServer.NewKey("ed25519", "pass phrase");
        var ecdsa = SshServer.NewKey("ecdsa");
        agent.Add(new AgentKey(KeyTool.OpenPlain(plain)!, plain, false));
        // A pass-phrase key cannot be opened plainly, so it is added through AgentKey.Unlocked
        // with a retention instead.
        Assert.Null(KeyTool.OpenPlain(locked));
        agent.Add(AgentKey.Unlocked(KeyTool.Open(locked, "pass phrase"), locked, false, KeyRetention.Hours8));
        agent.Add(new AgentKey(KeyTool.OpenPlain(ecdsa)!, ecdsa, false));

        // A fresh pipe name keeps this server apart from any other agent that is running.
        var pipe = "ralvitec-test-" + Guid.NewGuid().ToString("N");
        using (new AgentPipeServer(agent, pipe))
        {
            var (code, listed) = WithAgent(pipe, "ssh-add", "-l");
            Assert.Equal(0, code);
            foreach (var key in agent.Keys) Assert.Contains(key.Fingerprint, listed);

            foreach (var key in agent.Keys)
            {
                // With IdentitiesOnly and -i pointing at a .pub file, ssh offers only that key and
                // has the agent make the signature, so each key type is tested on its own.
                File.WriteAllText(key.Path + ".only.pub", key.PublicLine + "\n");
                var (login, output) = WithAgent(pipe, "ssh", "-o", "StrictHostKeyChecking=no", "-o", "UserKnownHostsFile=/dev/null",
                    "-o", "BatchMode=yes", "-o", "IdentitiesOnly=yes", "-i", key.Path + ".only.pub",
                    "-p", SshServer.Port.ToString(), SshServer.User + "@127.0.0.1", "echo L$((6*7))L");
                // The remote shell expands $((6*7)), so L42L proves the login ran the command
                // rather than merely echoing the argument.
                Assert.True(login == 0 && output.Contains("L42L"), key.Type + ": " + output);
            }
        }
    }

    [Fact]
    public void ConfirmationGuardsSigningAndSha1AlwaysAsks()
    {
        var asked = new List<AgentKey>();
        var answer = false;
        // The callback logs every key it is asked about and returns whatever answer currently
        // holds, so the test can flip the outcome between requests.
        var agent = new KeyAgent(key => { asked.Add(key); return answer; });
        var path = SshServer.NewKey("rsa");
        var key = new AgentKey(KeyTool.OpenPlain(path)!, path, confirm: true);
        agent.Add(key);

        // A refusal yields a reply of just the Failure byte, and a refused request still counts as
        // asked.
        Assert.Equal([AgentMessage.Failure], agent.Handle(SignRequest(key, AgentMessage.RsaSha512)));
        answer = true;
        Assert.Equal(AgentMessage.SignResponse, agent.Handle(SignRequest(key, AgentMessage.RsaSha512))[0]);
        Assert.Equal(2, asked.Count);

        // With Confirm off, an RSA-SHA256 request signs without asking, while flags of 0, which
        // request an ssh-rsa SHA-1 signature, still ask, and here the answer is refused.
        key.Confirm = false;
        Assert.Equal(AgentMessage.SignResponse, agent.Handle(SignRequest(key, AgentMessage.RsaSha256))[0]);
        Assert.Equal(2, asked.Count);
        answer = false;
        Assert.Equal([AgentMessage.Failure], agent.Handle(SignRequest(key, 0)));
        Assert.Equal(3, asked.Count);
    }

    private sealed class Protector : ISecretProtector
    {
        /// <summary>
        /// Reversing the bytes is undone by reversing them again, so the saved file can be read
        /// back as plain text.
        /// </summary>
        public byte[] Protect(byte[] data) => [.. data.Reverse()];
        public byte[] Unprotect(byte[] data) => [.. data.Reverse()];
    }

    [Fact]
    public void LockedKeyUnlocksOnUseAndLocksAgain()
    {
        var path = SshServer.NewKey("ed25519", "pass phrase");
        var clock = new Clock();
        var unlocks = 0;
        var agent = new KeyAgent(_ => true, key => { unlocks++; return key.Open("pass phrase"); });
        var blob = KeyTool.PublicBlob(KeyTool.Open(path, "pass phrase"));
        // The key is built only from its path and public blob, so it starts out locked and depends
        // on the unlock callback given to the agent.
        var key = new AgentKey(path, blob, "locked", false, KeyRetention.Minutes30, clock);
        agent.Add(key);

        byte Sign() => agent.Handle(SignRequest(key, 0))[0];
        Assert.False(key.IsUnlocked);
        Assert.Equal(AgentMessage.SignResponse, Sign());
        Assert.Equal(AgentMessage.SignResponse, Sign());
        // The second signature reuses the key that is already open, so the callback has run only
        // once.
        Assert.Equal(1, unlocks);
        // The clock has not moved, so the full 30-minute retention is still left.
        Assert.Equal(TimeSpan.FromMinutes(30), key.Remaining);

        key.LockNow();
        Assert.False(key.IsUnlocked);
        Assert.Equal(AgentMessage.SignResponse, Sign());
        // LockNow forced a second unlock when the sign at 122 ran, and the key locks again once
        // its 30 minutes have passed.
        clock.Advance(TimeSpan.FromMinutes(30));
        Assert.False(key.IsUnlocked);
        Assert.Equal(2, unlocks);

        // Kept with its retention as a number, then loaded locked again.
        key.Retention = KeyRetention.Hours2;
        var file = Path.Combine(TestData.Folder, Guid.NewGuid() + ".dat");
        var store = new EncryptedList<StoredKey>(file, new Protector());
        store.Save([StoredKey.From(key)]);
        // After Unprotect the stored JSON holds the retention as the number 2 rather than as a
        // name.
        Assert.Contains("\"Retention\":2", Encoding.UTF8.GetString(new Protector().Unprotect(File.ReadAllBytes(file))));
        var loaded = store.Load().Single().Load();
        Assert.Equal(KeyRetention.Hours2, loaded.Retention);
        Assert.False(loaded.IsUnlocked);
        Assert.Equal(key.PublicBlob, loaded.PublicBlob);
    }

    [Fact]
    public void ReleasedKeysAreListedToForwarding()
    {
        var agent = new KeyAgent(_ => true);
        var (one, two) = (SshServer.NewKey("ed25519"), SshServer.NewKey("ed25519"));
        agent.Add(new AgentKey(KeyTool.OpenPlain(one)!, one, false) { Released = true });
        agent.Add(new AgentKey(KeyTool.OpenPlain(two)!, two, false));
        using (new AgentPipeServer(agent, AgentPipeServer.DefaultName))
        {
            // FindReleased looks on the default pipe name, so only the key marked Released should
            // be listed.
            var (_, keys) = AgentClient.FindReleased();
            Assert.Equal([agent.Keys[0].PublicBlob], keys.Select(k => k.Blob));
        }
    }

    /// <summary>The browser's side of a web login: picks the first key, agrees or refuses a site.</summary>
    private sealed class Prompt : IWebLoginPrompt
    {
        public bool Choose = true, Agree = true;
        /// <summary>
        /// Declining to choose returns null, which the host reports as "cancelled".
        /// </summary>
        public AgentKey? ChooseKey(string origin, IReadOnlyList<AgentKey> keys, AgentKey? last) => Choose ? keys[0] : null;
        public bool Connect(string origin, string nameSpace, string message, IReadOnlyList<string> others) => Agree;
    }

    private static JsonElement Ask(object request) =>
        JsonDocument.Parse(Program.HandleMessage(JsonSerializer.SerializeToUtf8Bytes(request))).RootElement;

    [Fact]
    public void WebLoginThroughTheConsoleHostSignsAVerifiableAnswer()
    {
        var agent = new KeyAgent(_ => true);
        var path = SshServer.NewKey("ed25519");
        agent.Add(new AgentKey(KeyTool.OpenPlain(path)!, path, false));
        var prompt = new Prompt();
        var clock = new Clock();
        var sites = new List<WebSite>();
        // Saved sites go through a getter and a setter that swaps in a copy, which lets the test
        // inspect what the login stored.
        agent.WebLogin = new WebLogin(agent, prompt, () => sites, saved => sites = [.. saved], clock);
        const string origin = "https://login.example", space = "login@example", message = "a message of the site 0123";

        using (new AgentPipeServer(agent, AgentPipeServer.DefaultName))
        {
            Assert.Equal(1, Ask(new { op = "status" }).GetProperty("keys").GetInt32());
            var chosen = Ask(new { op = "choose", origin });
            Assert.Equal(agent.Keys[0].Type + " " + Convert.ToBase64String(agent.Keys[0].PublicBlob), chosen.GetProperty("publicKey").GetString());
            // The ticket from "choose" ties this signature to the key chosen for the same origin.
            var signed = Ask(new { op = "sign", origin, ticket = chosen.GetProperty("ticket").GetString(), @namespace = space, message });
            var signature = Path.Combine(TestData.Folder, Guid.NewGuid() + ".sig");
            File.WriteAllText(signature, signed.GetProperty("signature").GetString());
            var signers = Path.Combine(TestData.Folder, Guid.NewGuid() + ".signers");
            File.WriteAllText(signers, "site " + agent.Keys[0].PublicLine + "\n");
            // ssh-keygen checks the signature against the signers file under principal "site" and
            // the same namespace, with the message fed on stdin.
            var verify = new ProcessStartInfo("ssh-keygen", ["-Y", "verify", "-f", signers, "-I", "site", "-n", space, "-s", signature])
                { RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var process = Process.Start(verify)!)
            {
                process.StandardInput.Write(message);
                process.StandardInput.Close();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            // A successful login stores one record holding the origin, the namespace and the
            // fingerprint of the chosen key.
            Assert.Equal([new WebSite(origin, space, agent.Keys[0].Fingerprint)], sites);

            // A ticket is good for three minutes, and once.
            var late = Ask(new { op = "choose", origin }).GetProperty("ticket").GetString();
            // At 3.5 minutes the ticket is past its three-minute limit, so signing reports
            // "expired".
            clock.Advance(TimeSpan.FromMinutes(3.5));
            Assert.Equal("expired", Ask(new { op = "sign", origin, ticket = late, @namespace = space, message }).GetProperty("error").GetString());

            prompt.Agree = false;
            var other = Ask(new { op = "choose", origin }).GetProperty("ticket").GetString();
            // The namespace differs from the one saved for this origin, and the prompt refuses the
            // site, so signing is "cancelled".
            Assert.Equal("cancelled", Ask(new { op = "sign", origin, ticket = other, @namespace = "other@example", message }).GetProperty("error").GetString());
            prompt.Choose = false;
            Assert.Equal("cancelled", Ask(new { op = "choose", origin }).GetProperty("error").GetString());
        }
    }
}
