using System.Globalization;

namespace RalviTec.Core;

/// <summary>One colour, by value, free of any UI type.</summary>
public readonly record struct Rgb(byte R, byte G, byte B)
{
	public static Rgb White { get; } = new(255, 255, 255);
	public static Rgb Black { get; } = new(0, 0, 0);

	public static bool TryParse(string text, out Rgb color)
	{
		var hex = (text ?? "").Trim().TrimStart('#');
		// Takes exactly six hex digits, with an optional '#'; "#FFF" and null give false.
		var ok = hex.Length == 6 & int.TryParse(hex, NumberStyles.AllowHexSpecifier,
			CultureInfo.InvariantCulture, out var value);
		color = ok ? new Rgb((byte)(value >> 16), (byte)(value >> 8), (byte)value) : default;
		return ok;
	}

	public override string ToString() => $"#{R:X2}{G:X2}{B:X2}";

	/// <summary>How bright the eye judges it: 0 black, 1 white.</summary>
	public double Luminance
	{
		get
		{
			static double Linear(byte v)
			{
				var channel = v / 255.0;
				// sRGB transfer curve: small values are linear, larger ones follow the 2.4 power.
				return channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
			}

			// The weights add up to 1, so white gives exactly 1.
			return 0.2126 * Linear(R) + 0.7152 * Linear(G) + 0.0722 * Linear(B);
		}
	}

	/// <summary>WCAG contrast ratio against another colour: 21 is black on white.</summary>
	public double Contrast(Rgb other)
	{
		var a = Luminance;
		var b = other.Luminance;
		// Equal colours give 1, and black on white gives 1.05 / 0.05 = 21.
		return (Math.Max(a, b) + .05) / (Math.Min(a, b) + .05);
	}

	public Rgb Mix(Rgb other, double amount)
	{
		byte Part(byte a, byte b) => (byte)Math.Round(a + (b - a) * amount);
		return new(Part(R, other.R), Part(G, other.G), Part(B, other.B));
	}

	/// <summary>Black or white, whichever reads better on this.</summary>
	public Rgb TextOn => Contrast(White) >= Contrast(Black) ? White : Black;

	/// <summary>This colour, moved toward black or white until it reaches the given contrast on the background.</summary>
	public Rgb ReadableOn(Rgb background, double contrast)
	{
		var target = background.TextOn;

		// This tries blends from 0% to 95% in 5% steps. If none reaches the contrast, it returns
		// pure black or white.
		for (var step = 0; step < 20; step++)
		{
			var candidate = Mix(target, step / 20.0);
			if (candidate.Contrast(background) >= contrast)
				return candidate;
		}

		return target;
	}

	/// <summary>Hue 0 to 360, saturation and value 0 to 1.</summary>
	public (double H, double S, double V) ToHsv()
	{
		var r = R / 255.0;
		var g = G / 255.0;
		var b = B / 255.0;
		var max = Math.Max(r, Math.Max(g, b));
		var span = max - Math.Min(r, Math.Min(g, b));
		var h = span == 0 ? 0
			: max == r ? (g - b) / span
			: max == g ? 2 + (b - r) / span : 4 + (r - g) / span;

		// Hues below red wrap round, so (255, 0, 128) gives -30.1 and then 329.9.
		return (((h * 60) % 360 + 360) % 360, max == 0 ? 0 : span / max, max);
	}

	public static Rgb FromHsv(double h, double s, double v)
	{
		byte Part(int n)
		{
			// h = 120, s = v = 1 gives k = 1, 5 and 3 for R, G and B, which is pure green (0, 255,
			// 0).
			var k = (n + h / 60) % 6;
			return (byte)Math.Round(255 * (v - v * s * Math.Clamp(Math.Min(k, 4 - k), 0, 1)));
		}

		return new Rgb(Part(5), Part(3), Part(1));
	}
}
