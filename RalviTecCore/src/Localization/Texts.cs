using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace RalviTec.Core.Localization;

/// <summary>
/// Resolves UI strings from the JSON tables embedded per language.
/// </summary>
public static class Texts
{
    /// <summary>
    /// The choice file holds a single language code, stored as plain text.
    /// </summary>
    private static string ChoiceFile =>
        AppPaths.File("language.txt");

    /// <summary>
    /// Every resource whose name starts with this is a language table, and the rest of the name is
    /// its culture code. That code goes to GetCultureInfo when Languages is built, so it must be a
    /// valid culture name.
    /// </summary>
    private const string Prefix = "lang/";
    private static readonly Assembly Assembly = typeof(Texts).Assembly;

    /// <summary>
    /// Null until Use runs, and Get dereferences it, so Initialize or Use has to come first.
    /// </summary>
    private static Dictionary<string, string>? _texts;

    /// <summary>Language name in the language's own words — what the user sees.</summary>
    public static IReadOnlyList<Language> Languages { get; } =
        Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal))
            .Select(n => n.Substring(Prefix.Length))
            .Select(code => (Code: code, Name: CultureInfo.GetCultureInfo(code).NativeName))
            .Select(l => new Language(l.Code, char.ToUpper(l.Name[0]) + l.Name.Substring(1)))
            .OrderBy(l => l.Name)
            .ToList();

    public static string Current { get; private set; } = "";

    /// <summary>Table for a language, read from its embedded resource.</summary>
    public static Dictionary<string, string> Load(string code)
    {
        using var stream = Assembly.GetManifestResourceStream(Prefix + code);
        // A code with no matching resource gives a null stream, and the deserialise call then
        // throws.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream!)!;
    }

    /// <summary>The saved choice if there is one; otherwise the closest match to the UI culture.</summary>
    public static void Initialize()
    {
        var saved = LoadChoice();
        // An unknown or empty saved code comes back from LoadChoice as "", so it falls through to
        // culture matching.
        Use(saved.Length > 0 ? saved : Match(CultureInfo.CurrentUICulture));
    }

    public static void Use(string code)
    {
        _texts = Load(code);
        Current = code;
    }

    /// <summary>
    /// Walks outward from the exact locale through its parents: de-AT before de.
    /// Norwegian maps to Bokmål, Chinese to Simplified Chinese.
    /// </summary>
    public static string Match(CultureInfo culture)
    {
        // The walk stops at the invariant culture, whose name is empty. For example, de-AT is
        // tried, then de, then the walk ends.
        for (var c = culture; c.Name.Length > 0; c = c.Parent)
        {
            var code = c.Name switch { "no" or "nn" => "nb", "zh" => "zh-Hans", var n => n };
            if (Languages.Any(l => l.Code == code)) return code;
        }
        // Used only when no locale in the chain has a table.
        return "en";
    }

    public static string LoadChoice()
    {
        var code = File.Exists(ChoiceFile) ? File.ReadAllText(ChoiceFile).Trim() : "";
        // A hand-edited or stale code that has no table is treated as no choice.
        return Languages.Any(l => l.Code == code) ? code : "";
    }

    public static void SaveChoice(string code) =>
        AppPaths.WriteAtomic(ChoiceFile, code);

    public static string Get(string key, params object[] args)
    {
        // Throws if the key is missing from the table.
        var template = _texts![key];
        // With no arguments the template is returned as is, so literal braces in it are not read
        // as format items.
        return args.Length == 0
            ? template
            : string.Format(CultureInfo.CurrentCulture, template, args);
    }
}
