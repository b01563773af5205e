/*
 * Streams LDAP directory objects and DNS records as async sequences, each pulling entries from the
 * shared PagedSearchAsync routine and converting them one at a time. Child listing is a one-level
 * search with a match-all filter, container listing is a subtree search filtered to one partition,
 * and DNS listing reads one-level dnsNode entries and expands each stored record value. The
 * cancellation token is passed into every search.
 */
using System.Collections.Concurrent;
using System.DirectoryServices.Protocols;
using System.Runtime.CompilerServices;
using HybridAd.Core.Abstractions;
using HybridAd.Core.Model;
using HybridAd.Core.Parsing;

namespace HybridAd.Directory.Ldap;

public sealed partial class LdapOnPremDirectory : IOnPremDirectory, IOnPremDirectoryWriter
{
    public async IAsyncEnumerable<DirectoryObject> EnumerateChildrenAsync(
        string parentDn,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        await foreach (var entry in PagedSearchAsync(
            parentDn, "(objectClass=*)", SearchScope.OneLevel, ObjectAttributes, ct))
        {
            yield return MapObject(entry);
        }
    }

    public async IAsyncEnumerable<DirectoryObject> EnumerateContainersInPartitionAsync(
        string? baseDn = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The base DN comes from the argument, then the configured option; the root DSE is queried
        // for its default naming context only when both are null.
        baseDn ??= _options.BaseDn
            ?? (await GetRootDseAsync(ct)).DefaultNamingContext;
        await foreach (var entry in PagedSearchAsync(
            baseDn, ContainerFilter, SearchScope.Subtree, ObjectAttributes, ct))
        {
            // Subtree hits that InSamePartition rejects for the base DN are skipped, not mapped.
            if (!InSamePartition(entry.DistinguishedName, baseDn))
            {
                continue;
            }
            yield return MapObject(entry);
        }
    }

    public async IAsyncEnumerable<DnsRecordInfo> ListDnsRecordsAsync(
        string zoneDn,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        await foreach (var node in PagedSearchAsync(
            zoneDn, "(objectClass=dnsNode)", SearchScope.OneLevel,
            new[] { "dc", "dnsRecord", "dNSTombstoned" }, ct))
        {
            // "dc" is the owner-name RDN (e.g. "intranet"); fall back to the DN first RDN for
            // the "@" apex node and anything else that lacks the attribute.
            var name = Str(node, "dc") ?? DnUtil.Rdn(node.DistinguishedName);
            // The apex node "@" is shown under a display label instead.
            if (name == "@")
            {
                name = "(same as parent folder)";
            }
            var dnsRecord = node.Attributes["dnsRecord"];
            // A node without a dnsRecord attribute yields nothing.
            if (dnsRecord is null)
            {
                continue;
            }
            // One node can hold several record values; each is parsed on its own and yields a
            // separate DnsRecordInfo sharing the node's name and DN.
            foreach (var raw in dnsRecord.GetValues(typeof(byte[])))
            {
                var parsed = DnsRecordParser.Parse((byte[])raw);
                // Tombstone status is checked per parsed value, so live and tombstoned records on
                // the same node are separated.
                if (parsed.IsTombstone)
                {
                    continue;
                }
                yield return new DnsRecordInfo(name, parsed.Type, parsed.Data, parsed.Ttl, parsed.Timestamp, node.DistinguishedName);
            }
        }
    }
}
