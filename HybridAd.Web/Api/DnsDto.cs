/*
 * Immutable DNS request records: one pairs new Data with OldData, the other names a record to
 * delete.
 */
namespace HybridAd.Web.Api;

public sealed record DnsRecordDto(
    string ZoneDn,
    string Name,
    string Type,
    string Data,
    int Ttl,
    string OldData);

public sealed record DnsDeleteDto(
    string ZoneDn,
    string Name,
    string Type,
    string Data);
