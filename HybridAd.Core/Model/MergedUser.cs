using System;
using System.Collections.Generic;

namespace HybridAd.Core.Model
{
    /// <summary>
    /// <see cref="IdentityMerger"/> product. Either side may be missing:
    /// a user present on only one side is cloud-only or on-prem-only.
    /// </summary>
    public sealed record MergedUser
    {
        /// <summary>
        /// Where the identity lives: on-prem only, cloud only or synced.
        /// </summary>
        public required IdentitySource Source { get; init; }

        /// <summary>
        /// How the two sides were matched: ConsistencyGuid &gt; ObjectGuid &gt; UPN fallback.
        /// </summary>
        public required MatchBasis MatchBasis { get; init; }

        /// <summary>
        /// On-prem side (null for cloud-only users).
        /// </summary>
        public DirectoryUser? OnPrem { get; init; }

        /// <summary>
        /// Cloud side (null for on-prem-only users).
        /// </summary>
        public CloudUser? Cloud { get; init; }

        /// <summary>
        /// Inconsistency notes. Example: UPN-only match (Entra Connect may
        /// not actually cover it), or OnPremisesSyncEnabled=false.
        /// </summary>
        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

        // Convenience views
        public string? DisplayName => OnPrem?.DisplayName
            ?? Cloud?.DisplayName
            ?? OnPrem?.Name
            ?? Cloud?.UserPrincipalName ?? "(unnamed)";

        /// <summary>
        /// Prefers the on-prem UPN; null only when neither side has one.
        /// </summary>
        public string? UserPrincipalName => OnPrem?.UserPrincipalName ?? Cloud?.UserPrincipalName;

        /// <summary>
        /// A user with neither side reads as disabled; on-prem state wins over the cloud flag when
        /// both exist.
        /// </summary>
        public bool Enabled => OnPrem?.Enabled ?? Cloud?.AccountEnabled ?? false;
    }
}
