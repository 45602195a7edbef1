namespace RalviTec.Core.Licensing;

/// <summary>
/// The edition is part of the signed payload, so it cannot be upgraded by
/// editing text after the fact.
/// </summary>
public static class Editions
{
    /// <summary>
    /// These exact strings are matched against the edition in signed licences, so changing a value
    /// stops existing licences matching it.
    /// </summary>
    public const string Personal = "Personal";
    public const string Business = "Business";
    public const string BusinessPro = "Business PRO";
    public const string Founders = "Founders Edition";
    public const string LorneBex = "LorneBex.COM Edition";

    public static readonly string[] All = [Personal, Business, BusinessPro, Founders, LorneBex];

    public static bool IsLifetime(string edition) =>
        edition is Founders or LorneBex;

    /// <summary>Team features belong to Business PRO and the lifetime editions.</summary>
    public static bool HasTeamFeatures(string edition) =>
        edition is BusinessPro or Founders or LorneBex;
}
