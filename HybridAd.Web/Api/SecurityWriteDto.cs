using System.Collections.Generic;
namespace HybridAd.Web.Api;

/// <summary>
/// Security descriptor to write to an entry: owner, protection and access control entries.
/// </summary>
public sealed record SecurityWriteDto(
    string Dn,
    string OwnerSid,
    bool Protected,
    List<AceInputDto> Aces);
