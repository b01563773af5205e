using System;
using System.Collections.Generic;

namespace HybridAd.Core.Model
{
    /// <summary>
    /// Domain controller RootDSE results (
    /// <c>Get-ADRootDSE -Server DC01</c>).
    /// </summary>
    public sealed record RootDse
    {
        /// <summary>
        /// e.g. - child domain: <c>DC=dept,DC=contoso,DC=com</c>
        /// </summary>
        public required string DefaultNamingContext { get; init; }

        /// <summary>
        /// Forest root domain: <c>DC=contoso,DC=com</c>
        /// </summary>
        public required string RootDomainNamingContext { get; init; }

        /// <summary>
        /// Required alongside the two naming contexts; the remaining contexts may be null when not
        /// returned.
        /// </summary>
        public required string DnsHostName { get; init; }

        public string? ConfigurationNamingContext { get; init; }

        public string? SchemaNamingContext { get; init; }

        /// <summary>
        /// Raw functional level numbers as reported; zero when not populated.
        /// </summary>
        public int DomainFunctionality { get; init; }

        public int ForestFunctionality { get; init; }

        /// <summary>
        /// The DC is also a global catalog.
        /// </summary>
        public bool IsGlobalCatalogReady { get; init; }

        /// <summary>
        /// Defaults to an empty list, so absence of SASL data reads as no mechanisms rather than
        /// null.
        /// </summary>
        public IReadOnlyList<string> SupportedSaslMechanisms { get; init; } = Array.Empty<string>();
    }
}
