namespace HybridAd.Directory.Ldap;

/// <summary>Connection + authentication settings for the on-prem LDAPS adapter.</summary>
public sealed class LdapOptions
{
    /// <summary>DC host(s) or IP(s).</summary>
    public required string Host { get; init; }
    /// <summary>LDAPS port (636 by default).</summary>
    public int Port { get; init; } = 636;
    /// <summary>Default base DN to search inside. When null it is resolved from the rootDSE's <c>defaultNamingContext</c>.</summary>
    public string? BaseDn { get; init; }
    /// <summary>Service-account bind DN.</summary>
    public string? BindUser { get; init; }
    public string? BindPassword { get; init; }
    /// <summary>
    /// On by default to match the default Port 636. Turning it off without changing Port leaves the
    /// two mismatched.
    /// </summary>
    public bool UseSsl { get; init; } = true;
    /// <summary>Validate the DC cert.</summary>
    public bool ValidateCertificate { get; init; } = true;
    /// <summary>Optional pinned certificate thumbprint (SHA-256 hex).</summary>
    public string? PinnedThumbprintSha256 { get; init; }
    /// <summary>Directory holding additional trusted CA certificates.</summary>
    public string? TrustedCertificatesDirectory { get; init; }
    /// <summary>
    /// Entries requested per page in paged searches. One SID chunk or query can still span several
    /// pages.
    /// </summary>
    public int PageSize { get; init; } = 500;
    /// <summary>Per-operation timeout.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);
}
