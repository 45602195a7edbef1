/*
 * Fetches a signed JSON update manifest over HTTPS and keeps the last check date and raw answer in
 * a state file. IsDue reads that file and compares its date against the chosen interval.
 * CheckAsync downloads an answer, verifies and parses it, and saves it with today's date. Cached
 * re-verifies the saved answer without any network access. Verify checks an ECDSA signature with
 * the configured PEM key before Parse deserializes the content and validates every manifest field.
 * Bad signatures, malformed JSON and out-of-range values all surface as HttpRequestException.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace RalviTec.Core.Updates;

public sealed record UpdateInfo(Version Version, Uri Download, long Size, byte[] Sha256);

public sealed class UpdateChecker
{
	/// <summary>
	/// Applies only to Envelope and Manifest; State is written and read with default options on
	/// both sides.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new()
		{ PropertyNameCaseInsensitive = true };

	private string url;
	private string stateFile;
	private HttpMessageHandler? handler;
	private string publicKey;

	public UpdateChecker(
		string url,
		string stateFile,
		HttpMessageHandler? handler = null,
		string publicKey = UpdatePublicKey.Pem)
	{
		this.url = url;
		this.stateFile = stateFile;
		this.handler = handler;
		this.publicKey = publicKey;
	}

	public const string DefaultUrl = "https://updates.vendor.example/ralvitec/latest.json";
	public const string Server = "https://updates.vendor.example/";

	/// <summary>
	/// An empty URL makes IsDue return false and Cached return null.
	/// </summary>
	public bool IsConfigured => this.url.Length > 0;

	private State? LoadState()
	{
		try
		{
			return File.Exists(this.stateFile)
				? JsonSerializer.Deserialize<State>(File.ReadAllText(this.stateFile))
				: null;
		}
		catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	public bool IsDue(UpdateInterval interval, DateOnly today)
	{
		if (!this.IsConfigured || interval == UpdateInterval.Never)
		{
			return false;
		}

		State? state = this.LoadState();
		// A missing or unreadable state file, or a last check dated after today, counts as due.
		if (state == null || state.LastCheck > today)
		{
			return true;
		}

		// Any interval other than Daily, Monthly or Never waits 7 days. Example: Daily with the
		// last check yesterday gives a due date of today, so the result is true.
		DateOnly due = interval switch
		{
			UpdateInterval.Daily => state.LastCheck.AddDays(1),
			UpdateInterval.Monthly => state.LastCheck.AddMonths(1),
			_ => state.LastCheck.AddDays(7)
		};
		return today >= due;
	}

	public async Task<UpdateInfo?> CheckAsync(
		Version current, DateOnly today, CancellationToken ct = default)
	{
		Uri source = new(this.url);
		if (source.Scheme != Uri.UriSchemeHttps)
		{
			throw new HttpRequestException("HTTPS required");
		}

		using HttpClient client = this.handler == null ? new() : new(this.handler, false);
		client.Timeout = TimeSpan.FromSeconds(15);
		// A response body over 64 KiB makes GetStringAsync throw instead of buffering it.
		client.MaxResponseContentBufferSize = 64 * 1024;
		string answer;
		try
		{
			answer = await client.GetStringAsync(source, ct).ConfigureAwait(false);
		}
		catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
		{
			throw new HttpRequestException("Timeout", ex);
		}

		// Parsing comes before the state write, so a rejected answer leaves the previous state and
		// due date untouched.
		UpdateInfo latest = this.Parse(answer, source);
		AppPaths.WriteAtomic(this.stateFile, JsonSerializer.Serialize(new State(today, answer)));
		return Newer(latest, current);
	}

	public UpdateInfo? Cached(Version current)
	{
		string? answer = this.IsConfigured ? this.LoadState()?.Answer : null;
		if (answer == null)
		{
			return null;
		}

		try
		{
			return Newer(this.Parse(answer, new(this.url)), current);
		}
		catch (HttpRequestException)
		{
			return null;
		}
	}

	/// <summary>
	/// Normalize maps missing Build or Revision (-1) to 0. Without it, 1.2 would count as older
	/// than 1.2.0, because -1 &lt; 0.
	/// </summary>
	private static UpdateInfo? Newer(UpdateInfo latest, Version current)
		=> Normalize(latest.Version) > Normalize(current) ? latest : null;

	private static Version Normalize(Version v)
		=> new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

	private UpdateInfo Parse(string answer, Uri source)
	{
		Manifest? manifest;
		try
		{
			// JSON is parsed exclusively after ECDSA accepts the original signed response.
			manifest = JsonSerializer.Deserialize<Manifest>(this.Verify(answer), Json);
		}
		catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException)
		{
			throw new HttpRequestException("Invalid answer", ex);
		}

		Uri? artifact = null;
		// The chain short-circuits in order, so artifact is set before its Scheme and Host are
		// read. The download must use HTTPS on the manifest's host, and its size must lie in 1 to
		// MaxSize. The hash must be exactly 64 hex characters, which decode to 32 bytes.
		bool invalid = !Version.TryParse(manifest?.Version, out Version? remote) ||
			!Uri.TryCreate(manifest!.Download, UriKind.Absolute, out artifact) ||
			artifact.Scheme != Uri.UriSchemeHttps ||
			!artifact.Host.Equals(source.Host, StringComparison.OrdinalIgnoreCase) ||
			UpdateDownloader.FileName(artifact) == null ||
			manifest.Size is <= 0 or > UpdateDownloader.MaxSize ||
			manifest.Sha256 is not { Length: 64 } || !manifest.Sha256.All(Uri.IsHexDigit);
		return invalid
			? throw new HttpRequestException("Invalid answer")
			: new UpdateInfo(remote!, artifact!, manifest.Size, Convert.FromHexString(manifest.Sha256));
	}

	private byte[] Verify(string answer)
	{
		using ECDsa key = ECDsa.Create();
		key.ImportFromPem(this.publicKey.AsSpan());
		Envelope? envelope = JsonSerializer.Deserialize<Envelope>(answer, Json);
		// Both base64 fields are required, and the signature must be DER-encoded over the SHA-256
		// of the exact Content bytes.
		if (envelope?.Content is not { } content || envelope.Signature is not { } signature ||
			!key.VerifyData(content, signature, HashAlgorithmName.SHA256,
				DSASignatureFormat.Rfc3279DerSequence))
		{
			throw new HttpRequestException("Invalid signature");
		}

		return content;
	}

	private sealed record Manifest(string Version, string Download, long Size, string Sha256);
	private sealed record Envelope(byte[] Content, byte[] Signature);
	/// <summary>
	/// Answer keeps the whole signed envelope, so Cached can verify it again.
	/// </summary>
	private sealed record State(DateOnly LastCheck, string? Answer = null);
}
