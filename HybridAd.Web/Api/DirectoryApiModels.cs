/*
 * Immutable records carrying the web API's directory request payloads: distinguished names for
 * membership, move, rename and delete requests, plus the fields for creating users, groups and
 * OUs.
 */
namespace HybridAd.Web.Api;

public sealed record MemberRequestDto(string GroupDn, string MemberDn, bool Add);

public sealed record MoveRequestDto(string Dn, string NewParentDn);

public sealed record RenameRequestDto(string Dn, string NewName);

public sealed record DeleteRequestDto(string Dn, bool Subtree);

/// <summary>
/// Nullable members are optional. The non-nullable strings and both flags must always be supplied,
/// though nothing here checks the strings for emptiness.
/// </summary>
public sealed record NewUserDto(
    string ParentDn,
    string Name,
    string SamAccountName,
    string? UserPrincipalName,
    string? GivenName,
    string? Surname,
    string? DisplayName,
    string? Description,
    string? Password,
    bool MustChangePassword,
    bool Enabled);

/// <summary>
/// Scope uses the core model's GroupScope type rather than a web-specific copy.
/// </summary>
public sealed record NewGroupDto(
    string ParentDn,
    string Name,
    string SamAccountName,
    Core.Model.GroupScope Scope,
    bool IsSecurity,
    string? Description);

public sealed record NewOuDto(
    string ParentDn,
    string Name,
    string? Description);
