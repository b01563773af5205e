namespace HybridAd.Web.Api;

/// <summary>
/// A SID with its name and kind.
/// </summary>
public sealed record SidNameDto(string Sid, string Name, string Kind);
