using System.Security.Cryptography;
using System.Text;
using HybridAd.Core.Licensing;

namespace HybridAd.Tests.Core;

/// <summary>
/// The codec's rules, with a key pair made here and used only here: the app verifies against its
/// baked-in vendor key and is never given this one.
/// </summary>
public sealed class LicenseCodecTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose() => _key.Dispose();

    private static License Key(string id = "L-1", DateTimeOffset? expires = null, int seats = 5, string? upgrades = null) => new()
    {
        Id = id, Customer = "Contoso", Edition = "Pro", Seats = seats, Features = ["writes"], Tools = ["dns"],
        IssuedAt = Now.AddDays(-100), ExpiresAt = expires, Upgrades = upgrades,
    };

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void A_signed_key_verifies_back_to_the_same_licence()
    {
        var signed = Key(expires: Now.AddDays(365)) with { Domains = 3, InstallationId = "inst-1" };
        var back = LicenseCodec.Verify(LicenseCodec.Sign(signed, _key), _key, out var reason);
        Assert.Equal("", reason);
        // Lists compare by reference in a record, so they are checked apart.
        Assert.Equal(signed, back! with { Features = signed.Features, Tools = signed.Tools });
        Assert.Equal(["writes", "dns"], back.Features.Concat(back.Tools!));
    }

    [Theory]
    [InlineData("three parts", "not in the expected format")]
    [InlineData("bad base64", "not in the expected format")]
    [InlineData("signed by another key", "signature does not match")]
    [InlineData("signed null document", "could not be read")]
    public void Verify_refuses_keys_it_cannot_trust(string what, string reason)
    {
        var good = LicenseCodec.Sign(Key(), _key);
        var nullDocument = Encoding.UTF8.GetBytes("null");
        var key = what switch
        {
            "three parts" => good + ".x",
            "bad base64" => good.Split('.')[0] + ".abcde",
            "signed null document" => B64(nullDocument) + "." + B64(_key.SignData(nullDocument, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)),
            _ => good,
        };
        // The vendor key stands for "another key": a key made here never passes the app's own check.
        using var verifier = what == "signed by another key" ? LicenseCodec.ImportPublicKey(VendorKeys.PublicKeyPem) : null;
        Assert.Null(LicenseCodec.Verify(key, verifier ?? _key, out var why));
        Assert.Contains(reason, why);
    }

    [Fact]
    public void Without_a_licence_the_free_edition_runs_capped_and_read_only()
    {
        var none = LicenseCodec.Evaluate(null, null, 1, 1, Now);
        var refused = LicenseCodec.Evaluate(null, "The signature does not match.", 1, 1, Now);
        Assert.Equal((LicenseStatus.None, LicenseStatus.Invalid, "The signature does not match."), (none.Status, refused.Status, refused.Message));
        Assert.All([none, refused], s => Assert.Equal(("Free", true, 15, false), (s.License.Edition, s.IsFree, s.ListCap, s.WritesAllowed)));
    }

    [Theory]
    [InlineData("inst-1", "S-1-5-21-1-2-3", -10, 1, 1, LicenseStatus.Valid, true, "licensed to Contoso")]
    [InlineData("inst-2", null, 100, 1, 1, LicenseStatus.Invalid, false, "issued for installation inst-1")]  // before expiry
    [InlineData("INST-1", "S-1-5-21-9-9-9", double.NaN, 1, 1, LicenseStatus.Invalid, false, "domain with SID S-1-5-21-1-2-3")]
    [InlineData("inst-1", "", double.NaN, 1, 1, LicenseStatus.Valid, true, "")]                  // no domain reported
    [InlineData("inst-1", null, 0, 1, 1, LicenseStatus.Valid, true, "valid until")]              // the expiry instant itself
    [InlineData("inst-1", null, 15, 1, 1, LicenseStatus.Expiring, true, "for 16 more day(s)")]
    [InlineData("inst-1", null, 30, 1, 1, LicenseStatus.Expiring, true, "for 1 more day(s)")]    // the last instant of grace
    [InlineData("inst-1", null, 31, 2, 1, LicenseStatus.Expired, false, "read-only")]             // expiry reported before limits
    [InlineData("inst-1", null, double.NaN, 2, 1, LicenseStatus.OverLimit, false, "2 and 1 are configured")]
    [InlineData("inst-1", null, double.NaN, 1, 2, LicenseStatus.OverLimit, false, "1 and 2 are configured")]
    public void Evaluate_applies_bindings_then_expiry_and_grace_then_limits(string installation, string? domainSids, double daysSinceExpiry,
        int domains, int tenants, LicenseStatus status, bool writes, string message)
    {
        // NaN stands for a key that never expires.
        var key = Key(expires: double.IsNaN(daysSinceExpiry) ? null : Now.AddDays(-daysSinceExpiry)) with { InstallationId = "inst-1", DomainSid = "S-1-5-21-1-2-3" };
        var state = LicenseCodec.Evaluate(key, null, domains, tenants, Now, installation, domainSids?.Split(',', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal((status, writes), (state.Status, state.WritesAllowed));
        Assert.Contains(message, state.Message);
    }

    [Theory]
    [InlineData(null, null, 0, 5, "U-1", "L-1", 0, 5, true)]      // an upgrade with nothing to upgrade
    [InlineData("L-2", null, 0, 5, "U-1", "L-1", 0, 5, true)]     // an upgrade for another licence
    [InlineData("L-1", null, 0, 5, "U-1", "l-1", 0, 5, false)]    // the upgrade of the installed licence
    [InlineData("U-1", "L-1", 0, 5, "U-2", "L-1", 0, 5, false)]   // a second upgrade of the same licence
    [InlineData("L-1", null, 365, 5, "L-1", null, 30, 5, false)]  // the same licence again, even ending sooner
    [InlineData("L-1", null, 365, 5, "L-2", null, 30, 5, true)]   // ends sooner and covers no more
    [InlineData("L-1", null, 365, 5, "L-2", null, 30, 6, false)]  // ends sooner but covers more
    [InlineData("L-1", null, 30, 5, "L-2", null, 365, 5, false)]  // a later term
    [InlineData("L-1", null, 365, 5, "L-2", null, 0, 1, false)]   // never expires, so never older
    public void Replacement_refuses_stray_upgrades_and_older_narrower_keys(string? currentId, string? currentUpgrades, int currentDays, int currentSeats,
        string incomingId, string? incomingUpgrades, int incomingDays, int incomingSeats, bool refused)
    {
        // Zero days stands for a key that never expires.
        DateTimeOffset? Expiry(int days) => days == 0 ? null : Now.AddDays(days);
        var current = currentId is null ? null : Key(currentId, Expiry(currentDays), currentSeats, currentUpgrades);
        var problem = LicenseCodec.ReplacementProblem(current, Key(incomingId, Expiry(incomingDays), incomingSeats, incomingUpgrades));
        Assert.Equal(refused, problem is not null);
    }
}
