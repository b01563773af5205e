/*
 * Immutable positional records carry directory attribute, trust, forest and GPO data; only
 * AttributeValue adds logic, its Raw fallback.
 */
namespace HybridAd.Core.Model;

/// <summary>
/// Omitting the last two arguments gives IsBinary false and Raw equal to Values; record equality
/// compares these lists by reference, not by contents.
/// </summary>
public sealed record AttributeValue(
    string Name,
    IReadOnlyList<string> Values,
    string? Syntax,
    bool IsBinary = false,
    IReadOnlyList<string>? RawValues = null)
{
    /// <summary>
    /// The raw values of the attribute when they were supplied; otherwise
    /// the same list as <see cref="Values"/>.
    /// </summary>
    public IReadOnlyList<string> Raw => RawValues ?? Values;
}

/// <summary>
/// Only WhenChanged and Dn may be null; all other members are required.
/// </summary>
public sealed record TrustInfo(
    string Name,
    string FlatName,
    string Partner,
    TrustDirection Direction,
    TrustType Type,
    bool IsForestTrust,
    bool IsTransitive,
    bool SelectiveAuthentication,
    bool SidFilteringQuarantined,
    DateTimeOffset? WhenChanged,
    string? Dn);

public sealed record ForestInfo(
    string ForestRootDns,
    IReadOnlyList<string> DomainDnsNames,
    IReadOnlyList<string> UpnSuffixes,
    int ForestFunctionality,
    int DomainFunctionality,
    string DomainNamingMaster);

/// <summary>
/// WhenCreated and WhenChanged may be null; all other members are required.
/// </summary>
public sealed record GpoInfo(
    Guid Id,
    string DisplayName,
    string Dn,
    string SysvolPath,
    int Version,
    bool UserDisabled,
    bool ComputerDisabled,
    string? WmiFilter,
    DateTimeOffset? WhenCreated,
    DateTimeOffset? WhenChanged);
