/*
 * Reads and writes on-premises Active Directory over LDAP, and maps search results into model
 * types: rootDSE, containers, children, group membership, raw attributes, forest, trusts, GPOs,
 * gPLink and DNS zones. Most public methods first call GetRootDseAsync to learn the naming
 * contexts, build a base DN from them, then stream entries through PagedSearchAsync and map each
 * one. Single-object reads go through ReadAsync. Connections are opened per call inside using
 * blocks, so nothing is shared between calls. Because the rootDSE is not cached, each method that
 * needs it queries it again.
 */
using System.DirectoryServices.Protocols;
using System.Net;
using HybridAd.Core.Abstractions;
using HybridAd.Core.Model;
using HybridAd.Core.Parsing;

namespace HybridAd.Directory.Ldap;

/// <summary>On-prem AD reads and writes using System.DirectoryServices.Protocols (wire LDAP).</summary>
public sealed partial class LdapOnPremDirectory : IOnPremDirectory, IOnPremDirectoryWriter
{
    private readonly LdapOptions _options;

    static int s_unixTlsConfigured;

    /// <summary>
    /// Matches the four classes that can hold children: OUs, generic containers, the domain head
    /// and the Builtin container. ListContainersAsync uses it with subtree scope.
    /// </summary>
    const string ContainerFilter = "(|(objectClass=organizationalUnit)(objectClass=container)(objectClass=domainDNS)(objectClass=builtinDomain))";

    // userAccountControl bits.
    const int UfAccountDisable = 2;
    const int UfPasswdNotReqd = 32;
    const int UfNormalAccount = 512;
    const int UfWorkstationTrust = 4096;

    const string TreeDeleteOid = "1.2.840.113556.1.4.805";

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    static extern int setenv(string name, string? value, int overwrite);

    /// <summary>
    /// Only stores the options; no connection is opened until a method runs.
    /// </summary>
    public LdapOnPremDirectory(LdapOptions options) => _options = options;

    /// <summary>
    /// Runs the blocking SendRequest inside Task.Run so the caller's thread is not held. It binds
    /// only when a BindUser is configured. It reads the rootDSE with a base-scope search under a
    /// null base DN.
    /// </summary>
    public Task<RootDse> GetRootDseAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        using var conn = Connect(!string.IsNullOrEmpty(_options.BindUser));
        var req = new SearchRequest(null, "(objectClass=*)", SearchScope.Base,
            "defaultNamingContext", "rootDomainNamingContext", "configurationNamingContext", "schemaNamingContext",
            "dnsHostName", "domainFunctionality", "forestFunctionality", "isGlobalCatalogReady", "supportedSASLMechanisms");
        var resp = (SearchResponse)conn.SendRequest(req);
        // An empty response or a missing defaultNamingContext throws. Other values fall back
        // instead: rootDomainNamingContext becomes empty, dnsHostName becomes the configured host,
        // and functional levels become 0 when absent or not numeric.
        if (resp.Entries.Count == 0) throw new LdapException("rootDSE returned no entry");
        var e = resp.Entries[0];
        return new RootDse
        {
            DefaultNamingContext = Str(e, "defaultNamingContext") ?? throw new LdapException("no defaultNamingContext"),
            RootDomainNamingContext = Str(e, "rootDomainNamingContext") ?? string.Empty,
            ConfigurationNamingContext = Str(e, "configurationNamingContext"),
            SchemaNamingContext = Str(e, "schemaNamingContext"),
            DnsHostName = Str(e, "dnsHostName") ?? _options.Host,
            DomainFunctionality = int.TryParse(Str(e, "domainFunctionality"), out var dl) ? dl : 0,
            ForestFunctionality = int.TryParse(Str(e, "forestFunctionality"), out var fl) ? fl : 0,
            IsGlobalCatalogReady = string.Equals(Str(e, "isGlobalCatalogReady"), "TRUE", StringComparison.OrdinalIgnoreCase),
            SupportedSaslMechanisms = Strs(e, "supportedSASLMechanisms"),
        };
    }, ct);

    static readonly string[] UserAttributes =
        ["objectSid", "objectGUID", "mS-DS-ConsistencyGuid", "whenChanged", "sAMAccountName", "userPrincipalName", "displayName", "givenName", "sn", "mail", "description",
         "department", "title", "company", "manager", "telephoneNumber", "mobile", "streetAddress", "l", "st", "postalCode", "co",
         "physicalDeliveryOfficeName", "telephoneNumber;private", "homePhone", "facsimileTelephoneNumber", "pager", "ipPhone",
         "otherTelephone", "comment",
         "scriptPath", "homeDirectory", "homeDrive", "profilePath", "employeeID", "employeeNumber",
         "userAccountControl", "adminCount", "lockoutTime", "lastLogonTimestamp", "whenCreated", "pwdLastSet", "accountExpires", "distinguishedName"];

    /// <summary>
    /// Attribute set requested for every generic listing here (containers, children and resolved
    /// memberOf targets) before the entry is handed to MapObject.
    /// </summary>
    static readonly string[] ObjectAttributes =
        ["distinguishedName", "objectSid", "objectGUID", "objectClass", "sAMAccountName", "userPrincipalName", "dNSHostName", "displayName",
         "mail", "description", "location", "info", "managedBy", "streetAddress", "l", "st", "postalCode", "co",
         "physicalDeliveryOfficeName", "telephoneNumber", "telephoneNumber;private", "homePhone", "facsimileTelephoneNumber",
         "pager", "mobile", "ipPhone", "otherTelephone", "comment", "ou", "name", "adminCount", "isDeleted", "isCriticalSystemObject", "userAccountControl"];

    static readonly string[] GroupAttributes =
        ["objectClass", "sAMAccountName", "distinguishedName", "displayName", "mail", "description",
         "groupType", "adminCount", "managedBy", "member", "memberOf", "msDS-MembersForAzureADGroup"];

    public async IAsyncEnumerable<DirectoryObject> ListContainersAsync(string? baseDn = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // Without a base DN the listing starts at the domain naming context, which costs one extra
        // rootDSE query.
        var dn = baseDn ?? (await GetRootDseAsync(ct)).DefaultNamingContext;
        await foreach (var e in PagedSearchAsync(dn, ContainerFilter, SearchScope.Subtree, ObjectAttributes, ct))
        {
            yield return MapObject(e);
        }
    }

    public async IAsyncEnumerable<DirectoryObject> ListChildrenAsync(string parentDn, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        await using var stream = PagedSearchAsync(parentDn, "(objectClass=*)", SearchScope.OneLevel, ObjectAttributes, ct).GetAsyncEnumerator(ct);
        var lowered = parentDn.ToLowerInvariant();
        while (await stream.MoveNextAsync())
        {
            var e = stream.Current;
            // Lowercased comparison drops the parent itself if the search returns it. For example,
            // OU=Sales,DC=corp and ou=sales,dc=corp both lower to the same string and are skipped.
            if (e.DistinguishedName.ToLowerInvariant() != lowered) yield return MapObject(e);
        }
    }

    /// <summary>
    /// Reads only memberOf, then resolves all those DNs with one search. A missing object or an
    /// empty memberOf gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<DirectoryObject>> GetMemberOfAsync(string dn, CancellationToken ct = default)
    {
        var e = await ReadAsync(dn, ["memberOf"], ct);
        return e == null ? Array.Empty<DirectoryObject>() : await ResolveAsync(Strs(e, "memberOf"), ct);
    }

    // AD group-type bits.
    const int GroupTypeSecurity = unchecked((int)0x80000000);
    const int GroupTypeGlobal = 0x00000002, GroupTypeDomainLocal = 0x00000004, GroupTypeUniversal = 0x00000008;

    /// <summary>
    /// Opens a bound connection on a thread-pool task and delegates to ReadOn. Callers treat a null
    /// result as the object being absent.
    /// </summary>
    async Task<SearchResultEntry?> ReadAsync(string dn, string[] attributes, CancellationToken ct) => await Task.Run(async () =>
    {
        using var conn = Connect(true);
        return await ReadOn(conn, dn, attributes, ct);
    }, ct);

    async Task<IReadOnlyList<DirectoryObject>> ResolveAsync(IReadOnlyList<string>? dns, CancellationToken ct)
    {
        if (dns == null || dns.Count == 0) return Array.Empty<DirectoryObject>();
        // All DNs go into one OR filter. For example, CN=A,DC=x and CN=B(1),DC=x give
        // (|(distinguishedName=CN=A,DC=x)(distinguishedName=CN=B\281\29,DC=x)). The search base is
        // the default naming context, so DNs outside it are not under the base. Results come back
        // in search order, not input order.
        var filter = "(|" + string.Concat(dns.Select(d => $"(distinguishedName={EscapeFilter(d)})")) + ")";
        var root = (await GetRootDseAsync(ct)).DefaultNamingContext;
        var list = new List<DirectoryObject>();
        await foreach (var e in PagedSearchAsync(root, filter, SearchScope.Subtree, ObjectAttributes, ct)) list.Add(MapObject(e));
        return list;
    }

    /// <summary>
    /// Escapes filter metacharacters as backslash plus hex code. The backslash is replaced first so
    /// the escapes added afterwards are not escaped again; for example, a*b becomes a\2ab.
    /// </summary>
    static string EscapeFilter(string s) => s
        .Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");

    public async Task<IReadOnlyList<AttributeValue>?> GetAttributesAsync(string dn, CancellationToken ct = default)
    {
        // The star requests all user attributes and the plus sign requests operational ones.
        var e = await ReadAsync(dn, ["*", "+"], ct);
        if (e == null) return null;
        var list = new List<AttributeValue>();
        foreach (string name in e.Attributes.AttributeNames)
        {
            // Values are fetched as byte arrays so binary attributes such as objectSid keep their
            // bytes; Render then decides the display form.
            List<byte[]> raw = e.Attributes[name].GetValues(typeof(byte[])).Cast<byte[]>().ToList();
            var (values, syntax, isBinary) = Render(name, raw);
            // Raw values exist only for non-binary attributes. Each value is decoded as UTF-8 when
            // IsText accepts it, otherwise it is shown as hex.
            List<string>? rawValues = isBinary ? null : raw.Select(b => IsText(b) ? System.Text.Encoding.UTF8.GetString(b) : Convert.ToHexString(b)).ToList();
            list.Add(new AttributeValue(e.Attributes[name].Name, values, syntax, isBinary, rawValues));
        }
        // The final list is ordered by attribute name, ignoring case.
        return list.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<ForestInfo> GetForestInfoAsync(CancellationToken ct = default)
    {
        var root = await GetRootDseAsync(ct);
        var partitions = $"CN=Partitions,{root.ConfigurationNamingContext}";
        var p = await ReadAsync(partitions, ["uPNSuffixes", "fSMORoleOwner"], ct);
        var domains = new List<string>();
        // The bitwise-AND matching rule selects crossRef objects whose systemFlags has bit 2 set,
        // which marks the domain partitions of the forest.
        const string crossRef = "(&(objectClass=crossRef)(systemFlags:1.2.840.113556.1.4.803:=2))";
        await foreach (var e in PagedSearchAsync(partitions, crossRef, SearchScope.OneLevel, ["dnsRoot", "nCName"], ct))
        {
            var dns = Str(e, "dnsRoot");
            if (dns != null) domains.Add(dns);
        }
        // fSMORoleOwner on the Partitions container names an NTDS Settings object. Taking the RDN
        // of its parent gives the server object, so CN=NTDS Settings,CN=DC1,CN=Servers,… yields
        // the DC1 server.
        string? naming = p == null ? null : Str(p, "fSMORoleOwner");
        // For example, DC=corp,DC=example,DC=com becomes corp.example.com.
        string forestRootDns = DnToDns(root.RootDomainNamingContext);
        return new ForestInfo(forestRootDns, domains.OrderBy(d => d).ToList(), p == null ? Array.Empty<string>() : Strs(p, "uPNSuffixes"),
            root.ForestFunctionality, root.DomainFunctionality, naming == null ? null : DnUtil.Rdn(DnUtil.Parent(naming)));
    }

    public async Task<IReadOnlyList<TrustInfo>> ListTrustsAsync(CancellationToken ct = default)
    {
        var root = await GetRootDseAsync(ct);
        var list = new List<TrustInfo>();
        // Trusts are the trustedDomain objects directly under CN=System of the current domain.
        await foreach (var e in PagedSearchAsync($"CN=System,{root.DefaultNamingContext}", "(objectClass=trustedDomain)", SearchScope.OneLevel,
            ["name", "flatName", "trustPartner", "trustDirection", "trustType", "trustAttributes", "whenChanged"], ct))
        {
            // A missing or non-numeric trustDirection, trustType or trustAttributes counts as 0.
            int dir = int.TryParse(Str(e, "trustDirection"), out var d) ? d : 0;
            int ttype = int.TryParse(Str(e, "trustType"), out var tt) ? tt : 0;
            int attrs = int.TryParse(Str(e, "trustAttributes"), out var ta) ? ta : 0;
            // The direction is clamped to 0–3 before the cast, so 7 becomes 3 and -1 becomes 0.
            // The four flags passed come from trustAttributes in this order: bit 8 set, bit 1
            // clear, bit 16 set and bit 4 set. For example, attrs 8 gives true, true, false,
            // false.
            list.Add(new TrustInfo(
                Str(e, "name") ?? DnUtil.Rdn(e.DistinguishedName),
                Str(e, "flatName"), Str(e, "trustPartner"),
                (TrustDirection)Math.Clamp(dir, 0, 3),
                ttype switch { 1 => TrustType.Downlevel, 2 => TrustType.Uplevel, 3 => TrustType.Mit, 4 => TrustType.Dce, 5 => TrustType.AzureAd, _ => TrustType.Unknown },
                (attrs & 8) != 0, (attrs & 1) == 0,
                (attrs & 16) != 0, (attrs & 4) != 0,
                ParseGeneralizedTime(Str(e, "whenChanged")), e.DistinguishedName));
        }
        return list.OrderBy(t => t.Name).ToList();
    }

    public async Task<IReadOnlyList<GpoInfo>> ListGposAsync(CancellationToken ct = default)
    {
        var root = await GetRootDseAsync(ct);
        var list = new List<GpoInfo>();
        await foreach (var e in PagedSearchAsync($"CN=Policies,CN=System,{root.DefaultNamingContext}", "(objectClass=groupPolicyContainer)", SearchScope.OneLevel,
            ["name", "displayName", "gPCFileSysPath", "versionNumber", "flags", "gPCWQLFilter", "whenCreated", "whenChanged"], ct))
        {
            // A GPO's name is its GUID in braces. Entries whose name does not parse as a GUID are
            // skipped.
            var raw = (Str(e, "name") ?? "").Trim('{', '}');
            if (!Guid.TryParse(raw, out var gid)) continue;
            int flags = int.TryParse(Str(e, "flags"), out var f) ? f : 0;
            // The filter value is split on semicolons and the second piece is kept. For example,
            // a;b;c gives b; fewer than two pieces or a missing attribute gives null.
            var wql = Str(e, "gPCWQLFilter");
            list.Add(new GpoInfo(gid, Str(e, "displayName") ?? raw, e.DistinguishedName, Str(e, "gPCFileSysPath"),
                int.TryParse(Str(e, "versionNumber"), out var v) ? v : 0,
                (flags & 1) != 0, (flags & 2) != 0,
                wql?.Split(';').ElementAtOrDefault(1),
                ParseGeneralizedTime(Str(e, "whenCreated")), ParseGeneralizedTime(Str(e, "whenChanged"))));
        }
        // GPOs are sorted by display name, ignoring case.
        return list.OrderBy(g => g.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<IReadOnlyList<GpLink>> GetGpLinksAsync(string dn, CancellationToken ct = default)
    {
        // An unreadable object gives no links; otherwise the raw gPLink string, possibly null,
        // goes to GpLinkParser.
        var e = await ReadAsync(dn, ["gPLink"], ct);
        return e == null ? Array.Empty<GpLink>() : GpLinkParser.Parse(Str(e, "gPLink"));
    }

    public async Task<IReadOnlyList<DnsZoneInfo>> ListDnsZonesAsync(CancellationToken ct = default)
    {
        // DomainDnsZones hangs under the domain naming context, while ForestDnsZones hangs under
        // the forest root domain's naming context.
        var root = await GetRootDseAsync(ct);
        // Both known zone containers; AD integration optional, so tolerate absence.
        var containers = new[]
        {
            ("DomainDnsZones", $"CN=MicrosoftDNS,DC=DomainDnsZones,{root.DefaultNamingContext}"),
            ("ForestDnsZones", $"CN=MicrosoftDNS,DC=ForestDnsZones,{root.RootDomainNamingContext}"),
        };
        var list = new List<DnsZoneInfo>();
        foreach (var (partition, baseDn) in containers)
        {
            // A missing partition surfaces as DirectoryOperationException and an empty one yields
            // no first entry. Both skip the container, at the cost of searching it twice when it
            // exists.
            try
            {
                // Probe existence cheaply by enumerating one page.
                await using var probe = PagedSearchAsync(baseDn, "(objectClass=dnsZone)", SearchScope.OneLevel, ["name", "dc"], ct).GetAsyncEnumerator(ct);
                if (!await probe.MoveNextAsync()) continue;
            }
            catch (DirectoryOperationException) { continue; }

            await foreach (var e in PagedSearchAsync(baseDn, "(objectClass=dnsZone)", SearchScope.OneLevel, ["name", "dc"], ct))
            {
                // The zone name comes from dc, then name, then the RDN.
                var name = Str(e, "dc") ?? Str(e, "name") ?? DnUtil.Rdn(e.DistinguishedName);
                // The RootDNSServers zone is left out of the list.
                if (name.Equals("RootDNSServers", StringComparison.OrdinalIgnoreCase)) continue;
                int count = 0;
                // Counts dnsNode children with a separate paged search per zone, so the cost grows
                // with zone size. Each node is one name, which may hold several records.
                await foreach (var _ in PagedSearchAsync(e.DistinguishedName, "(objectClass=dnsNode)", SearchScope.OneLevel, ["dc"], ct)) { count++; }
                // A zone counts as reverse when its name ends in in-addr.arpa or ip6.arpa.
                list.Add(new DnsZoneInfo(name, e.DistinguishedName, partition,
                    IsReverse: name.EndsWith(".in-addr.arpa", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".ip6.arpa", StringComparison.OrdinalIgnoreCase),
                    RecordCount: count));
            }
        }
        // Forward zones sort first (false before true), then by name.
        return list.OrderBy(z => z.IsReverse).ThenBy(z => z.Name).ToList();
    }

    /// <summary>
    /// Keeps only DC components, in order. For example, OU=x,DC=corp,DC=example gives corp.example,
    /// and a DN with no DC parts gives an empty string.
    /// </summary>
    public static string DnToDns(string dn) =>
        string.Join('.', dn.Split(',').Select(p => p.Trim()).Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p[3..]));
}
