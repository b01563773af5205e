using System.Text.Json.Serialization;

namespace HybridAd.Web.Api;

/// <summary>
/// One entry of a decoded security descriptor as the UI renders it.
/// </summary>
public sealed record AceDto(
    string? Sid,
    string? Name,
    string Kind,
    bool Deny,
    uint Mask,
    int Flags,
    Guid? ObjectType,
    Guid? InheritedObjectType,
    bool Opaque = false);
