/*
 * Serves directory reads for the signed-in user's on-prem session, merging in cloud users where
 * needed, through a shared in-memory cache. Every cache key is prefixed with the hub's generation
 * and the request's cache key, so entries are kept apart per generation and per session. Most list
 * methods buffer a directory stream into a list before caching it. Child listing, search,
 * membership and group lookups go straight to the session directory without caching. SID lookups
 * are cached one SID at a time.
 */
using HybridAd.Core.Abstractions;
using HybridAd.Core.Merge;
using HybridAd.Core.Model;
using HybridAd.Core.Security;
using Microsoft.Extensions.Caching.Memory;

namespace HybridAd.Web.Services;

/// <summary>
/// Operational view (observer / admin): merged on-prem + cloud from a single base URL.
/// Cached per selected environment; invalidated when the hub's environment is switched.
/// </summary>
public sealed class MergedDirectoryService
{
    private readonly DirectoryHub _hub;
    private readonly RequestDirectory _req;
    private readonly IMemoryCache _cache;
    /// <summary>
    /// Default lifetime for cached lists; the root DSE uses 5 minutes instead and the rights
    /// catalogue 30.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(30);

    public MergedDirectoryService(DirectoryHub hub, RequestDirectory request, IMemoryCache cache)
    {
        _hub = hub; _req = request; _cache = cache;
    }

    /// <summary>
    /// Looked up again on every access, so each call uses the session the current request holds.
    /// </summary>
    private IOnPremDirectory onPrem => _req.Require();   // operational = the signed-in USER's session
    private ICloudDirectory Cloud => _hub.Cloud;

    /// <summary>
    /// Example: generation 3, request key "u1" and name "merged" give "3:u1:merged".
    /// </summary>
    private string Key(string name) => $"{_hub.Generation}:{_req.CacheKey}:{name}";

    public Task<RootDse> RootDseAsync(CancellationToken ct) =>
        _cache.GetOrCreateAsync(Key("rootdse"), e => { e.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5); return onPrem.GetRootDseAsync(ct); })!;

    public Task<IReadOnlyList<DirectoryObject>> ContainersAsync(CancellationToken ct) =>
        _cache.GetOrCreateAsync(Key("containers"), async e =>
        {
            // Buffered into a list so the cached value is a finished result rather than a stream
            // that would query the directory again each time it is enumerated.
            e.AbsoluteExpirationRelativeToNow = Ttl;
            var list = new List<DirectoryObject>();
            await foreach (var o in onPrem.ListContainersAsync(null, ct)) list.Add(o);
            return (IReadOnlyList<DirectoryObject>)list;
        })!;

    public Task<IReadOnlyList<MergedUser>> MergedUsersAsync(CancellationToken ct) =>
        _cache.GetOrCreateAsync(Key("merged"), async e =>
        {
            e.AbsoluteExpirationRelativeToNow = Ttl;
            var users = new List<DirectoryUser>();
            await foreach (var u in onPrem.ListUsersAsync(null, ct)) users.Add(u);
            var cloudUsers = new List<CloudUser>();
            await foreach (var c in Cloud.ListUsersAsync(ct)) cloudUsers.Add(c);
            // The whole merged list is cached as one entry and shares the 30-second lifetime.
            return IdentityMerger.Merge(users, cloudUsers);
        })!;

    public async Task<IReadOnlyDictionary<Guid, MergedUser>> MergedByGuidAsync(CancellationToken ct)
    {
        var merged = await MergedUsersAsync(ct);
        // Cloud-only entries have no OnPrem and are dropped here; ToDictionary throws if two
        // entries share an ObjectGuid.
        return merged.Where(m => m.OnPrem is not null).ToDictionary(m => m.OnPrem!.ObjectGuid, m => m);
    }

    /// <summary>
    /// EnumeratorCancellation lets a token given through WithCancellation reach the inner listing.
    /// </summary>
    public async IAsyncEnumerable<DirectoryObject> ChildrenAsync(string dn, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (var o in onPrem.ListChildrenAsync(dn, ct)) yield return o;
    }

    public IAsyncEnumerable<DirectoryObject> SearchAsync(string query, CancellationToken ct) => onPrem.SearchAsync(query, ct);
    public Task<IReadOnlyList<DirectoryObject>> MemberOfAsync(string dn, CancellationToken ct) => onPrem.GetMemberOfAsync(dn, ct);
    public Task<GroupDetail?> GroupAsync(string dn, CancellationToken ct) => onPrem.GetGroupAsync(dn, ct);

    /// <summary>Sites tree: Sites / NTDS Site Settings / Subnets under configurationNamingContext.</summary>
    public Task<IReadOnlyList<DirectoryObject>> SitesTreeAsync(CancellationToken ct) =>
        _cache.GetOrCreateAsync(Key("sites"), async e =>
        {
            e.AbsoluteExpirationRelativeToNow = Ttl;
            // Reuses the cached root DSE, so building the sites path normally costs no extra
            // directory call.
            var root = await RootDseAsync(ct);
            var list = new List<DirectoryObject>();
            await foreach (var o in onPrem.ListSubtreeAsync("CN=Sites," + root.ConfigurationNamingContext, ct)) list.Add(o);
            return (IReadOnlyList<DirectoryObject>)list;
        })!;

    /// <summary>Group Policy Objects in the domain.</summary>
    public Task<IReadOnlyList<GpoInfo>> GposAsync(CancellationToken ct) =>
        _cache.GetOrCreateAsync(Key("gpos"), e => { e.AbsoluteExpirationRelativeToNow = Ttl; return onPrem.ListGposAsync(ct); })!;

    /// <summary>Control-access rights catalogue (for the ACE display editor).</summary>
    public Task<IReadOnlyList<RightInfo>> RightsCatalogueAsync(CancellationToken ct) =>
        _cache.GetOrCreateAsync(Key("rights"), e => { e.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(30); return onPrem.GetRightsCatalogueAsync(ct); })!;

    /// <summary>Resolve SIDs to a friendly name + kind via the on-prem directory; cached per SID.
    /// Unresolved ones (Unknown) are not cached.</summary>
    public async Task<IReadOnlyDictionary<string, SidName>> ResolveSidsAsync(IEnumerable<string> sids, CancellationToken ct)
    {
        var result = new Dictionary<string, SidName>(StringComparer.Ordinal);
        var missing = new List<string>();
        // Duplicates are removed by ordinal comparison, so SIDs that differ only in letter case
        // are looked up separately.
        foreach (var s in sids.Distinct(StringComparer.Ordinal))
        {
            // A cached null is treated as a miss and looked up again.
            if (_cache.TryGetValue(Key("sid:" + s), out SidName? hit) && hit is not null) result[s] = hit;
            else missing.Add(s);
        }
        if (missing.Count > 0)
        {
            // All misses go to the directory in a single batch call.
            var resolved = await onPrem.ResolveSidsAsync(missing, ct);
            foreach (var sn in resolved)
            {
                // Results are keyed by the SID the directory returns, so a requested SID missing
                // from its answer is also missing from the result.
                result[sn.Sid] = sn;
                // Unknown results are still returned but never cached, so the next call retries
                // them.
                if (sn.Kind != "Unknown") _cache.Set(Key("sid:" + sn.Sid), sn, TimeSpan.FromMinutes(10));   // resolved → 10 min
            }
        }
        return result;
    }

    /// <summary>DNS zones across this managed domain.</summary>
    public Task<IReadOnlyList<DnsZoneInfo>> DnsZonesAsync(CancellationToken ct) =>
        _cache.GetOrCreateAsync(Key("dnszones"), e => { e.AbsoluteExpirationRelativeToNow = Ttl; return onPrem.ListDnsZonesAsync(ct); })!;

    /// <summary>
    /// Gives callers the session directory directly, with no caching in between.
    /// </summary>
    public IOnPremDirectory OnPrem { get => onPrem; }
    public RequestDirectory.Mode Access => _req.Access;   // who's asking (for the "view as" banner + to gate writes)

    /// <summary>
    /// Only the hub is reset; no cache entries are removed here.
    /// </summary>
    public void Invalidate() => _hub.Reset();
}
