namespace HybridAd.Core.Model;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One M365/Entra group, projected down to the fields that are displayed.
/// </summary>
/// <remarks>
/// <c>GroupTypes</c> is the raw Graph value; <c>Kind</c> is the resolved group type derived from it.
/// </remarks>
public sealed record CloudGroup
{
    public required string Id { get; init; }
    public string? DisplayName { get; init; }
    public string? Mail { get; init; }
    public string? Description { get; init; }
    public bool SecurityEnabled { get; init; }
    public bool MailEnabled { get; init; }
    /// <summary>
    /// Defaults to empty rather than null so Kind can call Contains without a null check.
    /// </summary>
    public IReadOnlyList<string> GroupTypes { get; init; } = [];
    public bool? OnPremisesSyncEnabled { get; init; }
    public string? OnPremisesSecurityIdentifier { get; init; }

    /// <summary>Member count, when known.</summary>
    public int? MemberCount { get; init; }

    /// <summary>
    /// The group "type" — <c>Unified</c> ⇒ <c>"Microsoft 365"</c>;
    /// else <c>SecurityEnabled</c>/<c>MailEnabled</c> combine to
    /// <c>"Mail-enabled security" / "Security" / "Distribution"</c>.
    /// </summary>
    public string Kind
    {
        get
        {
            // Unified is checked first, so a Microsoft 365 group reports that type whatever its
            // security and mail flags; the match is case-sensitive.
            if (GroupTypes.Contains("Unified")) return "Microsoft 365";
            if (SecurityEnabled && MailEnabled) return "Mail-enabled security";
            if (SecurityEnabled) return "Security";
            // Any group that is not Unified and not security-enabled falls here, including one
            // with neither flag set.
            return "Distribution";
        }
    }
}
