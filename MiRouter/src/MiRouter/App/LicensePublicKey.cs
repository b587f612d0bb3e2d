/*
 * Holds a PEM-encoded public key as a constant string; nothing else happens here.
 */
namespace MiRouter.App;

internal static class LicensePublicKey
{
    internal const string Pem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEJ+M2mLsaUxrMme4AQQ7+YlqYqfJn
bxur1JsyeYCZYA3sDmrZNzMpqsPqSU0a+FX4Z6A/1zv/mURh7fDMoJJIug==
-----END PUBLIC KEY-----
""";
}
