using System.Security.Cryptography.X509Certificates;
using System.Text;
using HybridAd.Core.Fakes;
using HybridAd.Core.Model;
using HybridAd.Core.Security;
using HybridAd.Core.Write;

namespace HybridAd.Tests.Core;

/// <summary>
/// The demo directory's reads, and its writes called directly: in the app the writes sit behind the
/// licence gate, so they are tried here on the class itself.
/// </summary>
public sealed class DemoOnPremDirectoryTests
{
    private const string Domain = "DC=contoso,DC=com";
    private const string Root = "OU=Contoso," + Domain;
    private const string Sites = "CN=Sites,CN=Configuration," + Domain;
    private const string Alice = "CN=Alice Morgan,OU=Staff," + Root;
    private const string Dan = "CN=Dan Reid,OU=Staff," + Root;
    private const string Finance = "CN=Finance Team,OU=Groups," + Root;
    private const string ZoneDn = "DC=contoso.com,CN=MicrosoftDNS,DC=DomainDnsZones," + Domain;
    private const string DomainSid = "S-1-5-21-1004336348-1177238915-682003330";
    private static readonly Guid StaffPolicy = Guid.Parse("8F3D2A10-5B6C-4E7F-9A1B-2C3D4E5F6A7B");

    // The same seed file the web part ships, linked into the test output by the project file.
    private static DemoOnPremDirectory NewDemo() => new(Path.Combine(AppContext.BaseDirectory, "seed-users.json"));

    /// <summary>
    /// Lists every user on each call; Single throws if the logon name is missing or appears twice.
    /// </summary>
    private static async Task<DirectoryUser> User(DemoOnPremDirectory d, string sam)
        => (await d.ListUsersAsync().ToListAsync()).Single(u => u.SamAccountName == sam);

    [Fact]
    public async Task Users_are_read_from_the_seed_file_into_their_ous()
    {
        var d = NewDemo();
        Assert.Equal(Domain, (await d.GetRootDseAsync()).DefaultNamingContext);
        var all = await d.ListUsersAsync().ToListAsync();
        // Administrator, Guest and krbtgt, then the twelve seeded accounts.
        Assert.Equal(15, all.Count);
        // Only users directly in Staff are counted, not those elsewhere under the root.
        Assert.Equal(8, (await d.ListUsersAsync("OU=Staff," + Root).ToListAsync()).Count);
        Assert.Equal("OU=Service Accounts," + Root, all.Single(u => u.SamAccountName == "svc-backup").ParentDn);
        Assert.Equal("OU=Contractors," + Root, all.Single(u => u.SamAccountName == "isla.frost").ParentDn);
        var alice = all.Single(u => u.SamAccountName == "alice.morgan");
        Assert.Equal(("Alice", "Morgan", "Finance", "alice.morgan@contoso.com"), (alice.GivenName, alice.Surname, alice.Description, alice.Mail));
        // The seed's consistency GUID reaches the model as raw bytes, compared byte for byte.
        Assert.Equal(Convert.FromBase64String("AAAaPgAAAECREQAAAAAAAQ=="), alice.ConsistencyGuid);
        Assert.Null(all.Single(u => u.SamAccountName == "grace.lee").ConsistencyGuid);
    }

    [Fact]
    public async Task Tree_shows_the_domain_partition_and_marks_advanced_containers()
    {
        var d = NewDemo();
        var top = await d.ListChildrenAsync(Domain).ToListAsync();
        // The Configuration partition lies outside the domain tree and is reached only through the
        // Sites constant.
        Assert.DoesNotContain(top, o => o.Name == "Configuration");
        Assert.True(top.Single(o => o.Name == "System").IsAdvanced);
        Assert.False(top.Single(o => o.Name == "Users").IsAdvanced);
        var containers = await d.ListContainersAsync().ToListAsync();
        Assert.DoesNotContain(containers, o => o.DistinguishedName.EndsWith("CN=Configuration," + Domain));
        // The sequence comparison is order-sensitive, so the child order here is part of what is
        // checked.
        Assert.Equal(["Default-First-Site-Name", "Branch-Leeds", "Subnets", "Inter-Site Transports"],
            (await d.ListChildrenAsync(Sites).ToListAsync()).Select(o => o.Name));
    }

    [Theory]
    [InlineData("finance", "Alice Morgan,Finance Team,Grace Lee,Harry Cole,WS-FINANCE01")] // name or description
    [InlineData("SVC-SYNC", "Directory Sync Service")]                                        // logon name, any case
    [InlineData("users", "Domain Users,Remote Desktop Users,Users")]                          // containers are no hits
    [InlineData("  ", "")]
    public async Task Search_matches_names_descriptions_and_logon_names(string query, string names)
    {
        var hits = await NewDemo().SearchAsync(query).ToListAsync();
        // Sorted with an ordinal comparer so the check does not depend on the order the search
        // returns hits in.
        Assert.Equal(names, string.Join(',', hits.Select(o => o.Name).Order(StringComparer.Ordinal)));
    }

    [Fact]
    public async Task Member_of_and_group_detail_follow_the_sample_memberships_and_scopes()
    {
        var d = NewDemo();
        Assert.Equal(["All Staff", "Domain Users", "Finance Team"], (await d.GetMemberOfAsync(Alice)).Select(g => g.Name));
        var all = (await d.GetGroupAsync("CN=All Staff,OU=Groups," + Root))!;
        // All Staff is a universal distribution group, not a security group, with eight members.
        Assert.Equal((GroupScope.Universal, false, "all-staff@contoso.com", 8), (all.Scope, all.IsSecurity, all.Mail, all.Members.Count));
        Assert.Equal(GroupScope.DomainLocal, (await d.GetGroupAsync("CN=Contractors,OU=Groups," + Root))!.Scope);
        Assert.Equal(GroupScope.DomainLocal, (await d.GetGroupAsync("CN=Administrators,CN=Builtin," + Domain))!.Scope);
        Assert.Equal(GroupScope.Global, (await d.GetGroupAsync("CN=Domain Admins,CN=Users," + Domain))!.Scope);
        // A DN that is not a group gives null, not an exception.
        Assert.Null(await d.GetGroupAsync(Alice));
    }

    [Fact]
    public async Task Attributes_and_binary_values_describe_the_object()
    {
        var d = NewDemo();
        var a = (await d.GetAttributesAsync(Alice))!.ToDictionary(x => x.Name);
        Assert.Equal(("alice.morgan", "512"), (a["sAMAccountName"].Values.Single(), a["userAccountControl"].Values.Single()));
        Assert.True(a["mS-DS-ConsistencyGuid"].IsBinary);
        // The attribute view shows those same bytes through the .NET Guid byte-array constructor.
        Assert.Equal(new Guid(Convert.FromBase64String("AAAaPgAAAECREQAAAAAAAQ==")).ToString(), a["mS-DS-ConsistencyGuid"].Values.Single());
        // The binary objectSid, parsed back to string form, must equal the text value in the
        // attribute list.
        Assert.Equal(a["objectSid"].Values.Single(), Sid.Read((await d.GetBinaryValuesAsync(Alice, "objectSid")).Single(), out _));
        Assert.Null(await d.GetAttributesAsync("CN=Nobody," + Root));
        // A text attribute asked for as binary comes back as the UTF-8 bytes of each value.
        Assert.Equal(["top", "organizationalUnit"], (await d.GetBinaryValuesAsync("OU=Staff," + Root, "objectClass")).Select(Encoding.UTF8.GetString));
        using var cert = X509CertificateLoader.LoadCertificate((await d.GetBinaryValuesAsync(Alice, "userCertificate")).Single());
        Assert.StartsWith("CN=Alice Morgan", cert.Subject);
    }

    [Fact]
    public async Task Security_view_serves_a_canonical_descriptor_and_resolves_sids()
    {
        var d = NewDemo();
        var sd = SecurityDescriptor.Parse(await d.GetSecurityDescriptorAsync(Alice));
        Assert.Equal(DomainSid + "-512", sd.Owner);
        // OrderBy is stable, so the list equals itself sorted only when every explicit ACE already
        // comes before every inherited one.
        Assert.Equal(sd.Dacl!.OrderBy(a => a.IsInherited), sd.Dacl);
        Assert.StartsWith("O:DAG:DAD:AI(A;;LCRPLORC;;;AU)", sd.ToSddl());
        var aliceSid = (await d.GetAttributesAsync(Alice))!.Single(x => x.Name == "objectSid").Values.Single();
        // Results keep the input order; a SID not in the directory comes back as itself with kind
        // Unknown.
        var names = await d.ResolveSidsAsync([aliceSid, "S-1-5-32-544", DomainSid + "-512", "S-1-5-21-9-9-9-1234"]);
        Assert.Equal([("Alice Morgan", "User"), ("Administrators", "WellKnown"), ("Domain Admins", "Group"), ("S-1-5-21-9-9-9-1234", "Unknown")],
            names.Select(n => (n.Name, n.Kind)));
        // An ACE on a DNS zone or node names its class as the schema does.
        var catalogue = await d.GetRightsCatalogueAsync();
        // The catalogue is keyed by schema GUID, so the class names come from these ids.
        Assert.Equal(["dnsZone", "dnsNode"], new[] { "e0fa1e8b-9b45-11d0-afdd-00c04fd930c9", "e0fa1e8c-9b45-11d0-afdd-00c04fd930c9" }
            .Select(g => catalogue.Single(r => r.Id == Guid.Parse(g)).Name));
    }

    [Fact]
    public async Task Tools_read_the_sample_forest_trusts_gpos_and_dns()
    {
        var d = NewDemo();
        Assert.Equal("contoso.com", (await d.GetForestInfoAsync()).ForestRootDns);
        // Two trusts, compared in list order.
        Assert.Equal([(true, true, false), (false, false, true)],
            (await d.ListTrustsAsync()).Select(t => (t.IsForestTrust, t.IsTransitive, t.SidFilteringQuarantined)));
        Assert.Equal(3, (await d.ListGposAsync()).Count);
        Assert.Equal([(StaffPolicy, true, false)], (await d.GetGpLinksAsync("OU=Staff," + Root)).Select(l => (l.GpoId, l.Enforced, l.Disabled)));
        Assert.Equal([("contoso.com", ObjectKind.Domain)],
            (await d.GetGpoLinkTargetsAsync(Guid.Parse("31B2F340-016D-11D2-945F-00C04FB984F9"))).Select(t => (t.Name, t.Kind)));
        var zones = await d.ListDnsZonesAsync();
        // Only the third zone is a reverse lookup zone.
        Assert.Equal([false, false, true], zones.Select(z => z.IsReverse));
        // The zone list's count is what the records view then shows.
        foreach (var z in zones)
            Assert.Equal(z.RecordCount, await d.ListDnsRecordsAsync(z.Dn).CountAsync());
    }

    // ---- writes, behind the licence gate in the app ----

    [Fact]
    public async Task Modify_replaces_clears_and_removes_single_valued_attributes()
    {
        var d = NewDemo();
        // Changed attributes come back in the order they were passed.
        var r = await d.ModifyAsync(Alice, [new("description", ["Payroll"], ChangeOp.Replace), new("displayName", ["Alice M."], ChangeOp.Replace)]);
        Assert.Equal(["description", "displayName"], r.ChangedAttributes);
        var alice = await User(d, "alice.morgan");
        Assert.Equal(("Payroll", "Alice M."), (alice.Description, alice.DisplayName));
        // Clear takes no values, and removing the one value present leaves the attribute absent,
        // so both read back as null.
        await d.ModifyAsync(Alice, [new("description", [], ChangeOp.Clear), new("mail", ["alice.morgan@contoso.com"], ChangeOp.Remove)]);
        alice = await User(d, "alice.morgan");
        Assert.Equal((null, null), (alice.Description, alice.Mail));
    }

    [Fact]
    public async Task Password_enable_and_unlock_act_on_the_account()
    {
        var d = NewDemo();
        Assert.Equal(["unicodePwd"], (await d.SetPasswordAsync(Alice, "Spring2026", true, true)).ChangedAttributes);
        await d.SetEnabledAsync(Alice, false);
        Assert.False((await User(d, "alice.morgan")).Enabled);
        // 514 is 512 with the 2 (account disabled) bit set, so disabling changes only that bit.
        Assert.Equal("514", (await d.GetAttributesAsync(Alice))!.Single(x => x.Name == "userAccountControl").Values.Single());
        Assert.Equal(["lockoutTime"], (await d.UnlockAsync(Alice)).ChangedAttributes);
    }

    [Fact]
    public async Task Group_members_are_added_once_and_removed()
    {
        var d = NewDemo();
        await d.AddGroupMemberAsync(Finance, Dan);
        // The second add of the same member is a no-op, not an error; members read back sorted by
        // name.
        await d.AddGroupMemberAsync(Finance, Dan);
        Assert.Equal(["Alice Morgan", "Dan Reid", "Harry Cole"], (await d.GetGroupAsync(Finance))!.Members.Select(m => m.Name));
        await d.RemoveGroupMemberAsync(Finance, Alice);
        Assert.DoesNotContain(await d.GetMemberOfAsync(Alice), g => g.Name == "Finance Team");
    }

    [Fact]
    public async Task Move_and_rename_rebase_the_object_its_subtree_and_its_memberships()
    {
        var d = NewDemo();
        var renamed = (await d.RenameAsync(Alice, "Morgan, Alice")).NewDn!;
        // The comma in the new name is escaped with a backslash so it is not read as an RDN
        // separator.
        Assert.Equal(@"CN=Morgan\, Alice,OU=Staff," + Root, renamed);
        var moved = (await d.MoveAsync(renamed, "OU=Contractors," + Root)).NewDn!;
        Assert.Equal(@"CN=Morgan\, Alice,OU=Contractors," + Root, moved);
        // The group's member list follows both the rename and the move, ending at the final DN.
        Assert.Contains((await d.GetGroupAsync(Finance))!.Members, m => m.DistinguishedName == moved);
        Assert.Equal("Morgan, Alice", (await User(d, "alice.morgan")).Name);
        await d.RenameAsync("OU=Staff," + Root, "Employees");
        // Eight users were in Staff, and Alice was moved to Contractors above, so seven are left
        // under the renamed OU.
        Assert.Equal(7, (await d.ListUsersAsync("OU=Employees," + Root).ToListAsync()).Count);
        // The OU's GPO link goes with it.
        Assert.Equal(["Employees"], (await d.GetGpoLinkTargetsAsync(StaffPolicy)).Select(t => t.Name));
    }

    [Fact]
    public async Task Delete_of_a_subtree_removes_its_objects_and_their_memberships()
    {
        var d = NewDemo();
        await d.DeleteAsync("OU=Contractors," + Root, subtree: true);
        Assert.Empty(await d.ListUsersAsync("OU=Contractors," + Root).ToListAsync());
        Assert.Empty((await d.GetGroupAsync("CN=Contractors,OU=Groups," + Root))!.Members);
        Assert.DoesNotContain((await d.GetGroupAsync("CN=IT Admins,OU=Groups," + Root))!.Members, m => m.Name == "Isla Frost");
        // Deleting the OU also removes it as a link target of its GPO.
        await d.DeleteAsync("OU=Staff," + Root, subtree: true);
        Assert.Empty(await d.GetGpoLinkTargetsAsync(StaffPolicy));
    }

    [Fact]
    public async Task Create_adds_users_ous_computers_groups_sites_and_objects_that_reads_then_show()
    {
        var d = NewDemo();
        // These arguments create the user disabled, and displayName is taken from the name.
        var user = await d.CreateUserAsync(new("OU=Staff," + Root, "Kim Ray", "kim.ray", "kim.ray@contoso.com", "Kim", "Ray", null, null, "Welcome2026", true, false));
        Assert.Equal("CN=Kim Ray,OU=Staff," + Root, user.NewDn);
        var kim = await User(d, "kim.ray");
        Assert.Equal(("Kim Ray", false), (kim.DisplayName, kim.Enabled));
        var ou = (await d.CreateOuAsync(new(Root, "Labs", "Lab kit"))).NewDn!;
        // The trailing $ is dropped from the logon name and the CN is upper-cased.
        Assert.Equal("CN=LAB-PC01,OU=Labs," + Root, (await d.CreateComputerAsync(new(ou, "lab-pc01$", null))).NewDn);
        var group = (await d.CreateGroupAsync(new(ou, "Lab Users", "lab-users", GroupScope.Global, true, null))).NewDn!;
        Assert.Empty((await d.GetGroupAsync(group))!.Members);
        var site = (await d.CreateSiteAsync(new(Sites, "Branch-York", null))).NewDn!;
        // A new site comes with these two child containers, in this order.
        Assert.Equal(["Servers", "NTDS Site Settings"], (await d.ListChildrenAsync(site).ToListAsync()).Select(o => o.Name));
        var subnet = await d.CreateObjectAsync(new("CN=Subnets," + Sites, "CN=10.30.0.0/16", ["top", "subnet"],
            new Dictionary<string, List<string>> { ["description"] = ["York"] }));
        // objectClass is reported first, then the given attributes in the order passed.
        Assert.Equal(["objectClass", "description"], subnet.ChangedAttributes);
        // Children are named by their RDN value without the "CN=" prefix.
        var made = (await d.ListChildrenAsync("CN=Subnets," + Sites).ToListAsync()).Single(o => o.Name == "10.30.0.0/16");
        Assert.Equal((ObjectKind.Subnet, "York"), (made.Kind, made.Description));
    }

    [Fact]
    public async Task Gpo_create_link_and_delete_show_in_the_gpo_and_link_reads()
    {
        var d = NewDemo();
        var gpoDn = (await d.CreateGpoAsync(new("Kiosk Mode"))).NewDn!;
        var id = (await d.ListGposAsync()).Single(g => g.DisplayName == "Kiosk Mode").Id;
        const string scope = "OU=Workstations," + Root;
        // The tripled braces give one literal brace each side, so the GPO DN holds the upper-case
        // GUID in braces.
        var staffDn = $"CN={{{StaffPolicy.ToString().ToUpperInvariant()}}},CN=Policies,CN=System,{Domain}";
        // Links are passed out of order; the read below must come back sorted by Order.
        await d.SetGpLinksAsync(scope, [new(StaffPolicy, staffDn, 2, false, true), new(id, gpoDn, 1, true, false)]);
        Assert.Equal([(id, 1, true, false), (StaffPolicy, 2, false, true)],
            (await d.GetGpLinksAsync(scope)).Select(l => (l.GpoId, l.Order, l.Enforced, l.Disabled)));
        Assert.Equal([("Workstations", ObjectKind.OrganizationalUnit)], (await d.GetGpoLinkTargetsAsync(id)).Select(t => (t.Name, t.Kind)));
        await d.DeleteGpoAsync(gpoDn);
        Assert.DoesNotContain(await d.ListGposAsync(), g => g.Id == id);
        // Deleting the GPO also drops its link from this scope and leaves the other link in place.
        Assert.Equal([StaffPolicy], (await d.GetGpLinksAsync(scope)).Select(l => l.GpoId));
    }

    [Fact]
    public async Task Dns_records_are_added_updated_and_deleted_in_their_normalised_form()
    {
        var d = NewDemo();
        // The lower-case type is accepted, and the record's DN is DC=<name> under the zone.
        Assert.Equal("DC=files," + ZoneDn, (await d.AddDnsRecordAsync(ZoneDn, "files", "a", "192.168.0.50", 600)).Dn);
        await d.UpdateDnsRecordAsync(ZoneDn, "files", "A", "192.168.0.50", "192.168.0.51", 300);
        // "@" names the zone itself; it is listed as "(same as parent folder)", and MX data reads
        // back as "[preference] host." with a trailing dot.
        await d.AddDnsRecordAsync(ZoneDn, "@", "MX", "20 mx2.contoso.com", 3600);
        await d.DeleteDnsRecordAsync(ZoneDn, "mail", "CNAME", "mail.contoso.co.uk");
        var records = await d.ListDnsRecordsAsync(ZoneDn).ToListAsync();
        // DnsRecordInfo is compared by value, so name, type, data, TTL and DN must all match after
        // the update.
        Assert.Contains(new DnsRecordInfo("files", "A", "192.168.0.51", 300, null, "DC=files," + ZoneDn), records);
        Assert.Contains(records, r => r.Name == "(same as parent folder)" && r.Data == "[20] mx2.contoso.com.");
        Assert.DoesNotContain(records, r => r.Name == "mail");
    }

    [Fact]
    public async Task Every_dns_write_moves_the_zone_serial_one_past_what_was_shown()
    {
        var d = NewDemo();
        foreach (var zone in await d.ListDnsZonesAsync())
        {
            // The SOA's Data starts with the serial in square brackets: [1..] drops the '[' and
            // the text before the first ']' is parsed, so "[42] ..." gives 42.
            async Task<uint> Serial() => uint.Parse((await d.ListDnsRecordsAsync(zone.Dn).SingleAsync(r => r.Type == "SOA")).Data[1..].Split(']')[0]);
            var before = await Serial();
            await d.AddDnsRecordAsync(zone.Dn, "probe", "TXT", "x", 60);
            // Exactly one step per write, checked for every zone including the reverse one, so a
            // write that bumped the serial twice or not at all fails here.
            Assert.Equal(before + 1, await Serial());
        }
    }

    [Fact]
    public async Task Security_descriptor_write_replaces_the_dacl_and_the_owner_only_when_asked()
    {
        var d = NewDemo();
        var offered = new SecurityDescriptor { Owner = "S-1-5-32-544", Dacl = [new() { Type = Ace.AccessDenied, Mask = AdRights.Delete, Sid = "S-1-1-0" }], IsProtected = true };
        // With includeOwner false the owner stays the domain admins group, while the DACL is
        // replaced and the protected flag goes with it.
        await d.SetSecurityDescriptorAsync(Alice, offered.ToBytes(), includeOwner: false);
        Assert.Equal("O:DAG:DAD:PAI(D;;SD;;;WD)", SecurityDescriptor.Parse(await d.GetSecurityDescriptorAsync(Alice)).ToSddl());
        await d.SetSecurityDescriptorAsync(Alice, offered.ToBytes(), includeOwner: true);
        Assert.StartsWith("O:BAG:DA", SecurityDescriptor.Parse(await d.GetSecurityDescriptorAsync(Alice)).ToSddl());
    }

    /// <summary>
    /// Name matching ignores case: "ALICE.MORGAN" collides with alice.morgan and "DC01" with the
    /// existing dc01 A record.
    /// </summary>
    private static readonly Dictionary<string, (string Code, Func<DemoOnPremDirectory, Task> Write)> Refusals = new()
    {
        ["write to a missing object"] = ("notfound", d => d.ModifyAsync("CN=Nobody," + Root, [])),
        ["weak password"] = ("password", d => d.SetPasswordAsync(Alice, "password", false, false)),
        ["member into a non-group"] = ("notfound", d => d.AddGroupMemberAsync(Alice, Dan)),
        ["remove an absent member"] = ("notfound", d => d.RemoveGroupMemberAsync(Finance, Dan)),
        ["move into a non-container"] = ("notfound", d => d.MoveAsync(Alice, Dan)),
        ["rename onto a taken name"] = ("exists", d => d.RenameAsync(Alice, "Dan Reid")),
        ["delete a container with children"] = ("nonleaf", d => d.DeleteAsync("OU=Staff," + Root, false)),
        ["user under a non-container"] = ("notfound", d => d.CreateUserAsync(new(Alice, "Kim Ray", "kim.ray", null, null, null, null, null, "Welcome2026", false, true))),
        ["user with a logon name in use"] = ("exists", d => d.CreateUserAsync(new("OU=Staff," + Root, "Alice Two", "ALICE.MORGAN", null, null, null, null, null, "Welcome2026", false, true))),
        ["user without a password"] = ("password", d => d.CreateUserAsync(new("OU=Staff," + Root, "Kim Ray", "kim.ray", null, null, null, null, null, null, false, true))),
        ["object under a missing parent"] = ("notfound", d => d.CreateObjectAsync(new("CN=Nowhere," + Sites, "CN=x", ["subnet"], new Dictionary<string, List<string>>()))),
        ["links on a missing scope"] = ("notfound", d => d.SetGpLinksAsync("OU=Nowhere," + Root, [])),
        ["delete a missing gpo"] = ("notfound", d => d.DeleteGpoAsync("CN={00000000-0000-0000-0000-000000000000},CN=Policies,CN=System," + Domain)),
        ["duplicate dns record"] = ("exists", d => d.AddDnsRecordAsync(ZoneDn, "DC01", "A", "192.168.0.45", 600)),
        ["cname beside other records"] = ("constraint", d => d.AddDnsRecordAsync(ZoneDn, "dc01", "CNAME", "dc02.contoso.com", 600)),
        ["second soa"] = ("constraint", d => d.AddDnsRecordAsync(ZoneDn, "@", "SOA", "1 a.b c.d 1 1 1 1", 600)),
        ["malformed dns data"] = ("format", d => d.AddDnsRecordAsync(ZoneDn, "files", "A", "not-an-address", 600)),
        ["update a missing record"] = ("notfound", d => d.UpdateDnsRecordAsync(ZoneDn, "files", "A", "10.0.0.1", "10.0.0.2", 600)),
        ["delete the soa"] = ("constraint", d => d.DeleteDnsRecordAsync(ZoneDn, "@", "SOA", "")),
        ["descriptor for a missing object"] = ("notfound", d => d.SetSecurityDescriptorAsync("CN=Nobody," + Root, new SecurityDescriptor().ToBytes(), false)),
    };


    /// <summary>
    /// Only the keys go to xUnit, so each refusal runs and is reported as its own case under a
    /// readable name.
    /// </summary>
    public static TheoryData<string> RefusalNames => new(Refusals.Keys);

    [Theory]
    [MemberData(nameof(RefusalNames))]
    public async Task Refused_writes_carry_the_code_the_api_maps_to_a_status(string what)
    {
        // Each case gets a new demo, so no refusal depends on writes made by another case or test.
        var ex = await Assert.ThrowsAsync<DirectoryWriteException>(() => Refusals[what].Write(NewDemo()));
        Assert.Equal(Refusals[what].Code, ex.Code);
    }
}
