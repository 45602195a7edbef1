using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace RalviTec.Core.Agent;

/// <summary>
/// Answers the "web-login@fenreno.net" agent extension. A browser first asks which key to
/// use for its origin, then asks for an SSH signature over a message in a namespace.
///
/// The request travels as a JSON object; so does the reply:
///
///   {"op":"choose","origin":"https://example.com"} -> {"ticket":"…","publicKey":"…","name":"…"}
///                                                        or {"error":"cancelled"}
///   {"op":"sign","origin":"…","ticket":"…","namespace":"…","message":"…"}
///                                                  -> {"signature":"…"}
///                                                     or {"error":"expired"}
///   {"op":"status"}                                -> {"ok":true,"keys":…}
///
/// The ticket binds key and origin between the question and the signature, once, for a
/// limited time.
/// </summary>
public sealed partial class WebLogin
{
    // How long a ticket handed out by choose stays good for sign.
    private static readonly TimeSpan Validity = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Cap on outstanding tickets; once this many unexpired ones are held, choose answers "busy"
    /// and the user's pick is dropped.
    /// </summary>
    private const int MaxTickets = 20;

    /// <summary>
    /// CamelCase binds the lowercase JSON fields ("op", "origin", …) to Request, and a null member
    /// is left out of a reply.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private KeyAgent _agent;
    private IWebLoginPrompt _prompt;
    private Func<IReadOnlyList<WebSite>> _load;
    private Action<IReadOnlyList<WebSite>> _save;

    public WebLogin(
        KeyAgent agent,
        IWebLoginPrompt prompt,
        Func<IReadOnlyList<WebSite>> load,
        Action<IReadOnlyList<WebSite>> save,
        TimeProvider? clock = null)
    {
        this._agent = agent;
        this._prompt = prompt;
        this._load = load;
        this._save = save;
        // Expiry reads time only through this clock, so a TimeProvider can replace the system one.
        this._clock = clock ?? TimeProvider.System;
    }

    // One ask at a time, however many sessions run this, and each ticket to
    // one answer.
    private readonly TimeProvider _clock;
    private readonly Dictionary<string, Ticket> _tickets = [];
    /// <summary>
    /// Callers use Wait(0), which never blocks: a second ask gets "busy" at once rather than
    /// queuing behind an open dialog.
    /// </summary>
    private readonly SemaphoreSlim _asking = new(1);

    /// <summary>Answers one web-login request. Thread-safe.</summary>
    public string Handle(ReadOnlySpan<byte> json)
    {
        object? reply;
        try
        {
            // A JSON "null" deserializes to null and falls to the last arm. Sign does not check
            // the origin's form; it must equal the one bound to the ticket.
            reply = JsonSerializer.Deserialize<Request>(json, Json) switch
            {
                { Op: "choose", Origin: { } choose } when IsValidOrigin(choose) => this.Choose(choose),
                { Op: "sign", Origin: { } origin, Ticket: { } ticket, Namespace: { } space, Message: { } message }
                    when IsValidNamespace(space) && IsValidMessage(message) => Sign(origin, ticket, space, message),
                { Op: "status" } => new { ok = true, keys = this._agent.Keys.Count },
                _ => Error("bad_request"),
            };
        }
        catch (JsonException) { reply = Error("bad_request"); }
        return JsonSerializer.Serialize(reply, Json);
    }

    private static object Error(string code) => new { error = code };

    /// <summary>An https origin with no path, query, fragment or user part; or a loopback
    /// http one. Loopback means the host literally, not what DNS maps it to.</summary>
    internal static bool IsValidOrigin(string origin)
    {
        // Non-ASCII input is refused, so the string compared below is the one Uri parsed.
        if (origin.Length > 300 || !origin.All(char.IsAscii)
            || !Uri.TryCreate(origin, UriKind.Absolute, out Uri? uri)) return false;
        if (uri.GetLeftPart(UriPartial.Authority) != origin) return false;
        if (uri.UserInfo.Length > 0) return false;
        return uri.Scheme == Uri.UriSchemeHttps
            || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
    }

    // Letters, digits, '.', '_', '@' and '-', starting with a letter or digit.
    // "git" and "file" are refused: those namespaces belong to other signatures.
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._@-]{0,63}\z")]
    private static partial Regex NamespacePattern();
    /// <summary>
    /// Compared ignoring case, so "Git" is refused too.
    /// </summary>
    private static readonly string[] Reserved = ["git", "file"];
    /// <summary>
    /// One leading letter or digit plus up to 63 more gives 1 to 64 characters.
    /// </summary>
    internal static bool IsValidNamespace(string text)
        => NamespacePattern().IsMatch(text) && !Reserved.Contains(text, StringComparer.OrdinalIgnoreCase);

    /// <summary>Printable ASCII only, 16 to 1024 characters.</summary>
    internal static bool IsValidMessage(string text)
        => text.Length is >= 16 and <= 1024 && text.All(static c => c is >= ' ' and <= '~');

    private object Choose(string origin)
    {
        IReadOnlyList<AgentKey> keys = this._agent.Keys;
        // Checked before taking the prompt slot, so no dialog opens when there is nothing to pick.
        if (keys.Count == 0) return Error("no_keys");
        if (!this._asking.Wait(0)) return Error("busy");
        try
        {
            // The site's last key is offered first.
            string? last = this._load().LastOrDefault(s => s.Origin == origin)?.Fingerprint;
            AgentKey? key = this._prompt.ChooseKey(
                origin, keys, keys.FirstOrDefault(k => k.Fingerprint == last));
            if (key is null) return Error("cancelled");
            // 32 random bytes give 64 uppercase hex characters.
            string ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            lock (this._tickets)
            {
                // Questions not answered within the window expire with it.
                foreach (string expired in this._tickets
                            .Where(t => this.IsExpired(t.Value)).Select(t => t.Key).ToList())
                    this._tickets.Remove(expired);
                // Counted after the purge, so only live tickets fill the cap.
                if (this._tickets.Count >= MaxTickets) return Error("busy");
                this._tickets[ticket] = new Ticket(origin, key, this._clock.GetTimestamp());
            }
            // Public key in the "type base64" form of an OpenSSH key line.
            return new { ticket, publicKey = key.Type + " " + Convert.ToBase64String(key.PublicBlob), name = key.Name };
        }
        finally { this._asking.Release(); }
    }

    /// <summary>
    /// Strictly more than three minutes since choose.
    /// </summary>
    private bool IsExpired(Ticket ticket) => this._clock.GetElapsedTime(ticket.Created) > Validity;

    private object Sign(string origin, string id, string nameSpace, string message)
    {
        Ticket? ticket;
        // Removed before any check, so a failing sign request still uses up its ticket.
        lock (this._tickets) this._tickets.Remove(id, out ticket);
        // A ticket is used once, only for the origin it was issued to, and only while
        // the chosen key is still held.
        if (ticket is null || this.IsExpired(ticket)
            || ticket.Origin != origin
            || !this._agent.Keys.Contains(ticket.Key)) return Error("expired");
        // The ticket is already gone here, so after "busy" the browser has to call choose again.
        if (!this._asking.Wait(0)) return Error("busy");
        try
        {
            // Other origins already using this namespace are shown to the user when asking.
            IReadOnlyList<WebSite> known = this._load();
            // A new origin and namespace pair is confirmed by the user before signing.
            if (!known.Any(s => s.Origin == origin && s.Namespace == nameSpace)
                && !this._prompt.Connect(
                    origin, nameSpace, message,
                    [.. known.Where(s => s.Namespace == nameSpace).Select(s => s.Origin).Distinct()]))
                return Error("cancelled");
            // Signs the SSH signature preimage for this namespace; null means the agent declined.
            byte[]? signature = this._agent.SignConfirmed(
                ticket.Key, SshSignature.DataToSign(nameSpace, Encoding.ASCII.GetBytes(message)));
            if (signature is null) return Error("refused");
            // A site is recorded only now: a connection the user refused never becomes one.
            WebSite site = new(origin, nameSpace, ticket.Key.Fingerprint);
            // Nothing is saved when the pair is already last; otherwise any older entry for it,
            // possibly with another key, is dropped and the site appended, so the list ends with
            // the latest use, which Choose reads.
            if (!known.Contains(site) || known[^1] != site)
                this._save([.. known.Where(s => s.Origin != origin || s.Namespace != nameSpace), site]);
            return new { signature = SshSignature.Armor(ticket.Key.PublicBlob, nameSpace, signature) };
        }
        finally { this._asking.Release(); }
    }

    // Bound at choose so a sign request answers the question it was issued for, carrying the
    // user's actual choice.
    private sealed record Ticket(string Origin, AgentKey Key, long Created);

    /// <summary>
    /// Every field is nullable, so a missing one fails the patterns in Handle and yields
    /// "bad_request".
    /// </summary>
    private sealed record Request(
        string? Op,
        string? Origin,
        string? Namespace,
        string? Message,
        string? Ticket);
}

/// <summary>The user-facing side of a web login: picking a key and confirming a new site.</summary>
public interface IWebLoginPrompt
{
    /// <summary>
    /// Null means the user cancelled; last is null when no saved key is still held.
    /// </summary>
    AgentKey? ChooseKey(string origin, IReadOnlyList<AgentKey> keys, AgentKey? last);

    /// <summary>
    /// False means the user refused; others lists origins already signed for in this namespace.
    /// </summary>
    bool Connect(string origin, string nameSpace, string message, IReadOnlyList<string> others);
}
