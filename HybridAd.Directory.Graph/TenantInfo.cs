namespace HybridAd.Directory.Graph;

/// <summary>The tenant's organization record: id, name and its verified domain names.</summary>
public sealed record TenantInfo(string Id, string DisplayName, IReadOnlyList<string> VerifiedDomains);
