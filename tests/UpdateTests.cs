/*
 * Runs UpdateChecker and UpdateDownloader against a small HTTPS server on a loopback port. The
 * server answers from an in-memory dictionary under a self-signed certificate. Publish fills it
 * with an installer and a latest.json whose content bytes are signed with an ECDSA P-256 key. The
 * checker gets that key's public PEM and a handler that accepts only this certificate. Tests then
 * swap the served files to check that tampered, short, badly signed and plain-HTTP updates are
 * refused.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using RalviTec.Core.Updates;

namespace RalviTec.Tests;

/// <summary>The update check and download against an HTTPS server of the test's own on loopback.</summary>
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which Root reads back.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _certificate;
    private readonly Dictionary<string, byte[]> _files = [];
    private readonly ECDsa _signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public UpdateTests()
    {
        // The certificate is valid from a day before to a day after now. The PFX round trip yields
        // a certificate whose private key SslStream can use for the server handshake.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        _certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private string Root => $"https://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";

    /// <summary>Answers each GET with the file of that path, or 404.</summary>
    private async Task Serve()
    {
        while (true)
        {
            TcpClient client;
            // The loop ends only when the accept throws ObjectDisposedException, as after Stop in
            // Dispose.
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (ObjectDisposedException) { return; }
            // Each connection runs on its own task, so accepting never waits on a client.
            _ = Task.Run(async () =>
            {
                using (client)
                using (var tls = new SslStream(client.GetStream()))
                {
                    await tls.AuthenticateAsServerAsync(_certificate);
                    var reader = new StreamReader(tls);
                    // The second token of "GET /path HTTP/1.1", without its slash, is the
                    // dictionary key. The header lines are read up to the blank line and ignored.
                    var path = (await reader.ReadLineAsync())!.Split(' ')[1].TrimStart('/');
                    while ((await reader.ReadLineAsync())?.Length > 0) { }
                    var found = _files.TryGetValue(path, out var body);
                    // An unknown path is answered with 404 and an empty body.
                    body ??= [];
                    await tls.WriteAsync(Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                    await tls.WriteAsync(body);
                }
            });
        }
    }

    /// <summary>Trusts this server's certificate alone.</summary>
    private HttpMessageHandler Handler() => new SocketsHttpHandler
    {
        SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, _) => cert?.GetCertHashString() == _certificate.GetCertHashString() },
    };

    private string PublicKey => _signer.ExportSubjectPublicKeyInfoPem();

    private void Publish(string version, byte[] installer, ECDsa? signer = null)
    {
        _files["Setup.exe"] = installer;
        // The manifest names the version, the download URL, the size and the SHA-256 hex of the
        // installer.
        var content = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version, download = Root + "Setup.exe", size = installer.Length, sha256 = Convert.ToHexString(SHA256.HashData(installer)),
        });
        // The exact serialized bytes are signed and sent as content, so the checker verifies the
        // same bytes it then parses.
        var signature = (signer ?? _signer).SignData(content, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        _files["latest.json"] = JsonSerializer.SerializeToUtf8Bytes(new { content, signature });
    }

    /// <summary>
    /// Each checker gets its own state file, so check dates and cached results never carry over
    /// between tests.
    /// </summary>
    private UpdateChecker Checker(string? url = null) =>
        new(url ?? Root + "latest.json", Path.Combine(TestData.Folder, Guid.NewGuid() + ".json"), Handler(), PublicKey);

    [Fact]
    public async Task NewerVersionIsOfferedAndDownloadedWhenItMatches()
    {
        var installer = RandomNumberGenerator.GetBytes(100_000);
        Publish("2.1.0", installer);
        var checker = Checker();
        var today = new DateOnly(2026, 12, 15);
        Assert.True(checker.IsDue(UpdateInterval.Weekly, today));

        // The published 2.1.0 is newer than 2.0, so it is offered. An installed 2.1 gets null.
        var update = await checker.CheckAsync(new Version(2, 0), today);
        Assert.NotNull(update);
        Assert.Equal(new Version(2, 1, 0), update.Version);
        Assert.Null(await checker.CheckAsync(new Version(2, 1), today));
        // Cached answers from the stored result without a request.
        Assert.Equal(update.Version, checker.Cached(new Version(2, 0))?.Version);

        // Counting from the check day: weekly is due after 7 days, not 6; daily after 1; monthly
        // not yet at 30; Never not at all.
        Assert.False(checker.IsDue(UpdateInterval.Weekly, today.AddDays(6)));
        Assert.True(checker.IsDue(UpdateInterval.Weekly, today.AddDays(7)));
        Assert.True(checker.IsDue(UpdateInterval.Daily, today.AddDays(1)));
        Assert.False(checker.IsDue(UpdateInterval.Monthly, today.AddDays(30)));
        Assert.False(checker.IsDue(UpdateInterval.Never, today.AddYears(1)));

        var folder = Path.Combine(TestData.Folder, Guid.NewGuid().ToString("N"));
        await using (var file = await UpdateDownloader.DownloadAsync(update, folder, handler: Handler()))
            Assert.Equal(SHA256.HashData(installer), await SHA256.HashDataAsync(file));

        // The server now hands out other bytes of the same size: nothing is kept.
        _files["Setup.exe"] = RandomNumberGenerator.GetBytes(100_000);
        // Same-size wrong bytes and a half-length body both fail with InvalidDataException, and
        // neither leaves a file in the folder.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateDownloader.DownloadAsync(update, folder, handler: Handler()));
        _files["Setup.exe"] = installer[..50_000];
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateDownloader.DownloadAsync(update, folder, handler: Handler()));
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public async Task BadSignatureAndPlainHttpAreRefused()
    {
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A manifest signed by another key fails with HttpRequestException and leaves nothing
        // cached.
        Publish("3.0", [1, 2, 3], stranger);
        var checker = Checker();
        await Assert.ThrowsAsync<HttpRequestException>(() => checker.CheckAsync(new Version(1, 0), new DateOnly(2026, 12, 15)));
        Assert.Null(checker.Cached(new Version(1, 0)));
        // The same URL over plain http is refused with HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            Checker(Root.Replace("https:", "http:") + "latest.json").CheckAsync(new Version(1, 0), new DateOnly(2026, 12, 15)));
    }

    public void Dispose()
    {
        _listener.Stop();
        _certificate.Dispose();
        _signer.Dispose();
    }
}
