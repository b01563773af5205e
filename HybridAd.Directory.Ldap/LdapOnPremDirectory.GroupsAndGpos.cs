using System.DirectoryServices.Protocols;
using HybridAd.Core.Abstractions;
using HybridAd.Core.Model;
using HybridAd.Core.Parsing;
using HybridAd.Core.Write;

namespace HybridAd.Directory.Ldap;

/// <summary>
/// Group detail, GPO link lookup, the domain's NetBIOS name, and GPO delete over an
/// LDAP v3 directory. GPO delete scrubs every gPLink value naming the GPO before
/// removing the object.
/// </summary>
public sealed partial class LdapOnPremDirectory : IOnPremDirectory, IOnPremDirectoryWriter
{
    public async Task<GroupDetail?> GetGroupAsync(string dn, CancellationToken ct = default)
    {
        var entry = await ReadAsync(dn, GroupAttributes, ct);
        if (entry is null) return null;
        var group = MapObject(entry);
        // Returns null for an existing object that is not a group.
        if (group.Kind != ObjectKind.Group) return null;

        var typeValue = Str(entry, "groupType");
        // groupType is a signed 32-bit value. A security global group reads as -2147483646, which
        // TryParse accepts. Text that does not parse becomes 0, giving a non-security group with
        // scope Unknown.
        var groupType = int.TryParse(typeValue, out var parsed) ? parsed : 0;
        return new GroupDetail
        {
            Group = group,
            IsSecurity = (groupType & GroupTypeSecurity) != 0,
            Scope = (groupType & GroupTypeGlobal) != 0 ? GroupScope.Global
                : (groupType & GroupTypeDomainLocal) != 0 ? GroupScope.DomainLocal
                : (groupType & GroupTypeUniversal) != 0 ? GroupScope.Universal
                : GroupScope.Unknown,
            Mail = Str(entry, "mail"),
            Members = await ResolveAsync(Strs(entry, "member"), ct),
            MemberOf = await ResolveAsync(Strs(entry, "memberOf"), ct),
        };
    }

    /// <summary>
    /// The NetBIOS name of the default naming context, read from its crossRef in the
    /// partitions container.
    /// </summary>
    public async Task<string?> GetNetBiosDomainNameAsync(CancellationToken ct = default)
    {
        var root = await GetRootDseAsync(ct);
        if (root.ConfigurationNamingContext is null) return null;

        var filter = $"(&(objectClass=crossRef)(nCName={EscapeFilter(root.DefaultNamingContext)}))";
        await foreach (var entry in PagedSearchAsync($"CN=Partitions,{root.ConfigurationNamingContext}",
                           filter, SearchScope.OneLevel, ["nETBIOSName"], ct))
        {
            // Returns the first crossRef found.
            return Str(entry, "nETBIOSName");
        }
        return null;
    }

    /// <summary>
    /// The containers a GPO is linked to, searched under the default naming context and
    /// the sites container, each with its link's enforced, disabled and order values.
    /// </summary>
    public async Task<IReadOnlyList<GpLinkTarget>> GetGpoLinkTargetsAsync(
        Guid gpoId, CancellationToken ct = default)
    {
        var root = await GetRootDseAsync(ct);
        // Doubled braces are literal, so the token is "*{GUID}*" with the GUID in upper case.
        var token = $"*{{{gpoId.ToString().ToUpperInvariant()}}}*";
        var filter = $"(gPLink={token})";
        var targets = new List<GpLinkTarget>();

        // gPLink is written on the domain root, OUs and sites.
        var roots = new[] { root.DefaultNamingContext, $"CN=Sites,{root.ConfigurationNamingContext}" };
        foreach (var r in roots)
        {
            await foreach (var result in PagedSearchAsync(r, filter, SearchScope.Subtree, [
                               ..ObjectAttributes, "gPLink"], ct))
            {
                var gpLink = GpLinkParser.Parse(Str(result, "gPLink"))
                    .FirstOrDefault(l => l.GpoDn.Contains(gpoId.ToString(), StringComparison.OrdinalIgnoreCase));
                if (gpLink is not null)
                {
                    var obj = MapObject(result);
                    targets.Add(new GpLinkTarget(
                        obj.DistinguishedName,
                        obj.Kind == ObjectKind.Domain ? DnToDns(obj.DistinguishedName) : obj.Name,
                        obj.Kind, gpLink.Enforced, gpLink.Disabled, gpLink.Order));
                }
            }
        }
        return targets;
    }

    public Task<WriteResult> DeleteGpoAsync(string gpoDn, CancellationToken ct = default) => Run(async () =>
    {
        var root = await GetRootDseAsync(ct);

        // Scrub every gPLink value that names this GPO before removing it. A GPO can be
        // linked from containers in the domain and from sites, so both trees are searched.
        var gpoName = DnUtil.Rdn(gpoDn);
        // The RDN is escaped because it may contain filter characters such as parentheses or an
        // asterisk.
        var filter = $"(gPLink=*{EscapeFilter(gpoName)}*)";
        var scrubbed = new List<(string Dn, string OldLinks)>();

        foreach (var search in new[] { root.DefaultNamingContext, $"CN=Sites,{root.ConfigurationNamingContext}" })
        {
            await foreach (var entry in PagedSearchAsync(search, filter, SearchScope.Subtree, ["gPLink"], ct))
            {
                // Every match is collected before any modify is sent, so no entry is changed while
                // its paged search is still being read.
                scrubbed.Add((entry.DistinguishedName, Str(entry, "gPLink") ?? ""));
            }
        }

        using var conn = Connect(true);
        foreach (var (dn, oldLinks) in scrubbed)
        {
            // Links are compared by full DN, ignoring case. The substring filter can also match
            // entries whose links only contain the RDN text. Those entries keep all their links
            // and are still rewritten.
            var kept = GpLinkParser.Parse(oldLinks)
                .Where(l => !l.GpoDn.Equals(gpoDn, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var links = GpLinkParser.Format(kept);
            // When no links remain, the attribute is deleted rather than replaced with an empty
            // value.
            var request = links.Length == 0
                ? new ModifyRequest(dn, DirectoryAttributeOperation.Delete, "gPLink")
                : new ModifyRequest(dn, DirectoryAttributeOperation.Replace, "gPLink", links);
            await Send(conn, request, ct);
        }

        var treeDelete = new DeleteRequest(gpoDn);
        treeDelete.Controls.Add(new DirectoryControl(TreeDeleteOid, null, true, true));
        // The control is marked critical, so a server that does not support tree delete rejects
        // the request instead of running a plain delete. Tree delete also removes the child
        // objects under the policy container.
        await Send(conn, treeDelete, ct);

        // Each rewritten entry is reported as "gPLink:" followed by its DN.
        return new WriteResult(gpoDn, null,
            scrubbed.Select(s => $"gPLink:{s.Dn}").ToList());
    }, gpoDn, "delete GPO");
}
