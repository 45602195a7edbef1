using System.Runtime.CompilerServices;

namespace RalviTec.Tests;

/// <summary>Every test run keeps the program's files in a folder of its own.</summary>
internal static class TestData
{
    public static readonly string Folder = Directory.CreateTempSubdirectory("ralvitec-tests").FullName;

    [ModuleInitializer]
    internal static void Isolate() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
}
