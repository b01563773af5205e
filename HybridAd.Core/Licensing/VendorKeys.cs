namespace HybridAd.Core.Licensing;

/// <summary>Well-known vendor keys shipped in every build, so any signature verifies
/// against the shipping public key (D159). Tests sign with per-test keys.</summary>
public static class VendorKeys
{
    /// <summary>The vendor's ECDSA P-256 public key (SPKI PEM) — the build-time
    /// counterpart of the vendor's private signing key.
    /// A licence signed with any other key fails verification on every build.</summary>
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEtvcunZN0fYP7aFgMHLMx/U68Vcar\npdM92Z5dVsr7DabmwZa8DaNs5WkH+UktwL9yYET8lUI1Kosoz+Yc6jHAxA==\n-----END PUBLIC KEY-----";
}

/// <summary>The effective licence status, as the dialogs present it (D088).</summary>
public enum LicenseStatus
{
    /// <summary>Valid and within any term.</summary>
    Valid,
    /// <summary>Past the term but within the patch grace window — patches still install.</summary>
    Expiring,
    /// <summary>Past the patch-grace window — the last Valid build's snapshot runs.</summary>
    Expired,
    /// <summary>Not licenceable as signed: a bad signature, wrong scope, or malformed.</summary>
    Invalid,
    /// <summary>The holding's instances exceed the licence's seats; rejections name this, not generic expiry (D155).</summary>
    OverLimit,
    /// <summary>No licence document — the evaluation applies.</summary>
    None
}
