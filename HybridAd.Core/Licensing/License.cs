using System.Text.Json.Serialization;

namespace HybridAd.Core.Licensing;

/// <summary>
/// What a licence key says.
/// </summary>
public sealed record License
{
    /// <summary>
    /// Id is what upgrade and renewal keys name, and replacement compares it without regard to
    /// case.
    /// </summary>
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("customer")] public required string Customer { get; init; }
    [JsonPropertyName("edition")] public required string Edition { get; init; }
    /// <summary>
    /// Defaults of one domain and one tenant apply when the key omits the field, so a key can leave
    /// them out and still set a limit.
    /// </summary>
    [JsonPropertyName("domains")] public int Domains { get; init; } = 1;
    /// <summary>How many separate tenants the console may register.</summary>
    [JsonPropertyName("tenants")] public int Tenants { get; init; } = 1;
    /// <summary>
    /// Empty unless the key lists features, so a key without this field grants nothing checked
    /// through Has, writes included.
    /// </summary>
    [JsonPropertyName("features")] public IReadOnlyList<string> Features { get; init; } = [];
    /// <summary>How many engineers have their own sign-in to the console.</summary>
    [JsonPropertyName("seats")] public int Seats { get; init; }
    /// <summary>Which operations palette a user may be shown. Absent means all; an empty list means none.</summary>
    [JsonPropertyName("tools")] public IReadOnlyList<string>? Tools { get; init; }
    /// <summary>
    /// Issued is carried but nothing shown here reads it; expiry alone drives the state.
    /// </summary>
    [JsonPropertyName("issued")] public DateTimeOffset IssuedAt { get; init; }
    /// <summary>
    /// Null means the key never expires and never enters grace.
    /// </summary>
    [JsonPropertyName("expires")] public DateTimeOffset? ExpiresAt { get; init; }
    [JsonPropertyName("notes")] public string? Notes { get; init; }
    /// <summary>If set, this key is good only on the server that reports this installation ID. Absent, the key works anywhere.</summary>
    [JsonPropertyName("install")] public string? InstallationId { get; init; }
    /// <summary>If set, this key is good only for the Active Directory domain whose SID this is.
    /// Absent, or where no domain is reported, the key works for any domain.</summary>
    [JsonPropertyName("domain")] public string? DomainSid { get; init; }
    /// <summary>If set, this key is an upgrade and replaces the licence with this identifier rather than
    /// adding one alongside.</summary>
    [JsonPropertyName("upgrades")] public string? Upgrades { get; init; }
    /// <summary>If set, this is a subscription renewal for the licence with this identifier.</summary>
    [JsonPropertyName("renews")] public string? Renews { get; init; }

    /// <summary>
    /// Matching ignores case, so "Writes" in a key grants the same as "writes".
    /// </summary>
    public bool Has(string feature)
        => Features.Contains(feature, StringComparer.OrdinalIgnoreCase);

    /// <summary>True when the user is licensed to use this tool. No palette means every tool.</summary>
    public bool ToolAllowed(string tool) => Tools is null || Tools.Contains(tool, StringComparer.OrdinalIgnoreCase);

    /// <summary>Every operations palette.</summary>
    public static readonly IReadOnlyList<string> AllTools = ["aduc", "sites", "trusts", "dns", "gpmc", "entra"];

    /// <summary>No licence at all: one domain, one tenant, one seat, reads only.</summary>
    public static License Free => new()
    {
        Id = "free",
        Customer = "Unlicensed",
        Edition = "Free",
        Domains = 1,
        Tenants = 1,
        Seats = 1,
        Features = ["reads"],
        IssuedAt = DateTimeOffset.UnixEpoch,
        ExpiresAt = null,
    };
}
