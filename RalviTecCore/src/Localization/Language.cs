namespace RalviTec.Core.Localization;

/// <summary>A UI language, shown as its own name, never through the catalogue being switched.</summary>
public sealed record Language(string Code, string Name);
