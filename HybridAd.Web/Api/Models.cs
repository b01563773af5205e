/*
 * Declares sealed, immutable positional records with value equality that carry domain, tree-node,
 * link and object-row data, using the ObjectKind, IdentitySource and MatchBasis types.
 */
using HybridAd.Core.Model;

namespace HybridAd.Web.Api;

/// <summary>
/// IsDemo is optional and defaults to false.
/// </summary>
public sealed record DomainDto(
    string DnsHostName,
    string DefaultNamingContext,
    string? DomainName,
    int DomainFunctionality,
    bool CloudConnected,
    string? TenantName,
    string? CloudError,
    bool IsDemo = false);

public sealed record TreeNodeDto(
    string Dn,
    string Name,
    string? ParentDn,
    ObjectKind Kind,
    bool IsAdvanced,
    string? Description = null);

public sealed record GpLinkDto(
    Guid GpoId,
    string GpoDn,
    string DisplayName,
    int Order,
    bool Enforced,
    bool Disabled);

/// <summary>
/// Enabled, Source and MatchBasis are nullable, so a row can leave them unset.
/// </summary>
public sealed record ObjectRowDto(
    string Dn,
    Guid ObjectGuid,
    string? Name,
    ObjectKind Kind,
    string? Description,
    bool? Enabled,
    bool IsAdvanced,
    IdentitySource? Source,
    MatchBasis? MatchBasis,
    string? UserPrincipalName,
    IReadOnlyList<string> Warnings);
