/*
 * Performs DNS record updates and deletions and creates sites over LDAP, with each public method
 * wrapping its work in Run along with a target DN and an action label. The DNS methods read the
 * node's dnsRecord values and pick the matching value. They then obtain a zone serial and replace
 * the whole attribute with a rebuilt list. Site creation adds the site entry first, then its child
 * containers. If a later step fails, it removes what it added in reverse order.
 */
using System.DirectoryServices.Protocols;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using HybridAd.Core.Abstractions;
using HybridAd.Core.Model;
using HybridAd.Core.Parsing;
using HybridAd.Core.Write;
using HybridAd.Core.Security;

namespace HybridAd.Directory.Ldap;

public sealed partial class LdapOnPremDirectory : IOnPremDirectory, IOnPremDirectoryWriter
{
    public Task<WriteResult> UpdateDnsRecordAsync(string zoneDn, string name, string type, string oldData, string newData, int ttl, CancellationToken ct = default) => Run(async () =>
    {
        string dn = NodeDn(zoneDn, name);
        using LdapConnection c = Connect(true);
        SearchResultEntry e = await ReadOn(c, dn, ["dnsRecord"], ct) ?? throw new DirectoryWriteException("The record no longer exists. Refresh and try again.", "notfound");
        List<byte[]> records = Records(e);
        // A node that exists but has no matching value gets the same notfound error, for example
        // after a concurrent edit.
        byte[] victim = records.FirstOrDefault(r => SameRecord(r, type, oldData)) ?? throw new DirectoryWriteException("The record no longer exists. Refresh and try again.", "notfound");

        // An SOA edit takes its serial from the old SOA value plus one (41 becomes 42). Other
        // record types use the serial that BumpSoaAsync returns for the zone.
        uint serial = type.Equals("SOA", StringComparison.OrdinalIgnoreCase)
            ? DnsRecordParser.Serial(victim) + 1
            : await BumpSoaAsync(c, zoneDn, ct);

        ModifyRequest write = new(dn, []);
        // Replace sends the full value list, so every value that is not rewritten must be re-added
        // exactly as it was read.
        DirectoryAttributeModification rep = new() { Name = "dnsRecord", Operation = DirectoryAttributeOperation.Replace };
        foreach (byte[] r in records)
            rep.Add(r == victim ? Encode(type, newData, ttl, serial) : r);
        write.Modifications.Add(rep);

        await Send(c, write, ct);
        return new WriteResult(dn, null, ["dnsRecord"]);
    }, zoneDn, "update DNS record");

    public Task<WriteResult> DeleteDnsRecordAsync(string zoneDn, string name, string type, string data, CancellationToken ct = default) => Run(async () =>
    {
        string dn = NodeDn(zoneDn, name);
        using LdapConnection c = Connect(true);
        SearchResultEntry e = await ReadOn(c, dn, ["dnsRecord"], ct) ?? throw new DirectoryWriteException("The record no longer exists. Refresh and try again.", "notfound");
        List<byte[]> records = Records(e);
        byte[] victim = records.FirstOrDefault(r => SameRecord(r, type, data)) ?? throw new DirectoryWriteException("The record no longer exists. Refresh and try again.", "notfound");
        // The SOA check runs after the lookup, so a missing SOA value reports notfound rather than
        // constraint.
        if (type.Equals("SOA", StringComparison.OrdinalIgnoreCase)) throw new DirectoryWriteException("The SOA record cannot be deleted.", "constraint");
        await BumpSoaAsync(c, zoneDn, ct);

        // This drops the deleted value and any tombstone values. For example, three values with
        // one tombstone leave one after a delete.
        List<byte[]> remaining = [.. records.Where(r => r != victim && !DnsRecordParser.Parse(r).IsTombstone)];
        ModifyRequest write = new(dn, []);
        DirectoryAttributeModification rep = new() { Name = "dnsRecord", Operation = DirectoryAttributeOperation.Replace };
        // An emptied node is kept as a tombstone stamped with the current UTC time and flagged
        // with dNSTombstoned, instead of being removed.
        if (remaining.Count == 0)
        {
            rep.Add(DnsRecordParser.Tombstone(DateTimeOffset.UtcNow));
            write.Modifications.Add(rep);
            write.Modifications.Add(Mod("dNSTombstoned", DirectoryAttributeOperation.Replace, "TRUE"));
        }
        else
        {
            foreach (byte[] r in remaining) rep.Add(r);
            write.Modifications.Add(rep);
        }
        await Send(c, write, ct);
        return new WriteResult(dn, null, ["dnsRecord"]);
    }, zoneDn, "delete DNS record");

    public Task<WriteResult> CreateSiteAsync(NewSite s, CancellationToken ct = default) => Run(async () =>
    {
        string dn = "CN=" + EscapeRdn(s.Name) + "," + s.ParentDn;
        using LdapConnection c = Connect(true);

        // The site add sits outside the try, so its failure triggers no rollback.
        await Send(c, new AddRequest(dn, "site"), ct);

        try
        {
            await Send(c, new AddRequest("CN=NTDS Site Settings," + dn, "nTDSSiteSettings"), ct);
            await Send(c, new AddRequest("CN=Servers," + dn, "serversContainer"), ct);
            await Send(c, new AddRequest("CN=Licensing Site Settings," + dn, "licensingSiteSettings"), ct);
            if (!string.IsNullOrEmpty(s.SiteLinkDn))
                await Send(c, new ModifyRequest(s.SiteLinkDn, DirectoryAttributeOperation.Add, "siteList", dn), ct);
        }
        catch (Exception e)
        {
            // Children are removed before the site itself. TryDelete is also called for containers
            // that may never have been created.
            await TryDelete(c, "CN=Licensing Site Settings," + dn);
            await TryDelete(c, "CN=Servers," + dn);
            await TryDelete(c, "CN=NTDS Site Settings," + dn);
            await TryDelete(c, dn);
            // This rethrows the original exception with its stack trace kept.
            ExceptionDispatchInfo.Capture(e).Throw();
        }

        string[] attrs = string.IsNullOrEmpty(s.SiteLinkDn) ? [] : ["siteList"];
        return new WriteResult(dn, null, ["objectClass", .. attrs]);
    }, s.ParentDn, "create site");
}
