namespace HybridAd.Web.Api;

/// <summary>
/// Serialisable projection of a merged user. Holds the identity source, match basis,
/// display name, enabled flag and warnings, and the on-prem and cloud attributes as
/// separate child objects (<c>onPrem</c>, <c>cloud</c>).
/// </summary>
public sealed record MergedUserDto(
    HybridAd.Core.Model.IdentitySource Source,
    HybridAd.Core.Model.MatchBasis MatchBasis,
    string DisplayName,
    bool Enabled,
    System.Collections.Generic.IReadOnlyList<string> Warnings,
    HybridAd.Core.Model.DirectoryUser? OnPrem,
    HybridAd.Core.Model.CloudUser? Cloud);
