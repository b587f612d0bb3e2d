/*
 * Tests Meldeza.Licensing's checks on leases and update notices with a P-256 key pair created for
 * the test run and a fixed clock at Unix second 1,000,000. One valid lease and one valid notice
 * are each varied in one or two fields for the refused cases. Leases are signed with
 * LeaseCrypto.Sign, and notices with SignNotice. The last test works on LicenseGuard's static
 * state and on the endpoint file in the output folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Meldeza.Licensing;
using MiRouter.App;

namespace MiRouter.Tests;

public class LicensingTests
{
    private static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string PublicPem = Signer.ExportSubjectPublicKeyInfoPem();
    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_000_000);
    private static readonly Lease Grant = new("HALLEYCUT", "L-1", "device", "nonce", 1_000_000, 1_000_300, 6, 1_100_000, "halley-1m");

    /// <summary>
    /// Verify always gets the device, nonce, clock and product the grant was made for, so any
    /// refusal comes from the lease itself.
    /// </summary>
    private static Lease Verify(SignedLease signed) => LeaseCrypto.Verify(signed, PublicPem, "device", "nonce", Now, "HALLEYCUT");

    private static SignedLease SignNotice(ReleaseNotice notice)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(notice);
        // Signs the exact serialized bytes with SHA-256 ECDSA and Base64-encodes both the payload
        // and the signature.
        return new(Convert.ToBase64String(bytes), Convert.ToBase64String(Signer.SignData(bytes, HashAlgorithmName.SHA256)));
    }

    [Fact]
    public void ASignedLeaseForThisDeviceAndNoncePasses() => Assert.Equal(Grant, Verify(LeaseCrypto.Sign(Grant, Signer)));

    /// <summary>
    /// Against the clock at 1,000,000, these cases include a lease expiring at exactly 1,000,000,
    /// one issued at 1,000,031, one expiring at 1,000,301, one with equal issue and expiry, and a
    /// licence ending at 1,000,299.
    /// </summary>
    public static TheoryData<Lease> RefusedLeases => new()
    {
        Grant with { Product = "MeldezaEditor" }, Grant with { Device = "other" }, Grant with { Nonce = "other" },
        Grant with { Issued = 999_700, Expires = 1_000_000 }, Grant with { Issued = 1_000_031, Expires = 1_000_100 },
        Grant with { Expires = 1_000_301 }, Grant with { Issued = 1_000_020, Expires = 1_000_020 },
        Grant with { LicenseExpires = 1_000_299 },
    };

    [Theory, MemberData(nameof(RefusedLeases))]
    public void EachLeaseRuleRefuses(Lease lease) => Assert.Throws<CryptographicException>(() => Verify(LeaseCrypto.Sign(lease, Signer)));

    [Fact]
    public void AnAlteredOversizedOrForeignLeaseIsRefused()
    {
        var signed = LeaseCrypto.Sign(Grant, Signer);
        var signature = Convert.FromBase64String(signed.Signature);
        // Flipping the lowest bit of the signature's last byte gives a signature that must fail
        // verification.
        signature[^1] ^= 1;
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The cases are a payload changed after signing, a damaged signature, a 4100-character
        // payload, a 260-character signature, and a lease signed by a different key.
        foreach (var bad in new[]
        {
            signed with { Payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(Grant with { Expires = 1_000_200 })) },
            signed with { Signature = Convert.ToBase64String(signature) },
            signed with { Payload = new string('A', 4100) }, signed with { Signature = new string('A', 260) },
            LeaseCrypto.Sign(Grant, other),
        })
            Assert.Throws<CryptographicException>(() => Verify(bad));
    }

    [Fact]
    public void LicenseTimeShowsDaysOnlyWhenThereAreAny()
    {
        // 90061 seconds is one day plus 3661 seconds, which gives "1 d 01:01:01". 86399 is one
        // second short of a day, so no day part appears.
        Assert.Equal("Vencida", LicenseTime.Format(0));
        Assert.Equal("Vencida", LicenseTime.Format(-5));
        Assert.Equal("1 d 01:01:01", LicenseTime.Format(90061));
        Assert.Equal("23:59:59", LicenseTime.Format(86399));
    }

    /// <summary>
    /// Sha256 is 64 hex characters here. The refused cases use 63 characters and a non-hex 'g'.
    /// </summary>
    private static readonly ReleaseNotice Notice = new("HALLEYCUT", "1.2.0", "https://updates.example/halleycut/1.2.0", new string('a', 64));

    [Fact]
    public void ANewerSignedNoticePasses() => Assert.Equal(Notice, Updates.Verify(SignNotice(Notice), PublicPem, "HALLEYCUT", new Version(1, 1, 9)));

    /// <summary>
    /// PageUrl is refused when it uses plain http, a different host, or a user@ part.
    /// </summary>
    public static TheoryData<ReleaseNotice> RefusedNotices => new()
    {
        Notice with { Version = "1.1.9" }, Notice with { Version = "1.0" }, Notice with { Product = "MeldezaEditor" },
        Notice with { PageUrl = "http://updates.example/halleycut" }, Notice with { PageUrl = "https://updates.example.com/halleycut" },
        Notice with { PageUrl = "https://user@updates.example/halleycut" }, Notice with { Sha256 = new string('a', 63) },
        Notice with { Sha256 = new string('g', 64) },
    };

    [Theory, MemberData(nameof(RefusedNotices))]
    public void EachNoticeRuleRefuses(ReleaseNotice notice)
        => Assert.Throws<CryptographicException>(() => Updates.Verify(SignNotice(notice), PublicPem, "HALLEYCUT", new Version(1, 1, 9)));

    [Fact]
    public async Task TheGuardRefusesUntilActivatedAndStopsAtABadEndpoint()
    {
        // LicenseGuard is static, so this test expects that nothing earlier in the run has
        // activated it.
        Assert.False(LicenseGuard.IsValid);
        Assert.Throws<UnauthorizedAccessException>(LicenseGuard.EnsureValid);
        var settings = Path.Combine(AppContext.BaseDirectory, "license-endpoint.json");
        // A plain http endpoint and a host under the reserved .invalid domain must each end
        // activation in IOException without granting a licence.
        foreach (var endpoint in new[] { "http://localhost:5443", "https://licence.invalid" })
        {
            File.WriteAllText(settings, JsonSerializer.Serialize(new { Endpoint = endpoint }));
            await Assert.ThrowsAsync<IOException>(() => LicenseGuard.ActivateAsync("KEY-123456"));
            Assert.False(LicenseGuard.IsValid);
        }
    }
}
