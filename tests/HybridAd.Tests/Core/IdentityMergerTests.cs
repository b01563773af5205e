/*
 * Tests how on-premises and cloud users are paired. Each on-premises user tries its 16-byte
 * consistency anchor, then its object GUID bytes, then its UPN without regard to case, against the
 * cloud users not yet taken. Unpaired cloud users follow in their input order. They are marked
 * synced when they carry an immutable id or are sync-enabled, and cloud-only otherwise. Each
 * result carries warnings for weak or doubtful pairings.
 */
using HybridAd.Core.Merge;
using HybridAd.Core.Model;

namespace HybridAd.Tests.Core;

public sealed class IdentityMergerTests
{
    private static DirectoryUser OnPrem(string name, Guid guid, byte[]? anchor = null, string? upn = null)
        => new() { DistinguishedName = $"CN={name},OU=Staff,DC=contoso,DC=com", ObjectGuid = guid, ConsistencyGuid = anchor, UserPrincipalName = upn };

    /// <summary>
    /// The immutable id is the Base64 of the given bytes, and both the anchor and the object GUID
    /// are matched against it.
    /// </summary>
    private static CloudUser Cloud(string id, byte[]? immutable = null, string? upn = null, bool? syncEnabled = null)
        => new() { Id = id, OnPremisesImmutableId = immutable is null ? null : Convert.ToBase64String(immutable), UserPrincipalName = upn, OnPremisesSyncEnabled = syncEnabled };

    [Fact]
    public void Each_user_matches_by_anchor_then_object_guid_then_upn_and_leftovers_follow()
    {
        var anchor = Guid.NewGuid().ToByteArray();
        var shortAnchor = new byte[8];
        Guid g1 = Guid.NewGuid(), g2 = Guid.NewGuid();
        var merged = IdentityMerger.Merge(
        [
            OnPrem("u1", g1, anchor, "one@contoso.com"),       // all three keys match something: the anchor wins
            OnPrem("u2", g2, shortAnchor, "two@contoso.com"),  // an anchor that is not 16 bytes is not tried
            OnPrem("u3", Guid.NewGuid(), upn: "Three@Contoso.com"),
            OnPrem("u4", Guid.NewGuid(), upn: "three@contoso.com"), // its cloud user is already taken
        ],
        [
            Cloud("c-upn3", upn: "three@contoso.com"),
            Cloud("c-g1", g1.ToByteArray(), "one@contoso.com"),
            Cloud("c-anchor", anchor),
            Cloud("c-short", shortAnchor),
            Cloud("c-g2", g2.ToByteArray()),
            Cloud("c-upn2", upn: "two@contoso.com"),
        ]);
        // u2 pairs with c-g2 before its UPN reaches c-upn2. That leaves c-upn2 unpaired with no
        // immutable id, so it is cloud-only. u3 gets one warning for a UPN-only pairing.
        Assert.Equal(
        [
            ("u1", "c-anchor", IdentitySource.Synced, MatchBasis.ConsistencyGuid, 0),
            ("u2", "c-g2", IdentitySource.Synced, MatchBasis.ObjectGuid, 0),
            ("u3", "c-upn3", IdentitySource.Synced, MatchBasis.UserPrincipalName, 1),
            ("u4", null, IdentitySource.OnPremOnly, MatchBasis.None, 0),
            (null, "c-g1", IdentitySource.Synced, MatchBasis.None, 1),      // an immutable id says synced, but no partner
            (null, "c-short", IdentitySource.Synced, MatchBasis.None, 1),
            (null, "c-upn2", IdentitySource.CloudOnly, MatchBasis.None, 0),
        ], merged.Select(m => (m.OnPrem?.Name, m.Cloud?.Id, m.Source, m.MatchBasis, m.Warnings.Count)));
    }

    [Fact]
    public void Warnings_name_a_upn_only_match_a_sync_disabled_partner_and_a_synced_orphan()
    {
        var merged = IdentityMerger.Merge([OnPrem("u", Guid.NewGuid(), upn: "u@contoso.com")],
            [Cloud("c", upn: "U@CONTOSO.COM", syncEnabled: false), Cloud("orphan", syncEnabled: true)]);
        // One pairing can collect several warnings, here in the order UPN-only then sync-disabled.
        Assert.Collection(merged[0].Warnings, w => Assert.Contains("UPN only", w), w => Assert.Contains("not sync-enabled", w));
        Assert.Equal(IdentitySource.Synced, merged[1].Source);
        Assert.Contains("no matching AD object", Assert.Single(merged[1].Warnings));
    }
}
