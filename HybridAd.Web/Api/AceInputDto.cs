using System;

namespace HybridAd.Web.Api;

/// <summary>
/// Access Control Entry (ACE) for input DTOs (e.g., to be included in a SecurityWriteDto).
/// </summary>
public sealed record AceInputDto(
    string Sid,
    bool Deny,
    uint Mask,
    int Flags,
    Guid? ObjectType,
    Guid? InheritedObjectType);
