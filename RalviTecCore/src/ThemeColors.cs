/*
 * Holds a theme as five hex colour strings plus a glow flag, and offers a preset table keyed by
 * ThemeChoice. Each init setter checks its value with Rgb.TryParse and falls back to that
 * property's default. The Rgb properties derive display colours from those strings. The background
 * is first pushed toward higher contrast, and accent, text and cursor are then passed through
 * ReadableOn against the background or terminal colour.
 */
using System.Collections.Generic;

namespace RalviTec.Core;

public sealed record ThemeColors
{
	/// <summary>
	/// Neon is a plain default instance, so it takes every field initializer below; the other
	/// presets replace all five colours and keep Glow on.
	/// </summary>
	public static IReadOnlyDictionary<ThemeChoice, ThemeColors> Presets { get; } =
		new Dictionary<ThemeChoice, ThemeColors>
		{
			[ThemeChoice.Neon] = new(),
			[ThemeChoice.Synthwave] = new()
			{
				Accent = "#FF4FD8", Button = "#7A2BE0",
				Background = "#1B1030", Terminal = "#120A22", Text = "#F0E0FF"
			},
			[ThemeChoice.Matrix] = new()
			{
				Accent = "#33FF77", Button = "#0F7A38",
				Background = "#07140C", Terminal = "#030A05", Text = "#7CF5A0"
			},
			[ThemeChoice.Amber] = new()
			{
				Accent = "#FFB020", Button = "#9A5B00",
				Background = "#1A1208", Terminal = "#0E0904", Text = "#FFCE80"
			}
		};

	private readonly string accent = "#22D3F5";
	private readonly string button = "#0B5FE0";
	private readonly string background = "#0D1A24";
	private readonly string terminal = "#080F1A";
	private readonly string text = "#D8E8F2";
	private readonly bool glow = true;

	public string Accent
	{
		get => this.accent;
		init => this.accent = Valid(value, "#22D3F5");
	}

	public string Button
	{
		get => this.button;
		init => this.button = Valid(value, "#0B5FE0");
	}

	public string Background
	{
		get => this.background;
		init => this.background = Valid(value, "#0D1A24");
	}

	public string Terminal
	{
		get => this.terminal;
		init => this.terminal = Valid(value, "#080F1A");
	}

	public string Text
	{
		get => this.text;
		init => this.text = Valid(value, "#D8E8F2");
	}

	public bool Glow
	{
		get => this.glow;
		init => this.glow = value;
	}

	/// <summary>
	/// Stores the Rgb.ToString form of an accepted value, so equal colours get equal strings; input
	/// that fails to parse becomes the given fallback.
	/// </summary>
	private static string Valid(string value, string fallback)
		=> Rgb.TryParse(value, out Rgb c) ? c.ToString() : fallback;

	private static Rgb Parse(string value) => Rgb.TryParse(value, out Rgb c) ? c : default;

	public Rgb BackgroundColor
	{
		get
		{
			Rgb back = Parse(this.Background);
			// The replacement is the opposite of the text colour the background calls for, so
			// mixing toward it moves the background away from its text.
			Rgb replacement = back.TextOn == Rgb.White ? Rgb.Black : Rgb.White;
			// Tries mix weights 0, 0.05 … 0.95 and returns the first that reaches contrast 10 with
			// the text colour; weight 0 keeps the background unchanged if it already qualifies.
			for (int i = 0; i < 20; i++)
			{
				Rgb candidate = back.Mix(replacement, i / 20.0);
				if (candidate.Contrast(back.TextOn) >= 10)
				{
					return candidate;
				}
			}

			return replacement;
		}
	}

	/// <summary>
	/// Judged on the adjusted BackgroundColor, not the raw Background string.
	/// </summary>
	public bool IsDark => this.BackgroundColor.TextOn == Rgb.White;

	public Rgb ButtonColor => Parse(this.Button);

	public Rgb AccentColor => Parse(this.Accent).ReadableOn(this.BackgroundColor, 4.5);

	public Rgb TerminalColor => Parse(this.Terminal);

	public Rgb TextColor => Parse(this.Text).ReadableOn(this.TerminalColor, 4.5);

	public Rgb CursorColor => Parse(this.Accent).ReadableOn(this.TerminalColor, 3);

	public Rgb SelectionColor
	{
		get
		{
			// Tries a 35% mix of cursor into terminal, and drops to 18% when the text would fall
			// below contrast 3 on it.
			Rgb selection = this.TerminalColor.Mix(this.CursorColor, .35);
			return this.TextColor.Contrast(selection) >= 3
				? selection
				: this.TerminalColor.Mix(this.CursorColor, .18);
		}
	}
}
