/*
 * Calls every write of IOnPremDirectoryWriter against the domain controller and reads each result
 * back through the same LdapOnPremDirectory. A write returns the new DN or the list of changed
 * attributes, and a refused write throws DirectoryWriteException with a short Code naming the
 * cause. Names carry the fixture's run suffix so runs don't collide. Sites, GPOs and DNS zones
 * live outside the run OU and are removed in finally blocks through Remove.
 */
using HybridAd.Core.Abstractions;
using HybridAd.Core.Model;
using HybridAd.Core.Security;
using HybridAd.Core.Write;

namespace HybridAd.Tests.Ldap;

/// <summary>
/// Each write of IOnPremDirectoryWriter, called directly (the app gates writes by licence) and read
/// back, on objects the test makes under the fixture's OU or, where they live elsewhere, removes itself.
/// </summary>
public sealed class LdapWriteTests(LdapFixture dc) : IClassFixture<LdapFixture>
{
    const StringComparison Ci = StringComparison.OrdinalIgnoreCase;
    const string Password = "Us3r!Passw0rd", NewPassword = "N3w!Passw0rd";
    /// <summary>
    /// The writer view of the fixture's service-account connection.
    /// </summary>
    IOnPremDirectoryWriter W => dc.Directory;
    /// <summary>
    /// For example, suffix a1b2c3 and part u give hyba1b2c3u.
    /// </summary>
    string Name(string part) => $"hyb{dc.Suffix}{part}";

    /// <summary>
    /// Asserts that the write throws DirectoryWriteException and returns its Code.
    /// </summary>
    static async Task<string> Code(Func<Task> write) => (await Assert.ThrowsAsync<DirectoryWriteException>(write)).Code;

    async Task<DirectoryObject> Child(string parentDn, string name) =>
        (await dc.Directory.ListChildrenAsync(parentDn).ToListAsync()).Single(c => c.Name == name);

    /// <summary>Removes what a test made outside the fixture's OU, whatever became of the test.</summary>
    async Task Remove(params string?[] dns)
    {
        // OfType drops nulls, so a finally block can pass DNs that were never set. Write errors
        // are swallowed, so one failed delete does not stop the rest.
        foreach (var dn in dns.OfType<string>())
            try { await W.DeleteAsync(dn, subtree: true); } catch (DirectoryWriteException) { }
    }

    [Fact]
    public async Task User_create_modify_password_enable_unlock_rename_move_delete()
    {
        var sam = Name("u");
        var upn = $"{sam}@{dc.DnsDomain}";
        // Single below assumes this is the only user under the run OU at this point.
        var dn = (await W.CreateUserAsync(new NewUser(dc.RunOu, sam, sam, upn, "Test", sam, null, "created", Password, false, true))).NewDn!;
        var user = (await dc.Directory.ListUsersAsync(dc.RunOu).ToListAsync()).Single();
        Assert.True(user is { Enabled: true, DisplayName: var display, Description: "created" } && display == sam);
        Assert.Equal(upn, user.UserPrincipalName);

        // Together the three modifies use Replace, Add, Remove and Clear. Afterwards
        // otherTelephone keeps only 2, description reads changed, and title is gone.
        await W.ModifyAsync(dn, [new("description", ["changed"], ChangeOp.Replace), new("otherTelephone", ["1", "2"], ChangeOp.Add)]);
        await W.ModifyAsync(dn, [new("otherTelephone", ["1"], ChangeOp.Remove), new("title", ["x"], ChangeOp.Replace)]);
        await W.ModifyAsync(dn, [new("title", [], ChangeOp.Clear)]);
        var attributes = await dc.Directory.GetAttributesAsync(dn);
        Assert.Equal(["2"], attributes!.Single(a => a.Name == "otherTelephone").Values);
        Assert.Equal(["changed"], attributes!.Single(a => a.Name == "description").Values);
        Assert.DoesNotContain(attributes!, a => a.Name == "title");

        // Set over StartTLS (the DC takes a password only on an encrypted session); the account binds with it.
        await ((IOnPremDirectoryWriter)dc.Connect(useSsl: false)).SetPasswordAsync(dn, NewPassword, mustChangeAtNextLogon: false, unlock: true);
        // Binding with the new password proves it was set, and the old password must then be
        // refused.
        await dc.Connect(true, upn, NewPassword).GetRootDseAsync();
        await Assert.ThrowsAnyAsync<Exception>(() => dc.Connect(true, upn, Password).GetRootDseAsync());

        // Disabling changes userAccountControl. Disabling again reports an empty list of changed
        // attributes.
        Assert.Equal(["userAccountControl"], (await W.SetEnabledAsync(dn, false)).ChangedAttributes);
        Assert.False((await Child(dc.RunOu, sam)).Enabled);
        Assert.Empty((await W.SetEnabledAsync(dn, false)).ChangedAttributes);
        await W.SetEnabledAsync(dn, true);
        Assert.True((await Child(dc.RunOu, sam)).Enabled);
        await W.UnlockAsync(dn);
        // After unlock, lockoutTime reads raw as 0.
        Assert.Equal("0", (await dc.Directory.GetAttributesAsync(dn))!.Single(a => a.Name == "lockoutTime").Raw.Single());

        // The object is renamed in place, then moved into a new sub-OU, which gives CN=<new
        // name>,<sub>.
        var renamed = (await W.RenameAsync(dn, sam + " renamed")).NewDn!;
        var sub = (await W.CreateOuAsync(new NewOu(dc.RunOu, "Moved", "sub"))).NewDn!;
        var moved = (await W.MoveAsync(renamed, sub)).NewDn!;
        Assert.Equal($"CN={sam} renamed,{sub}", moved);
        Assert.Equal(ObjectKind.User, (await Child(sub, sam + " renamed")).Kind);

        // A non-subtree delete of a leaf works and leaves the sub-OU empty.
        await W.DeleteAsync(moved, subtree: false);
        Assert.Empty(await dc.Directory.ListChildrenAsync(sub).ToListAsync());

        // The UPN is optional: a user made without one is made all the same.
        var plain = Name("p");
        await W.CreateUserAsync(new NewUser(sub, plain, plain, null, null, null, null, null, Password, false, true));
        Assert.True((await dc.Directory.ListUsersAsync(sub).ToListAsync()).Single() is { UserPrincipalName: null, Enabled: true } u && u.SamAccountName == plain);
    }

    [Fact]
    public async Task Refused_writes_say_why()
    {
        var ou = (await W.CreateOuAsync(new NewOu(dc.RunOu, "Errors", null))).NewDn!;
        // Creating the same OU name twice under one parent gives exists.
        Assert.Equal("exists", await Code(() => W.CreateOuAsync(new NewOu(dc.RunOu, "Errors", null))));

        // A password the domain refuses leaves no half-made account behind.
        var sam = Name("weak");
        Assert.Equal("password", await Code(() => W.CreateUserAsync(new NewUser(ou, sam, sam, $"{sam}@{dc.DnsDomain}", null, null, null, null, "short", false, true))));
        // The failed create must leave the OU with no children at all.
        Assert.Empty(await dc.Directory.ListChildrenAsync(ou).ToListAsync());

        var missing = $"CN=missing,{ou}";
        // Deleting or disabling a DN that does not exist gives notfound.
        Assert.Equal("notfound", await Code(() => W.DeleteAsync(missing, false)));
        Assert.Equal("notfound", await Code(() => W.SetEnabledAsync(missing, false)));

        await W.CreateOuAsync(new NewOu(ou, "Inner", null));
        // A non-subtree delete of an OU with a child gives nonleaf, and the subtree delete then
        // removes both.
        Assert.Equal("nonleaf", await Code(() => W.DeleteAsync(ou, subtree: false)));
        await W.DeleteAsync(ou, subtree: true);
        Assert.DoesNotContain(await dc.Directory.ListChildrenAsync(dc.RunOu).ToListAsync(), c => c.Name == "Errors");
    }

    [Fact]
    public async Task Groups_ou_computer_and_members()
    {
        var ou = (await W.CreateOuAsync(new NewOu(dc.RunOu, "Groups", "for groups"))).NewDn!;
        Assert.True(await Child(dc.RunOu, "Groups") is { Kind: ObjectKind.OrganizationalUnit, Description: "for groups" });
        var computer = (await W.CreateComputerAsync(new NewComputer(ou, Name("pc"), "a computer"))).NewDn!;
        // The computer is listed under its name in upper case, enabled and with the given
        // description.
        Assert.True(await Child(ou, Name("pc").ToUpperInvariant()) is { Kind: ObjectKind.Computer, Enabled: true, Description: "a computer" });

        var global = (await W.CreateGroupAsync(new NewGroup(ou, Name("g"), Name("g"), GroupScope.Global, true, "global"))).NewDn!;
        // One global security group and one domain-local non-security group, so both flags and
        // both scopes are read back.
        var local = (await W.CreateGroupAsync(new NewGroup(ou, Name("l"), Name("l"), GroupScope.DomainLocal, false, null))).NewDn!;
        await W.AddGroupMemberAsync(global, computer);
        // Adding a member twice changes nothing and is not an error.
        Assert.Empty((await W.AddGroupMemberAsync(global, computer)).ChangedAttributes);
        // Nesting the global group in the local one shows up as the global group's only MemberOf
        // entry.
        await W.AddGroupMemberAsync(local, global);

        var detail = await dc.Directory.GetGroupAsync(global);
        Assert.True(detail is { IsSecurity: true, Scope: GroupScope.Global });
        Assert.Equal(computer, Assert.Single(detail.Members).DistinguishedName, ignoreCase: true);
        Assert.Equal(local, Assert.Single(detail.MemberOf).DistinguishedName, ignoreCase: true);
        Assert.True(await dc.Directory.GetGroupAsync(local) is { IsSecurity: false, Scope: GroupScope.DomainLocal });

        await W.RemoveGroupMemberAsync(global, computer);
        // Removing the only member leaves an empty member list.
        Assert.Empty((await dc.Directory.GetGroupAsync(global))!.Members);
    }

    [Fact]
    public async Task Sites_and_a_site_link_object()
    {
        var sites = $"CN=Sites,{(await dc.Directory.GetRootDseAsync()).ConfigurationNamingContext}";
        // Declared outside the try so finally can remove whatever was made. The removal order
        // link, second, first reverses the order of creation.
        string? first = null, link = null, second = null;
        try
        {
            first = (await W.CreateSiteAsync(new NewSite(sites, Name("s1"), null))).Dn;
            // The site link is made as a generic object under the IP transport, with siteList
            // naming the first site. The second site is then created on that link, which brings
            // siteList to two entries.
            link = (await W.CreateObjectAsync(new NewObject($"CN=IP,CN=Inter-Site Transports,{sites}", $"CN={Name("link")}", ["siteLink"],
                new Dictionary<string, List<string>> { ["siteList"] = [first], ["cost"] = ["100"] }))).NewDn!;
            second = (await W.CreateSiteAsync(new NewSite(sites, Name("s2"), link))).Dn;

            var tree = await dc.Directory.ListSubtreeAsync(sites).ToListAsync();
            ObjectKind KindOf(string dn) => tree.Single(o => o.DistinguishedName.Equals(dn, Ci)).Kind;
            Assert.Equal(ObjectKind.Site, KindOf(first));
            // Creating a site also makes its NTDS Site Settings and Servers children.
            Assert.Equal(ObjectKind.SiteSettings, KindOf($"CN=NTDS Site Settings,{second}"));
            Assert.Equal(ObjectKind.ServersContainer, KindOf($"CN=Servers,{second}"));
            Assert.Equal(ObjectKind.SiteLink, KindOf(link));
            Assert.Equal(2, (await dc.Directory.GetAttributesAsync(link))!.Single(a => a.Name == "siteList").Values.Count);
        }
        finally { await Remove(link, second, first); }
    }

    [Fact]
    public async Task Gpo_create_link_options_and_delete()
    {
        var name = Name("gpo");
        var created = await W.CreateGpoAsync(new NewGpo(name));
        var gpo = (await dc.Directory.ListGposAsync()).Single(g => g.DisplayName == name);
        Assert.Equal(created.NewDn, gpo.Dn, ignoreCase: true);
        try
        {
            // A WMI filter is named by the GUID in the middle of [domain;{GUID};0].
            await W.ModifyAsync(gpo.Dn, [new AttributeChange("gPCWQLFilter", [$"[{dc.DnsDomain};{{6F1D4A2B-0000-4000-8000-000000000001}};0]"], ChangeOp.Replace)]);
            // ListGposAsync reports the braced GUID taken from the filter value.
            Assert.Equal("{6F1D4A2B-0000-4000-8000-000000000001}", (await dc.Directory.ListGposAsync()).Single(g => g.Id == gpo.Id).WmiFilter);
            // The OU's link list is set to this one enforced, enabled link. It is read back from
            // the OU side and from the GPO side.
            await W.SetGpLinksAsync(dc.RunOu, [new GpLink(gpo.Id, gpo.Dn, 1, Enforced: true, Disabled: false)]);
            Assert.True(Assert.Single(await dc.Directory.GetGpLinksAsync(dc.RunOu)) is { Enforced: true, Disabled: false } l && l.GpoId == gpo.Id);
            var target = Assert.Single(await dc.Directory.GetGpoLinkTargetsAsync(gpo.Id));
            Assert.True(target is { Kind: ObjectKind.OrganizationalUnit, Enforced: true } && target.Dn.Equals(dc.RunOu, Ci));

            // Blocking inheritance stores gPOptions as 1.
            await W.SetGpOptionsAsync(dc.RunOu, blockInheritance: true);
            Assert.Equal("1", (await dc.Directory.GetAttributesAsync(dc.RunOu))!.Single(a => a.Name == "gPOptions").Values.Single());

            // Deleting the GPO takes its links with it.
            await W.DeleteGpoAsync(gpo.Dn);
            Assert.DoesNotContain(await dc.Directory.ListGposAsync(), g => g.Id == gpo.Id);
            Assert.Empty(await dc.Directory.GetGpLinksAsync(dc.RunOu));
            // A second delete gives notfound, and the finally still calls Remove, which ignores
            // that error.
            Assert.Equal("notfound", await Code(() => W.DeleteGpoAsync(gpo.Dn)));
        }
        finally { await Remove(gpo.Dn); }
    }

    [Fact]
    public async Task Dns_records_add_update_delete_in_a_zone_of_its_own()
    {
        var zones = $"CN=MicrosoftDNS,DC=DomainDnsZones,{dc.BaseDn}";
        // A throwaway zone under DomainDnsZones, named with the run suffix and made as a bare
        // dnsZone object.
        var zone = (await W.CreateObjectAsync(new NewObject(zones, $"DC={Name("z")}.test", ["dnsZone"], new Dictionary<string, List<string>>()))).NewDn!;
        try
        {
            await W.AddDnsRecordAsync(zone, "@", "SOA", $"1 dc01.{dc.DnsDomain}. hostmaster.{dc.DnsDomain}. 900 600 86400 3600", 3600);
            await W.AddDnsRecordAsync(zone, "www", "A", "10.9.9.9", 600);
            // www with a trailing dot is expected to name the same node as www, since both records
            // list under www below.
            await W.AddDnsRecordAsync(zone, "www.", "A", "10.9.9.8", 600);
            await W.UpdateDnsRecordAsync(zone, "www", "A", "10.9.9.9", "10.9.9.10", 300);
            await W.AddDnsRecordAsync(zone, "mail", "MX", "10 mx.example.test", 600);

            var records = await dc.Directory.ListDnsRecordsAsync(zone).ToListAsync();
            Assert.Equal(["10.9.9.10", "10.9.9.8"], records.Where(r => r.Name == "www").Select(r => r.Data).Order());
            Assert.Equal(300, records.Single(r => r.Data == "10.9.9.10").Ttl);
            // MX data reads back with the preference in brackets and a trailing dot on the host.
            Assert.Contains(records, r => r is { Name: "mail", Type: "MX", Data: "[10] mx.example.test." });
            // Each write after the SOA raised the zone's serial by one.
            Assert.StartsWith("[5], ", records.Single(r => r.Type == "SOA").Data);

            await W.DeleteDnsRecordAsync(zone, "www", "A", "10.9.9.8");
            await W.DeleteDnsRecordAsync(zone, "www", "A", "10.9.9.10");
            records = await dc.Directory.ListDnsRecordsAsync(zone).ToListAsync();
            Assert.DoesNotContain(records, r => r.Name == "www");
            // A record already gone gives notfound, removing the SOA breaks a constraint, and an A
            // value that is not an address is a format error.
            Assert.Equal("notfound", await Code(() => W.DeleteDnsRecordAsync(zone, "www", "A", "10.9.9.10")));
            Assert.Equal("constraint", await Code(() => W.DeleteDnsRecordAsync(zone, "@", "SOA", records.Single(r => r.Type == "SOA").Data)));
            Assert.Equal("format", await Code(() => W.AddDnsRecordAsync(zone, "bad", "A", "not an address", 600)));
        }
        finally { await Remove(zone); }
    }

    [Fact]
    public async Task Security_descriptor_write_reads_back()
    {
        var ou = (await W.CreateOuAsync(new NewOu(dc.RunOu, "Acl", null))).NewDn!;
        var sd = SecurityDescriptor.Parse(await dc.Directory.GetSecurityDescriptorAsync(ou));
        // An explicit allow is appended after the inherited entries, so Canonicalize must reorder
        // the DACL before it is written.
        sd.Dacl!.Add(new Ace { Type = Ace.AccessAllowed, Mask = 0x20094, Sid = "S-1-5-7" });
        sd.Owner = "S-1-5-32-544";
        sd.Canonicalize();
        // includeOwner sends the owner change as well. The read-back checks the new ACE as not
        // inherited, and checks the owner.
        await W.SetSecurityDescriptorAsync(ou, sd.ToBytes(), includeOwner: true);

        var back = SecurityDescriptor.Parse(await dc.Directory.GetSecurityDescriptorAsync(ou));
        Assert.Contains(back.Dacl!, a => a is { Type: Ace.AccessAllowed, Mask: 0x20094, Sid: "S-1-5-7", IsInherited: false });
        Assert.Equal("S-1-5-32-544", back.Owner);
    }
}
