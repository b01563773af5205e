using System.Security.Cryptography;
using System.Text.Json;

namespace HybridAd.Core.Licensing;

/// <summary>
/// Signs and verifies licence keys. A key is the licence document and an ECDSA signature over it, in the
/// compact "document.signature" form, both base64url, the document JSON.
/// </summary>
public static class LicenseCodec
{
    /// <summary>How long writes keep working after a key expires, so an engineer whose renewal is still
    /// pending is not left read-only. Reads never stop.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromDays(30);

    /// <summary>
    /// Null members are left out when signing, so an absent binding stays absent and reads back as
    /// null rather than as a JSON null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The caller keeps ownership of the key; it is not disposed here.
    /// </summary>
    public static string Sign(License license, ECDsa privateKey)
    {
        // The signature is over the exact bytes that go in the key, so verification never re-serialises.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(license, Json);
        // Fixed-field format gives r and s at the curve's fixed width, and Verify must use the
        // same format or every key fails.
        var signature = privateKey.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return B64(bytes) + "." + B64(signature);
    }

    /// <summary>Returns the licence, or null with <paramref name="reason"/> saying why it was refused.</summary>
    public static License? Verify(string key, ECDsa publicKey, out string reason)
    {
        // Cleared so a successful verify leaves no stale reason for the caller.
        reason = "";
        // Exactly two parts are required, so a key holding a second dot or none is refused before
        // any decoding.
        var parts = key.Trim().Split('.');
        if (parts.Length != 2) { reason = "The key is not in the expected format."; return null; }

        // Both parts are decoded before any check, so a bad signature part is reported as a format
        // problem, not a mismatch.
        byte[] bytes, signature;
        try { bytes = UnB64(parts[0]); signature = UnB64(parts[1]); }
        catch { reason = "The key is not in the expected format."; return null; }

        // The signature is checked on the raw document bytes before they are parsed, so unsigned
        // content is never deserialised.
        if (!publicKey.VerifyData(bytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        { reason = "The signature does not match. The key may have been altered or issued for a different product."; return null; }

        // A document that is literally "null" deserialises to null and is turned into the same
        // refusal as malformed JSON.
        try { return JsonSerializer.Deserialize<License>(bytes, Json) ?? throw new JsonException(); }
        catch (JsonException) { reason = "The key's contents could not be read."; return null; }
    }

    /// <summary>
    /// Order matters: bindings, then missing key, then expiry, then limits. An expired key that is
    /// also over limit reports expiry.
    /// </summary>
    public static LicenseState Evaluate(License? license, string? failure, int domainsInUse, int tenantsInUse,
        DateTimeOffset? now = null,
        string? installationId = null,
        IReadOnlyCollection<string>? domainSids = null)
    {
        // Callers pass now to test grace arithmetic against a fixed time.
        var at = now ?? DateTimeOffset.UtcNow;
        // A key bound to another installation is no key at all, however valid its signature. Checked before
        // everything, including no key, so that moving it between servers cannot turn it back on.
        if (license is not null && !BoundTo(license, installationId))
            return new LicenseState(License.Free, LicenseStatus.Invalid, InstallationMismatch(license, installationId), domainsInUse, tenantsInUse);
        // An unverifiable domain list, null or empty, lets a domain-bound key through; only a
        // reported list without its SID refuses it.
        if (license is not null && !BoundToDomain(license, domainSids))
            return new LicenseState(License.Free, LicenseStatus.Invalid, DomainMismatch(license, domainSids), domainsInUse, tenantsInUse);
        // A failure reason with no licence marks the state Invalid, which still runs the free
        // edition.
        if (license is null)
            return new LicenseState(License.Free,
                failure is null ? LicenseStatus.None : LicenseStatus.Invalid,
                failure ?? "No licence installed. Running the free read-only edition.", domainsInUse, tenantsInUse);

        // Expiry is strict, so a key is still Valid at the exact expiry instant.
        if (license.ExpiresAt is { } exp && exp < at)
        {
            // Grace includes its last instant. Expired on the 1st at noon, checked on the 15th at
            // noon: 16 days left, shown as 17 since the day count rounds down and adds one.
            if (exp + Grace >= at)
                return new LicenseState(license, LicenseStatus.Expiring,
                    $"Licence expired on {exp:d}. Writes continue for {(int)(exp + Grace - at).TotalDays + 1} more day(s) of grace.",
                    domainsInUse, tenantsInUse);
            return new LicenseState(license, LicenseStatus.Expired,
                $"Licence expired on {exp:d}. The console is read-only until a new key is installed.", domainsInUse, tenantsInUse);
        }
        // Only domains and tenants are enforced here; seats are exposed but not compared.
        if (domainsInUse > license.Domains || tenantsInUse > license.Tenants)
            return new LicenseState(license, LicenseStatus.OverLimit,
                $"This licence covers {license.Domains} domain(s) and {license.Tenants} tenant(s); {domainsInUse} and {tenantsInUse} are configured. Writes are disabled until the licence is upgraded.",
                domainsInUse, tenantsInUse);

        // Valid with writes still depends on the key listing "writes".
        return new LicenseState(license, LicenseStatus.Valid,
            license.ExpiresAt is { } e ? $"{license.Edition} edition, licensed to {license.Customer}, valid until {e:d}." : $"{license.Edition} edition, licensed to {license.Customer}.",
            domainsInUse, tenantsInUse);
    }

    /// <summary>
    /// Whether a key may run here, given the installation identified as running it. A key issued for no
    /// installation runs anywhere; a bound key runs only where it was bound. Compared without case.
    /// </summary>
    public static bool BoundTo(License license, string? installationId)
        => license.InstallationId is null
        || string.Equals(license.InstallationId, installationId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a key may run for the domains reported. A key issued for no domain, or checked where no
    /// domain is reported, runs anywhere; a bound key runs only where its domain is among those reported.
    /// </summary>
    public static bool BoundToDomain(License license, IReadOnlyCollection<string>? domainSids)
        => license.DomainSid is null
        || domainSids is null
        || domainSids.Count == 0
        || domainSids.Contains(license.DomainSid, StringComparer.OrdinalIgnoreCase);

    /// <summary>The message shown when the key is bound to another domain.</summary>
    public static string DomainMismatch(License license, IReadOnlyCollection<string>? domainSids)
        => $"This licence key was issued for the Active Directory domain with SID {license.DomainSid}, which this console does not manage ({string.Join(", ", domainSids ?? [])}). Contact the vendor with this console's Installation ID and Domain SID.";

    /// <summary>
    /// Whether a key may be installed over what is installed.
    ///
    /// An upgrade key names the licence it upgrades, and installing it over any other licence is refused.
    /// Beyond that, replacing a current licence with one that expires sooner and covers no more is refused
    /// too. Extending a term over the same entitlements is not a downgrade and is allowed.
    ///
    /// Returns the reason, or null to allow it.
    /// </summary>
    public static string? ReplacementProblem(License? current, License incoming)
    {
        // Any key naming an upgrade target must find that target or a prior upgrade of it
        // installed.
        if (incoming.Upgrades is { } target)
        {
            if (current is null)
                return $"This is an upgrade key for licence {target}, but no licence is installed here. Install licence {target} first, then this key.";
            // Matching current.Upgrades lets a second upgrade of the same licence replace the
            // first.
            if (!string.Equals(current.Id, target, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(current.Upgrades, target, StringComparison.OrdinalIgnoreCase))
                return $"This upgrade key was issued for licence {target}, but licence {current.Id} is installed here, so it is not the upgrade for this licence. Check you have the right key, or contact the vendor.";
        }

        // Reinstalling the same Id is always allowed, even with an earlier expiry.
        if (current is null || string.Equals(current.Id, incoming.Id, StringComparison.OrdinalIgnoreCase))
            return null;
        // If either key never expires, it is never judged older.
        bool older = incoming.ExpiresAt is { } a && current.ExpiresAt is { } b && a < b;
        // Equal on every count counts as narrower, so a straight swap to an earlier expiry is
        // refused.
        bool narrower = incoming.Seats <= current.Seats && incoming.Domains <= current.Domains && incoming.Tenants <= current.Tenants;
        // Either a later term or any larger limit is enough to allow it.
        if (!(older && narrower)) return null;
        return $"That key ({incoming.Id}, expires {incoming.ExpiresAt:d}, {incoming.Seats} seats, {incoming.Domains} domain(s)) is older than the installed licence ({current.Id}, expires {current.ExpiresAt:d}, {current.Seats} seats, {current.Domains} domain(s)) and adds nothing. It was not installed. Remove the current licence first if you really mean to go back to it.";
    }

    /// <summary>The message shown when the key is bound to another installation.</summary>
    public static string InstallationMismatch(License license, string? installationId)
        => $"This licence key was issued for installation {license.InstallationId} but this server is {installationId ?? "unknown"}. Keys work on one installation only; contact the vendor with this server's installation ID to move the licence.";

    /// <summary>
    /// The returned instance belongs to the caller to dispose.
    /// </summary>
    public static ECDsa ImportPublicKey(string pem)
    {
        var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(pem);
        return ecdsa;
    }

    /// <summary>
    /// Same import as the public key; which kind it holds depends on the PEM given.
    /// </summary>
    public static ECDsa ImportPrivateKey(string pem)
    {
        var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(pem);
        return ecdsa;
    }

    /// <summary>
    /// Base64url without padding, so keys survive being pasted into URLs and text fields.
    /// </summary>
    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Padding is restored from the length, e.g. 22 characters gets 2 "=" to make 24. A length of 1
    /// mod 4 cannot decode and throws, which Verify reports as format.
    /// </summary>
    private static byte[] UnB64(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
}
