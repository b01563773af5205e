/*
 * Immutable records carrying request and result data for tenant checks, role settings and
 * directory discovery; records compare by value, not by reference.
 */
using System.Collections.Generic;

namespace HybridAd.Web.Auth;

public sealed record TenantTestRequest(string TenantId, string ClientId, string CertificatePemPath, string CertificateKeyPath, string CertificateThumbprint);
public sealed record RolesRequest(List<string> Administrators, List<string> Operators, List<string> Readers, bool AllowLocal, bool AllowActiveDirectory, bool AllowEntra, string PublicBaseUrl);
/// <summary>
/// Facts defaults to null, so callers can leave it out when there are no extra details.
/// </summary>
public sealed record TestResult(bool Ok, string Message, Dictionary<string, string>? Facts = null);
public sealed record DiscoverResult(bool Found, string? Domain, string? Host, int Port, bool UseSsl, string Message);
