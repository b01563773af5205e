namespace HybridAd.Web.Auth;

/// <summary>
/// Fields are nullable so model binding accepts missing values and the handler decides how to
/// reject them.
/// </summary>
public sealed record ThumbprintRequest(string? Thumbprint);

public sealed record SetupTokenRequest(string? Token);

public sealed record LocalAdminRequest(string? Username, string? Password);

/// <summary>
/// Connection details for testing a directory target, optionally with a test user's
/// credentials to try a sign-in against it.
/// </summary>
public sealed record DirectoryTestRequest(string? Host, int Port, bool UseSsl,
    bool ValidateCertificate, string? BaseDn, string? ServiceAccount, string? Password,
    bool IsDemo, string? TestUser = null, string? TestPassword = null);

/// <summary>
/// Connection details for a new directory target to add.
/// </summary>
public sealed record DirectoryAddRequest(string? DisplayName, string? Host, int Port, bool UseSsl,
    bool ValidateCertificate, string? BaseDn, string? ServiceAccount, string? Password);
