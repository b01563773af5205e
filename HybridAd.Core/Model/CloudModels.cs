/*
 * Immutable records for a cloud-side user, including its on-premises link fields, and for a member
 * entry that carries an id, a free-form type string and optional names.
 */
namespace HybridAd.Core.Model;

public sealed record CloudUser
{
    public required string Id { get; init; }
    public string? UserPrincipalName { get; init; }
    public string? DisplayName { get; init; }
    public string? Mail { get; init; }
    public bool AccountEnabled { get; init; }
    public string? OnPremisesImmutableId { get; init; }
    public bool? OnPremisesSyncEnabled { get; init; }
}

public sealed record CloudMember(
    string Id,
    string Type,
    string? DisplayName,
    string? UserPrincipalName,
    string? Mail);
