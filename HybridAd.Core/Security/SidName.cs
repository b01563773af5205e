namespace HybridAd.Core.Security;

/// <summary>A SID with the name it resolves to and the kind of principal ("User", "Group", "WellKnown", ...).</summary>
public sealed record SidName(string Sid, string Name, string Kind);
