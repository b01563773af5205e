using HybridAd.Core.Abstractions;
using HybridAd.Core.Model;
using HybridAd.Core.Security;
using HybridAd.Web.Settings;
using Microsoft.Extensions.Logging;

namespace HybridAd.Web.Services;

/// <summary>
/// SID de chaque domaine local configuré (<c>objectSid</c> du contexte de nommage par défaut). Vide tant qu'aucun
/// annuaire n'a pu être lu ; un domaine déjà lu n'est relu que si la dernière lecture date de plus de dix minutes.
/// </summary>
public sealed class DomainSidCache(SettingsStore settings, DirectoryHub hub, ILogger<DomainSidCache> log)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _sids = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue means no refresh has finished yet; Known uses it to start the first read only once.
    /// </summary>
    private DateTimeOffset _refreshed = DateTimeOffset.MinValue;
    private Task? _inflight;

    public IReadOnlyList<string> Known
    {
        get
        {
            lock (_gate)
            {
                // Première lecture lancée en arrière-plan.
                if (_refreshed == DateTimeOffset.MinValue && _inflight is null)
                    _inflight = RefreshAsync();
                // Results follow the current settings order, and targets whose SID is not yet read
                // are left out, so the list may be shorter than the directory list.
                return settings.Current.Directories.Select(d => _sids.TryGetValue(d.Id, out var s) ? s : null).Where(s => s is not null).Select(s => s!).ToList();
            }
        }
    }

    public async Task RefreshAsync(CancellationToken ct = default, (string TargetId, IOnPremDirectory Directory)? asUser = null)
    {
        var targets = settings.Current.Directories.ToList();
        // Staleness is decided once for the whole pass; within a fresh pass, only targets never
        // read are queried.
        var stale = DateTimeOffset.UtcNow - _refreshed > TimeSpan.FromMinutes(10);
        foreach (var d in targets)
        {
            lock (_gate)
                if (!stale && _sids.ContainsKey(d.Id)) continue;
            try
            {
                // L'annuaire fourni par l'appelant pour cette cible, sinon celui du compte de service.
                var od = asUser is { } u && u.TargetId == d.Id ? u.Directory : hub.OnPremFor(d);
                var dse = await od.GetRootDseAsync(ct);
                var values = await od.GetBinaryValuesAsync(dse.DefaultNamingContext, "objectSid", ct);
                // An empty objectSid leaves the target unread, so it is tried again on the next
                // pass.
                if (values.Count == 0) continue;
                var sid = Sid.Read(values[0], out _);
                lock (_gate) _sids[d.Id] = sid;
            }
            catch (Exception ex) { log.LogWarning("Domain SID for {Directory} not read: {Message}", d.DisplayName, ex.Message); }
        }
        // The timestamp advances even if every read failed, so failures are retried only on later
        // passes.
        lock (_gate) { _refreshed = DateTimeOffset.UtcNow; _inflight = null; }
    }
}
