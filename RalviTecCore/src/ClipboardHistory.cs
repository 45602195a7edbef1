using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalviTec.Core;

/// <summary>One copied value, kept together with its line count and a one-line preview.</summary>
public sealed class Clip(string text, long order)
{
	public string Text { get; } = text;
	public long Order { get; } = order;
	/// <summary>
	/// Trailing line breaks don't count, so "a\nb\r\n" gives 2 lines.
	/// </summary>
	public int Lines { get; } = text.AsSpan().TrimEnd("\r\n").Count('\n') + 1;
	public string Preview { get; } = MakePreview(text);

	private static string MakePreview(string text)
	{
		// Leading blank lines are skipped, so the preview shows the first line with text, cut to
		// 120 characters.
		var first = text.AsSpan().TrimStart();
		var end = first.IndexOfAny('\r', '\n');
		if (end >= 0)
			first = first[..end];

		return first[..Math.Min(first.Length, 120)].ToString();
	}
}

/// <summary>The copies the user can paste back: recent first, bounded, never empty lines or duplicates.</summary>
public sealed class ClipboardHistory
{
	private readonly int _maxEntries;
	private readonly long _maxCharacters;
	private long _counter;

	public ObservableCollection<Clip> Entries { get; }

	public ClipboardHistory(int maxEntries = 50, long maxCharacters = 100_000_000)
	{
		_maxEntries = maxEntries;
		_maxCharacters = maxCharacters;
		Entries = [];
	}

	public void Add(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
			return;

		// A repeated copy is taken out and re-added, which moves it to the front with a new Order.
		var duplicate = Entries.FirstOrDefault(c => c.Text == text);
		if (duplicate is not null)
			Entries.Remove(duplicate);

		// The counter rises on every add, so Join can put clips back in copy order.
		Entries.Insert(0, new Clip(text, ++_counter));
		// Count > 1 keeps the newest clip even when it alone exceeds maxCharacters.
		while (Entries.Count > 1 && (Entries.Count > _maxEntries || Entries.Sum(c => (long)c.Text.Length) > _maxCharacters))
			Entries.RemoveAt(Entries.Count - 1);
	}

	/// <summary>Text as it was copied, oldest first; a single clip stays byte for byte what it was.</summary>
	public string Join(IReadOnlyCollection<Clip> clips) => clips.Count == 1
		? clips.First().Text
		: string.Join("\r\n", clips.OrderBy(c => c.Order).Select(c => c.Text.TrimEnd('\r', '\n')));
}
