using System.Collections.Generic;
namespace HybridAd.Web.Api;

/// <summary>
/// Describes an entry's security descriptor (Dn, OwnerSid, OwnerName, Protected, ObjectClasses, Aces).
/// </summary>
public sealed record SecurityDto(
    string Dn,
    string OwnerSid,
    string OwnerName,
    bool Protected,
    IReadOnlyList<string> ObjectClasses,
    IReadOnlyList<AceDto> Aces);
