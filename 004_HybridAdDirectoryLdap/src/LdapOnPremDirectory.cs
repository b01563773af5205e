using System.DirectoryServices.Protocols;
using System.Net;
using HybridAd.Core.Abstractions;
using HybridAd.Core.Model;
using HybridAd.Core.Parsing;

namespace HybridAd.Directory.Ldap;

/// <summary>On-prem AD read source using System.DirectoryServices.Protocols (wire LDAP).</summary>
public sealed partial class LdapOnPremDirectory : IOnPremDirectory, IOnPremDirectoryWriter
{
    private readonly LdapOptions _options;

    /// <summary>
    /// Process-wide flag for one-time TLS setup on Unix, shared by all instances.
    /// </summary>
    static int s_unixTlsConfigured;

    const string ContainerFilter = "(|(objectClass=organizationalUnit)(objectClass=container)(objectClass=domainDNS)(objectClass=builtinDomain))";

    // userAccountControl bits.
    const int UfAccountDisable = 2;
    /// <summary>
    /// Plain int constants for userAccountControl bits, combined with bitwise flags.
    /// </summary>
    const int UfPasswdNotReqd = 32;
    const int UfNormalAccount = 512;
    const int UfWorkstationTrust = 4096;

    /// <summary>
    /// LDAP control OID for a tree delete, which removes an object together with its subtree.
    /// </summary>
    const string TreeDeleteOid = "1.2.840.113556.1.4.805";

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    static extern int setenv(string name, string? value, int overwrite);

    public LdapOnPremDirectory(LdapOptions options) => _options = options;

    public Task<RootDse> GetRootDseAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        using var conn = Connect(useGc: false);
        var req = new SearchRequest(null, "(objectClass=*)", SearchScope.Base,
            "defaultNamingContext", "rootDomainNamingContext", "configurationNamingContext", "schemaNamingContext",
            "dnsHostName", "domainFunctionality", "forestFunctionality", "isGlobalCatalogReady", "supportedSASLMechanisms");
        var resp = (SearchResponse)conn.SendRequest(req);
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
        ["objectSid", "sAMAccountName", "userPrincipalName", "displayName", "givenName", "sn", "mail", "description",
         "department", "title", "company", "manager", "telephoneNumber", "mobile", "streetAddress", "l", "st", "postalCode", "co",
         "physicalDeliveryOfficeName", "telephoneNumber;private", "homePhone", "facsimileTelephoneNumber", "pager", "ipPhone",
         "otherTelephone", "comment",
         "scriptPath", "homeDirectory", "homeDrive", "profilePath", "employeeID", "employeeNumber",
         "userAccountControl", "adminCount", "lockoutTime", "lastLogonTimestamp", "whenCreated", "pwdLastSet", "accountExpires", "distinguishedName"];

    static readonly string[] ObjectAttributes =
        ["distinguishedName", "objectSid", "objectGUID", "objectClass", "sAMAccountName", "userPrincipalName", "dNSHostName", "displayName",
         "mail", "description", "location", "info", "managedBy", "streetAddress", "l", "st", "postalCode", "co",
         "physicalDeliveryOfficeName", "telephoneNumber", "telephoneNumber;private", "homePhone", "facsimileTelephoneNumber",
         "pager", "mobile", "ipPhone", "otherTelephone", "comment", "ou", "name", "adminCount", "isDeleted", "isCriticalSystemObject"];

    static readonly string[] GroupAttributes =
        ["objectClass", "sAMAccountName", "distinguishedName", "displayName", "mail", "description",
         "groupType", "adminCount", "managedBy", "member", "msDS-MembersForAzureADGroup"];

    public async IAsyncEnumerable<DirectoryUser> ListUsersAsync(string? baseDn = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // Resolves the default naming context through a fresh rootDSE read whenever no base DN is
        // given.
        var dn = baseDn ?? (await GetRootDseAsync(ct)).DefaultNamingContext;
        await foreach (var e in PagedSearchAsync(dn, "(objectClass=user)", SearchScope.Subtree, UserAttributes, ct))
        {
            if (BuildUser(e) is { } u) yield return u;
        }
    }

    public async IAsyncEnumerable<DirectoryObject> ListContainersAsync(string? baseDn = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        var dn = baseDn ?? (await GetRootDseAsync(ct)).DefaultNamingContext;
        await foreach (var e in PagedSearchAsync(dn, ContainerFilter, SearchScope.Subtree, ObjectAttributes, ct))
        {
            yield return ToObject(e);
        }
    }

    public async IAsyncEnumerable<DirectoryObject> ListChildrenAsync(string parentDn, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        await using var stream = PagedSearchAsync(parentDn, "(objectClass=*)", SearchScope.OneLevel, ObjectAttributes, ct).GetAsyncEnumerator(ct);
        var lowered = Lower(parentDn);
        while (await stream.MoveNextAsync())
        {
            var e = stream.Current;
            // A one-level search can return the base entry itself; comparing lowered DNs drops it
            // so the parent is never listed as its own child.
            if (Lower(e.DistinguishedName) != lowered) yield return ToObject(e);
        }
    }

    public async IAsyncEnumerable<DirectoryObject> SearchAsync(string query, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        var root = await GetRootDseAsync(ct);
        var q = EscapeFilter(query);
        // The same escaped term is tried against anr and the other naming attributes; wildcards in
        // the query are escaped, so they match literally.
        var filter = $"(&(objectClass=*)(|(anr={q})(displayName={q})(userPrincipalName={q})(mail={q})(dNSHostName={q})(name={q})))";
        await foreach (var e in PagedSearchAsync(root.DefaultNamingContext, filter, SearchScope.Subtree, ObjectAttributes, ct))
            yield return ToObject(e);
    }

    public async Task<IReadOnlyList<DirectoryObject>> GetMemberOfAsync(string dn, CancellationToken ct = default)
    {
        var e = await ReadAsync(dn, ["memberOf"], ct);
        return e == null ? Array.Empty<DirectoryObject>() : await ResolveAsync(Strs(e, "memberOf"), ct);
    }

    // AD group-type bits.
    const int GroupTypeSecurity = unchecked((int)0x80000000);
    const int GroupTypeGlobal = 0x00000002, GroupTypeDomainLocal = 0x00000004, GroupTypeUniversal = 0x00000008;

    public async Task<GroupDetail?> GetGroupAsync(string dn, CancellationToken ct = default)
    {
        var e = await ReadAsync(dn, GroupAttributes, ct);
        if (e == null) return null;

        var type = int.TryParse(Str(e, "groupType"), out var gt) ? gt : 0;
        var category = (type & GroupTypeSecurity) != 0 ? GroupCategory.Security : GroupCategory.Distribution;
        // Universal is tested first, then Global, then DomainLocal; a value with no scope bit set
        // falls back to Global.
        var scope = (type & GroupTypeUniversal) != 0 ? GroupScope.Universal
            : (type & GroupTypeGlobal) != 0 ? GroupScope.Global
            : (type & GroupTypeDomainLocal) != 0 ? GroupScope.DomainLocal
            : GroupScope.Global;

        var managedBy = Str(e, "managedBy");
        // Example: managedBy "CN=Ann,OU=Staff,DC=x" gives the label "OU=Staff", taken from the RDN
        // of the parent rather than the manager's own RDN, as returned by DnUtil.Rdn.
        var managerLabel = managedBy == null ? null : DnUtil.Rdn(DnUtil.Parent(managedBy));
        var members = await ResolveAsync(Strs(e, "member"), ct);
        // True only when the attribute has at least one value; a null list compares false.
        var synced = Strs(e, "msDS-MembersForAzureADGroup")?.Count > 0;

        return new GroupDetail
        {
            Object = ToObject(e),
            Category = category,
            Scope = scope,
            ManagedBy = managedBy,
            ManagedByLabel = managerLabel,
            Members = members,
            CloudSynced = synced,
        };
    }

    async Task<SearchResultEntry?> ReadAsync(string dn, string[] attributes, CancellationToken ct) => await Task.Run(() =>
    {
        using var conn = Connect(useGc: false);
        var req = new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, attributes);
        var resp = (SearchResponse)conn.SendRequest(req);
        return resp.Entries.Count == 0 ? null : resp.Entries[0];
    }, ct);

    async Task<IReadOnlyList<DirectoryObject>> ResolveAsync(IReadOnlyList<string>? dns, CancellationToken ct)
    {
        if (dns == null || dns.Count == 0) return Array.Empty<DirectoryObject>();
        // Builds a single OR filter over every DN and runs one subtree search under the default
        // naming context, so DNs outside that context are never resolved.
        var filter = "(|" + string.Concat(dns.Select(d => $"(distinguishedName={EscapeFilter(d)})")) + ")";
        var root = (await GetRootDseAsync(ct)).DefaultNamingContext;
        var list = new List<DirectoryObject>();
        await foreach (var e in PagedSearchAsync(root, filter, SearchScope.Subtree, ObjectAttributes, ct)) list.Add(ToObject(e));
        return list;
    }

    /// <summary>
    /// Backslash has to be escaped first; otherwise the backslashes added for the other characters
    /// would be escaped again.
    /// </summary>
    static string EscapeFilter(string s) => s
        .Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");

    public async Task<string?> GetNetBiosNameAsync(CancellationToken ct = default)
    {
        var root = await GetRootDseAsync(ct);
        var partitions = $"CN=Partitions,{root.ConfigurationNamingContext}";
        // The nETBIOSName lives on the crossRef whose nCName is the default naming context, under
        // CN=Partitions in the configuration context.
        var filter = $"(&(objectClass=crossRef)(nCName={EscapeFilter(root.DefaultNamingContext)}))";
        await foreach (var e in PagedSearchAsync(partitions, filter, SearchScope.OneLevel, ["nETBIOSName"], ct))
        {
            var name = Str(e, "nETBIOSName");
            if (name != null) return name;
        }
        return null;
    }

    public async IAsyncEnumerable<DirectoryObject> ListSubtreeAsync(string baseDn, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // Despite the name, this uses a one-level scope and so returns direct children only.
        await foreach (var e in PagedSearchAsync(baseDn, "(objectClass=*)", SearchScope.OneLevel, ObjectAttributes, ct)) yield return ToObject(e);
    }

    public async Task<IReadOnlyList<AttributeValue>?> GetAttributesAsync(string dn, CancellationToken ct = default)
    {
        // "*" asks for user attributes and "+" for operational ones, so the base read returns
        // both.
        var e = await ReadAsync(dn, ["*", "+"], ct);
        if (e == null) return null;
        var list = new List<AttributeValue>();
        foreach (string name in e.Attributes.AttributeNames)
        {
            List<byte[]> raw = e.Attributes[name].GetValues(typeof(byte[])).Cast<byte[]>().ToList();
            var (values, single, isBinary) = Render(name, raw);
            // For non-binary attributes each value is kept as UTF-8 text when it is readable and
            // as hex otherwise.
            List<string>? hex = isBinary ? null : raw.Select(b => IsText(b) ? System.Text.Encoding.UTF8.GetString(b) : Convert.ToHexString(b)).ToList();
            list.Add(new AttributeValue(name, values, single, isBinary, hex));
        }
        return list.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<ForestInfo> GetForestInfoAsync(CancellationToken ct = default)
    {
        var root = await GetRootDseAsync(ct);
        var partitions = $"CN=Partitions,{root.ConfigurationNamingContext}";
        var p = await ReadAsync(partitions, ["uPNSuffixes", "fSMORoleOwner"], ct);
        var domains = new List<string>();
        // Bitwise-AND matching rule on systemFlags with bit 2 keeps only crossRefs that describe
        // domain naming contexts.
        const string crossRef = "(&(objectClass=crossRef)(systemFlags:1.2.840.113556.1.4.803:=2))";
        await foreach (var e in PagedSearchAsync(partitions, crossRef, SearchScope.OneLevel, ["dnsRoot", "nCName"], ct))
        {
            var dns = Str(e, "dnsRoot");
            if (dns != null) domains.Add(dns);
        }
        string? naming = p == null ? null : Str(p, "fSMORoleOwner");
        // Example: "DC=corp,DC=example,DC=com" becomes "corp.example.com".
        string dn = DnToDns(root.RootDomainNamingContext);
        return new ForestInfo(dn, domains.OrderBy(d => d).ToList(), p == null ? Array.Empty<string>() : Strs(p, "uPNSuffixes"),
            root.ForestFunctionality, root.DomainFunctionality, naming == null ? null : DnUtil.Rdn(DnUtil.Parent(naming)));
    }

    public async Task<IReadOnlyList<TrustInfo>> ListTrustsAsync(CancellationToken ct = default)
    {
        var root = await GetRootDseAsync(ct);
        var list = new List<TrustInfo>();
        await foreach (var e in PagedSearchAsync($"CN=System,{root.DefaultNamingContext}", "(objectClass=trustedDomain)", SearchScope.OneLevel,
            ["name", "flatName", "trustPartner", "trustDirection", "trustType", "trustAttributes", "whenChanged"], ct))
        {
            int dir = int.TryParse(Str(e, "trustDirection"), out var d) ? d : 0;
            int ttype = int.TryParse(Str(e, "trustType"), out var tt) ? tt : 0;
            int attrs = int.TryParse(Str(e, "trustAttributes"), out var ta) ? ta : 0;
            list.Add(new TrustInfo(
                Str(e, "name") ?? DnUtil.Rdn(e.DistinguishedName),
                Str(e, "flatName"), Str(e, "trustPartner"),
                (TrustDirection)Math.Clamp(dir, 0, 3),
                ttype switch { 1 => TrustType.Downlevel, 2 => TrustType.Uplevel, 3 => TrustType.Mit, 4 => TrustType.Dce, 5 => TrustType.TrustTypeAad, _ => TrustType.Unknown },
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
            // GPO names are braced GUIDs; entries whose name does not parse as a GUID are skipped.
            var raw = (Str(e, "name") ?? "").Trim('{', '}');
            if (!Guid.TryParse(raw, out var gid)) continue;
            int flags = int.TryParse(Str(e, "flags"), out var f) ? f : 0;
            var wql = Str(e, "gPCWQLFilter");
            list.Add(new GpoInfo(gid, Str(e, "displayName") ?? raw, e.DistinguishedName, Str(e, "gPCFileSysPath"),
                int.TryParse(Str(e, "versionNumber"), out var v) ? v : 0,
                (flags & 1) != 0, (flags & 2) != 0,
                wql?.Split(';').ElementAtOrDefault(2),
                ParseGeneralizedTime(Str(e, "whenCreated")), ParseGeneralizedTime(Str(e, "whenChanged"))));
        }
        return list.OrderBy(g => g.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<IReadOnlyList<GpLink>> GetGpLinksAsync(string dn, CancellationToken ct = default)
    {
        var e = await ReadAsync(dn, ["gPLink"], ct);
        return e == null ? Array.Empty<GpLink>() : GpLinkParser.Parse(Str(e, "gPLink"));
    }

    public async Task<IReadOnlyList<GpLinkTarget>> GetGpoLinkTargetsAsync(Guid gpoId, CancellationToken ct = default) => await Task.Run(() =>
    {
        using var conn = Connect(useGc: false);
        var req = new SearchRequest(null, "(objectClass=*)", SearchScope.Base, "rootDomainNamingContext");
        var rootResp = (SearchResponse)conn.SendRequest(req);
        // Entries[0] is read without a count check, unlike GetRootDseAsync.
        var rootNc = Str(rootResp.Entries[0], "rootDomainNamingContext");
        if (rootNc == null) return (IReadOnlyList<GpLinkTarget>)Array.Empty<GpLinkTarget>();
        // The substring filter uses the unbraced "D" form of the GUID, so it matches links however
        // they are braced; the exact match is done after GpLinkParser.Parse.
        var sreq = new SearchRequest(rootNc, $"(&(objectClass=*)(gPLink=*{gpoId:D}*))", SearchScope.Subtree, "distinguishedName", "objectClass", "gPLink");
        var sc = new PageResultRequestControl(500) { IsCritical = false };
        // DomainScope keeps the server from chasing referrals out of the root domain naming
        // context during the paged search.
        var gscOut = new SearchOptionsControl(SearchOption.DomainScope);
        sreq.Controls.Add(sc); sreq.Controls.Add(gscOut);
        try
        {
            var list = new List<GpLinkTarget>();
            while (true)
            {
                var resp = (SearchResponse)conn.SendRequest(sreq);
                foreach (SearchResultEntry entry in resp.Entries)
                {
                    var attr = entry.Attributes["gPLink"]?.GetValues(typeof(string)).Cast<string>().FirstOrDefault();
                    if (attr == null) continue;
                    // The cheap text check uses the braced GUID form before the full parse, so
                    // entries whose gPLink only matched the substring filter are skipped without
                    // parsing.
                    if (!attr.Contains(gpoId.ToString("B"), StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var link in GpLinkParser.Parse(attr))
                        if (link.TargetId == gpoId)
                        {
                            var cls = entry.Attributes["objectClass"]?.GetValues(typeof(string)).Cast<string>().ToList();
                            var isDomain = cls?.Any(c => c.Equals("domainDNS", StringComparison.OrdinalIgnoreCase)) == true;
                            // Flags the target when it is a domainDNS object whose second RDN is
                            // an OU; Split(',')[1] assumes at least one comma in the DN.
                            list.Add(new GpLinkTarget(entry.DistinguishedName, isDomain && entry.DistinguishedName.StartsWith("DC=") && entry.DistinguishedName.Split(',')[1].StartsWith("OU="), link.Order, link.Enabled, link.Enforced));
                        }
                }
                // Continues only while the server returns a non-critical page control with a
                // non-empty cookie; a missing control or empty cookie means the last page was
                // read, so the loop always ends.
                if (resp.Controls.OfType<PageResultResponseControl>().FirstOrDefault() is not { IsCritical: false, Cookie.Length: > 0 } pc) break;
                sc.Cookie = pc.Cookie;
            }
            return (IReadOnlyList<GpLinkTarget>)list;
        }
        catch (DirectoryOperationException) { return Array.Empty<GpLinkTarget>(); }
    }, ct);

    public async Task<IReadOnlyList<DnsZoneInfo>> ListDnsZonesAsync(CancellationToken ct = default)
    {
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
            try
            {
                // Probe existence cheaply by enumerating one page.
                await using var probe = PagedSearchAsync(baseDn, "(objectClass=dnsZone)", SearchScope.OneLevel, ["name", "dc"], ct).GetAsyncEnumerator(ct);
                // An empty container is skipped as well, so the full enumeration below only runs
                // when at least one zone is present.
                if (!await probe.MoveNextAsync()) continue;
            }
            catch (DirectoryOperationException) { continue; }

            await foreach (var e in PagedSearchAsync(baseDn, "(objectClass=dnsZone)", SearchScope.OneLevel, ["name", "dc"], ct))
            {
                var name = Str(e, "dc") ?? Str(e, "name") ?? DnUtil.Rdn(e.DistinguishedName);
                // RootDNSServers holds the root hints and is left out of the zone list.
                if (name.Equals("RootDNSServers", StringComparison.OrdinalIgnoreCase)) continue;
                int count = 0;
                // Counts nodes by running one paged search per zone, so the cost grows with the
                // number of records in each zone.
                await foreach (var _ in PagedSearchAsync(e.DistinguishedName, "(objectClass=dnsNode)", SearchScope.OneLevel, ["dc"], ct)) { count++; }
                list.Add(new DnsZoneInfo(name, e.DistinguishedName, partition,
                    IsReverse: name.EndsWith(".in-addr.arpa", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".ip6.arpa", StringComparison.OrdinalIgnoreCase),
                    NodeCount: count));
            }
        }
        // Forward zones come first, because false sorts before true, then each group is ordered by
        // name.
        return list.OrderBy(z => z.IsReverse).ThenBy(z => z.Name).ToList();
    }

    public async IAsyncEnumerable<DnsRecordInfo> ListDnsRecordsAsync(string zoneDn, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        await foreach (var e in PagedSearchAsync(zoneDn, "(objectClass=dnsNode)", SearchScope.OneLevel, ["dc", "name", "dnsRecord", "dNSTombstoned"], ct))
        {
            var label = Str(e, "dc") ?? Str(e, "name") ?? DnUtil.Rdn(e.DistinguishedName);
            // Nodes labelled "@" are marked tombstoned as well as those with a non-zero
            // dNSTombstoned.
            bool tomb = (int.TryParse(Str(e, "dNSTombstoned"), out var t) ? t : 0) != 0 || label == "@";
            // Indexing the attribute collection assumes every dnsNode returned carries dnsRecord.
            var dnsRecords = e.Attributes["dnsRecord"];
            var raw = new List<byte[]>();
            for (int i = 0; i < dnsRecords.Count; i++) if (dnsRecords[i] is byte[] b) raw.Add(b);
            foreach (var rec in Hosting.DnsRecordCodec.Decode(raw))
                yield return new DnsRecordInfo(label, rec.Type.ToString(), rec.Ttl, Hosting.DnsRecordCodec.RenderData(rec), tomb);
        }
    }

    static string DnToDns(string dn) =>
        string.Join('.', dn.Split(',').Select(p => p.Trim()).Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p[3..]));
}
