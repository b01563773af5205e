/*
 * Tests gPLink text handling. Parse keeps bracketed LDAP entries whose DN names a policy GUID and
 * whose options are numeric, and numbers them by position. Format writes them back sorted by that
 * order.
 */
using HybridAd.Core.Model;
using HybridAd.Core.Parsing;

namespace HybridAd.Tests.Core;

public sealed class GpLinkParserTests
{
    private static readonly Guid DomainPolicy = Guid.Parse("31B2F340-016D-11D2-945F-00C04FB984F9");
    private static readonly Guid DcPolicy = Guid.Parse("6AC1786C-016F-11D2-945F-00C04FB984F9");
    private const string DomainPolicyDn = "cn={31B2F340-016D-11D2-945F-00C04FB984F9},cn=policies,cn=system,DC=contoso,DC=com";
    private const string DcPolicyDn = "CN={6AC1786C-016F-11D2-945F-00C04FB984F9},CN=Policies,CN=System,DC=contoso,DC=com";

    [Fact]
    public void Parse_numbers_the_kept_entries_in_order_with_their_flags()
    {
        // The middle entry names no GPO and the last has no numeric options: both are skipped.
        var links = GpLinkParser.Parse($"[LDAP://{DomainPolicyDn};0][LDAP://CN=NotAGpo,DC=contoso,DC=com;1][ldap://{DcPolicyDn};3][LDAP://{DomainPolicyDn};x]");
        // Option 0 sets neither flag and 3 sets both disabled and enforced. The DN keeps its
        // original case, and the order counts only kept entries.
        Assert.Equal([new GpLink(DomainPolicy, DomainPolicyDn, 1, false, false), new GpLink(DcPolicy, DcPolicyDn, 2, true, true)], links);
        Assert.Empty(GpLinkParser.Parse(null));
        Assert.Empty(GpLinkParser.Parse("  "));
    }

    [Fact]
    public void Format_writes_links_by_order_with_disabled_as_1_and_enforced_as_2()
    {
        // The links are given out of order, so the output proves the sort: the order-1 link comes
        // first.
        var text = GpLinkParser.Format([new(DcPolicy, DcPolicyDn, 2, true, false), new(DomainPolicy, DomainPolicyDn, 1, false, true)]);
        Assert.Equal($"[LDAP://{DomainPolicyDn};1][LDAP://{DcPolicyDn};2]", text);
        Assert.Equal(text, GpLinkParser.Format(GpLinkParser.Parse(text)));
    }
}
