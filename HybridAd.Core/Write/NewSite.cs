namespace HybridAd.Core.Write;

/// <summary>
/// Input for <see cref="Abstractions.IOnPremDirectoryWriter.CreateSiteAsync"/>.
/// </summary>
/// <param name="ParentDn">Distinguished name of the Sites container (e.g. "CN=Sites,CN=Configuration,DC=contoso,DC=local").</param>
/// <param name="Name">Site name (cn value).</param>
/// <param name="SiteLinkDn">Optional DN of an existing siteLink object to bind the new site to.</param>
public sealed record NewSite(
    string ParentDn,
    string Name,
    string? SiteLinkDn);
