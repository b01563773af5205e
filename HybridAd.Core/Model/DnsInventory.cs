namespace HybridAd.Core.Model;

using System;

/// <summary>One DNS zone as enumerated under a MicrosoftDNS <c>dnsZone</c> container.</summary>
/// <param name="Name"><c>DC=&lt;name&gt;</c> naming value.</param>
/// <param name="Dn">The full DN of this zone's container.</param>
/// <param name="Partition">The partition holding the zone.</param>
/// <param name="IsReverse">True for a reverse lookup zone.</param>
/// <param name="RecordCount">Number of records in the zone.</param>
public sealed record DnsZoneInfo(string Name, string Dn, string Partition, bool IsReverse, int RecordCount);

/// <summary>One DNS record.</summary>
/// <param name="Name"><c>DC=&lt;name&gt;</c> naming value of the record's node (e.g. <c>www</c>, <c>@</c>).</param>
/// <param name="Type">Record type (<c>A</c>, <c>AAAA</c>, <c>SRV</c>, <c>CNAME</c>, <c>NS</c>, <c>PTR</c>, ...).</param>
/// <param name="Data">A type-appropriate display string (IP address, SRV target:port, target FQDN …).</param>
/// <param name="Ttl">TTL in seconds.</param>
/// <param name="Timestamp">When the record was last written; null when none is known.</param>
/// <param name="NodeDn">The <c>dnsNode</c> DN. Several records can share one node.</param>
public sealed record DnsRecordInfo(
    string     Name,
    string     Type,
    string     Data,
    int        Ttl,
    DateTimeOffset? Timestamp,
    string     NodeDn);
