using System.Security.Cryptography;
using RalviTec.Core;
using RalviTec.Core.Licensing;

namespace RalviTec.Tests;

/// <summary>The licence, the business trial and the free edition's connection limit.</summary>
public class LicensingTests
{
    private static string NewPath() => Path.Combine(TestData.Folder, Guid.NewGuid().ToString("N"));

    [Fact]
    public void ForgedAlteredAndExpiredKeysLeaveTheProgramUnlicensed()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // A key of the test's own signing, which the program's trust roots must not accept.
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var license = new License { Id = LicenseCodec.NewId(), Licensee = "Test", Edition = Editions.Business, Seats = 1, Issued = today };
        var forged = LicenseCodec.Issue(license, forger);

        var path = NewPath();
        var manager = new LicenseManager(path);
        Assert.Equal(LicenseStatus.Invalid, manager.Install(forged).Status);
        Assert.False(File.Exists(path));
        manager.Load();
        Assert.False(manager.IsLicensed);

        // Under the forger's own root the rules still hold: a changed payload fails, an old one expires.
        LicenseResult Check(string key) => LicenseCodec.Verify(key, forger, today);
        Assert.Equal(LicenseStatus.Valid, Check(forged).Status);
        var dot = forged.IndexOf('.');
        Assert.Equal(LicenseStatus.Invalid, Check(forged[..(dot - 2)] + (forged[dot - 2] == 'A' ? 'B' : 'A') + forged[(dot - 1)..]).Status);
        var expired = LicenseCodec.Issue(license with { Expires = today.AddDays(-1) }, forger);
        File.WriteAllText(path, expired);
        Assert.Equal(LicenseStatus.Invalid, manager.Install(forged).Status);
        Assert.Equal(expired, File.ReadAllText(path));
        var expiring = new LicenseManager(path, Check);
        expiring.Load();
        Assert.Equal(LicenseStatus.Expired, expiring.Current!.Status);
        Assert.False(expiring.IsLicensed);
        Assert.Throws<ArgumentException>(() => LicenseCodec.Issue(license with { Edition = Editions.Founders, Expires = today }, forger));
    }

    [Fact]
    public void TrialCountsThirtyDaysFromTheBusinessChoice()
    {
        var day = new DateOnly(2026, 12, 1);
        var path = NewPath();
        var trial = new Trial(path, () => day);
        trial.Load();
        Assert.Null(trial.Usage);
        trial.Choose(UsageKind.Private);
        Assert.False(trial.IsActive);

        trial.Choose(UsageKind.Business);
        day = day.AddDays(10);
        Assert.Equal(20, trial.DaysLeft);
        trial.Choose(UsageKind.Private);
        trial.Choose(UsageKind.Business);
        var reloaded = new Trial(path, () => day.AddDays(20));
        reloaded.Load();
        Assert.Equal(0, reloaded.DaysLeft);
        Assert.True(reloaded.IsExpired);

        var unlicensed = new LicenseManager(NewPath());
        Assert.True(new Entitlements(unlicensed, trial).UnlimitedConnections);
        Assert.False(new Entitlements(unlicensed, reloaded).TeamFeatures);
    }

    [Fact]
    public void FreeEditionHasFiveSlotsAndDisposingFreesOne()
    {
        var slots = new ConnectionSlots(NewPath(), () => false);
        var taken = Enumerable.Range(0, ConnectionSlots.FreeLimit).Select(_ => slots.TryAcquire()).ToList();
        Assert.All(taken, Assert.NotNull);
        Assert.Null(slots.TryAcquire());
        taken[2]!.Dispose();
        using (var again = slots.TryAcquire()) Assert.NotNull(again);
        Assert.NotNull(new ConnectionSlots(NewPath(), () => true).TryAcquire());
        taken.ForEach(t => t?.Dispose());
    }
}
