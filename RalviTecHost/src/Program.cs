/*
 * Relays length-prefixed messages from standard input to a local agent and writes each reply back
 * to standard output, framed the same way. Main reads a 4-byte length and a body, then passes the
 * body to HandleMessage. HandleMessage calls AgentClient.WebLogin, and on connection-type failures
 * it launches the agent executable once through TryStartAgent and retries. Failures come back to
 * the caller as small JSON error objects, not as exceptions.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using RalviTec.Core.Agent;

internal class Program
{
    private static int Main(string[] args)
    {
        using Stream stdin = Console.OpenStandardInput();
        using Stream stdout = Console.OpenStandardOutput();

        byte[] lenBuf = new byte[4];

        while (true)
        {
            // A short read means input has ended, so the loop stops and the process exits with 0.
            int read = stdin.ReadAtLeast(lenBuf, 4, throwOnEndOfStream: false);
            if (read < 4) break;

            int len = BitConverter.ToInt32(lenBuf);
            // A length outside 1 to 65536 bytes ends the process with exit code 1.
            if (len <= 0 || len > 64 * 1024) return 1;

            byte[] body = new byte[len];
            try { stdin.ReadExactly(body); }
            catch (EndOfStreamException) { return 1; }

            byte[] respBytes = HandleMessage(body);

            // The reply gets the same 4-byte length prefix in machine byte order.
            byte[] frame = [.. BitConverter.GetBytes(respBytes.Length), .. respBytes];
            stdout.Write(frame);
            stdout.Flush();
        }
        return 0;
    }

    // Starts the agent at most once, then keeps retrying until it answers or the deadline passes.
    internal static byte[] HandleMessage(byte[] message)
    {
        bool launched = false;
        var sw = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                var resp = AgentClient.WebLogin(message);
                // A null reply is reported as old_agent.
                return resp ?? "{\"error\":\"old_agent\"}"u8.ToArray();
            }
            catch (TimeoutException) when (sw.Elapsed > TimeSpan.FromMinutes(1))
            {
                // This branch is reached only when a timeout arrives after more than a minute in
                // total. Earlier timeouts go to the retry branch below.
                return "{\"error\":\"cancelled\"}"u8.ToArray();
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or FormatException)
            {
                if (!launched)
                {
                    launched = TryStartAgent();
                    if (!launched) return Encoding.UTF8.GetBytes("{\"error\":\"no_agent\"}");
                }
                // With 300 ms pauses, this gives roughly 50 attempts at most before giving up.
                if (sw.Elapsed > TimeSpan.FromSeconds(15))
                    return Encoding.UTF8.GetBytes("{\"error\":\"no_agent\"}");
                Thread.Sleep(300);
            }
        }
    }

    internal static bool TryStartAgent()
    {
        var agent = Path.Combine(AppContext.BaseDirectory, "RalviTecAgent.exe");
        // A missing executable counts as a failed start, so HandleMessage answers no_agent.
        if (!File.Exists(agent)) return false;
        try
        {
            var psi = new ProcessStartInfo(agent, "--tray") { UseShellExecute = true };
            // The process handle is disposed at once, so the host never waits on the agent.
            Process.Start(psi)?.Dispose();
            return true;
        }
        catch (Win32Exception) { return false; }
    }
}
