namespace RalviTec.Core.Team;

/// <summary>
/// The table's state labels: names that mark a server as off, in maintenance, test or production.
/// </summary>
public static class ServerStates
{
    /// <summary>
    /// Names are lowercase English and German. Each appears under one kind only. "stage" is a Test
    /// label here and also a State header name in ColumnDetector.
    /// </summary>
    private static readonly (StateKind Kind, string[] Names)[] Known =
    [
        (StateKind.Off, ["offline", "off", "inaktiv", "inactive", "disabled", "deaktiviert", "retired",
            "decommissioned", "abgeschaltet", "stillgelegt", "außer betrieb", "archiv", "archived"]),
        (StateKind.Maintenance, ["wartung", "maintenance", "defekt", "broken", "gestört", "störung"]),
        (StateKind.Test, ["test", "testing", "tst", "qa", "qs", "uat", "stage", "staging", "stg", "dev", "devel", "development",
            "entwicklung", "demo", "sandbox", "lab", "labor", "preprod", "pre-prod", "pre-production", "nonprod", "non-prod",
            "int", "integration", "abnahme", "schulung"]),
        (StateKind.Production, ["prod", "prd", "production", "productive", "produktiv", "produktion", "live", "produktivsystem", "wirkbetrieb"]),
    ];

    /// <summary>The kind a label names, compared without case; Other for any label not known.</summary>
    public static StateKind Recognize(string label)
    {
        var name = label.Trim().ToLowerInvariant();
        return Known.FirstOrDefault(k => k.Names.Contains(name)).Kind;
    }
}
