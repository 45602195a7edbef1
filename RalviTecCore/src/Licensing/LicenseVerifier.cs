namespace RalviTec.Core.Licensing;

internal static class LicensePublicKey
{
    /// <summary>
    /// Each PEM is one constant with its line breaks written as \n.
    /// </summary>
    public const string Pem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEByEBhUi/u5kUzjP5cyabEnPRbWvS\nWMova141m3H8zd7Gg4bJ0YmBNf66t6dwkot4sK3zlKK4G/jABMRmtdg5ww==\n-----END PUBLIC KEY-----";

    public const string PoolPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEyDQByHOj/87H3jR09swoONjA/3E4\nS6NkTfhS1A8741s3D7N6f5YxvvvDyefTjcVFR0BCfJWTiTyss2/7677ftw==\n-----END PUBLIC KEY-----";
}

/// <summary>
/// Explicit numbers keep each status's value fixed if members move.
/// </summary>
public enum LicenseStatus
{
    Valid = 0,
    Expired = 1,
    Invalid = 2,
}

public enum UsageKind
{
    Private = 0,
    Business = 1,
}
