/*
 * Lazily lists on-premises directory entries by running paged LDAP searches and mapping each
 * result entry to a model object. Both public listers pass a filter and attribute list to
 * PagedSearchAsync. It keeps one connection open and sends the server's paging cookie back until
 * an empty one returns. Disposing the enumerator early disposes that connection.
 */
using System.DirectoryServices.Protocols;
using System.Runtime.CompilerServices;
using HybridAd.Core.Abstractions;
using HybridAd.Core.Model;

namespace HybridAd.Directory.Ldap;

public sealed partial class LdapOnPremDirectory : IOnPremDirectory, IOnPremDirectoryWriter
{
    private const string MatchAllFilter = "(objectClass=*)";


    public async IAsyncEnumerable<DirectoryUser> ListUsersAsync(string? baseDn = null, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The base DN comes from the argument, then the configured BaseDn, and only then from the
        // root DSE, which is queried only when both are null.
        baseDn ??= _options.BaseDn ?? (await GetRootDseAsync(ct)).DefaultNamingContext;
        await foreach (var entry in PagedSearchAsync(baseDn, "(&(objectCategory=person)(objectClass=user))", SearchScope.Subtree, UserAttributes, ct))
        {
            yield return Map(entry);
        }
    }

    public async IAsyncEnumerable<DirectoryObject> ListSubtreeAsync(
        string baseDn, [EnumeratorCancellation] CancellationToken ct = default)
    {
        await foreach (var entry in PagedSearchAsync(baseDn, MatchAllFilter, SearchScope.Subtree, ObjectAttributes, ct))
        {
            yield return MapObject(entry);
        }
    }


    /// <summary>
    /// Paged search that handles RFC 2696 paging (PageResultRequestControl) via a single
    /// LdapConnection/session.
    /// Each page fetch is marshaled through Task.Run because LdapConnection.SendRequest is a blocking API.
    /// </summary>
    private async IAsyncEnumerable<SearchResultEntry> PagedSearchAsync(
        string baseDn, string filter, SearchScope scope, string[]? attributes, [EnumeratorCancellation] CancellationToken ct)
    {
        using var conn = Connect(true);
        // An empty cookie asks the server for the first page.
        byte[] cookie = Array.Empty<byte>();
        do
        {
            ct.ThrowIfCancellationRequested();
            var req = new SearchRequest(baseDn, filter, scope, attributes)
            {
                Controls = { new PageResultRequestControl(_options.PageSize) { Cookie = cookie } }
            };
            // The token only stops Task.Run from starting; a SendRequest already running keeps
            // going.
            var response = (SearchResponse)await Task.Run(() => conn.SendRequest(req), ct);
            foreach (SearchResultEntry entry in response.Entries)
            {
                yield return entry;
            }

            // A missing response control or an empty cookie ends the loop.
            cookie = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault()?.Cookie ?? Array.Empty<byte>();
        } while (cookie.Length > 0);
    }
}
