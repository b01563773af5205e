/*
 * Resolves security identifiers to display names and runs free-text object searches against the
 * on-prem directory over LDAP. ResolveSidsAsync names some SIDs locally and looks up the rest
 * through PagedSearchAsync, while SearchAsync streams mapped objects from one paged filter. Both
 * search under the configured base DN or fall back to the rootDSE's default naming context.
 */
using System.Runtime.CompilerServices;
using System.DirectoryServices.Protocols;
using HybridAd.Core.Abstractions;
using HybridAd.Core.Model;
using HybridAd.Core.Security;

namespace HybridAd.Directory.Ldap;

public sealed partial class LdapOnPremDirectory : IOnPremDirectory, IOnPremDirectoryWriter
{
    public async Task<IReadOnlyList<SidName>> ResolveSidsAsync(IEnumerable<string> sids, CancellationToken ct = default)
    {
        // Invalid SIDs are dropped silently and duplicates removed ordinally, so the result has
        // one entry per distinct valid SID, in first-seen order.
        var distinct = sids.Where(Sid.IsValid).Distinct(StringComparer.Ordinal).ToList();
        var found = new Dictionary<string, SidName>(StringComparer.Ordinal);
        var pending = new List<string>();
        foreach (string item in distinct)
        {
            // Domain-prefixed SIDs always go to the directory; any other SID is answered locally
            // when AdRights knows a well-known name for it.
            if (!item.StartsWith("S-1-5-21-", StringComparison.Ordinal) && AdRights.WellKnownName(item) is { } value)
            {
                found[item] = value;
            }
            else
            {
                pending.Add(item);
            }
        }

        if (pending.Count > 0)
        {
            string baseDn = _options.BaseDn ?? (await GetRootDseAsync(ct)).DefaultNamingContext;
            // Searching 40 SIDs per filter keeps each filter bounded; for example, 95 pending SIDs
            // give three searches of 40, 40 and 15.
            foreach (string[] chunk in pending.Chunk(40))
            {
                // objectSid is binary, so each SID string is converted to bytes and escaped before
                // being OR-ed into the filter.
                string filter = $"(|{string.Concat(chunk.Select(s => $"(objectSid={EscapeBinary(Sid.ToBytes(s))})"))})";
                await foreach (SearchResultEntry entry in PagedSearchAsync(baseDn, filter, SearchScope.Subtree, new string[] { "objectSid", "name", "sAMAccountName", "objectClass" }, ct))
                {
                    byte[]? bytes = Bytes(entry, "objectSid");
                    if (bytes == null)
                        continue;

                    string sid = Sid.Read(bytes, out _);
                    string kind = ClassifyObject(Strs(entry, "objectClass")).ToString();
                    // Entries classified as Other take the well-known name when one exists instead
                    // of the directory name.
                    if (kind == "Other" && AdRights.WellKnownName(sid) is { } wellKnown)
                    {
                        found[sid] = wellKnown;
                        continue;
                    }

                    found[sid] = new SidName(sid, Str(entry, "name") ?? sid, kind);
                }
            }
        }

        // SIDs with no match become "Unknown", using the SID string as the name.
        return distinct.Select(s => found.TryGetValue(s, out var name) ? name : new SidName(s, s, "Unknown")).ToList();
    }

    public async IAsyncEnumerable<DirectoryObject> SearchAsync(string query, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // A blank or whitespace-only query yields no results instead of searching.
        string escaped = EscapeFilter(query.Trim());
        if (escaped.Length == 0)
            yield break;

        string baseDn = _options.BaseDn ?? (await GetRootDseAsync(ct)).DefaultNamingContext;
        // anr does ambiguous name matching, while UPN and mail are prefix matches.
        string filter = $"(&(|(objectClass=user)(objectClass=group)(objectClass=computer)(objectClass=contact)(objectClass=organizationalUnit))(|(anr={escaped})(userPrincipalName={escaped}*)(mail={escaped}*)))";
        await foreach (SearchResultEntry entry in PagedSearchAsync(baseDn, filter, SearchScope.Subtree, ObjectAttributes, ct))
        {
            yield return MapObject(entry);
        }
    }
}
