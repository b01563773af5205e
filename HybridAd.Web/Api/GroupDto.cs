namespace HybridAd.Web.Api;

/// <summary>
/// Serialisable projection of an on-prem group: object summary, scope, security flag, mail.
/// Both membership directions are flattened to <see cref="ObjectRowDto"/>.
/// </summary>
public sealed record GroupDto(
    ObjectRowDto Group,
    HybridAd.Core.Model.GroupScope Scope,
    bool IsSecurity,
    string? Mail,
    System.Collections.Generic.IReadOnlyList<ObjectRowDto> Members,
    System.Collections.Generic.IReadOnlyList<ObjectRowDto> MemberOf);
