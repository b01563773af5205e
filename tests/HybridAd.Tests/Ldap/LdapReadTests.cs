/*
 * Reads the domain controller through LdapOnPremDirectory, mostly over the fixture's
 * service-account connection, and checks each read against seeded objects. The reads cover the
 * root DSE, users, containers and children, search and group membership. They also cover raw and
 * binary attributes, sites, forest and trusts, GPOs and their links, and DNS zones and records.
 * Security descriptors, SID names and the rights catalogue are checked last. DNs are built from
 * the fixture's base DN, so the tests follow whatever domain the environment names, and DN
 * comparisons ignore case.
 */
using System.DirectoryServices.Protocols;
using HybridAd.Core.Model;
using HybridAd.Core.Security;

namespace HybridAd.Tests.Ldap;

/// <summary>Each read of IOnPremDirectory against the DC's seeded and provisioned objects, which it only reads.</summary>
public sealed class LdapReadTests(LdapFixture dc) : IClassFixture<LdapFixture>
{
    const StringComparison Ci = StringComparison.OrdinalIgnoreCase;
    string Staff => $"OU=Staff,{dc.BaseDn}";
    string Alice => $"CN=Alice Morgan,{Staff}";

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RootDse_is_read_anonymously_and_the_rest_binds_over_Ldaps_and_StartTls(bool useSsl)
    {
        // With user null nothing is bound, so the root DSE can be read but listing users must
        // throw InvalidOperationException.
        var anonymous = dc.Connect(useSsl, user: null);
        var root = await anonymous.GetRootDseAsync();
        Assert.Equal(dc.BaseDn, root.DefaultNamingContext, ignoreCase: true);
        Assert.Equal($"CN=Configuration,{dc.BaseDn}", root.ConfigurationNamingContext, ignoreCase: true);
        Assert.True(root.DomainFunctionality > 0);
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await anonymous.ListUsersAsync().ToListAsync());

        // The default connection binds as the service account. A listing under the Sales OU
        // returns only the one user there.
        var sales = await dc.Connect(useSsl).ListUsersAsync($"OU=Sales,{Staff}").ToListAsync();
        Assert.Equal("chloe.patel", Assert.Single(sales).SamAccountName);
        // Active Directory sign-in tells refused credentials by this code (an account of no one, so nobody is locked out).
        Assert.Equal(49, (await Assert.ThrowsAsync<LdapException>(() => dc.Connect(useSsl, $"nobody@{dc.DnsDomain}", "wrong").GetRootDseAsync())).ErrorCode);
    }

    [Fact]
    public async Task Users_are_persons_each_with_its_own_guid()
    {
        var users = await dc.Directory.ListUsersAsync().ToListAsync();
        var alice = users.Single(u => u.SamAccountName == "alice.morgan");
        // A set WhenChanged shows that timestamps are parsed.
        Assert.True(alice is { DisplayName: "Alice Morgan", Enabled: true, WhenChanged: not null });
        Assert.Equal($"alice.morgan@{dc.DnsDomain}", alice.UserPrincipalName, ignoreCase: true);
        Assert.Equal(Alice, alice.DistinguishedName, ignoreCase: true);
        Assert.False(users.Single(u => u.SamAccountName == "dan.reid").Enabled);
        // The merged view keys on objectGUID; computers are not users.
        Assert.Equal(users.Count, users.Select(u => u.ObjectGuid).Where(g => g != Guid.Empty).Distinct().Count());
        // Computer account names end in $, so none may appear among users.
        Assert.DoesNotContain(users, u => u.SamAccountName!.EndsWith('$'));
    }

    [Fact]
    public async Task Containers_children_search_member_of_and_group()
    {
        var containers = await dc.Directory.ListContainersAsync().ToListAsync();
        // OUs and plain containers are told apart by Kind.
        Assert.Contains(containers, c => c.DistinguishedName.Equals($"OU=Sales,{Staff}", Ci) && c.Kind == ObjectKind.OrganizationalUnit);
        Assert.Contains(containers, c => c.Name == "Users" && c.Kind == ObjectKind.Container);

        var children = await dc.Directory.ListChildrenAsync(Staff).ToListAsync();
        // Children are one level below Staff and do not include Staff itself.
        Assert.DoesNotContain(children, c => c.DistinguishedName.Equals(Staff, Ci));
        Assert.True(children.Single(c => c.Name == "Alice Morgan") is { Kind: ObjectKind.User, Enabled: true });
        Assert.False(children.Single(c => c.Name == "Dan Reid").Enabled);
        Assert.Equal(ObjectKind.OrganizationalUnit, children.Single(c => c.Name == "Sales").Kind);

        // A partial account-name prefix finds one user, while a blank query returns nothing rather
        // than everything.
        Assert.Equal(Alice, Assert.Single(await dc.Directory.SearchAsync("alice.mor").ToListAsync()).DistinguishedName, ignoreCase: true);
        Assert.Empty(await dc.Directory.SearchAsync(" ").ToListAsync());

        Assert.Contains(await dc.Directory.GetMemberOfAsync(Alice), g => g.Name == "HybridAd Admins" && g.Kind == ObjectKind.Group);
        var readers = await dc.Directory.GetGroupAsync($"CN=HybridAd Readers,OU=Groups,{dc.BaseDn}");
        // The pattern also fails on null, so readers is known to be non-null on the next line.
        Assert.True(readers is { IsSecurity: true, Scope: GroupScope.Global });
        // Sorting the names keeps the check independent of the order the server returns members
        // in.
        Assert.Equal(["Ben Okafor", "Chloe Patel"], readers.Members.Select(m => m.Name).Order());
        // Domain Admins sits in Builtin\Administrators: a group's own memberships come back too.
        var admins = await dc.Directory.GetGroupAsync($"CN=Domain Admins,CN=Users,{dc.BaseDn}");
        Assert.Contains(admins!.MemberOf, g => g.Name == "Administrators");
        // GetGroupAsync gives null for an object that is not a group.
        Assert.Null(await dc.Directory.GetGroupAsync(Alice));
    }

    [Fact]
    public async Task Attributes_and_binary_values()
    {
        var attributes = await dc.Directory.GetAttributesAsync(Alice);
        AttributeValue Get(string name) => attributes!.Single(a => a.Name.Equals(name, Ci));
        Assert.Equal("alice.morgan", Get("sAMAccountName").Values.Single());
        // objectGUID is flagged binary with GUID syntax, yet its Values hold a text form that
        // Guid.Parse accepts below. objectSid likewise renders as S-1-5-21 text.
        Assert.True(Get("objectGUID") is { IsBinary: true, Syntax: "GUID" });
        Assert.StartsWith("S-1-5-21-", Get("objectSid").Values.Single());
        Assert.Equal("Generalized Time", Get("whenCreated").Syntax);
        // An unknown DN yields null rather than an exception.
        Assert.Null(await dc.Directory.GetAttributesAsync($"CN=nobody,{Staff}"));

        var guid = await dc.Directory.GetBinaryValuesAsync(Alice, "objectGUID");
        // The raw bytes, through the Guid byte constructor, and the text value must name the same
        // GUID.
        Assert.Equal(Guid.Parse(Get("objectGUID").Values.Single()), new Guid(Assert.Single(guid)));
        // A text attribute's binary values are its raw bytes, so the UTF-8 of user is one of
        // objectClass's values.
        Assert.Contains("user"u8.ToArray(), await dc.Directory.GetBinaryValuesAsync(Alice, "objectClass"));
        // An attribute the object lacks gives an empty list.
        Assert.Empty(await dc.Directory.GetBinaryValuesAsync(Alice, "jpegPhoto"));
    }

    [Fact]
    public async Task Sites_forest_trusts_and_down_level_name()
    {
        var root = await dc.Directory.GetRootDseAsync();
        // The Sites subtree is found under the configuration partition named by the root DSE.
        // Superset allows kinds beyond the listed ones.
        var sites = await dc.Directory.ListSubtreeAsync($"CN=Sites,{root.ConfigurationNamingContext}").ToListAsync();
        var kinds = sites.Select(s => s.Kind).ToHashSet();
        Assert.Superset(new HashSet<ObjectKind> { ObjectKind.SitesContainer, ObjectKind.Site, ObjectKind.ServersContainer, ObjectKind.Server,
            ObjectKind.NtdsSettings, ObjectKind.SiteSettings, ObjectKind.TransportsContainer, ObjectKind.Transport, ObjectKind.SiteLink,
            ObjectKind.SubnetsContainer }, kinds);

        var forest = await dc.Directory.GetForestInfoAsync();
        Assert.Equal(dc.DnsDomain, forest.ForestRootDns, ignoreCase: true);
        Assert.Contains(dc.DnsDomain, forest.DomainDnsNames, StringComparer.OrdinalIgnoreCase);
        Assert.True(forest.ForestFunctionality > 0);
        // The domain naming master is given as the server's short name, compared ignoring case.
        Assert.Equal("DC01", forest.DomainNamingMaster, ignoreCase: true);
        // A fresh Samba domain trusts nobody.
        Assert.Empty(await dc.Directory.ListTrustsAsync());
        // The down-level name must match the first label of the DNS name.
        Assert.Equal(dc.DnsDomain.Split('.')[0], await dc.Directory.GetNetBiosDomainNameAsync(), ignoreCase: true);
    }

    [Fact]
    public async Task Gpos_links_and_link_targets()
    {
        // The well-known GUID of the Default Domain Policy.
        var defaultDomainPolicy = new Guid("31B2F340-016D-11D2-945F-00C04FB984F9");
        var gpos = await dc.Directory.ListGposAsync();
        Assert.Equal("Default Domain Policy", gpos.Single(g => g.Id == defaultDomainPolicy).DisplayName);
        Assert.Contains(gpos, g => g.DisplayName == "Default Domain Controllers Policy");
        // The domain root's links must include the policy, and the reverse lookup from the GPO
        // must find the domain with its DNS name.
        Assert.Contains(await dc.Directory.GetGpLinksAsync(dc.BaseDn), l => l.GpoId == defaultDomainPolicy);
        Assert.Contains(await dc.Directory.GetGpoLinkTargetsAsync(defaultDomainPolicy),
            t => t.Dn.Equals(dc.BaseDn, Ci) && t.Kind == ObjectKind.Domain && t.Name == dc.DnsDomain);
    }

    [Fact]
    public async Task Dns_zones_and_records()
    {
        var zones = await dc.Directory.ListDnsZonesAsync();
        var zone = zones.Single(z => z.Name.Equals(dc.DnsDomain, Ci));
        // The domain's own zone sits in DomainDnsZones and holds records, while _msdcs sits in
        // ForestDnsZones.
        Assert.True(zone is { Partition: "DomainDnsZones", IsReverse: false, RecordCount: > 0 });
        Assert.Contains(zones, z => z.Name.Equals("_msdcs." + dc.DnsDomain, Ci) && z.Partition == "ForestDnsZones");

        var records = await dc.Directory.ListDnsRecordsAsync(zone.Dn).ToListAsync();
        // SRV data is rendered as bracketed fields followed by the target host with a trailing
        // dot.
        Assert.Contains(records, r => r is { Name: "_ldap._tcp", Type: "SRV" } && r.Data.StartsWith("[0][100][389] dc01."));
        // Both of the SOA's names, as the DC counts them.
        Assert.Contains(records, r => r is { Name: "(same as parent folder)", Type: "SOA" } && r.Data.Contains($"., hostmaster.{dc.DnsDomain}., refresh"));
    }

    [Fact]
    public async Task Security_descriptor_sid_names_and_rights_catalogue()
    {
        // No SACL comes back with the read, and the assertion pins that as a null SaclRaw.
        var sd = SecurityDescriptor.Parse(await dc.Directory.GetSecurityDescriptorAsync(Alice));
        Assert.True(sd is { Owner: not null, Group: not null, SaclRaw: null });
        Assert.NotEmpty(sd.Dacl!);

        // The binary objectSid is turned into text so it can be passed to ResolveSidsAsync.
        var aliceSid = Sid.Read(Assert.Single(await dc.Directory.GetBinaryValuesAsync(Alice, "objectSid")), out _);
        // Four inputs and three names are asserted, in input order: the unparseable entry yields
        // no name.
        var names = await dc.Directory.ResolveSidsAsync([aliceSid, sd.Owner!, "S-1-5-32-544", "not a sid"]);
        Assert.Equal(new SidName(aliceSid, "Alice Morgan", "User"), names[0]);
        // The owner of the user object is expected to be Domain Admins.
        Assert.Equal(("Domain Admins", "Group"), (names[1].Name, names[1].Kind));
        Assert.Equal("Administrators", names[2].Name);
        Assert.Equal(3, names.Count);

        var rights = await dc.Directory.GetRightsCatalogueAsync();
        // By GUID: Samba's display names differ from Windows' ("User Force Change Password" for Reset Password).
        Assert.Contains(rights, r => r.Id == new Guid("00299570-246d-11d0-a768-00aa006e0529") && r.Kind == RightKind.ExtendedRight);
        // Each right kind is checked once: extended right above, then property set, validated
        // write, attribute and class.
        Assert.Contains(rights, r => r.Id == new Guid("77b5b886-944a-11d1-aebd-0000f80367c1") && r.Kind == RightKind.PropertySet);
        Assert.Contains(rights, r => r.Id == new Guid("f3a64788-5306-11d1-a9c5-0000f80367c1") && r.Kind == RightKind.ValidatedWrite);
        Assert.Contains(rights, r => r is { Name: "sAMAccountName", Kind: RightKind.Property });
        Assert.Contains(rights, r => r is { Name: "user", Kind: RightKind.Class });
    }
}
