namespace RalviTec.Core.Updates;

public enum UpdateInterval
{
    /// <summary>
    /// Weekly is 0, so default(UpdateInterval) is weekly, not Never.
    /// </summary>
    Weekly = 0,
    Daily = 1,
    Monthly = 2,
    Never = 3,
}

internal static class UpdatePublicKey
{
    public const string Pem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEuVlzxy7cxOvUyivhAFu3hFGpmp6W\nNP7hagGa/jO/CoyPtMuLW3hPd1RcKaUEY1lEfPOGPZkc8EfsR055jzpMmw==\n-----END PUBLIC KEY-----";
}
