namespace HybridAd.Core.Licensing;

/// <summary>What the console faces given a licence and how many domains it is configured for.</summary>
public sealed record LicenseState(
    License License,
    LicenseStatus Status,
    string Message,
    int DomainsInUse,
    int TenantsInUse)
{
    /// <summary>
    /// The pattern groups as (Valid or Expiring) and then requires the feature, so OverLimit,
    /// Expired, Invalid and None all deny writes whatever the key lists.
    /// </summary>
    public bool WritesAllowed
        => Status is LicenseStatus.Valid or LicenseStatus.Expiring && License.Has("writes");

    /// <summary>True when this installation is licensed for <paramref name="feature"/> right now.</summary>
    public bool Allows(string feature)
        => Status is LicenseStatus.Valid or LicenseStatus.Expiring && License.Has(feature);

    /// <summary>Reads are always allowed.</summary>
    public bool ReadsAllowed => true;

    /// <summary>True when this install runs the free edition: no key, or a key that will not verify.</summary>
    public bool IsFree => Status is LicenseStatus.Invalid or LicenseStatus.None;

    /// <summary>The most objects a search or run may return: <see cref="FreeListCap"/> on the free
    /// edition, otherwise no limit.</summary>
    public int ListCap => IsFree ? FreeListCap : int.MaxValue;

    /// <summary>How many objects an unlicensed console will show from a search or a run.</summary>
    public const int FreeListCap = 15;

    /// <summary>How many engineers may sign in to this console.</summary>
    public int Seats => License.Seats;

    /// <summary>True when this user is licensed for the named operations tool.</summary>
    public bool ToolAllowed(string tool) => License.ToolAllowed(tool);
}
