using System;
using System.Collections.Generic;

namespace HybridAd.Web.Settings;

/// <summary>
/// Everything operator-configurable, in one document a packager ships as a
/// default. Secrets saved through the UI are DataProtection-wrapped; a value
/// written with a plain editor is used as written.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Defaults to 1 when a document omits the field.
    /// </summary>
    public int Version { get; set; } = 1;
    public bool IsConfigured { get; set; }
    public DateTimeOffset? ConfiguredAt { get; set; }

    public List<LocalAdmin> LocalAdmins { get; set; } = [];

    public List<DirectoryTarget> Directories { get; set; } = [];

    public List<TenantTarget> Tenants { get; set; } = [];

    public SignInSettings SignIn { get; set; } = new();
    public RoleMappings Roles { get; set; } = new();
    public ListenerSettings Listener { get; set; } = new();
    public AuditSettings Audit { get; set; } = new();

    /// <summary>
    /// API keys for third-party integrations, kept as a secret hash.
    /// </summary>
    public List<ApiToken> ApiTokens { get; set; } = [];

    public sealed class ApiToken
    {
        public required string Id { get; set; }
        public required string Name { get; set; }
        public required string Owner { get; set; }
        public required string SecretHash { get; set; }

        /// <summary>Roles held by every consumer authenticated with this token. May be empty.</summary>
        public List<string> Roles { get; set; } = [];
        /// <summary>
        /// The initializer only covers new objects; a token read from settings.json keeps its
        /// stored CreatedAt because the setter overwrites the default.
        /// </summary>
        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
        public DateTimeOffset? ExpiresAt { get; set; }
        public DateTimeOffset? LastUsedAt { get; set; }
    }

    public sealed class LocalAdmin
    {
        public required string Username { get; set; }
        public required string PasswordHash { get; set; }
        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    }

    public sealed class DirectoryTarget
    {
        /// <summary>
        /// The first 8 hex characters of a fresh GUID, for example "3f2a9c1b". A target read from
        /// disk keeps its stored Id because the setter overwrites this default.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
        public string DisplayName { get; set; } = "";
        public string Host { get; set; } = "";
        /// <summary>
        /// 636 is the LDAPS port, matching UseSsl defaulting to true.
        /// </summary>
        public int Port { get; set; } = 636;
        public bool UseSsl { get; set; } = true;
        public bool ValidateCertificate { get; set; } = true;

        /// <summary>SHA-256 of the DER the server must present: the pin.</summary>
        public string? PinnedThumbprintSha256 { get; set; }

        /// <summary>Optional directory of root certificates
        /// the chain validator considers beyond the machine store.</summary>
        public string? TrustedCertificatesDirectory { get; set; }

        /// <summary>Optional search base.</summary>
        public string? BaseDn { get; set; }

        /// <summary>Bind as this account instead of the host's own
        /// credential. <c>user@domain</c> or a DN.</summary>
        public string? ServiceAccount { get; set; }
        /// <summary>
        /// May hold a "dp:"-prefixed protected value or plaintext; read it through
        /// SettingsStore.Unprotect.
        /// </summary>
        public string? ServiceAccountPassword { get; set; }

        public bool IsDemo { get; set; }
    }

    public sealed class TenantTarget
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
        public string DisplayName { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string ClientId { get; set; } = "";
        public string? CertificatePemPath { get; set; }
        public string? CertificateKeyPath { get; set; }
        public string? CertificateThumbprint { get; set; }
    }

    public sealed class SignInSettings
    {
        public bool AllowLocal { get; set; } = true;
        public bool AllowActiveDirectory { get; set; } = true;
        public bool AllowEntra { get; set; }
        /// <summary>
        /// Defaults to 8 hours.
        /// </summary>
        public int SessionHours { get; set; } = 8;

        /// <summary>
        /// Browser-facing origin.
        /// </summary>
        public string? PublicBaseUrl { get; set; }
    }

    public sealed class RoleMappings
    {
        public List<string> Administrators { get; set; } = [];
        public List<string> Operators { get; set; } = [];
        public List<string> Readers { get; set; } = [];
    }

    public sealed class ListenerSettings
    {
        public int Port { get; set; } = 5080;
        public bool AllInterfaces { get; set; }
        public string? CertificatePemPath { get; set; }
        public string? CertificateKeyPath { get; set; }
        public string? CertificatePfxPath { get; set; }
        /// <summary>
        /// Like ServiceAccountPassword, this may be "dp:"-prefixed or plaintext.
        /// </summary>
        public string? CertificatePfxPassword { get; set; }
        public string? CertificateThumbprint { get; set; }

        /// <summary>Serve plain HTTP instead of HTTPS.
        /// When true, <see cref="Https"/> is false.</summary>
        public bool PlainHttp { get; set; }

        /// <summary>Convenience inverse of <see cref="PlainHttp"/>. Default listener is HTTPS.</summary>
        public bool Https => !PlainHttp;
    }

    public sealed class AuditSettings
    {
        /// <summary>
        /// Defaults to 365 days.
        /// </summary>
        public int RetentionDays { get; set; } = 365;
        public bool LogReads { get; set; } = true;
    }
}
