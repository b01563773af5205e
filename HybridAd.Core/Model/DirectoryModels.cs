/*
 * Immutable records for on-premises directory entries and users, both keyed by distinguished name
 * and GUID. Name and parent DN are not stored but recomputed through DnUtil on every read, so a
 * copy made with a changed DistinguishedName stays consistent.
 */
namespace HybridAd.Core.Model;

public sealed record DirectoryObject
{
    public required string DistinguishedName { get; init; }
    public required Guid ObjectGuid { get; init; }
    public required ObjectKind Kind { get; init; }
    public string? Description { get; init; }
    /// <summary>
    /// Nullable here, so an entry can carry no enabled state at all, unlike the plain bool on
    /// DirectoryUser.
    /// </summary>
    public bool? Enabled { get; init; }
    public bool IsAdvanced { get; init; }

    /// <summary>
    /// For "OU=Sales,DC=corp,DC=local", Name is "Sales" and ParentDn is "DC=corp,DC=local".
    /// </summary>
    public string Name => DnUtil.Rdn(DistinguishedName);
    public string ParentDn => DnUtil.Parent(DistinguishedName);
    /// <summary>
    /// These are the kinds that can hold child entries; every other kind counts as a leaf.
    /// </summary>
    public bool IsContainer => Kind is ObjectKind.Domain or ObjectKind.OrganizationalUnit or ObjectKind.Container
        or ObjectKind.SitesContainer or ObjectKind.Site or ObjectKind.ServersContainer or ObjectKind.Server
        or ObjectKind.NtdsSettings or ObjectKind.SubnetsContainer or ObjectKind.TransportsContainer
        or ObjectKind.Transport or ObjectKind.DnsZone;

    /// <summary>
    /// Matched case-insensitively against a bare RDN value such as Name, so "system" matches but
    /// "CN=System" does not.
    /// </summary>
    private static readonly HashSet<string> AdvancedContainers = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "LostAndFound", "NTDS Quotas", "Program Data", "ForeignSecurityPrincipals",
        "Managed Service Accounts", "Keys", "TPM Devices", "Infrastructure", "Configuration",
        "DomainDnsZones", "ForestDnsZones",
    };

    public static bool IsAdvancedContainer(string rdnName) => AdvancedContainers.Contains(rdnName);
}

public sealed record DirectoryUser
{
    public required string DistinguishedName { get; init; }
    public required Guid ObjectGuid { get; init; }
    public string? SamAccountName { get; init; }
    public string? UserPrincipalName { get; init; }
    public string? DisplayName { get; init; }
    public string? GivenName { get; init; }
    public string? Surname { get; init; }
    public string? Mail { get; init; }
    public string? Description { get; init; }
    public bool Enabled { get; init; }
    public DateTimeOffset? WhenChanged { get; init; }
    public byte[]? ConsistencyGuid { get; init; }

    public string ParentDn => DnUtil.Parent(DistinguishedName);
    public string Name => DnUtil.Rdn(DistinguishedName);
}
