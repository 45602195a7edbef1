namespace RalviTec.Core.Licensing;

/// <summary>
/// Tab limits and team features, derived from the licence and the trial.
/// </summary>
public sealed class Entitlements(LicenseManager license, Trial trial)
{
    /// <summary>Five sessions for now; a licence or an active trial lifts it completely.</summary>
    public bool UnlimitedConnections => license.IsLicensed || trial.IsActive;

    /// <summary>
    /// Business PRO, Founders, LorneBex pool, and an active Business trial.
    /// </summary>
    public bool TeamFeatures =>
        license.IsLicensed
            ? Editions.HasTeamFeatures(license.Current!.License!.Edition)
            : trial.IsActive;
}
