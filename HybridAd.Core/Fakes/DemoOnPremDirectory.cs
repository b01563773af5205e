/*
 * Holds a whole sample directory in memory and serves it through the read and write directory
 * interfaces. The constructor seeds everything up front: the domain tree, built-in accounts and
 * groups, users read from a JSON file, memberships, sites, GPOs and their links. The read methods
 * query the same lists and dictionaries, and the write methods edit them under _writeLock. Zone
 * records, security descriptors and user certificates are built the first time they are read and
 * then cached, so later edits change the cached copy for the life of the instance. Failed writes
 * throw DirectoryWriteException with a short code such as notfound, exists or constraint. Renames
 * and moves rewrite DNs in the object, user, membership and gPLink stores through Rebase.
 */
using System.Collections.Concurrent;
using HybridAd.Core.Abstractions;
using HybridAd.Core.Model;
using HybridAd.Core.Write;

namespace HybridAd.Core.Fakes;

/// <summary>
/// A deterministic in-memory directory used by the GUI's Demo mode and by the core's
/// unit tests. The content is hand-authored (Contoso Ltd) rather than synthesised, so
/// screenshots are stable and every view has something meaningful to show.
/// </summary>
/// <remarks>
/// Threading: reads take no lock. Writes take a single lock while they mutate the
/// collections.
/// </remarks>
public sealed class DemoOnPremDirectory : IOnPremDirectory, IOnPremDirectoryWriter
{
    /// <summary>
    /// Every domain-partition DN in the class ends with this suffix. Root, Config, Sites and
    /// Policies are built from it by concatenation, so changing it moves the whole seeded tree at
    /// once.
    /// </summary>
    private const string Domain = "DC=contoso,DC=com";
    private const string Root = "OU=Contoso," + Domain;
    private const string Config = "CN=Configuration," + Domain;
    private const string Sites = "CN=Sites," + Config;
    /// <summary>
    /// gPLink text built from this in the constructor must point at the same DN that the
    /// GroupPolicy objects are given later. Otherwise a link target would not resolve through Obj.
    /// </summary>
    private const string Policies = "CN=Policies,CN=System," + Domain;

    /// <summary>
    /// _objects holds every node of the tree, users included. _users holds a richer record for each
    /// user under the same DN and GUID. Writes that change a user edit both lists so the two stay
    /// in step.
    /// </summary>
    private readonly List<DirectoryObject> _objects;
    private readonly List<DirectoryUser> _users;
    /// <summary>
    /// Maps a group DN to the DNs of its members. Keys are case-insensitive. Membership tests on
    /// the lists themselves also pass a case-insensitive comparer wherever they are made.
    /// </summary>
    private readonly Dictionary<string, List<string>> _members;

    // Group Policy.
    private static readonly Guid DefaultDomainPolicy = Guid.Parse("31B2F340-016D-11D2-945F-00C04FB984F9");
    private static readonly Guid DefaultDcPolicy = Guid.Parse("6AC1786C-016F-11D2-945F-00C04FB984F9");
    private static readonly Guid StaffPolicy = Guid.Parse("8F3D2A10-5B6C-4E7F-9A1B-2C3D4E5F6A7B");

    /// <summary>
    /// _gpos backs ListGposAsync. _gpLinks maps a scope DN to its raw gPLink text, which
    /// GpLinkParser parses on each read and formats back on each write. _gpOptions keeps the
    /// block-inheritance flag per scope.
    /// </summary>
    private readonly List<GpoInfo> _gpos;
    private readonly Dictionary<string, bool> _gpOptions;
    private readonly Dictionary<string, string> _gpLinks;

    // DNS zones. AD-integrated and, as on a fresh domain controller, held in the domain
    // partition rather than the forest one.
    private const string ZoneDn = "DC=contoso.com,CN=MicrosoftDNS,DC=DomainDnsZones,DC=contoso,DC=com";
    private const string RevZoneDn = "DC=0.168.192.in-addr.arpa,CN=MicrosoftDNS,DC=DomainDnsZones,DC=contoso,DC=com";
    /// <summary>
    /// _dns caches each zone's record list once Zone has built it. _soaSerial holds the current
    /// serial per zone DN, and Bump advances it.
    /// </summary>
    private readonly Dictionary<string, List<DnsRecordInfo>> _dns;
    private readonly Dictionary<string, uint> _soaSerial;

    /// <summary>
    /// DemoSid appends a RID to this prefix. DefaultDescriptor builds the admin group SIDs from it,
    /// and the domain object's objectSid binary value is this prefix alone.
    /// </summary>
    internal const string DomainSid = "S-1-5-21-1004336348-1177238915-682003330";

    /// <summary>
    /// Descriptors and certificates are cached per DN under _securityLock. That lock is separate
    /// from _writeLock, which guards the tree, memberships, GP data and DNS writes.
    /// </summary>
    private readonly Dictionary<string, byte[]> _sds;
    private readonly Dictionary<string, byte[]> _certs;
    private readonly object _securityLock = new();
    private readonly object _writeLock = new();
    /// <summary>
    /// DNs in this set are taken out by UnlockAsync and by SetPasswordAsync when unlock is set.
    /// </summary>
    private readonly HashSet<string> _locked;

/// <summary>
/// Seeding order matters. Insertion order in _objects is the order in which listings yield objects.
/// Seed users must be loaded before Members resolves sam names. The JSON file must exist and parse,
/// or the constructor throws.
/// </summary>
public DemoOnPremDirectory(string seedUsersJsonPath)
    {
        _objects = new();
        _users = new();
        _members = new(StringComparer.OrdinalIgnoreCase);
        // The three seeded GPOs use the same brace-wrapped, upper-case GUID DNs as the GroupPolicy
        // objects added at the end of the constructor. Their timestamps are offsets from the
        // current time, so they differ between runs.
        _gpos = new()
        {
            new(DefaultDomainPolicy, "Default Domain Policy", "CN={" + DefaultDomainPolicy.ToString().ToUpperInvariant() + "},CN=Policies,CN=System,DC=contoso,DC=com", @"\\contoso.com\sysvol\contoso.com\Policies\{31B2F340-016D-11D2-945F-00C04FB984F9}", 65539, false, false, null, DateTimeOffset.UtcNow.AddDays(-30), DateTimeOffset.UtcNow.AddDays(-2)),
            new(DefaultDcPolicy, "Default Domain Controllers Policy", "CN={" + DefaultDcPolicy.ToString().ToUpperInvariant() + "},CN=Policies,CN=System,DC=contoso,DC=com", @"\\contoso.com\sysvol\contoso.com\Policies\{6AC1786C-016F-11D2-945F-00C04FB984F9}", 1, false, false, null, DateTimeOffset.UtcNow.AddDays(-30), DateTimeOffset.UtcNow.AddDays(-30)),
            new(StaffPolicy, "Staff Desktop Lockdown", "CN={" + StaffPolicy.ToString().ToUpperInvariant() + "},CN=Policies,CN=System,DC=contoso,DC=com", @"\\contoso.com\sysvol\contoso.com\Policies\{8F3D2A10-5B6C-4E7F-9A1B-2C3D4E5F6A7B}", 12, false, true, "Windows 11 only", DateTimeOffset.UtcNow.AddDays(-10), DateTimeOffset.UtcNow.AddDays(-1)),
        };
        _gpOptions = new(StringComparer.OrdinalIgnoreCase);
        // Seeds one gPLink value on the domain root, the Domain Controllers OU and the Staff OU,
        // all of which the constructor creates. Each value is a bracketed LDAP path with a
        // trailing number that GpLinkParser reads.
        _gpLinks = new(StringComparer.OrdinalIgnoreCase)
        {
            [Domain] = $"[LDAP://CN={{{DefaultDomainPolicy.ToString().ToUpperInvariant()}}},{Policies};0]",
            [$"OU=Domain Controllers,{Domain}"] = $"[LDAP://CN={{{DefaultDcPolicy.ToString().ToUpperInvariant()}}},{Policies};0]",
            [$"OU=Staff,{Root}"] = $"[LDAP://CN={{{StaffPolicy.ToString().ToUpperInvariant()}}},{Policies};2]",
        };
        _dns = new(StringComparer.OrdinalIgnoreCase);
        // These serials equal the bracketed numbers in the SOA data that Zone seeds: 157, 42 and
        // 12. Bump increments the stored value and rewrites the SOA text, so the two agree only
        // while these seeds match.
        _soaSerial = new(StringComparer.OrdinalIgnoreCase)
        {
            [ZoneDn] = 157,
            [RevZoneDn] = 42,
            ["DC=_msdcs.contoso.com,CN=MicrosoftDNS,DC=ForestDnsZones,DC=contoso,DC=com"] = 12,
        };
        _sds = new(StringComparer.OrdinalIgnoreCase);
        _certs = new(StringComparer.OrdinalIgnoreCase);
        _locked = new(StringComparer.OrdinalIgnoreCase);

        // The domain object goes first so it leads every listing. Its parent is not itself in the
        // tree.
        Container(Domain, ObjectKind.Domain);

        // The built-in containers every real domain has.
        foreach (var well in new[] { "Builtin", "Computers", "Users", "System",
                                         "ForeignSecurityPrincipals", "Managed Service Accounts",
                                         "Keys", "LostAndFound", "NTDS Quotas", "Program Data",
                                         "TPM Devices" })
            Container($"CN={well},{Domain}", ObjectKind.Container);

        // The Domain Controllers OU sits directly under the domain, and DC01 and a gPLink entry
        // depend on it.
        Container("OU=Domain Controllers," + Domain, ObjectKind.OrganizationalUnit);
        Container(Root, ObjectKind.OrganizationalUnit, "Contoso Ltd staff, contractors, groups and workstations.");
        foreach (var ou in new[] { "Staff", "Contractors", "Service Accounts", "Groups", "Workstations" })
            Container($"OU={ou},{Root}", ObjectKind.OrganizationalUnit);

        // DC01's GUID comes from Stable like every object created through Add, so it is the same
        // on every run.
        Add("CN=DC01,OU=Domain Controllers," + Domain, ObjectKind.Computer, enabled: true);

        (string Sam, string Description)[] wellKnownUsers =
        {
            ("Administrator", "Built-in account for administering the computer/domain"),
            ("Guest", "Built-in account for guest access to the computer/domain"),
            ("krbtgt", "Key Distribution Center Service Account"),
        };
        // Only Administrator is enabled. The sam name is passed explicitly, so these built-ins
        // also get _users entries with the account name set.
        foreach (var (name, desc) in wellKnownUsers)
            Add($"CN={name},CN=Users," + Domain, ObjectKind.User, enabled: name == "Administrator",
                description: desc, sam: name);

        // These groups sit under CN=Users. Only Domain Users and Domain Admins get member lists
        // below. The others have no _members entry at all.
        foreach (var group in new[] { "Domain Admins", "Domain Users", "Domain Computers",
                                      "Enterprise Admins", "Schema Admins", "Group Policy Creator Owners" })
            Add($"CN={group},CN=Users," + Domain, ObjectKind.Group, description: "Built-in group");

        foreach (var group in new[] { "Administrators", "Users", "Guests", "Remote Desktop Users" })
            Add($"CN={group},CN=Builtin," + Domain, ObjectKind.Group, description: "Built-in local group");

        // The file must hold a JSON array. Each element needs sam, displayName, immutableId,
        // objectGuid, upn, dept and enabled, and GetProperty throws if one is absent.
        using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(seedUsersJsonPath));
        foreach (var u in doc.RootElement.EnumerateArray())
        {
            var sam = u.GetProperty("sam").GetString()!;
            // Picks the user's OU by account name. For example, "svc-backup" goes to Service
            // Accounts, "isla.frost" goes to Contractors and "alice.morgan" goes to Staff.
            var ou = sam.StartsWith("svc-") ? "Service Accounts"
                   : sam is "isla.frost" or "jack.nolan" ? "Contractors" : "Staff";
            // The display name is placed into the CN as it stands, without escaping commas.
            var dn = $"CN={u.GetProperty("displayName").GetString()},OU={ou},{Root}";
            var displayName = u.GetProperty("displayName").GetString()!;
            // Splits on the first space only. "Alice Morgan" gives GivenName "Alice" and Surname
            // "Morgan", while a single word leaves Surname null.
            var name = displayName.Split(' ', 2);
            // When immutableId is a JSON string it is decoded from base64 into ConsistencyGuid.
            // Any other value kind, such as null, leaves ConsistencyGuid null.
            var cg = u.GetProperty("immutableId");

            // Unlike Add, the GUID comes from the file rather than from Stable. Mail copies the
            // UPN, and Description carries the department.
            var user = new DirectoryUser
            {
                DistinguishedName = dn,
                ObjectGuid = new Guid(u.GetProperty("objectGuid").GetString()!),
                SamAccountName = sam,
                UserPrincipalName = u.GetProperty("upn").GetString(),
                DisplayName = displayName,
                GivenName = name[0],
                Surname = name.Length > 1 ? name[1] : null,
                Mail = u.GetProperty("upn").GetString(),
                Description = u.GetProperty("dept").GetString(),
                Enabled = u.GetProperty("enabled").GetBoolean(),
                WhenChanged = DateTimeOffset.UtcNow.AddDays(-3),
                ConsistencyGuid = cg.ValueKind == System.Text.Json.JsonValueKind.String
                                    ? Convert.FromBase64String(cg.GetString()!) : null,
            };
            // Both lists are filled directly rather than through Add, so the file's GUID is kept
            // in both records.
            _users.Add(user);
            _objects.Add(new()
            {
                DistinguishedName = dn,
                ObjectGuid = user.ObjectGuid,
                Kind = ObjectKind.User,
                Enabled = user.Enabled,
                Description = user.Description,
            });
        }

        // The Members calls below build their keys from this same OU=Groups DN pattern.
        foreach (var group in new[] { "Finance Team", "IT Admins", "All Staff", "Contractors" })
            Add($"CN={group},OU=Groups,{Root}", ObjectKind.Group, description: "Contoso security group");

        // Members looks each sam up in _users with First. A name missing from the seed file
        // therefore throws at construction.
        Members("Finance Team", "alice.morgan", "harry.cole");
        Members("IT Admins", "ben.okafor", "farid.hassan", "isla.frost");
        Members("All Staff", "alice.morgan", "ben.okafor", "chloe.patel", "dan.reid",
                          "emma.walsh", "farid.hassan", "grace.lee", "harry.cole");
        Members("Contractors", "isla.frost", "jack.nolan");
        // Primary group placement: membership "includes" the RID, so fold it in at the edge.
        _members[$"CN=Domain Users,CN=Users,{Domain}"] = _users.Select(u => u.DistinguishedName).ToList();
        // The Domain Users line above assigns every DN in _users at that point, built-in accounts
        // included. That is why GetMemberOfAsync lists Domain Users for each of them.
        _members[$"CN=Domain Admins,CN=Users,{Domain}"] = new() { $"CN=Administrator,CN=Users,{Domain}" };

        // These workstations are enabled and live under the Workstations OU. Because they are
        // Computer objects, they get DemoSid values.
        foreach (var c in new[] { "LT-ALICE", "LT-BEN", "WS-FINANCE01", "WS-KIOSK01" })
            Add($"CN={c},OU=Workstations,{Root}", ObjectKind.Computer, enabled: true,
                description: "Contoso workstation");

        // ---- The configuration partition (replication topology) ----
        // A second site gives the tree something to show beyond the defaults.
        AddObject(Config, ObjectKind.Container);
        // Every DN from here to the site link ends with Config. InDomainPartition therefore keeps
        // them out of an unscoped ListContainersAsync, and they are reached by walking children
        // from the configuration node.
        AddObject(Sites, ObjectKind.SitesContainer);
        // Each site gets a Servers container and an NTDS Site Settings object, the same trio that
        // CreateSiteAsync creates.
        foreach (var site in new[] { "Default-First-Site-Name", "Branch-Leeds" })
        {
            AddObject($"CN={site},{Sites}", ObjectKind.Site);
            AddObject($"CN=Servers,CN={site},{Sites}", ObjectKind.ServersContainer);
            AddObject($"CN=NTDS Site Settings,CN={site},{Sites}", ObjectKind.SiteSettings);
        }
        AddObject($"CN=DC01,CN=Servers,CN=Default-First-Site-Name,{Sites}", ObjectKind.Server);
        AddObject($"CN=NTDS Settings,CN=DC01,CN=Servers,CN=Default-First-Site-Name,{Sites}", ObjectKind.NtdsSettings);
        AddObject($"CN=DC02,CN=Servers,CN=Branch-Leeds,{Sites}", ObjectKind.Server);
        AddObject($"CN=NTDS Settings,CN=DC02,CN=Servers,CN=Branch-Leeds,{Sites}", ObjectKind.NtdsSettings);
        // Each DC's NTDS Settings object holds one connection object, and its description names
        // the other DC as the source.
        AddObject($"CN=a1b2c3d4-0000-4000-8000-000000000001,CN=NTDS Settings,CN=DC01,CN=Servers,CN=Default-First-Site-Name,{Sites}", ObjectKind.NtdsConnection,
          "<automatically generated> from DC02");
        AddObject($"CN=a1b2c3d4-0000-4000-8000-000000000002,CN=NTDS Settings,CN=DC02,CN=Servers,CN=Branch-Leeds,{Sites}", ObjectKind.NtdsConnection,
          "<automatically generated> from DC01");

        // Each subnet's description names the site it serves. The text is for display only and
        // nothing links the subnet to a site object.
        AddObject($"CN=Subnets,{Sites}", ObjectKind.SubnetsContainer);
        AddObject($"CN=192.168.0.0/24,CN=Subnets,{Sites}", ObjectKind.Subnet, "Head office");
        AddObject($"CN=10.20.0.0/16,CN=Subnets,{Sites}", ObjectKind.Subnet, "Leeds branch");

        AddObject($"CN=Inter-Site Transports,{Sites}", ObjectKind.TransportsContainer);
        AddObject($"CN=IP,CN=Inter-Site Transports,{Sites}", ObjectKind.Transport);
        AddObject($"CN=SMTP,CN=Inter-Site Transports,{Sites}", ObjectKind.Transport);
        // The cost and interval live only in the description text. No attribute models them.
        AddObject($"CN=DEFAULTIPSITELINK,CN=IP,CN=Inter-Site Transports,{Sites}", ObjectKind.SiteLink, "Cost 100, every 180 minutes");

        // ---- Group Policy ----
        AddObject(Policies, ObjectKind.Container);
        // Each GroupPolicy object's DN uses the same upper-case, brace-wrapped GUID as its _gpos
        // entry, and its description holds the display name.
        foreach (var (id, name) in new[] { (DefaultDomainPolicy, "Default Domain Policy"), (DefaultDcPolicy, "Default Domain Controllers Policy"), (StaffPolicy, "Staff Desktop Lockdown") })
            AddObject($"CN={{{id.ToString().ToUpperInvariant()}}},CN=Policies,CN=System,DC=contoso,DC=com", ObjectKind.GroupPolicy, name);
    }

    /// <summary>
    /// Builds a tree node whose GUID comes from Stable. IsAdvanced can be true only for Container
    /// or Other kinds, and it is then decided by DirectoryObject.IsAdvancedContainer on the RDN.
    /// </summary>
    private void AddObject(string dn, ObjectKind kind, string? description = null) =>
        _objects.Add(new()
        {
            DistinguishedName = dn,
            ObjectGuid = Stable(dn),
            Kind = kind,
            Description = description,
            IsAdvanced = (kind is ObjectKind.Container or ObjectKind.Other)
                         && DirectoryObject.IsAdvancedContainer(DnUtil.Rdn(dn)),
        });

    /// <summary>
    /// Case-insensitive suffix test. Any DN that does not end with the configuration DN counts as
    /// part of the domain partition.
    /// </summary>
    private static bool InDomainPartition(string dn) => !dn.EndsWith(Config, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Replaces the group's member list with the DNs of the named users. The key is always built
    /// under OU=Groups, so only groups in that OU can be seeded this way.
    /// </summary>
    private void Members(string group, params string[] sams)
    {
        _members[$"CN={group},OU=Groups,{Root}"] =
            sams.Select(sam => _users.First(u => u.SamAccountName == sam).DistinguishedName).ToList();
    }

    /// <summary>
    /// Sets the same fields as AddObject. It is used for the domain, the built-in containers and
    /// the OUs.
    /// </summary>
    private void Container(string dn, ObjectKind kind, string? description = null) =>
        _objects.Add(new()
        {
            DistinguishedName = dn,
            ObjectGuid = Stable(dn),
            Kind = kind,
            Description = description,
            IsAdvanced = (kind is ObjectKind.Container or ObjectKind.Other)
                         && DirectoryObject.IsAdvancedContainer(DnUtil.Rdn(dn)),
        });

    /// <summary>
    /// Adds a seeded node whose GUID comes from Stable. User kinds also get a _users record with
    /// the same DN and GUID; there the sam name falls back to the RDN and a null enabled flag
    /// counts as enabled.
    /// </summary>
    private void Add(string dn, ObjectKind kind, bool? enabled = null, string? description = null,
                     string? upn = null, string? sam = null, string? display = null)
    {
        var guid = Stable(dn);
        _objects.Add(new()
        {
            DistinguishedName = dn,
            ObjectGuid = guid,
            Kind = kind,
            Enabled = enabled,
            Description = description,
        });
        if (kind == ObjectKind.User)
            _users.Add(new()
            {
                DistinguishedName = dn,
                ObjectGuid = guid,
                SamAccountName = sam ?? DnUtil.Rdn(dn),
                UserPrincipalName = upn,
                DisplayName = display,
                Description = description,
                Enabled = enabled ?? true,
            });
    }

    /// <summary>A stable identity derived deterministically from the DN, so every run renders the same GUIDs.</summary>
    private static Guid Stable(string s) => new(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(s)));

    // ------------------------------------------------------------- IOnPremDirectory

    public Task<RootDse> GetRootDseAsync(CancellationToken ct = default) => Task.FromResult(new RootDse
    {
        DefaultNamingContext = Domain,
        RootDomainNamingContext = Domain,
        DnsHostName = "DEMO (built-in sample directory)",
        ConfigurationNamingContext = Config,
        SchemaNamingContext = $"CN=Schema,CN=Configuration,{Domain}",
        DomainFunctionality = 10,
        ForestFunctionality = 10,
        IsGlobalCatalogReady = true,
        SupportedSaslMechanisms = new[] { "GSSAPI", "GSS-SPNEGO" },
    });

    /// <summary>
    /// baseDn is matched as a case-insensitive suffix of each user's DN, and null returns every
    /// user. The delay honours ct, so cancelling during it ends the stream with a cancellation
    /// exception before any user is yielded.
    /// </summary>
    public async IAsyncEnumerable<DirectoryUser> ListUsersAsync(string? baseDn = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // A small delay makes the streaming cancellation path realistically exercisable.
        await Task.Delay(50, ct);
        foreach (var u in _users.Where(u => baseDn is null || u.DistinguishedName.EndsWith(baseDn, StringComparison.OrdinalIgnoreCase)))
            yield return u;
    }

    /// <summary>
    /// With no baseDn, only domain-partition containers are returned. With a baseDn, any container
    /// whose DN ends with it is returned, in either partition.
    /// </summary>
    public async IAsyncEnumerable<DirectoryObject> ListContainersAsync(string? baseDn = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        await Task.Yield();
        foreach (var o in _objects.Where(o => o.IsContainer
                                              && (baseDn is null ? InDomainPartition(o.DistinguishedName) : o.DistinguishedName.EndsWith(baseDn, StringComparison.OrdinalIgnoreCase))))
            yield return o;
    }

    /// <summary>
    /// A query that is empty after trimming yields nothing. Otherwise objects of every kind except
    /// Domain and Container are matched case-insensitively on name and description, and users also
    /// on sam name, UPN and mail.
    /// </summary>
    public async IAsyncEnumerable<DirectoryObject> SearchAsync(string query,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        await Task.Delay(30, ct);
        var q = query.Trim();
        if (q.Length == 0)
            yield break;
        bool Hit(string? value) => value is not null && value.Contains(q, StringComparison.OrdinalIgnoreCase);
        foreach (var o in _objects.Where(o => o.Kind is not (ObjectKind.Domain or ObjectKind.Container)))
        {
            // Finds the object's user record by exact DN match, so a non-user object gets null and
            // only its name and description are tested.
            var user = _users.FirstOrDefault(x => x.DistinguishedName == o.DistinguishedName);
            if (Hit(o.Name) || Hit(o.Description) || Hit(user?.SamAccountName)
                || Hit(user?.UserPrincipalName) || Hit(user?.Mail))
                yield return o;
        }
    }

    /// <summary>
    /// Scans every group's member list for the DN, ignoring case. It maps each matching group key
    /// back to its object, drops keys with no object, and sorts by name.
    /// </summary>
    public Task<IReadOnlyList<DirectoryObject>> GetMemberOfAsync(string dn, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<DirectoryObject>>(
            _members.Where(kv => kv.Value.Contains(dn, StringComparer.OrdinalIgnoreCase))
                    .Select(kv => Obj(kv.Key))
                    .Where(o => o is not null)
                    .Cast<DirectoryObject>()  // drops the nullable annotation before ordering
                    .OrderBy(o => o.Name)
                    .ToList());

    /// <summary>
    /// Returns null for a missing DN or a non-group. Group scope, security type and mail are
    /// derived from the name and parent DN rather than stored.
    /// </summary>
    public Task<GroupDetail?> GetGroupAsync(string dn, CancellationToken ct = default)
    {
        var g = Obj(dn);
        if (g is null || g.Kind != ObjectKind.Group)
            return Task.FromResult<GroupDetail?>(null);

        // A mixed sample: All Staff is a universal distribution group, Contractors and
        // the built-in local groups are domain-local, the rest are global.
        var isDomainLocal = g.ParentDn.StartsWith("CN=", StringComparison.OrdinalIgnoreCase);
        // For example, All Staff is universal, mail-enabled and not a security group, and
        // Contractors is domain-local. Administrators under CN=Builtin is domain-local, while
        // Enterprise Admins under CN=Users and Finance Team under OU=Groups are both global. A
        // group with no _members entry lists no members, and MemberOf is always empty.
        return Task.FromResult<GroupDetail?>(new GroupDetail
        {
            Group = g,
            IsSecurity = g.Name != "All Staff",
            Scope = g.Name == "All Staff" ? GroupScope.Universal
                  : g.Name == "Contractors" ? GroupScope.DomainLocal
                  : isDomainLocal && g.ParentDn.StartsWith("CN=Builtin")
                    ? GroupScope.DomainLocal : GroupScope.Global,
            Mail = g.Name == "All Staff" ? "all-staff@contoso.com" : null,
            Members = _members.GetValueOrDefault(dn, new())
                        .Select(Obj).Where(o => o is not null).Cast<DirectoryObject>()                     // same narrowing as GetMemberOfAsync
                        .OrderBy(o => o.Name).ToList(),
            MemberOf = Array.Empty<DirectoryObject>(),
        });
    }

    /// <summary>
    /// Returns the base object itself plus every object whose DN ends with baseDn, ignoring case,
    /// in insertion order.
    /// </summary>
    public async IAsyncEnumerable<DirectoryObject> ListSubtreeAsync(string baseDn,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        await Task.Yield();
        foreach (var o in _objects.Where(o => o.DistinguishedName.EndsWith(baseDn, StringComparison.OrdinalIgnoreCase)))
            yield return o;
    }

    /// <summary>
    /// Builds an attribute list on demand from the stored object and, for users, the user record.
    /// It returns null for an unknown DN, and the timestamps are offsets from the time of the call.
    /// </summary>
    public Task<IReadOnlyList<AttributeValue>?> GetAttributesAsync(string dn, CancellationToken ct = default)
    {
        var o = Obj(dn);
        if (o is null)
            return Task.FromResult<IReadOnlyList<AttributeValue>?>(null);

        // Finds the user record by exact, case-sensitive DN, unlike Obj above, which ignores case.
        var user = _users.FirstOrDefault(x => x.DistinguishedName == dn);
        var v = new List<AttributeValue>
        {
            new("cn", new[] { o.Name }, "Unicode String", false),
            new("distinguishedName", new[] { dn }, "Distinguished Name"),
            new("name", new[] { o.Name }, "Unicode String"),
            new("objectCategory", new[] { $"CN={o.Kind},CN=Schema,{Config}" }, "Distinguished Name"),
            new("objectClass", new[] { "top", o.Kind.ToString().ToLowerInvariant() }, "Object Identifier"),
            new("objectGUID", new[] { o.ObjectGuid.ToString() }, "GUID", IsBinary: true),
            new("whenChanged", new[] { DateTimeOffset.UtcNow.AddDays(-3).ToString("yyyyMMddHHmmss.0Z") }, "Generalized Time"),
            new("whenCreated", new[] { DateTimeOffset.UtcNow.AddDays(-30).ToString("yyyyMMddHHmmss.0Z") }, "Generalized Time"),
        };
        // Description appears only when set, so clearing it through ModifyAsync removes the
        // attribute from this list.
        if (o.Description is not null)
            v.Add(new("description", new[] { o.Description }, "Unicode String"));
        if (user is not null)
        {
            // A null sam name is shown as an empty string rather than left out.
            v.Add(new("sAMAccountName", new[] { user.SamAccountName ?? "" }, "Unicode String"));
            if (user.UserPrincipalName is not null) v.Add(new("userPrincipalName", new[] { user.UserPrincipalName }, "Unicode String"));
            if (user.Mail is not null) v.Add(new("mail", new[] { user.Mail }, "Unicode String"));
            // 512 is shown for an enabled account and 514 for a disabled one. The value follows
            // the Enabled flag, which SetEnabledAsync updates.
            v.Add(new("userAccountControl", new[] { user.Enabled ? "512" : "514" }, "Integer"));
            if (user.ConsistencyGuid is not null)
                v.Add(new("mS-DS-ConsistencyGuid", new[] { new Guid(user.ConsistencyGuid).ToString() }, "GUID", IsBinary: true));
        }
        // objectSid is given only to users, computers and groups. It carries DemoSid's string
        // form, the same value ResolveSidsAsync matches on.
        if (o.Kind is ObjectKind.User or ObjectKind.Computer or ObjectKind.Group)
            v.Add(new("objectSid", new[] { DemoSid(dn) }, "SID", IsBinary: true));
        // Sorts names ignoring case, so for example "mail" lands between "distinguishedName" and
        // "objectClass".
        return Task.FromResult<IReadOnlyList<AttributeValue>?>(v.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// Fixed forest data that does not change with any write.
    /// </summary>
    public Task<ForestInfo> GetForestInfoAsync(CancellationToken ct = default) =>
        Task.FromResult(new ForestInfo(
            "contoso.com",
            new[] { "contoso.com" },
            new[] { "contoso.co.uk", "contoso.com" },
            10,
            10,
            "DC01"));

    /// <summary>
    /// Two fixed trusts with timestamps relative to the current time. No write method alters them.
    /// </summary>
    public Task<IReadOnlyList<TrustInfo>> ListTrustsAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<TrustInfo>>(new[]
        {
            new TrustInfo("partner.example", "PARTNER", "partner.example",
                          TrustDirection.Bidirectional, TrustType.Uplevel,
                          IsTransitive: true, IsForestTrust: true, SelectiveAuthentication: false, SidFilteringQuarantined: false,
                          WhenChanged: DateTimeOffset.UtcNow.AddDays(-40), Dn: "CN=partner.example,CN=System,DC=contoso,DC=com"),
            new TrustInfo("legacy.local", "LEGACY", "legacy.local",
                          TrustDirection.Outbound, TrustType.Uplevel,
                          IsTransitive: false, IsForestTrust: false, SelectiveAuthentication: false, SidFilteringQuarantined: true,
                          WhenChanged: DateTimeOffset.UtcNow.AddDays(-400), Dn: "CN=legacy.local,CN=System,DC=contoso,DC=com"),
        });

    /// <summary>
    /// Returns a copy of the list, so the caller's snapshot is not affected by later GPO creates or
    /// deletes.
    /// </summary>
    public Task<IReadOnlyList<GpoInfo>> ListGposAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<GpoInfo>>(_gpos.ToList());

    /// <summary>
    /// Parses the scope's current gPLink text. A scope with no entry passes null to the parser.
    /// </summary>
    public Task<IReadOnlyList<GpLink>> GetGpLinksAsync(string dn, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<GpLink>>(Parsing.GpLinkParser.Parse(_gpLinks.GetValueOrDefault(dn)));

    /// <summary>
    /// Parses the gPLink text of every scope and keeps the links that name this GPO. Each one
    /// becomes a target carrying the scope's kind and the link's enforced, disabled and order
    /// values. The domain root is shown by its DNS name instead of its RDN.
    /// </summary>
    public Task<IReadOnlyList<GpLinkTarget>> GetGpoLinkTargetsAsync(Guid gpoId, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<GpLinkTarget>>(
            _gpLinks.SelectMany(kv => Parsing.GpLinkParser.Parse(kv.Value)
                        .Where(l => l.GpoId == gpoId)
                        .Select(l => { var o = Obj(kv.Key)!; return new GpLinkTarget(kv.Key,
                            o.Kind == ObjectKind.Domain ? "contoso.com" : o.Name, o.Kind,
                            l.Enforced, l.Disabled, l.Order); }))
                    .ToList());

    /// <summary>
    /// Zone list is fixed. The record counts equal the sizes of the seed lists in Zone: 9, 6 and 3.
    /// </summary>
    public Task<IReadOnlyList<DnsZoneInfo>> ListDnsZonesAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<DnsZoneInfo>>(new[]
        {
            new DnsZoneInfo("contoso.com", ZoneDn, "DomainDnsZones", IsReverse: false, RecordCount: 9),
            new DnsZoneInfo("_msdcs.contoso.com", "DC=_msdcs.contoso.com,CN=MicrosoftDNS,DC=ForestDnsZones,DC=contoso,DC=com", "ForestDnsZones", IsReverse: false, RecordCount: 6),
            new DnsZoneInfo("0.168.192.in-addr.arpa", RevZoneDn, "DomainDnsZones", IsReverse: true, RecordCount: 3),
        });

    /// <summary>
    /// A zone's records, seeded the way a fresh forest looks with a couple of hosts
    /// added. The domain controllers register themselves, which is why the list is
    /// never empty on a real estate.
    /// </summary>
    private List<DnsRecordInfo> Zone(string zoneDn)
    {
        // Built lazily and kept current by writes, so a deleted record stays deleted.
        if (_dns.TryGetValue(zoneDn, out var existing))
            return existing;

        // Builds a record whose node DN is "DC=<name>,<zone>". Names beginning with '(' map to
        // "@", so the zone-apex rows get "DC=@,<zone>".
        DnsRecordInfo R(string name, string type, string data, int ttl, DateTimeOffset? when = null) =>
            new(name, type, data, ttl, when, $"DC={(name.StartsWith('(') ? "@" : name)},{zoneDn}");

        // Captured once, so all seeded timestamps in one zone share the same base time.
        var now = DateTimeOffset.UtcNow;
        // Picks the seed set by zone DN. An exact match on RevZoneDn gets the reverse set, a DN
        // starting with DC=_msdcs gets the _msdcs set, and any other DN, including an unknown one,
        // gets the forward set and is cached under that DN.
        var list = zoneDn == RevZoneDn ? new List<DnsRecordInfo>
        {
            R("(same as parent folder)", "SOA", "[42], dc01.contoso.com., hostmaster.contoso.com., refresh 900, retry 600, expire 86400, min TTL 3600", 3600),
            R("(same as parent folder)", "NS", "dc01.contoso.com.", 3600),
            R("45", "PTR", "dc01.contoso.com.", 1200, now.AddHours(-5)),
        }
        : zoneDn.StartsWith("DC=_msdcs", StringComparison.OrdinalIgnoreCase) ? new()
        {
            R("(same as parent folder)", "SOA", "[12], dc01.contoso.com., hostmaster.contoso.com., refresh 900, retry 600, expire 86400, min TTL 3600", 3600),
            R("(same as parent folder)", "NS", "dc01.contoso.com.", 3600),
            R("dc", "NS", "dc01.contoso.com.", 600, now.AddHours(-5)),
            R("gc", "NS", "dc01.contoso.com.", 600, now.AddHours(-5)),
            R("_ldap._tcp.dc", "SRV", "[0][100][389] dc01.contoso.com.", 600, now.AddHours(-5)),
            R("_kerberos._tcp.dc", "SRV", "[0][100][88] dc01.contoso.com.", 600, now.AddHours(-5)),
        }
        : new()
        {
            R("(same as parent folder)", "SOA", "[157], dc01.contoso.com., hostmaster.contoso.com., refresh 900, retry 600, expire 86400, min TTL 3600", 3600),
            R("(same as parent folder)", "NS", "dc01.contoso.com.", 3600),
            R("(same as parent folder)", "A", "192.168.0.45", 600, now.AddHours(-5)),
            R("dc01", "A", "192.168.0.45", 1200),
            R("dc02", "A", "10.20.0.10", 1200),
            R("lt-alice", "A", "192.168.0.101", 1200, now.AddHours(-5)),
            R("ws-finance01", "A", "192.168.0.120", 1200, now.AddHours(-5)),
            R("mail", "CNAME", "mail.contoso.co.uk.", 3600),
            R("(same as parent folder)", "MX", "[10] mail.contoso.co.uk.", 3600),
        };

        // Cached here so that later adds, edits and deletes change this same list and persist.
        _dns[zoneDn] = list;
        return list;
    }

    /// <summary>
    /// Streams a snapshot of the zone's records after a short pause, so the page's
    /// streaming path is exercised.
    /// </summary>
    public async IAsyncEnumerable<DnsRecordInfo> ListDnsRecordsAsync(string zoneDn,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // The delay honours ct. The copy is taken under _writeLock, so a concurrent DNS write
        // cannot change the list while it is being copied.
        await Task.Delay(20, ct);
        List<DnsRecordInfo> snapshot;
        lock (_writeLock)
            snapshot = Zone(zoneDn).ToList();
        foreach (var r in snapshot)
            yield return r;
    }

    private static string DisplayName(string name) =>
        string.IsNullOrWhiteSpace(name) || name == "@" ? "(same as parent folder)" : name.Trim().TrimEnd('.');

    /// <summary>
    /// Advances a zone's serial and writes it into that zone's SOA data. Callers hold _writeLock.
    /// An unknown zone starts from a default of 0, so its first bump gives 1.
    /// </summary>
    private uint Bump(string zoneDn)
    {
        var n = _soaSerial.GetValueOrDefault(zoneDn) + 1;
        _soaSerial[zoneDn] = n;

        // The SOA's first number is the serial AD ticks on every change; keep it honest
        // so the editor's pre-filled value really is one higher than what was on screen.
        var z = Zone(zoneDn);
        // Only a leading bracketed number is replaced. For example, "[157], dc01..." becomes
        // "[158], dc01...". Calling Zone here also builds the zone's list if it was not yet
        // cached.
        var soa = z.FindIndex(r => r.Type == "SOA");
        if (soa >= 0)
            z[soa] = z[soa] with { Data = System.Text.RegularExpressions.Regex.Replace(z[soa].Data, @"^\[\d+\]", $"[{n}]") };
        return n;
    }

    /// <summary>
    /// The one validation both write paths run through, so the simulator refuses exactly
    /// the records a real server would and cannot store a mismatched pair.
    /// </summary>
    private static string Norm(string type, string data)
    {
        // Data for supported types is normalised through DnsRecordCodec, and other types pass
        // through unchanged. A FormatException from the codec becomes a DirectoryWriteException
        // with code "format".
        try { return Parsing.DnsRecordCodec.IsSupported(type) ? Parsing.DnsRecordCodec.Normalise(type, data) : data; }
        catch (FormatException ex) { throw new DirectoryWriteException(ex.Message, "format"); }
    }

    /// <summary>
    /// Every check runs before Bump, so the serial advances only when the record is actually
    /// stored.
    /// </summary>
    public Task<WriteResult> AddDnsRecordAsync(string zoneDn, string name, string type, string data, int ttl, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            var z = Zone(zoneDn);
            var n = DisplayName(name);
            var d = Norm(type, data);
            // The duplicate test runs first and compares normalised data. A duplicate CNAME
            // therefore reports "exists" rather than the CNAME constraint.
            if (z.Any(r => r.Name.Equals(n, StringComparison.OrdinalIgnoreCase) && r.Type.Equals(type, StringComparison.OrdinalIgnoreCase)
                           && r.Data.Equals(d, StringComparison.OrdinalIgnoreCase)))
                throw new DirectoryWriteException("That record already exists.", "exists");

            // RFC 1034: a name with a CNAME may hold nothing else.
            if (z.Any(r => r.Name.Equals(n, StringComparison.OrdinalIgnoreCase) && (type.Equals("CNAME", StringComparison.OrdinalIgnoreCase) || r.Type == "CNAME")))
                throw new DirectoryWriteException("A CNAME cannot coexist with other records at the same name.", "constraint");
            // SOA additions are refused after the duplicate and CNAME checks, so an SOA add can
            // fail with either of those errors first.
            if (type.Equals("SOA", StringComparison.OrdinalIgnoreCase))
                throw new DirectoryWriteException("A zone has exactly one SOA record; edit it from the zone's properties.", "constraint");

            Bump(zoneDn);
            // For example, the name "@" becomes "(same as parent folder)" and then "DC=@,<zone>".
            // The type is stored in upper case with no timestamp.
            var dn = $"DC={(n.StartsWith('(') ? "@" : n)},{zoneDn}";
            // The node DN names the record's owner, not the zone.
            z.Add(new(n, type.ToUpperInvariant(), d, ttl, null, dn));
            return Task.FromResult(new WriteResult(dn, dn, new[] { "dnsRecord" }));
        }
    }

    /// <summary>
    /// Both old and new data are normalised before the lookup, so a badly formatted value fails
    /// with "format" before any not-found check.
    /// </summary>
    public Task<WriteResult> UpdateDnsRecordAsync(string zoneDn, string name, string type, string oldData, string newData, int ttl, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            var z = Zone(zoneDn);
            var n = DisplayName(name);
            var o = Norm(type, oldData);
            var newNorm = Norm(type, newData);
            // The old data matches either in normalised form or exactly as sent. Seeded records
            // stored in another form can still be found this way.
            var i = z.FindIndex(r => r.Name.Equals(n, StringComparison.OrdinalIgnoreCase) && r.Type.Equals(type, StringComparison.OrdinalIgnoreCase)
                                     && (r.Data.Equals(o, StringComparison.OrdinalIgnoreCase) || r.Data.Equals(oldData, StringComparison.OrdinalIgnoreCase)));
            if (i < 0)
                throw new DirectoryWriteException("The record no longer exists. Refresh and try again.", "notfound");
            Bump(zoneDn);

            // An edited record is stored in normalised form and loses its timestamp.
            z[i] = z[i] with { Data = newNorm, Ttl = ttl, Timestamp = null };
            return Task.FromResult(new WriteResult(z[i].NodeDn, null, new[] { "dnsRecord" }));
        }
    }

    /// <summary>
    /// Removes every record matching name, type and data, in either normalised or raw form. It
    /// fails with notfound when none matched, and bumps the serial only after a removal.
    /// </summary>
    public Task<WriteResult> DeleteDnsRecordAsync(string zoneDn, string name, string type, string data, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            // Refused before the zone is built or any data is normalised.
            if (type.Equals("SOA", StringComparison.OrdinalIgnoreCase))
                throw new DirectoryWriteException("The SOA record cannot be deleted.", "constraint");
            var z = Zone(zoneDn);
            var n = DisplayName(name);
            var d = Norm(type, data);
            if (z.RemoveAll(r => r.Name.Equals(n, StringComparison.OrdinalIgnoreCase) && r.Type.Equals(type, StringComparison.OrdinalIgnoreCase)
                                 && (r.Data.Equals(d, StringComparison.OrdinalIgnoreCase) || r.Data.Equals(data, StringComparison.OrdinalIgnoreCase))) == 0)
                throw new DirectoryWriteException("The record no longer exists. Refresh and try again.", "notfound");
            Bump(zoneDn);
            return Task.FromResult(new WriteResult($"DC={(n.StartsWith('(') ? "@" : n)},{zoneDn}", null, new[] { "dnsRecord" }));
        }
    }

    /// <summary>
    /// Case-insensitive linear lookup. It returns null when no object has the DN.
    /// </summary>
    private DirectoryObject? Obj(string dn) =>
        _objects.FirstOrDefault(o => string.Equals(o.DistinguishedName, dn, StringComparison.OrdinalIgnoreCase));

    // ------------------------------------------------------ hierarchy

    public async IAsyncEnumerable<DirectoryObject> ListChildrenAsync(string parentDn,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // Yields objects whose ParentDn equals parentDn, ignoring case. The configuration node is
        // left out, because its parent is the domain root and it would otherwise show among the
        // domain's children.
        await Task.Delay(30, ct);
        foreach (var o in _objects.Where(o => string.Equals(o.ParentDn, parentDn, StringComparison.OrdinalIgnoreCase)
                                              && o.DistinguishedName != Config))
            yield return o;
    }

    // ------------------------------------------------ permissions

    /// <summary>
    /// A plausible SID for a demo object. Built-ins get their real RIDs so the
    /// resolver exercises well-known names alongside allocated ones.
    /// </summary>
    internal static string DemoSid(string dn)
    {
        // Built-in RDNs, matched exactly and with case, get their fixed RIDs. For example,
        // Administrator gives "<DomainSid>-500". Every other DN is hashed.
        var rdn = DnUtil.Rdn(dn);
        var rid = rdn switch
        {
            "Administrator" => 500u, "Guest" => 501u, "krbtgt" => 502u,
            "Domain Admins" => 512u, "Domain Users" => 513u, "Domain Guests" => 514u,
            "Domain Computers" => 515u, "Domain Controllers" => 516u, "Cert Publishers" => 517u,
            "Schema Admins" => 518u, "Enterprise Admins" => 519u, "Group Policy Creator Owners" => 520u,
            "Protected Users" => 525u, _ => 0u,
        };
        // FNV-1a over the lower-cased DN with wrapping uint arithmetic. The same DN in any letter
        // case always gives the same RID.
        if (rid == 0u)
        {
            // Deterministic, not Random: the demo must render identically every run.
            var h = 2166136261u;
            foreach (var c in dn.ToLowerInvariant())
                h = (h ^ c) * 16777619u;
            // Folds the hash into the range 1000 to 9999, so allocated RIDs never reach the fixed
            // built-in values above.
            rid = 1000u + (h % 9000u);
        }
        return $"{DomainSid}-{rid}";
    }

    // ------------------------------------------- security writes

    public Task<byte[]?> GetSecurityDescriptorAsync(string dn, CancellationToken ct = default)
    {
        // Returns null for an unknown DN. Otherwise the default descriptor is serialised and
        // cached on the first call, and the cached byte array is returned from then on.
        var o = Obj(dn);
        if (o is null)
            return Task.FromResult<byte[]?>(null);
        lock (_securityLock)
        {
            if (!_sds.TryGetValue(dn, out var sd))
            {
                sd = DefaultDescriptor(o).ToBytes();
                _sds[dn] = sd;
            }
            return Task.FromResult<byte[]?>(sd);
        }
    }

    /// <summary>
    /// The descriptor served for an object whose descriptor has never been written:
    /// system full control, the admin groups, Account Operators, Pre-Windows 2000
    /// access, plus the self rows a user or computer carries.
    /// </summary>
    private static Security.SecurityDescriptor DefaultDescriptor(DirectoryObject o)
    {
        // Well-known and domain SIDs that the default ACEs grant to. The domain admin and
        // enterprise admin SIDs are built from DomainSid.
        const string system = "S-1-5-18", accountOperators = "S-1-5-32-548", preWin = "S-1-5-32-554",
                     domainAdmins = $"{DomainSid}-512", enterpriseAdmins = $"{DomainSid}-519",
                     authUsers = "S-1-5-11", self = "S-1-5-10", enterpriseDomainControllers = "S-1-5-9";
        const uint allButDelete = 0xF01BD, readWriteProperties = Security.AdRights.ReadProp | Security.AdRights.WriteProp;
        var resetPw = new Guid("00299570-246d-11d0-a768-00aa006e0529");
        var changePw = new Guid("ab721a53-1e2f-11d0-9819-00aa0040529b");
        var userClass = new Guid("bf967aba-0de6-11d0-a285-00aa003049e2");
        var personalInfo = new Guid("77b5b886-944a-11d1-aebd-0000f80367c1");
        // Computers also take the self and Account Operators rows, because they are grouped with
        // users here.
        var user = o.Kind is ObjectKind.User or ObjectKind.Computer;
        var sd = new Security.SecurityDescriptor
        {
            Owner = domainAdmins, Group = domainAdmins, Control = Security.SecurityDescriptor.DaclAutoInherited,
            Dacl = new(),
        };
        // Authenticated users, SYSTEM and Domain Admins get explicit rows on every object. The
        // self rows use object-type ACEs scoped to the named GUIDs.
        sd.Dacl.Add(new() { Type = Security.Ace.AccessAllowed, Mask = Security.AdRights.StandardRead, Sid = authUsers });
        sd.Dacl.Add(new() { Type = Security.Ace.AccessAllowed, Mask = Security.AdRights.FullControl, Sid = system });
        sd.Dacl.Add(new() { Type = Security.Ace.AccessAllowed, Mask = allButDelete, Sid = domainAdmins });
        if (user)
        {
            sd.Dacl.Add(new() { Type = Security.Ace.AccessAllowedObject, Mask = Security.AdRights.ControlAccess, ObjectType = changePw, Sid = self });
            sd.Dacl.Add(new() { Type = Security.Ace.AccessAllowedObject, Mask = readWriteProperties, ObjectType = personalInfo, Sid = self });
            sd.Dacl.Add(new() { Type = Security.Ace.AccessAllowed, Mask = allButDelete, Sid = accountOperators });
        }
        // Only domain, OU and container objects get the container-inherit read row for Enterprise
        // Domain Controllers.
        if (o.Kind is ObjectKind.Domain or ObjectKind.OrganizationalUnit or ObjectKind.Container)
            sd.Dacl.Add(new() { Type = Security.Ace.AccessAllowed, Flags = Security.Ace.ContainerInherit, Mask = Security.AdRights.StandardRead, Sid = enterpriseDomainControllers });
        // These three rows carry the Inherited flag, so they are shown as inherited from above
        // even though no parent descriptor is consulted.
        sd.Dacl.Add(new() { Type = Security.Ace.AccessAllowed, Flags = Security.Ace.ContainerInherit | Security.Ace.Inherited, Mask = Security.AdRights.FullControl, Sid = enterpriseAdmins });
        sd.Dacl.Add(new() { Type = Security.Ace.AccessAllowed, Flags = Security.Ace.ContainerInherit | Security.Ace.Inherited, Mask = Security.AdRights.ListChildren, Sid = preWin });
        sd.Dacl.Add(new() { Type = Security.Ace.AccessAllowedObject, Flags = Security.Ace.ContainerInherit | Security.Ace.InheritOnly | Security.Ace.Inherited, Mask = Security.AdRights.ControlAccess, ObjectType = resetPw, InheritedObjectType = userClass, Sid = accountOperators });
        // Canonicalize sorts the ACEs into the order the descriptor expects, so the order in which
        // they were added above does not matter.
        sd.Canonicalize();
        return sd;
    }

    /// <summary>
    /// Throws notfound when the object is gone. The offered descriptor is parsed before the lock is
    /// taken, so malformed bytes fail without changing stored state.
    /// </summary>
    public Task<WriteResult> SetSecurityDescriptorAsync(string dn, byte[] descriptor, bool includeOwner, CancellationToken ct = default)
    {
        if (Obj(dn) is null)
            throw new DirectoryWriteException("The object no longer exists.", "notfound");
        var offered = Security.SecurityDescriptor.Parse(descriptor);
        lock (_securityLock)
        {
            // The base is the stored descriptor if one exists, otherwise the default. The group
            // and control values come from this base, not from the offered descriptor.
            var current = _sds.TryGetValue(dn, out var b)
                ? Security.SecurityDescriptor.Parse(b)
                : DefaultDescriptor(Obj(dn)!);
            // Only the DACL and protection flag are taken from the caller. The owner is also taken
            // when includeOwner is set and an owner is present.
            current.Dacl = offered.Dacl;
            current.IsProtected = offered.IsProtected;
            if (includeOwner && offered.Owner is not null)
                current.Owner = offered.Owner;
            _sds[dn] = current.ToBytes();
        }
        return Task.FromResult(new WriteResult(dn, null, new[] { "nTSecurityDescriptor" }));
    }

    /// <summary>
    /// Rebuilds a SID-to-object map from DemoSid for every user, computer and group on each call.
    /// Each distinct SID is then resolved, first to a demo object, then to a well-known name, and
    /// finally labelled "Unknown" with the SID as its name.
    /// </summary>
    public Task<IReadOnlyList<Security.SidName>> ResolveSidsAsync(IEnumerable<string> sids, CancellationToken ct = default)
    {
        var byDemoSid = new Dictionary<string, DirectoryObject>(StringComparer.Ordinal);
        foreach (var o in _objects.Where(o => o.Kind is ObjectKind.User or ObjectKind.Computer or ObjectKind.Group))
            byDemoSid[DemoSid(o.DistinguishedName)] = o;
        var result = new List<Security.SidName>();
        foreach (var sid in sids.Distinct())
            result.Add(byDemoSid.TryGetValue(sid, out var o)
                ? new(sid, o.Name, o.Kind.ToString())
                : Security.AdRights.WellKnownName(sid) ?? new(sid, sid, "Unknown"));
        return Task.FromResult<IReadOnlyList<Security.SidName>>(result);
    }

    public Task<IReadOnlyList<Security.RightInfo>> GetRightsCatalogueAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<Security.RightInfo>>(Security.AdRights.BuiltInCatalogue());

    /// <summary>
    /// Serves raw attribute bytes by lower-cased attribute name. An unknown DN, an unhandled
    /// attribute, or an objectSid request on a kind without one returns an empty list.
    /// </summary>
    public Task<IReadOnlyList<byte[]>> GetBinaryValuesAsync(string dn, string attribute, CancellationToken ct = default)
    {
        var o = Obj(dn);
        if (o is null)
            return Task.FromResult<IReadOnlyList<byte[]>>(Array.Empty<byte[]>());
        switch (attribute.ToLowerInvariant())
        {
            case "objectclass":
                // Returns "top" plus the class name from ClassName, each as UTF-8 bytes.
                return Task.FromResult<IReadOnlyList<byte[]>>(
                    new[] { "top", ClassName(o.Kind) }.Select(System.Text.Encoding.UTF8.GetBytes).ToList());
            // Principals get their DemoSid in binary form and the domain object gets the bare
            // domain SID, matching the string forms used elsewhere.
            case "objectsid" when o.Kind is ObjectKind.User or ObjectKind.Computer or ObjectKind.Group:
                return Task.FromResult<IReadOnlyList<byte[]>>(
                    new[] { Security.Sid.ToBytes(DemoSid(dn)) });
            case "objectsid" when o.Kind == ObjectKind.Domain:
                return Task.FromResult<IReadOnlyList<byte[]>>(
                    new[] { Security.Sid.ToBytes(DomainSid) });
            case "usercertificate":
                // Looks the user up by DN ignoring case, so non-user objects and users without
                // mail fall through to the early return.
                var user = _users.FirstOrDefault(x => x.DistinguishedName.Equals(dn, StringComparison.OrdinalIgnoreCase));
                // Only users with a mail address carry a certificate.
                if (user?.Mail is null)
                    return Task.FromResult<IReadOnlyList<byte[]>>(Array.Empty<byte[]>());
                // The certificate has a random key and serial, so it is cached per DN. Repeated
                // reads then return identical bytes.
                lock (_securityLock)
                {
                    if (!_certs.TryGetValue(dn, out var c))
                    {
                        c = DemoCertificate(user);
                        _certs[dn] = c;
                    }
                    return Task.FromResult<IReadOnlyList<byte[]>>(new[] { c });
                }
        }
        return Task.FromResult<IReadOnlyList<byte[]>>(Array.Empty<byte[]>());
    }

    /// <summary>
    /// Maps kinds whose LDAP class differs from the enum name. Every other kind has its first
    /// letter lower-cased. For example, User gives "user" and OrganizationalUnit gives
    /// "organizationalUnit".
    /// </summary>
    private static string ClassName(ObjectKind k) => k switch
    {
        ObjectKind.OrganizationalUnit => "organizationalUnit",
        ObjectKind.Domain => "domainDNS",
        ObjectKind.GroupPolicy => "groupPolicyContainer",
        ObjectKind.SitesContainer or ObjectKind.ServersContainer or ObjectKind.SubnetsContainer
            or ObjectKind.TransportsContainer => "container",
        ObjectKind.NtdsSettings => "nTDSDSA",
        ObjectKind.NtdsConnection => "nTDSConnection",
        ObjectKind.SiteSettings => "nTDSSiteSettings",
        _ => char.ToLowerInvariant(k.ToString()[0]) + k.ToString()[1..],
    };

    /// <summary>A user certificate issued in the name of the demo issuing CA.</summary>
    private static byte[] DemoCertificate(DirectoryUser u)
    {
        // A fresh 2048-bit key is generated on every call, which is why GetBinaryValuesAsync
        // caches the result.
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        // Three usages, as a temporary Smart Card Logon certificate carries them.
        var req = new System.Security.Cryptography.X509Certificates.CertificateRequest(
            $"CN={u.DisplayName ?? u.SamAccountName},CN=Users,DC=contoso,DC=com", rsa,
            System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension(
            new System.Security.Cryptography.OidCollection {
                new("1.3.6.1.5.5.7.3.2", "Client Authentication"),
                new("1.3.6.1.4.1.311.20.2.2", "Smart Card Logon"),
                new("1.3.6.1.5.5.7.3.4", "Secure Email") }, false));
        // The UPN and mail are added as subject alternative names only when present.
        var san = new System.Security.Cryptography.X509Certificates.SubjectAlternativeNameBuilder();
        if (u.UserPrincipalName is not null)
            san.AddUserPrincipalName(u.UserPrincipalName);
        if (u.Mail is not null)
            san.AddEmailAddress(u.Mail);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509Extension(
            new System.Security.Cryptography.Oid("1.3.6.1.4.1.311.20.2"), new byte[] { 0x1e, 0x08, 0, 0x55, 0, 0x73, 0, 0x65, 0, 0x72 }, false));
        var issuer = new System.Security.Cryptography.X509Certificates.X500DistinguishedName("CN=Contoso Ltd Issuing CA,DC=contoso,DC=com");
        // Twelve random bytes, with the top bit cleared so the serial is read as a positive
        // integer.
        var serial = System.Security.Cryptography.RandomNumberGenerator.GetBytes(12);
        serial[0] &= 0x7f;
        // The certificate carries the issuer name given above but is signed with the subject's own
        // key. It is valid from 40 days in the past to 325 days ahead.
        using var cert = req.Create(issuer,
            System.Security.Cryptography.X509Certificates.X509SignatureGenerator.CreateForRSA(rsa, System.Security.Cryptography.RSASignaturePadding.Pkcs1),
            DateTimeOffset.UtcNow.AddDays(-40), DateTimeOffset.UtcNow.AddDays(325), serial);
        // Exported as DER certificate bytes without the private key.
        return cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert);
    }

    // ------------------------------------------- object writes

    public Task<WriteResult> ModifyAsync(string dn, IReadOnlyList<AttributeChange> changes, CancellationToken ct = default)
    {
        // Index throws notfound for a missing DN before any change is applied. Changes run in
        // order, so a later change to the same attribute wins.
        lock (_writeLock)
        {
            var i = Index(dn);
            var o = _objects[i];
            var ui = _users.FindIndex(x => x.DistinguishedName.Equals(dn, StringComparison.OrdinalIgnoreCase));
            foreach (var c in changes)
            {
                // A Clear or Remove operation, or an empty value list, clears the attribute to
                // null. Otherwise only the first value is used.
                var v = c.Op is ChangeOp.Clear or ChangeOp.Remove || c.Values.Count == 0 ? null : c.Values[0];
                switch (c.Name.ToLowerInvariant())
                {
                    case "description":
                        // Description is the one attribute kept on both the tree node and the user
                        // record. The local o is reassigned so a second description change builds
                        // on the first.
                        _objects[i] = o = o with { Description = v };
                        if (ui >= 0) _users[ui] = _users[ui] with { Description = v };
                        break;
                    // These attributes exist only on user records and are skipped for other kinds.
                    // Attribute names not listed here are ignored, yet still reported in the
                    // result.
                    case "givenname": if (ui >= 0) _users[ui] = _users[ui] with { GivenName = v }; break;
                    case "sn": if (ui >= 0) _users[ui] = _users[ui] with { Surname = v }; break;
                    case "displayname": if (ui >= 0) _users[ui] = _users[ui] with { DisplayName = v }; break;
                    case "mail": if (ui >= 0) _users[ui] = _users[ui] with { Mail = v }; break;
                    case "userprincipalname": if (ui >= 0) _users[ui] = _users[ui] with { UserPrincipalName = v }; break;
                }
            }
            return Task.FromResult(new WriteResult(dn, null, changes.Select(c => c.Name).ToList()));
        }
    }

    /// <summary>
    /// Checks that the object exists, then applies the complexity rule: at least 8 characters, a
    /// digit and an upper-case letter. For example, "Passw0rd" passes and "password1" fails.
    /// </summary>
    public Task<WriteResult> SetPasswordAsync(string dn, string newPassword, bool mustChangeAtNextLogon, bool unlock, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            Index(dn);
            if (newPassword.Length < 8 || !newPassword.Any(char.IsDigit) || !newPassword.Any(char.IsUpper))
                throw new DirectoryWriteException("The password does not meet the domain's length, complexity or history requirements.", "password");
            if (unlock)
                _locked.Remove(dn);
            return Task.FromResult(new WriteResult(dn, null, new[] { "unicodePwd" }));
        }
    }

    /// <summary>
    /// Updates the tree node and, for users, the user record, so listings and attribute reads
    /// agree.
    /// </summary>
    public Task<WriteResult> SetEnabledAsync(string dn, bool enabled, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            var i = Index(dn);
            _objects[i] = _objects[i] with { Enabled = enabled };
            var ui = _users.FindIndex(x => x.DistinguishedName.Equals(dn, StringComparison.OrdinalIgnoreCase));
            if (ui >= 0)
                _users[ui] = _users[ui] with { Enabled = enabled };
            return Task.FromResult(new WriteResult(dn, null, new[] { "userAccountControl" }));
        }
    }

    /// <summary>
    /// The existence check comes first, so unlocking a missing DN throws notfound even though
    /// removing it from the set would be harmless.
    /// </summary>
    public Task<WriteResult> UnlockAsync(string dn, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            Index(dn);
            _locked.Remove(dn);
        }
        return Task.FromResult(new WriteResult(dn, null, new[] { "lockoutTime" }));
    }

    /// <summary>
    /// The group must exist with the Group kind, and the member DN must exist, or the call throws
    /// notfound. Adding an existing member is a silent no-op.
    /// </summary>
    public Task<WriteResult> AddGroupMemberAsync(string groupDn, string memberDn, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            if (Obj(groupDn)?.Kind != ObjectKind.Group)
                throw new DirectoryWriteException("Not a group.", "notfound");
            Index(memberDn);
            // Creates and stores an empty list for a group that had no _members entry, such as an
            // unseeded built-in group.
            var members = _members.GetValueOrDefault(groupDn) ?? (_members[groupDn] = new());
            if (!members.Contains(memberDn, StringComparer.OrdinalIgnoreCase))
                members.Add(memberDn);
        }
        return Task.FromResult(new WriteResult(groupDn, null, new[] { "member" }));
    }

    public Task<WriteResult> RemoveGroupMemberAsync(string groupDn, string memberDn, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            // Needs an existing _members entry for the group DN, so a group that never had a
            // member list is reported as not a group. Removing a DN that is not present throws
            // notfound.
            var members = _members.GetValueOrDefault(groupDn) ?? throw new DirectoryWriteException("Not a group.", "notfound");
            if (members.RemoveAll(m => m.Equals(memberDn, StringComparison.OrdinalIgnoreCase)) == 0)
                throw new DirectoryWriteException("That value is not present.", "notfound");
        }
        return Task.FromResult(new WriteResult(groupDn, null, new[] { "member" }));
    }

    /// <summary>
    /// The target must be an existing container, and the same RDN must not already be used there.
    /// Rebase then rewrites the object and everything beneath it.
    /// </summary>
    public Task<WriteResult> MoveAsync(string dn, string newParentDn, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            Index(dn);
            var parent = Obj(newParentDn);
            if (parent is null || !parent.IsContainer)
                throw new DirectoryWriteException("The target is not a container.", "notfound");
            // Cuts the parent DN and its comma from the end, leaving the RDN. For example,
            // "CN=A,OU=Staff,<root>" moved to "OU=Contractors,<root>" becomes
            // "CN=A,OU=Contractors,<root>".
            var newDn = $"{dn[..^(DnUtil.Parent(dn).Length + 1)]},{newParentDn}";
            if (Obj(newDn) is not null)
                throw new DirectoryWriteException("An object with that name already exists in this container.", "exists");
            Rebase(dn, newDn);
            return Task.FromResult(new WriteResult(dn, newDn, Array.Empty<string>()));
        }
    }

    public Task<WriteResult> RenameAsync(string dn, string newName, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            Index(dn);
            // Takes the attribute type before the first '='. For example, "OU=Staff,..." gives
            // "OU", which is kept for the new name and reported as the changed attribute.
            var oldRdn = dn[..dn.IndexOf('=')];
            // Only commas in the new name are escaped. For example, "Smith, Jo" under CN=Users
            // becomes "CN=Smith\, Jo,CN=Users,...".
            var newDn = $"{oldRdn}={newName.Replace(",", "\\,")},{DnUtil.Parent(dn)}";
            if (Obj(newDn) is not null)
                throw new DirectoryWriteException("An object with that name already exists in this container.", "exists");
            Rebase(dn, newDn);
            return Task.FromResult(new WriteResult(dn, newDn, new[] { oldRdn }));
        }
    }

    /// <summary>
    /// Without subtree set, an object that has direct children is refused with nonleaf. With
    /// subtree set, the object and all descendants are removed from every DN-keyed store.
    /// </summary>
    public Task<WriteResult> DeleteAsync(string dn, bool subtree, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            Index(dn);
            if (_objects.Where(o => o.ParentDn.Equals(dn, StringComparison.OrdinalIgnoreCase)).ToList().Count > 0 && !subtree)
                throw new DirectoryWriteException("This container has children. Confirm deleting everything inside it.", "nonleaf");
            // The leading comma limits matches to true descendants. For example, deleting
            // "OU=Staff,<root>" leaves "OU=OldStaff,<root>" in place, although that DN ends with
            // the text "OU=Staff,<root>".
            var suffix = $",{dn}";
            _objects.RemoveAll(o => o.DistinguishedName.Equals(dn, StringComparison.OrdinalIgnoreCase)
                                    || o.DistinguishedName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            _users.RemoveAll(u => u.DistinguishedName.Equals(dn, StringComparison.OrdinalIgnoreCase)
                                  || u.DistinguishedName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            // Drops member lists of deleted groups and strips deleted DNs from the member lists of
            // surviving groups.
            foreach (var k in _members.Keys.ToList())
            {
                if (k.Equals(dn, StringComparison.OrdinalIgnoreCase) || k.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    _members.Remove(k);
                else
                    _members[k].RemoveAll(m => m.Equals(dn, StringComparison.OrdinalIgnoreCase) || m.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            }
            // gPLink is an attribute of the scope, so it goes with it.
            foreach (var k in _gpLinks.Keys.Where(k => k.Equals(dn, StringComparison.OrdinalIgnoreCase) || k.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)).ToList())
                _gpLinks.Remove(k);
            return Task.FromResult(new WriteResult(dn, null, Array.Empty<string>()));
        }
    }

    /// <summary>
    /// Checks run in order: parent container, DN clash, sam clash (ignoring case), then password.
    /// The first failure decides the error code.
    /// </summary>
    public Task<WriteResult> CreateUserAsync(NewUser u, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            RequireContainer(u.ParentDn);
            var dn = $"CN={u.Name.Replace(",", "\\,")},{u.ParentDn}";
            if (Obj(dn) is not null)
                throw new DirectoryWriteException("An object with that name already exists in this container.", "exists");
            if (_users.Any(x => string.Equals(x.SamAccountName, u.SamAccountName, StringComparison.OrdinalIgnoreCase)))
                throw new DirectoryWriteException("That pre-Windows 2000 logon name is already in use.", "exists");
            // The same complexity rule as SetPasswordAsync, plus a null password is rejected.
            if (u.Password is null || u.Password.Length < 8 || !u.Password.Any(char.IsDigit) || !u.Password.Any(char.IsUpper))
                throw new DirectoryWriteException("The user was not created because the password was rejected: it does not meet the domain's requirements.", "password");
            // A random GUID is used, not Stable, so created objects get a new GUID on every run.
            // Mail starts null and the display name falls back to the CN.
            var guid = Guid.NewGuid();
            _users.Add(new()
            {
                DistinguishedName = dn, ObjectGuid = guid, SamAccountName = u.SamAccountName,
                UserPrincipalName = u.UserPrincipalName, GivenName = u.GivenName, Surname = u.Surname,
                DisplayName = u.DisplayName ?? u.Name, Description = u.Description, Mail = null,
                Enabled = u.Enabled, WhenChanged = DateTimeOffset.UtcNow,
            });
            _objects.Add(new() { DistinguishedName = dn, ObjectGuid = guid, Kind = ObjectKind.User, Enabled = u.Enabled, Description = u.Description });
            return Task.FromResult(new WriteResult(dn, dn, new[] { "objectClass", "sAMAccountName", "userPrincipalName", "unicodePwd", "userAccountControl" }));
        }
    }

    /// <summary>
    /// Needs an existing container parent and a free DN. The group's scope and type are not stored,
    /// so GetGroupAsync derives them from the name and parent as it does for seeded groups.
    /// </summary>
    public Task<WriteResult> CreateGroupAsync(NewGroup g, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            RequireContainer(g.ParentDn);
            var dn = $"CN={g.Name.Replace(",", "\\,")},{g.ParentDn}";
            if (Obj(dn) is not null)
                throw new DirectoryWriteException("An object with that name already exists in this container.", "exists");
            _objects.Add(new() { DistinguishedName = dn, ObjectGuid = Guid.NewGuid(), Kind = ObjectKind.Group, Description = g.Description });
            // An empty member list is created so RemoveGroupMemberAsync recognises the new group.
            _members[dn] = new();
            return Task.FromResult(new WriteResult(dn, dn, new[] { "objectClass", "sAMAccountName", "groupType" }));
        }
    }

    /// <summary>
    /// The parent is not checked. The site is created with its Servers and NTDS Site Settings
    /// children, as the seeded sites have.
    /// </summary>
    public Task<WriteResult> CreateSiteAsync(NewSite s, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            var dn = $"CN={s.Name.Replace(",", "\\,")},{s.ParentDn}";
            if (Obj(dn) is not null)
                throw new DirectoryWriteException("A site with that name already exists.", "exists");
            _objects.Add(new() { DistinguishedName = dn, ObjectGuid = Guid.NewGuid(), Kind = ObjectKind.Site });
            _objects.Add(new() { DistinguishedName = $"CN=Servers,{dn}", ObjectGuid = Guid.NewGuid(), Kind = ObjectKind.ServersContainer });
            _objects.Add(new() { DistinguishedName = $"CN=NTDS Site Settings,{dn}", ObjectGuid = Guid.NewGuid(), Kind = ObjectKind.SiteSettings });
            return Task.FromResult(new WriteResult(dn, dn, new[] { "objectClass" }));
        }
    }

    /// <summary>
    /// The parent must exist but need not be a container. The RDN is used as given, without
    /// escaping.
    /// </summary>
    public Task<WriteResult> CreateObjectAsync(NewObject o, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            var dn = $"{o.Rdn},{o.ParentDn}";
            if (Obj(o.ParentDn) is null)
                throw new DirectoryWriteException("The parent container does not exist.", "notfound");
            if (Obj(dn) is not null)
                throw new DirectoryWriteException("An object with that name already exists in this container.", "exists");
            // The kind comes from the last object class, ignoring case. For example,
            // ["top","subnet"] gives Subnet, while an empty or unrecognised list gives Other.
            var kind = o.ObjectClasses.LastOrDefault()?.ToLowerInvariant() switch
            {
                "subnet" => ObjectKind.Subnet,
                "sitelink" => ObjectKind.SiteLink,
                "sitelinkbridge" => ObjectKind.SiteLinkBridge,
                "site" => ObjectKind.Site,
                "organizationalunit" => ObjectKind.OrganizationalUnit,
                "container" => ObjectKind.Container,
                "contact" => ObjectKind.Contact,
                _ => ObjectKind.Other,
            };
            // Only the first description value is kept. All other attributes are reported in the
            // result but not stored.
            _objects.Add(new()
            {
                DistinguishedName = dn, ObjectGuid = Guid.NewGuid(), Kind = kind,
                Description = o.Attributes.TryGetValue("description", out var d) ? d.FirstOrDefault() : null,
            });
            return Task.FromResult(new WriteResult(dn, dn, new List<string> { "objectClass" }.Concat(o.Attributes.Keys).ToList()));
        }
    }

    /// <summary>
    /// The scope must exist. The links are formatted back to gPLink text, and empty text removes
    /// the scope's entry, so an unlinked scope has no key at all.
    /// </summary>
    public Task<WriteResult> SetGpLinksAsync(string scopeDn, IReadOnlyList<GpLink> links, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            if (Obj(scopeDn) is null)
                throw new DirectoryWriteException("The scope does not exist.", "notfound");
            var text = Parsing.GpLinkParser.Format(links);
            if (text.Length == 0)
                _gpLinks.Remove(scopeDn);
            else
                _gpLinks[scopeDn] = text;
        }
        return Task.FromResult(new WriteResult(scopeDn, null, new[] { "gPLink" }));
    }

    /// <summary>
    /// The flag is stored without checking that the scope exists.
    /// </summary>
    public Task<WriteResult> SetGpOptionsAsync(string scopeDn, bool blockInheritance, CancellationToken ct = default)
    {
        lock (_writeLock)
            _gpOptions[scopeDn] = blockInheritance;
        return Task.FromResult(new WriteResult(scopeDn, null, new[] { "gPOptions" }));
    }

    /// <summary>
    /// The new GPO's DN and SYSVOL path both use the upper-case, brace-wrapped form of a fresh
    /// GUID. It is added to the GPO list and the tree, and no links are created.
    /// </summary>
    public Task<WriteResult> CreateGpoAsync(NewGpo g, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            var id = Guid.NewGuid();
            var name = "{" + id.ToString().ToUpperInvariant() + "}";
            var dn = $"CN={name},CN=Policies,CN=System,{Domain}";
            var path = $@"\\contoso.com\sysvol\contoso.com\Policies\{name}";
            _gpos.Add(new(id, g.Name, dn, path, 0, false, false, null, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow));
            _objects.Add(new() { DistinguishedName = dn, ObjectGuid = id, Kind = ObjectKind.GroupPolicy, Description = g.Name });
            return Task.FromResult(new WriteResult(dn, dn, new[] { "objectClass", "displayName", "gPCFileSysPath", path }));
        }
    }

    /// <summary>
    /// Throws notfound when no GPO has this DN. The GPO object and anything beneath it are removed
    /// from the tree.
    /// </summary>
    public Task<WriteResult> DeleteGpoAsync(string gpoDn, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            var gpo = _gpos.FirstOrDefault(x => x.Dn.Equals(gpoDn, StringComparison.OrdinalIgnoreCase))
                      ?? throw new DirectoryWriteException("The GPO does not exist.", "notfound");
            _gpos.Remove(gpo);
            _objects.RemoveAll(o => o.DistinguishedName.Equals(gpoDn, StringComparison.OrdinalIgnoreCase)
                                     || o.DistinguishedName.EndsWith("," + gpoDn, StringComparison.OrdinalIgnoreCase));
            // Strips links to the deleted GPO from every scope and drops scopes left with no
            // links, leaving the same state SetGpLinksAsync produces.
            foreach (var scope in _gpLinks.Keys.ToList())
            {
                var rest = Parsing.GpLinkParser.Parse(_gpLinks[scope]).Where(l => l.GpoId != gpo.Id).ToList();
                if (rest.Count == 0) _gpLinks.Remove(scope);
                else _gpLinks[scope] = Parsing.GpLinkParser.Format(rest);
            }
            return Task.FromResult(new WriteResult(gpoDn, null, Array.Empty<string>()));
        }
    }

    /// <summary>
    /// Needs an existing container parent and a free DN. Commas in the name are escaped as in the
    /// other create paths.
    /// </summary>
    public Task<WriteResult> CreateOuAsync(NewOu ou, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            RequireContainer(ou.ParentDn);
            var dn = $"OU={ou.Name.Replace(",", "\\,")},{ou.ParentDn}";
            if (Obj(dn) is not null)
                throw new DirectoryWriteException("An object with that name already exists in this container.", "exists");
            _objects.Add(new() { DistinguishedName = dn, ObjectGuid = Guid.NewGuid(), Kind = ObjectKind.OrganizationalUnit, Description = ou.Description });
            return Task.FromResult(new WriteResult(dn, dn, new[] { "objectClass" }));
        }
    }

    /// <summary>
    /// Computers are added only to the tree, not to _users, and are always created enabled.
    /// </summary>
    public Task<WriteResult> CreateComputerAsync(NewComputer c, CancellationToken ct = default)
    {
        lock (_writeLock)
        {
            RequireContainer(c.ParentDn);
            // A trailing '$' is dropped and the name upper-cased. For example, "ws-new01$" becomes
            // "CN=WS-NEW01".
            var rdn = c.Name.TrimEnd('$').ToUpperInvariant();
            var dn = $"CN={rdn},{c.ParentDn}";
            if (Obj(dn) is not null)
                throw new DirectoryWriteException("An object with that name already exists in this container.", "exists");
            _objects.Add(new() { DistinguishedName = dn, ObjectGuid = Guid.NewGuid(), Kind = ObjectKind.Computer, Enabled = true, Description = c.Description });
            return Task.FromResult(new WriteResult(dn, dn, new[] { "objectClass", "sAMAccountName", "userAccountControl" }));
        }
    }

    /// <summary>
    /// Finds the object's position in _objects, ignoring case. The write paths call it first, so a
    /// missing DN fails with notfound before anything is changed.
    /// </summary>
    private int Index(string dn)
    {
        var i = _objects.FindIndex(o => o.DistinguishedName.Equals(dn, StringComparison.OrdinalIgnoreCase));
        if (i < 0)
            throw new DirectoryWriteException("The object no longer exists. Refresh and try again.", "notfound");
        return i;
    }

    /// <summary>
    /// Fails with notfound when the DN is missing or is not a container.
    /// </summary>
    private void RequireContainer(string dn)
    {
        var o = Obj(dn);
        if (o is null || !o.IsContainer)
            throw new DirectoryWriteException("The target is not a container.", "notfound");
    }

    /// <summary>Re-points a DN and everything beneath it at its new location, both in the object tree and as a group member.</summary>
    private void Rebase(string oldDn, string newDn)
    {
        // Rewrites a single DN. The old DN itself becomes newDn, and a descendant keeps its own
        // prefix. For example, with old "OU=Staff,<root>" and new "OU=People,<root>",
        // "CN=A,OU=Staff,<root>" becomes "CN=A,OU=People,<root>".
        string R(string d) => d.Equals(oldDn, StringComparison.OrdinalIgnoreCase) ? newDn
                            : d.EndsWith($",{oldDn}", StringComparison.OrdinalIgnoreCase)
                                ? d[..^(oldDn.Length + 1)] + "," + newDn
                                : d;
        for (var i = 0; i < _objects.Count; i++)
            _objects[i] = _objects[i] with { DistinguishedName = R(_objects[i].DistinguishedName) };
        for (var i = 0; i < _users.Count; i++)
            _users[i] = _users[i] with { DistinguishedName = R(_users[i].DistinguishedName) };
        // The keys are copied first because the dictionary is changed inside the loop. Each list's
        // values are rewritten and stored under the rewritten key, and a key that does not change
        // is removed and put back with its rewritten list.
        foreach (var k in _members.Keys.ToList())
        {
            var v = _members[k].Select(R).ToList();
            _members.Remove(k);
            _members[R(k)] = v;
        }
        // A scope's gPLink text moves with it to the new key. The text itself refers to GPOs, not
        // to the scope, so it needs no rewrite.
        foreach (var k in _gpLinks.Keys.ToList())
            if (_gpLinks.Remove(k, out var links)) _gpLinks[R(k)] = links;
    }
}
