using System.Security.Cryptography;

namespace RalviTec.Core.Licensing;

/// <summary>
/// Holds and persists the licence key. Works without any: the product runs
/// in free mode without one, so this is always soft.
/// </summary>
public sealed class LicenseManager(
    string path,
    Func<string, LicenseResult>? check = null)
{
    /// <summary>
    /// Defaults to the built-in Check. A caller can supply its own verification.
    /// </summary>
    private readonly Func<string, LicenseResult> _check = check ?? Check;

    public LicenseResult? Current { get; private set; }
    /// <summary>
    /// Expired and Invalid both count as unlicensed.
    /// </summary>
    public bool IsLicensed => Current?.Status == LicenseStatus.Valid;

    public void Load() =>
        Current = File.Exists(path) ? _check(File.ReadAllText(path)) : null;

    /// <summary>Validates first, stores only on success — bad input never overwrites a good licence.</summary>
    public LicenseResult Install(string key)
    {
        var result = _check(key);
        if (result.Status == LicenseStatus.Valid)
        {
            // Stored trimmed, and Verify ignores whitespace anyway.
            AppPaths.WriteAtomic(path, key.Trim());
            Current = result;
        }
        return result;
    }

    /// <summary>
    /// The file verifies on its own: the maintainer's public key is fixed in the
    /// product, so no server is asked. A key the paid-licence root rejects is
    /// tried once more as a pool licence, against a separate pool key.
    /// </summary>
    public static LicenseResult Check(string key)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);

        using (var publicKey = ECDsa.Create())
        {
            publicKey.ImportFromPem(
                "-----BEGIN PUBLIC KEY-----\n" +
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEByEBhUi/u5kUzjP5cyabEnPRbWvS\n" +
                "WMova141m3H8zd7Gg4bJ0YmBNf66t6dwkot4sK3zlKK4G/jABMRmtdg5ww==\n" +
                "-----END PUBLIC KEY-----");

            var paid = LicenseCodec.Verify(key, publicKey, today);
            // An Expired paid key is returned as is. Only an Invalid one goes on to the pool
            // check.
            if (paid.Status != LicenseStatus.Invalid)
                return paid;
        }

        using var poolKey = ECDsa.Create();
        poolKey.ImportFromPem(
            "-----BEGIN PUBLIC KEY-----\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEyDQByHOj/87H3jR09swoONjA/3E4\n" +
            "S6NkTfhS1A8741s3D7N6f5YxvvvDyefTjcVFR0BCfJWTiTyss2/7677ftw==\n" +
            "-----END PUBLIC KEY-----");
        return LicenseCodec.VerifyPool(key, poolKey, today);
    }
}
