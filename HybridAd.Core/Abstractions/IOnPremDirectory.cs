using HybridAd.Core.Model;
using HybridAd.Core.Security;

namespace HybridAd.Core.Abstractions;

/// <summary>
/// Read-side access to the on-premises directory — the ADSI read surface of
/// <c>Hybrid.ActiveDirectoryLib</c>, lifted into the core. Implemented with System.DirectoryServices;
/// the core itself stays OS-neutral, so the implementation selects its
/// transport at runtime.
///
/// Note: where a concrete method returns <c>Task&lt;IEnumerable&lt;T&gt;&gt;</c> the catalogue simplifies it to
/// <c>T[]</c>; it is modelled here as its true asynchronous form,
/// <c>IAsyncEnumerable&lt;T&gt;</c> — enumeration IS the cancellable asynchronous operation.
/// </summary>
public interface IOnPremDirectory
{
    /// <summary>Forest/domain metadata (ADSI RootDSE <c>GetRootDse</c>).</summary>
    Task<RootDse> GetRootDseAsync(CancellationToken ct = default);

    /// <summary>Lists users— everything under <paramref name="baseDn"/> that is a user, by default
    /// under the directory's base DN.</summary>
    IAsyncEnumerable<DirectoryUser> ListUsersAsync(string? baseDn = null, CancellationToken ct = default);

    /// <summary>Lists containers (OUs, containers) under <paramref name="baseDn"/>.</summary>
    IAsyncEnumerable<DirectoryObject> ListContainersAsync(string? baseDn = null, CancellationToken ct = default);

    /// <summary>Lists the direct children of a container (lazy expansion).</summary>
    IAsyncEnumerable<DirectoryObject> ListChildrenAsync(string parentDn, CancellationToken ct = default);

    /// <summary>Searches the directory by name substring, bounded by the configured size limit.</summary>
    IAsyncEnumerable<DirectoryObject> SearchAsync(string query, CancellationToken ct = default);

    /// <summary>Lists an object's <c>memberOf</c> groups ("used by" group memberships).</summary>
    Task<IReadOnlyList<DirectoryObject>> GetMemberOfAsync(string dn, CancellationToken ct = default);

    /// <summary>Fetches a group and its member list with recursion-depth flags (nested groups).</summary>
    Task<GroupDetail> GetGroupAsync(string dn, CancellationToken ct = default);

    /// <summary>
    /// Every object at or beneath <paramref name="baseDn"/> — the conflict guard's
    /// destination set for subtree placement.
    /// </summary>
    IAsyncEnumerable<DirectoryObject> ListSubtreeAsync(string baseDn, CancellationToken ct = default);

    /// <summary>Fetches the full attribute set of one object, including the multi-valued bag.</summary>
    Task<IReadOnlyList<AttributeValue>> GetAttributesAsync(string dn, CancellationToken ct = default);

    /// <summary>
    /// The forest model: identity, name suffixes, FSMO role holders, the
    /// host domain's domains with their single-valued roles, and the schema version.
    /// </summary>
    Task<ForestInfo> GetForestInfoAsync(CancellationToken ct = default);

    /// <summary>
    /// Every trust edge (Domains &amp; Trusts; from <c>trustedDomain</c>
    /// objects): this domain toward and from another domain or forest, by
    /// direction and type, with the SID-filtering and authentication flags.
    /// </summary>
    Task<IReadOnlyList<TrustInfo>> ListTrustsAsync(CancellationToken ct = default);

    /// <summary>
    /// The domain's group policy objects (GPO Management; from
    /// <c>groupPolicyContainer</c> objects), each with its names — the GPMC
    /// display name included — version pair, and status; one round trip for the
    /// whole list, drawn attributes only. Names and versions stay the raw
    /// directory strings — decoding is the consumer's.
    /// </summary>
    Task<IReadOnlyList<GpoInfo>> ListGposAsync(CancellationToken ct = default);

    /// <summary>
    /// A scope's gPLink chain (GPO Management): the scope's own
    /// <c>gPLink</c> attribute followed up the parent chain, reduced per-GPO —
    /// first writer wins — with the enforced and disabled flags this link
    /// resolves to. Reads the attribute fresh; the pass cache is not consulted.
    /// </summary>
    Task<IReadOnlyList<GpLink>> GetGpLinksAsync(string dn, CancellationToken ct = default);

    /// <summary>
    /// Every scope linking a GPO (GPO Management, the GPO's Scopes tab):
    /// one subtree query for the sites container, the domain, and every OU
    /// whose <c>gPLink</c> mentions the GPO, then per scope the same carried-first
    /// per-GPO reduction as the chain — so each target carries the resolved FLAG
    /// (the LinkNo is the holder's own attribute order). One round trip.
    /// </summary>
    Task<IReadOnlyList<GpLinkTarget>> GetGpoLinkTargetsAsync(Guid gpoId, CancellationToken ct = default);

    /// <summary>
    /// The DNS manager's zone list (DNS Manager; from <c>dnsZone</c>
    /// objects) — zone name with the distribution, type, and dynamic-update flags
    /// decoded. One round trip.
    /// </summary>
    Task<IReadOnlyList<DnsZoneInfo>> ListDnsZonesAsync(CancellationToken ct = default);

    /// <summary>
    /// A zone's records (DNS Manager; from <c>dnsNode</c> objects) — each
    /// node's RECORDS attribute split into its packed records and the type / TTL /
    /// serial / timestamp / authoritative columns parsed, and the apex `@`
    /// node's SOA, name servers, and TTLs surfaced. Side-effect-free: a stale
    /// timestamp is the net payload.
    /// </summary>
    IAsyncEnumerable<DnsRecordInfo> ListDnsRecordsAsync(string zoneDn, CancellationToken ct = default);

    /// <summary>
    /// An object's security descriptor as binary self-relative SD bytes —
    /// <c>ntSecurityDescriptor</c> under <see cref="System.DirectoryServices.Protocols.SecurityMasks"/>
    /// <c>.Owner | .Dacl</c> (where available, <c>.Sacl</c> too), with
    /// inheritance rebuilt as the portable export expects it.
    /// </summary>
    Task<byte[]> GetSecurityDescriptorAsync(string dn, CancellationToken ct = default);

    /// <summary>
    /// Resolves SIDs to names (band-cached, one tolerant batch per cold band),
    /// preserving input order within each band's result. SIDs absent
    /// from the result are unresolved and the consumer displays the raw SID. The
    /// cache is in-memory and not invalidated on directory writes.
    /// </summary>
    Task<IReadOnlyList<SidName>> ResolveSidsAsync(IEnumerable<string> sids, CancellationToken ct = default);

    /// <summary>
    /// The extended rights of the schema (<c>controlAccessRight</c> objects,
    /// re-queried per call): '*' name patterns resolved to their
    /// well-known case, DS-Validated-Write rows fed by <c>validAccesses</c>'
    /// validated-write bit plus the ADSI-Edit list the bit lacks, and schema
    /// classes from <c>classSchema</c>. Sorted by name; duplicate names collapse
    /// — the repeats are AD-upgrade vestiges carrying vacuous
    /// all-zeros grants.
    /// </summary>
    Task<IReadOnlyList<RightInfo>> GetRightsCatalogueAsync(CancellationToken ct = default);

    /// <summary>
    /// An attribute's values as raw bytes, original order, duplicates and nulls
    /// preserved — the JPEG decoder's and binary-preview's source, and the
    /// attribute-editor dialog's drawn bytes. Single- or multi-valued under the
    /// same contract; a missing or null-valued attribute is zero entries.
    /// </summary>
    Task<IReadOnlyList<byte[]>> GetBinaryValuesAsync(string dn, string attribute, CancellationToken ct = default);
}
