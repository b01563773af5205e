/*
 * Holds a summary of a stored certificate, plus a helper that reads the friendly name only on
 * Windows and returns an empty string elsewhere or when reading fails.
 */
using System.Security.Cryptography.X509Certificates;

namespace HybridAd.Web.Services;

public sealed record StoreCertificate(string Thumbprint, string Subject, string Issuer, DateTime NotAfter, string FriendlyName);

internal static class CertExtensions
{
    public static string FriendlyNameSafe(this X509Certificate2 c)
    {
        try { return OperatingSystem.IsWindows() ? c.FriendlyName : ""; }
        catch { return ""; }
    }
}
