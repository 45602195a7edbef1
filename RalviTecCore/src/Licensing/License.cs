using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalviTec.Core.Licensing;

/// <summary>
/// The JSON form of this record is the signed payload. A required property missing from an issued
/// key makes deserialisation fail, so that key reads as invalid.
/// </summary>
public sealed record License
{
    public required string Id { get; init; }
    public required string Licensee { get; init; }
    public required string Edition { get; init; }
    public int Seats { get; init; }
    public DateOnly Issued { get; init; }
    public DateOnly? Expires { get; init; }

    /// <summary>
    /// The pool a pool licence belongs to — see <see cref="LicenseCodec.IsPoolLicense"/>.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Pool { get; init; }
}

public sealed record LicenseResult(LicenseStatus Status, License? License);

/// <summary>
/// The whole of the licence logic. No UI, no file, no clock of its own — that
/// is what makes it testable offline.
/// </summary>
public static class LicenseCodec
{
    /// <summary>
    /// Keys without this prefix are rejected before any decoding.
    /// </summary>
    private const string Prefix = "GSH1-";

    public const string PoolLicensee = "LorneBex.COM Learner";

    /// <summary>
    /// Twelve hex characters from the CSPRNG — not a counter. Counting up would let
    /// the *buyer* learn how many licences have ever been issued; a random id
    /// reveals nothing, and twelve characters still practically cannot repeat
    /// (birthday bound).
    /// </summary>
    public static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(6));

    public static string Issue(License license, ECDsa privateKey)
    {
        // Lifetime editions do not carry an expiry. Reject a contradictory
        // licence rather than silently trusting a signed field.
        if (Editions.IsLifetime(license.Edition) && license.Expires is not null)
            throw new ArgumentException($"The {license.Edition} never expires.");
        if (license is { Edition: Editions.LorneBex, Seats: not 1 })
            throw new ArgumentException($"The {Editions.LorneBex} is always for exactly one seat.");

        // The signature covers the prefixed text. Prefix and base64url are ASCII-only, so ASCII
        // here gives the same bytes as UTF-8 in Verify.
        var payload = Prefix + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(license));
        var signature = privateKey.SignData(System.Text.Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256);
        // Key format is GSH1-<payload>.<signature>. Base64url never contains '.', so the first dot
        // is the separator.
        return payload + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>
    /// A pool licence: the pool edition, one seat, no expiry, a licensee name of
    /// at most 200 characters without control characters, and a pool of at most 32.
    /// </summary>
    public static bool IsPoolLicense(License license) =>
        license is
        {
            // A null Pool or Licensee fails the length patterns, so it is not a pool licence.
            Edition: Editions.LorneBex,
            Seats: 1,
            Expires: null,
            Licensee.Length: > 0 and <= 200,
            Pool.Length: > 0 and <= 32,
        }
        && !license.Licensee.Any(char.IsControl);

    /// <summary>Like <see cref="Verify"/>, but anything that is not a pool licence counts as invalid.</summary>
    public static LicenseResult VerifyPool(string key, ECDsa poolKey, DateOnly today)
    {
        var result = Verify(key, poolKey, today);
        // Pool licences carry no expiry, so a result kept here is always Valid.
        return result.License is { } license && IsPoolLicense(license)
            ? result
            : new LicenseResult(LicenseStatus.Invalid, null);
    }

    public static LicenseResult Verify(string key, ECDsa publicKey, DateOnly today)
    {
        var invalid = new LicenseResult(LicenseStatus.Invalid, null);
        // The length cap is checked before whitespace is stripped, which bounds the work done on
        // oversized input.
        if (key.Length > 16 * 1024) return invalid;
        // Whitespace anywhere is dropped, so wrapped or space-padded keys still verify.
        key = new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray());
        var dot = key.IndexOf('.');
        if (!key.StartsWith(Prefix, StringComparison.Ordinal) || dot < 0) return invalid;

        try
        {
            var signature = Base64Url.DecodeFromChars(key.AsSpan(dot + 1));
            // The signature is checked before the payload is parsed, so unsigned JSON never
            // reaches the deserialiser.
            if (!publicKey.VerifyData(System.Text.Encoding.UTF8.GetBytes(key[..dot]), signature, HashAlgorithmName.SHA256))
                return invalid;

            var license = JsonSerializer.Deserialize<License>(Base64Url.DecodeFromChars(key.AsSpan(Prefix.Length, dot - Prefix.Length)));
            if (license is null) return invalid;
            // Expiry is exclusive of today: a licence expiring today is still Valid. An expired
            // licence is still returned with its data.
            return new LicenseResult(license.Expires is { } e && e < today ? LicenseStatus.Expired : LicenseStatus.Valid, license);
        }
        // Malformed base64, JSON or signature all mean an invalid key.
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException)
        {
            return invalid;
        }
    }
}
