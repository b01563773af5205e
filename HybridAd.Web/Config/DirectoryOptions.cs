namespace HybridAd.Web.Config;

using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Directory connection settings, bound from the "Directory" configuration section.
///
/// Secrets are env-overridable: HYBRIDAD_BIND_PASSWORD, and on macOS the Keychain via
/// HYBRIDAD_BIND_PASSWORD_KEYCHAIN (read through /usr/bin/security).
/// </summary>
public sealed class DirectoryOptions
{
    /// <summary>
    /// Configuration key under which this class binds, so keys read as Directory:Ldap:Host and so
    /// on.
    /// </summary>
    public const string Section = "Directory";

    public LdapSection Ldap { get; init; } = new();
    public CloudSection Cloud { get; init; } = new();

    public sealed class LdapSection
    {
        public string Host { get; init; } = "localhost";
        /// <summary>
        /// 636 with UseSsl true is LDAPS; switching UseSsl off without changing the port still
        /// targets 636.
        /// </summary>
        public int Port { get; init; } = 636;
        public bool UseSsl { get; init; } = true;
        public bool ValidateCertificate { get; init; } = true;
        public string? PinnedThumbprintSha256 { get; init; }
        public string? TrustedCertificatesDirectory { get; init; }
        public string? BaseDn { get; init; }
        public string? BindUser { get; init; }
        /// <summary>
        /// Number of entries requested per LDAP page on paged searches.
        /// </summary>
        public int PageSize { get; init; } = 500;
    }

    public sealed class CloudSection
    {
        /// <summary>
        /// Cloud values are all optional; which auth path applies depends on which of these are
        /// set.
        /// </summary>
        public string? TenantId { get; init; }
        public string? ClientId { get; init; }
        /// <summary>
        /// PEM certificate + key (cert-based app auth). Preferred over <see cref="JsonPath"/> for any
        /// real deployment.
        /// </summary>
        public string? CertificatePemPath { get; init; }
        /// <summary>
        /// Key for CertificatePemPath when the key is held in a separate PEM file.
        /// </summary>
        public string? CertificateKeyPath { get; init; }
        /// <summary>
        /// A certificate already loaded into a certificate store, by SHA-1 thumbprint (40 hex).
        /// </summary>
        public string? CertificateThumbprint { get; init; }
        /// <summary>
        /// A JSON service-account file — LEGACY and for development only. New deployments use
        /// certificate auth.
        /// </summary>
        public string? JsonPath { get; init; }
    }
}
