namespace HybridAd.Core.Model;

/// <summary>Trust direction from the trustDirection int mask (1 inbound, 2 outbound, both together) — decoded once at the boundary.</summary>
public enum TrustDirection { Disabled, Inbound, Outbound, Bidirectional }

/// <summary>Trust type from the trustType byte (1 Downlevel, 2 Uplevel, 3 MIT, 4 DCE) or the trusts-model's string title.</summary>
public enum TrustType { Downlevel, Uplevel, Mit, Dce, AzureAd, Unknown }
