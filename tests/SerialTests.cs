using System.Diagnostics;
using System.Text;
using RalviTec.Core.Serial;

namespace RalviTec.Tests;

/// <summary>A serial connection over a pair of pseudo terminals that socat joins.</summary>
public sealed class SerialTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("ralvitec-serial").FullName;
    private readonly Process _socat;

    public SerialTests()
    {
        _socat = Process.Start(new ProcessStartInfo("socat",
            [$"pty,raw,echo=0,link={_folder}/a", $"pty,raw,echo=0,link={_folder}/b"]) { RedirectStandardError = true })!;
        for (var wait = Stopwatch.StartNew(); !(File.Exists(Device) && File.Exists(Other)); Thread.Sleep(50))
            Assert.True(wait.Elapsed < TimeSpan.FromSeconds(10), "socat made no pty pair");
    }

    private string Device => Path.Combine(_folder, "a");
    private string Other => Path.Combine(_folder, "b");

    [Fact]
    public async Task BytesGoBothWaysWithTheLineDelayAndALostPortIsReported()
    {
        using var serial = new SerialConnection { ControlLines = false };
        var received = new StringBuilder();
        var closed = new TaskCompletionSource<Exception?>();
        serial.DataReceived += data => { lock (received) received.Append(Encoding.ASCII.GetString(data.Span)); };
        serial.Closed += error => closed.TrySetResult(error);
        serial.Open(Device, new SerialSettings { Speed = 115200, LineDelay = 250 });

        await using var other = new FileStream(Other, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, false);
        other.Write("from device\r\n"u8);
        other.Flush();
        for (var wait = Stopwatch.StartNew(); !received.ToString().Contains("from device"); await Task.Delay(20))
            Assert.True(wait.Elapsed < TimeSpan.FromSeconds(10), "nothing arrived");

        var timer = Stopwatch.StartNew();
        serial.Send("one\rtwo\r"u8.ToArray());
        serial.SendBreak();
        serial.Send("three"u8.ToArray());
        var read = new byte[13];
        await other.ReadExactlyAsync(read);
        Assert.Equal("one\rtwo\rthree", Encoding.ASCII.GetString(read));
        Assert.True(timer.ElapsedMilliseconds >= 500 + 500, $"line delays and the break took {timer.ElapsedMilliseconds} ms");

        _socat.Kill();
        var lost = await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.NotNull(lost);
    }

    public void Dispose()
    {
        if (!_socat.HasExited) _socat.Kill();
        _socat.Dispose();
    }
}
