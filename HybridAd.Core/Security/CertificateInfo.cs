/*
 * Turns DER-encoded certificate bytes into a flat CertificateInfo record for a detail view.
 * TryParse loads the certificate and walks its extensions once to collect purposes, subject
 * alternative names and a template label. It then fills the record, using Simplify for one-line
 * names, the Eku table for purpose labels and DecodeBmp for the template name. A certificate that
 * fails to load yields null rather than an exception.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace HybridAd.Core.Security;

/// <summary>
/// Everything a certificate detail view needs, in one object,
/// no OID arithmetic at the call site.
/// </summary>
public sealed record CertificateInfo(
    string Subject,
    string Issuer,
    string SubjectName,
    string IssuerName,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    string Thumbprint,
    string SerialNumber,
    IReadOnlyList<string> Purposes,
    IReadOnlyList<string> SubjectAlternativeNames,
    string? Template,
    bool IsExpired)
{
    /// <summary>
    /// Returns null when the loader throws CryptographicException; other exceptions propagate. The
    /// validity times are stored in UTC, while IsExpired compares NotAfter with the local clock.
    /// </summary>
    public static CertificateInfo? TryParse(byte[] der)
    {
        try
        {
            // The using declaration disposes the certificate when the try block ends, which is
            // after every value has been copied into strings and lists.
            using var cert = X509CertificateLoader.LoadCertificate(der);
            var purposes = new List<string>(4);
            string? template = null;
            var sans = new List<string>(4);

            foreach (var ext in cert.Extensions)
            {
                switch (ext)
                {
                    case X509EnhancedKeyUsageExtension eku:
                        // A known OID gets the table's label; otherwise the friendly name, then
                        // the raw OID, then "?" is shown. A null OID value looks up the empty key,
                        // which the table lacks, so it falls back too.
                        foreach (var o in eku.EnhancedKeyUsages)
                            purposes.Add(Eku.GetValueOrDefault(o.Value ?? "",
                                o.FriendlyName ?? o.Value ?? "?"));
                        break;
                    case X509SubjectAlternativeNameExtension sanExt:
                        // Only DNS names and IP addresses are collected, with "DNS:" and "IP:"
                        // prefixes; other name kinds are dropped.
                        sans.AddRange(sanExt.EnumerateDnsNames().Select(d => "DNS:" + d));
                        sans.AddRange(sanExt.EnumerateIPAddresses()
                                           .Select(ip => "IP:" + ip));
                        break;
                    default:
                        // A decodable 20.2 extension sets the label even over a V2 label set
                        // earlier, and the 21.7 branch fills only an unset template, so the
                        // decoded name wins in either order. The V2 label holds at most the first
                        // 8 raw bytes as 16 hex characters: 30 bytes give 60 hex characters cut to
                        // 16, and 3 bytes give all 6.
                        if (ext.Oid?.Value == "1.3.6.1.4.1.311.20.2")
                            template = DecodeBmp(ext.RawData);
                        else if (ext.Oid?.Value == "1.3.6.1.4.1.311.21.7" && template is null)
                            // V2 template: the BMP name extension may be absent;
                            // the start of the raw template extension identifies it.
                            template = "(V2 template "
                                     + Convert.ToHexString(ext.RawData)[..Math.Min(16, ext.RawData.Length * 2)] + "…)";
                        break;
                }
            }
            // An empty list, from a missing or empty usage extension, is shown as "All application
            // policies".
            if (purposes.Count == 0)
                purposes.Add("All application policies");

            return new CertificateInfo(
                Simplify(cert.SubjectName), Simplify(cert.IssuerName),
                cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
                cert.GetNameInfo(X509NameType.SimpleName, forIssuer: true),
                cert.NotBefore.ToUniversalTime(), cert.NotAfter.ToUniversalTime(),
                cert.Thumbprint!, cert.SerialNumber!,
                purposes, sans, template, cert.NotAfter < DateTime.Now);
        }
        catch (CryptographicException) { return null; }
    }

    /// <summary>
    /// Render the distinguished name on a single line.
    /// </summary>
    private static string Simplify(X500DistinguishedName n) =>
        n.Format(multiLine: false);

    /// <summary>
    /// Keys are exact dotted OID strings; an OID not listed falls back to the name chosen in
    /// TryParse.
    /// </summary>
    private static readonly Dictionary<string, string> Eku = new()
    {
        ["1.3.6.1.5.5.7.3.1"] = "Server Authentication",
        ["1.3.6.1.5.5.7.3.2"] = "Client Authentication",
        ["1.3.6.1.5.5.7.3.3"] = "Code Signing",
        ["1.3.6.1.5.5.7.3.4"] = "Secure Email",
        ["1.3.6.1.5.5.7.3.8"] = "Time Stamping",
        ["1.3.6.1.5.5.7.3.9"] = "OCSP Signing",
        ["1.3.6.1.4.1.311.20.2.2"] = "Smart Card Logon",
        ["1.3.6.1.4.1.311.10.3.4"] = "Encrypting File System",
        ["1.3.6.1.4.1.311.10.3.12"] = "Document Signing",
        ["1.3.6.1.4.1.311.20.2.1"] = "Certificate Request Agent",
        ["1.3.6.1.4.1.311.10.3.1"] = "Microsoft Trust List Signing",
        ["1.3.6.1.4.1.311.21.5"] = "Private Key Archival",
        ["1.3.6.1.4.1.311.10.3.13"] = "Lifetime Signing",
        ["2.5.29.37.0"] = "Any Purpose",
        ["1.3.6.1.5.2.3.5"] = "KDC Authentication",
    };

    /// <summary>
    /// Expects a BMP string tag byte, then a single length byte, then UTF-16 big-endian text. Input
    /// shorter than 2 bytes, any other tag, or any exception gives null, so no template is shown.
    /// For example, 1E 06 followed by 6 bytes decodes 3 characters.
    /// </summary>
    private static string? DecodeBmp(byte[] raw)
    {
        // DirectoryString: tag(0x1E BMP) len octets UTF-16BE.
        try
        {
            if (raw.Length < 2 || raw[0] != 0x1E) return null;
            var n = raw[1];
            // The length is clipped to the bytes actually present: a declared 10 with only 6 bytes
            // after the header decodes 6.
            return Encoding.BigEndianUnicode.GetString(raw, 2, Math.Min(n, raw.Length - 2));
        }
        catch { return null; }
    }
}
