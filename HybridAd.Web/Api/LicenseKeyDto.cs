namespace HybridAd.Web.Api;

/// <summary>Wire shape for a license key reference.</summary>
public sealed record LicenseKeyDto(string Key);
