/*
 * Carries license status to the UI as one flat record, built by From from a LicenseState plus
 * caller-supplied installation id, domain SIDs and an optional installed key.
 */
using System.Text.Json.Serialization;
using HybridAd.Core.Licensing;

namespace HybridAd.Web.Api;

/// <summary>
/// License status over the wire.
/// </summary>
public sealed record LicenseDto(
    string Status,
    string? Message,
    string Edition,
    string? Customer,
    string? Id,
    int Domains,
    int Tenants,
    IReadOnlyList<string> Features,
    DateTimeOffset? ExpiresAt,
    bool WritesAllowed,
    int DomainsInUse,
    int TenantsInUse,
    int Seats,
    IReadOnlyList<string> Tools,
    bool IsFree,
    int ListCap,
    string InstallationId,
    string? BoundInstallationId,
    IReadOnlyList<string> DomainSids,
    string? BoundDomainSid,
    string? InstalledKey)
{
    /// <summary>
    /// The passed installationId and domainSids describe this install, while the license's own
    /// InstallationId and DomainSid fill the Bound fields, so the UI can compare them; Status
    /// travels as its enum name.
    /// </summary>
    public static LicenseDto From(LicenseState s, string installationId, IReadOnlyList<string> domainSids, string? installedKey = null) => new(
        s.Status.ToString(), s.Message,
        s.License.Edition, s.License.Customer, s.License.Id, s.License.Domains, s.License.Tenants,
        s.License.Features, s.License.ExpiresAt, s.WritesAllowed,
        s.DomainsInUse, s.TenantsInUse, s.Seats,
        s.License.Tools, s.IsFree, s.ListCap, installationId, s.License.InstallationId,
        domainSids, s.License.DomainSid, installedKey);
}

/// <summary>
/// Id is nullable, so the body may omit it.
/// </summary>
public sealed record SelectDomainDto(string? Id);
