using RalviTec.Core;
using RalviTec.Core.Sessions;
using RalviTec.Core.Ssh;

namespace RalviTec.Tests;

/// <summary>Saved sessions, host input, credentials and known hosts.</summary>
public class SessionTests
{
    private static string NewPath() => Path.Combine(TestData.Folder, Guid.NewGuid() + ".json");

    private sealed class Protector : ISecretProtector
    {
        public byte[] Protect(byte[] data) => [.. data.Select(b => (byte)~b)];
        public byte[] Unprotect(byte[] data) => [.. data.Select(b => (byte)~b)];
    }

    [Fact]
    public void SessionsAreSavedAndLoadedWithFolders()
    {
        var store = new SessionStore(NewPath());
        Assert.Empty(store.Load());
        var a = new SessionProfile { Name = "a", Host = "a.example", Folder = "  Prod\u202E\n " };
        var b = new SessionProfile { Name = "b", Host = "b.example", Port = 2222, User = "me", Folder = "dev", JumpSessionId = a.Id };
        var c = new SessionProfile { Host = "c.example", Folder = " " };
        store.Save([a, b, c]);

        var loaded = store.Load();
        Assert.Equal([a, b, c], loaded.Select(s => s with { Tunnels = null }));
        Assert.Equal(["dev", "Prod"], SessionStore.Folders(loaded));
        Assert.Null(loaded[2].Folder);
        Assert.Equal(("me@b.example:2222", "c.example"), (loaded[1].Address, loaded[2].DisplayName));
    }

    [Theory]
    [InlineData("host", "host", null, null)]
    [InlineData(" root@box:2222 ", "box", "root", 2222)]
    [InlineData("ssh://a@b@host:22/", "host", "a@b", 22)]
    [InlineData("[::1]:2200", "::1", null, 2200)]
    [InlineData("::1", "::1", null, null)]
    [InlineData("box:70000", "box:70000", null, null)]
    [InlineData("box:+22", "box:+22", null, null)]
    [InlineData("@box", "box", null, null)]
    public void HostInputSplitsUserHostAndPort(string text, string host, string? user, int? port) =>
        Assert.Equal((host, user, port), HostInput.Parse(text));

    [Fact]
    public void CredentialsAreSavedFoundAndSynced()
    {
        var store = new CredentialStore(NewPath(), new Protector());
        var login = new Credential { Name = "ops", User = "admin", Password = "pw", KeyFile = "/k" };
        store.Save([login]);
        Assert.Equal(login, store.Find(login.Id));
        Assert.Null(store.Find(Guid.NewGuid()));
        Assert.Null(store.Find(null));

        var linked = new SessionProfile { Host = "h", User = "old", CredentialId = login.Id };
        var gone = new SessionProfile { Host = "g", CredentialId = Guid.NewGuid() };
        var synced = CredentialStore.Sync([linked, gone], store.Load());
        Assert.Equal(("admin", "/k"), (synced[0].User, synced[0].KeyFile));
        Assert.Null(synced[1].CredentialId);

        // A file another account encrypted is set aside, not overwritten.
        var path = NewPath();
        File.WriteAllText(path, "not json");
        var broken = new CredentialStore(path, new Protector());
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => broken.Load());
        broken.Save([login]);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, Path.GetFileName(path) + ".*.bak"));
        Assert.Equal(login, broken.Find(login.Id));
    }

    [Fact]
    public void KnownHostsAreSavedPerHostAndPort()
    {
        var path = NewPath();
        var key = new HostKey("ssh-ed25519", "AAAAC3NzaC1lZDI1NTE5AAAAIOmRZ3RgBbMA0yj+Qu6ewUlq5ZJXqCZuQbKWbYl9UjTy");
        new KnownHosts(path).Trust("Box.Example", 22, key);
        var hosts = new KnownHosts(path);
        Assert.Equal(HostKeyStatus.Trusted, hosts.Check("box.example", 22, key));
        Assert.Equal(HostKeyStatus.Unknown, hosts.Check("box.example", 2222, key));
        Assert.Equal(HostKeyStatus.Changed, hosts.Check("box.example", 22, key with { KeyBase64 = "AAAA" }));
    }
}
