using System;
using System.Collections.Generic;
using System.Linq;
using HybridAd.Core.Model;

namespace HybridAd.Core.Merge
{
    /// <summary>
    /// Correlate on-prem (<see cref="DirectoryUser"/>) and cloud
    /// (<see cref="CloudUser"/>) identity sources.
    ///
    /// Key: EntraID <c>onPremisesImmutableId</c> ↔ AD <c>ms-DS-ConsistencyGuid</c>
    /// (base64 of the anchor bytes). Only <b>exact matches</b> are used — no
    /// fuzzy matching.
    ///
    /// For each on-prem user:
    ///   - ImmutableId == ConsistencyGuid  → Synced + ConsistencyGuid
    ///   - else ObjectGuid == ImmutableId  → Synced + ObjectGuid
    ///   - else UPN match                  → Synced + UserPrincipalName (weak, warned)
    ///   - else                            → OnPremOnly
    ///
    /// Cloud objects left unmatched become CloudOnly, or Synced with a warning
    /// when Entra reports them as synced from on-prem.
    /// </summary>
    public static class IdentityMerger
    {
        /// <summary>
        /// Returns every on-prem user once in input order, then each unclaimed cloud user; a cloud
        /// user is paired with at most one on-prem user.
        /// </summary>
        public static IReadOnlyList<MergedUser> Merge(
            IEnumerable<DirectoryUser> onPrem,
            IEnumerable<CloudUser> cloud)
        {
            // O(n): lookup dictionaries
            var byImmutable = new Dictionary<string, CloudUser>(StringComparer.Ordinal);
            // UPN lookup ignores case, while immutable id keys compare exactly because they are
            // base64 text.
            var byUpn = new Dictionary<string, CloudUser>(StringComparer.OrdinalIgnoreCase);
            // Materialised once because the cloud input is walked twice, here and in the unmatched
            // pass.
            var cloudList = cloud.ToList();

            foreach (var c in cloudList)
            {
                // On duplicate ids or UPNs, TryAdd keeps the first cloud object; later duplicates
                // are reachable only through the unmatched pass.
                if (!string.IsNullOrEmpty(c.OnPremisesImmutableId))
                    byImmutable.TryAdd(c.OnPremisesImmutableId!, c);
                if (!string.IsNullOrEmpty(c.UserPrincipalName))
                    byUpn.TryAdd(c.UserPrincipalName!, c);
            }

            // Holds cloud ids already paired; claimed.Add failing means another on-prem user took
            // that cloud object first, so earlier on-prem users win.
            var claimed = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<MergedUser>();

            foreach (var u in onPrem)
            {
                CloudUser? match = null;
                var basis = MatchBasis.None;

                // --- 1st: ConsistencyGuid == ImmutableId (most exact) ---
                var guid = u.ConsistencyGuid;
                // Only a 16-byte anchor is tried; null or other lengths fall through to the
                // ObjectGuid step.
                if (guid is { Length: 16 })
                {
                    var key = Convert.ToBase64String(guid);
                    if (byImmutable.TryGetValue(key, out var hit) && claimed.Add(hit.Id))
                    {
                        match = hit;
                        basis = MatchBasis.ConsistencyGuid;
                    }
                }

                // --- 2nd: ObjectGuid == ImmutableId ---
                if (match is null)
                {
                    // Guid.ToByteArray uses the mixed-endian byte order, so the key matches an
                    // anchor built from those same bytes.
                    var key = Convert.ToBase64String(u.ObjectGuid.ToByteArray());
                    if (byImmutable.TryGetValue(key, out var hit) && claimed.Add(hit.Id))
                    {
                        match = hit;
                        basis = MatchBasis.ObjectGuid;
                    }
                }

                // --- 3rd fallback: UPN ---
                if (match is null && u.UserPrincipalName is { } upn
                    && byUpn.TryGetValue(upn, out var hitUpn) && claimed.Add(hitUpn.Id))
                {
                    match = hitUpn;
                    basis = MatchBasis.UserPrincipalName;
                }

                // A UPN match and a disabled sync flag can both apply, giving two warnings.
                var warnings = new List<string>();
                if (basis == MatchBasis.UserPrincipalName)
                    warnings.Add("Matched by UPN only; no sync anchor link. Verify Entra Connect scope.");
                // "is false" skips null, so an unreported sync flag raises no warning.
                if (match is not null && match.OnPremisesSyncEnabled is false)
                    warnings.Add("Entra reports this object is not sync-enabled; edits may not flow from on-prem.");

                // Source follows only whether any match was found; MatchBasis stays None for
                // on-prem-only users.
                result.Add(new MergedUser
                {
                    Source = match is null ? IdentitySource.OnPremOnly : IdentitySource.Synced,
                    MatchBasis = basis,
                    OnPrem = u,
                    Cloud = match,
                    Warnings = warnings,
                });
            }

            // --- Cloud objects not matched to any AD object ---
            foreach (var c in cloudList.Where(c => !claimed.Contains(c.Id)))
            {
                // Runs after all on-prem users, so claimed is final here.
                var warnings = new List<string>();
                var source = IdentitySource.CloudOnly;

                // Reported as synced, but its on-prem object is not in scope.
                if (c.OnPremisesSyncEnabled is true || !string.IsNullOrEmpty(c.OnPremisesImmutableId))
                {
                    // Either signal counts: an explicit sync flag or any non-empty immutable id
                    // marks the object as synced with no on-prem partner.
                    source = IdentitySource.Synced;
                    warnings.Add("Entra reports synced from on-prem, but no matching AD object was found in scope.");
                }

                result.Add(new MergedUser
                {
                    Source = source,
                    MatchBasis = MatchBasis.None,
                    Cloud = c,
                    Warnings = warnings,
                });
            }

            return result;
        }
    }
}
