using System.Buffers.Binary;
using System.Linq;
using System.Text;
using RalviTec.Core.Agent;
using RalviTec.Core.Files;
using RalviTec.Core.Keys;

namespace RalviTec.Core.Ssh;

/// <summary>Serves the agent keys the server asks for over one forwarded connection.</summary>
internal sealed class AgentForwarding(
    ForwardedKey? own,
    Func<IReadOnlyList<ForwardedKey>> released,
    bool confirm,
    ForwardPrompt? prompt,
    CancellationToken connection = default)
{
    // Bounds how many agent streams one connection may hold open at once.
    private const int MaxStreams = 32;
    // The keys that may be forwarded change while we wait for an answer, so a refusal is never
    // final: it takes a few times over before waiting stops being worth it.
    private const int MaxRefusals = 3;
    /// <summary>
    /// Counts prompts cut short by a closing connection, in a row. Any real answer resets it, so
    /// only a streak of closings stops the prompting.
    /// </summary>
    private const int MaxCancelled = 5;
    private readonly SemaphoreSlim _asking = new(1);
    /// <summary>
    /// Fingerprints allowed for the whole connection. It is read and changed only while holding
    /// _asking.
    /// </summary>
    private readonly HashSet<string> _allowed = new();
    /// <summary>
    /// Volatile because it is read before taking _asking, to tell whether a refusal happened while
    /// this request waited.
    /// </summary>
    private volatile int _refusals;
    private int _cancelled;
    private int _streams;

    public AgentStream Accept()
    {
        // Claiming the slot and checking it is one atomic step. Going over the limit undoes the
        // claim, so a refused stream never holds a slot.
        if (Interlocked.Increment(ref _streams) <= MaxStreams)
            return new AgentStream(HandleAsync, released: () => Interlocked.Decrement(ref _streams), connection);
        Interlocked.Decrement(ref _streams);
        return AgentStream.Refused;
    }

    internal async Task<byte[]> HandleAsync(byte[] request, CancellationToken ct)
    {
        // The identities request lists the keys that may be forwarded; the client picks its blob
        // from them.
        if (request[0] == AgentMessage.RequestIdentities)
        {
            var keys = await Blocking.Run(FindKeys).ConfigureAwait(false);
            var answer = new WireWriter(AgentMessage.Identities).UInt32((uint)keys.Count);
            foreach (var k in keys) answer.Bytes(k.Blob).Bytes(Encoding.UTF8.GetBytes(k.Name));
            return answer.ToArray();
        }
        // An unknown key or a refused prompt both get a one-byte failure reply. The request itself
        // never reaches the key.
        if (await FindAsync(request).ConfigureAwait(false) is not var (key, data) ||
            !await IsAllowedAsync(key, data, ct).ConfigureAwait(false))
            return [AgentMessage.Failure];
        // Signing may block, so it runs on its own thread.
        return await Blocking.Run(() => key.Handle(request)).ConfigureAwait(false);
    }

    /// <summary>Every released key to offer, our own deployed one first.</summary>
    internal List<ForwardedKey> FindKeys() =>
        (own == null ? Array.Empty<ForwardedKey>() : new[] { own }).Concat(released().Where(k => own == null || !k.Blob.AsSpan().SequenceEqual(own.Blob))).ToList();

    // Only the blob the identity request chose may answer a signing request, which is what keeps
    // one ssh process from using our key under another connection's name.
    private async Task<(ForwardedKey, byte[])?> FindAsync(byte[] request)
    {
        var (blob, data) = SignData(request);
        var key = own != null && own.Blob.AsSpan().SequenceEqual(blob)
            ? own
            : (await Blocking.Run(released).ConfigureAwait(false)).FirstOrDefault(k => k.Blob.AsSpan().SequenceEqual(blob));
        return key is null ? null : (key, data);
    }

    private async Task<bool> IsAllowedAsync(ForwardedKey key, byte[] data, CancellationToken ct)
    {
        if (!confirm) return true;
        var fingerprint = KeyTool.Fingerprint(key.Blob);
        // Snapshot taken before waiting in line. If any refusal lands meanwhile, this request is
        // refused without showing another prompt.
        var seen = _refusals;
        await _asking.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_allowed.Contains(fingerprint)) return true;
            // Another request has been refused since, or waiting has stopped paying off: refusing
            // costs nothing, showing the prompt again would freeze the requesting side each time.
            if (prompt == null || _refusals != seen || seen >= MaxRefusals || _cancelled >= MaxCancelled)
                return false;
            ForwardAnswer answer;
            // A cancelled prompt counts as a refusal. A closing connection is then counted apart,
            // below.
            try { answer = await prompt(new ForwardQuestion(SshRoute.CleanPrompt(key.Name), fingerprint, LoginUser(data)), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { answer = ForwardAnswer.Refuse; }
            // A connection that is closing cancels the prompt; that counts apart from refusals.
            if (ct.IsCancellationRequested) { _cancelled++; return false; }
            _cancelled = 0;
            if (answer == ForwardAnswer.Connection) _allowed.Add(fingerprint);
            if (answer == ForwardAnswer.Refuse) _refusals++;
            return answer != ForwardAnswer.Refuse;
        }
        finally { _asking.Release(); }
    }

    /// <summary>The login the requesting program opened, the only part of it the user gets to read.</summary>
    internal static string? LoginUser(byte[] data)
    {
        try
        {
            // Skip the first string, a 4-byte length plus its bytes. The byte after it must be 50,
            // or there is no login to show.
            var start = 4 + new WireReader(data).Bytes().Length;
            if (start >= data.Length || data[start] != 50) return null;
            var reader = new WireReader(data.AsSpan(start + 1));
            // Control characters and direction marks are dropped and the name is capped at 100
            // characters, so it cannot rearrange the prompt text.
            var username = string.Concat(Encoding.UTF8.GetString(reader.Bytes()).Where(c => !char.IsControl(c) && !LocalName.IsDirectionMark(c)).Take(100));
            // The name is shown only when the service that follows is "ssh-connection".
            return Encoding.UTF8.GetString(reader.Bytes()) == "ssh-connection" ? username : null;
        }
        catch (FormatException) { return null; }
    }

    /// <returns>the key blob the request signs for, and its signed data unchanged</returns>
    internal static (byte[] Blob, byte[] Data) SignData(byte[] request)
    {
        // Skips the message type byte. AgentStream never passes an empty message, so that byte is
        // always there.
        var reader = new WireReader(request.AsSpan()[1..]);
        return (reader.Bytes(), reader.Bytes());
    }
}
