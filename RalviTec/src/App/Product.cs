using System.IO;
using System.Reflection;

namespace RalviTec.App;

/// <summary>What this build is, and the legal texts that ship with it.</summary>
internal static class Product
{
    private static readonly Assembly Assembly = typeof(Product).Assembly;

    public static Version Version => Assembly.GetName().Version ?? new Version(1, 0);

    /// <summary>The informational version, without the source revision the SDK appends.</summary>
    public static string Build =>
        (Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? Version.ToString(3)).Split('+')[0];

    /// <summary>A legal text shipped beside the program, such as "third_party" for Legal/third_party.txt.</summary>
    public static string LegalText(string name) =>
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Legal", name + ".txt"));
}
