namespace HybridAd.Core.Model;

/// <summary>The matching attribute behind a synced-user pairing: a shared mS-DS-ConsistencyGuid, the directory's own objectGUID, or the UPN fallback.</summary>
public enum MatchBasis
{
    /// <summary>
    /// None is the default value, so a pairing with no match attribute set reads as unmatched.
    /// </summary>
    None,
    /// <summary>Matched on mS-DS-ConsistencyGuid — the M365 sync binding key.</summary>
    ConsistencyGuid,
    /// <summary>
    /// ObjectGuid and UserPrincipalName follow ConsistencyGuid, matching the order the match basis
    /// lists them.
    /// </summary>
    ObjectGuid,
    UserPrincipalName
}

/// <summary>
/// Where an identity exists. A user is exactly one of: on-premises only (not cloud-arrived),
/// cloud only — the common M365 case, never shadow-created — or synced, where the
/// same object pairs an on-premises AD user with a cloud user via the match basis.
/// </summary>
public enum IdentitySource
{
    OnPremOnly,
    CloudOnly,
    /// <summary>The same directory object present on both sides, paired via the match basis — never merged into two rows.</summary>
    Synced
}
