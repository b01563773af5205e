namespace HybridAd.Directory.Graph;

/// <summary>App registration and endpoints for the Microsoft Graph adapter (app-only, certificate credential).</summary>
public sealed class GraphOptions
{
    /// <summary>Microsoft's public hosts, used unless a setting points the console elsewhere.</summary>
    public const string DefaultGraphBaseUrl = "https://graph.microsoft.com/v1.0", DefaultLoginBaseUrl = "https://login.microsoftonline.com";

    public required string TenantId { get; init; }
    public required string ClientId { get; init; }
    /// <summary>PEM certificate of the app; the key comes from CertificateKeyPath, or from this file when that is null.</summary>
    public string? CertificatePemPath { get; init; }
    public string? CertificateKeyPath { get; init; }
    /// <summary>SHA-1 thumbprint of the app certificate in the CurrentUser or LocalMachine "My" store, used when no PEM path is set.</summary>
    public string? CertificateThumbprint { get; init; }
    public string GraphBaseUrl { get; init; } = DefaultGraphBaseUrl;
    /// <summary>Sign-in host the token request goes to: {LoginBaseUrl}/{TenantId}/oauth2/v2.0/token.</summary>
    public string LoginBaseUrl { get; init; } = DefaultLoginBaseUrl;
    /// <summary>$top for list calls; 999 is Graph's largest page for users, groups and members.</summary>
    public int PageSize { get; init; } = 999;
}
