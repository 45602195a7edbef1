/*
 * Loads and saves the user's configuration as indented JSON in settings.json, with enums written
 * as names. Load falls back to defaults on a missing file, a null document or malformed JSON, and
 * clamps FontSize into the range of FontSizes; Save does nothing while the shared ReadOnly flag is
 * set.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalviTec.Core.Serial;
using RalviTec.Core.Updates;

namespace RalviTec.Core;

/// <summary>Everything the user has configured, persisted as settings.json.</summary>
/// <remarks>Immutable, with "with" copies. Normalization happens at load, not in the setters.</remarks>
public sealed record AppSettings
{
	private static readonly JsonSerializerOptions Json = new()
	{
		WriteIndented = true,
		IgnoreReadOnlyProperties = true,
		Converters = { new JsonStringEnumConverter() }
	};

	public ThemeChoice Theme { get; init; }
	public ThemeColors CustomTheme { get; init; }
	public int FontSize { get; init; } = 14;
	public UpdateInterval Updates { get; init; }
	public IReadOnlyList<string> OpenFolders { get; init; }
	public IReadOnlyList<string> ClosedFolders { get; init; }
	public IReadOnlyList<string> FoldedSections { get; init; }
	public bool SidebarRight { get; init; }
	public bool SidebarCollapsed { get; init; }
	public double? SidebarWidth { get; init; }
	public IReadOnlyList<string> HiddenShells { get; init; }
	public IReadOnlyDictionary<string, SerialSettings> SerialPorts { get; init; }

	public static IReadOnlyList<int> FontSizes { get; } = [10, 11, 12, 13, 14, 15, 16, 18, 20, 22, 24, 28];

	private static string FilePath => AppPaths.File("settings.json");

	public static AppSettings Load()
	{
		// Only malformed JSON is caught here; a failure to read the file still propagates to the
		// caller.
		try
		{
			var settings = File.Exists(FilePath)
				? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings()
				: new AppSettings();
			// Clamps to the first and last of FontSizes, so 40 becomes 28; a value inside the
			// range but not in the list, such as 17, is kept.
			return settings with { FontSize = Math.Clamp(settings.FontSize, FontSizes[0], FontSizes[^1]) };
		}
		catch (JsonException)
		{
			return new AppSettings();
		}
	}

	public static bool ReadOnly { get; set; }

	public void Save()
	{
		if (!ReadOnly)
			AppPaths.WriteAtomic(FilePath, JsonSerializer.Serialize(this, Json));
	}
}
