using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using HybridAd.Web.Settings;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace HybridAd.Web.Auth;

/// <summary>
/// The "ApiToken" scheme: <c>Authorization: Bearer hyb_&lt;id&gt;_&lt;secret&gt;</c> signs in as the
/// token's owner with the token's roles. It carries no session id, so a token takes no seat and
/// cannot create tokens.
/// </summary>
public sealed class ApiTokenAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, SettingsStore settings)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    private const string Prefix = "hyb_";

    /// <summary>Only this hash of a token's secret is stored.</summary>
    public static string Hash(string secret) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret))).ToLowerInvariant();

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer " + Prefix, StringComparison.Ordinal))
            return Task.FromResult(AuthenticateResult.NoResult());

        // The secret never contains '_', so the first one after the prefix ends the id.
        var value = header["Bearer ".Length..].Trim()[Prefix.Length..];
        var split = value.IndexOf('_');
        if (split <= 0) return Task.FromResult(AuthenticateResult.Fail("Malformed API token."));
        var (id, secret) = (value[..split], value[(split + 1)..]);

        var token = settings.Current.ApiTokens.FirstOrDefault(t => t.Id == id);
        if (token is null || !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Hash(secret)), Encoding.ASCII.GetBytes(token.SecretHash)))
            return Task.FromResult(AuthenticateResult.Fail("Unknown API token."));
        if (token.ExpiresAt is { } exp && exp <= DateTimeOffset.UtcNow)
            return Task.FromResult(AuthenticateResult.Fail("The API token has expired."));

        // Saving settings rebuilds the directories, so the last use is written at most once a minute.
        if (token.LastUsedAt is null || token.LastUsedAt < DateTimeOffset.UtcNow.AddMinutes(-1))
            settings.Update(s => s.ApiTokens.First(t => t.Id == id).LastUsedAt = DateTimeOffset.UtcNow);

        var claims = new List<Claim> { new(ClaimTypes.Name, token.Owner), new(AuthEndpoints.MethodClaim, "token") };
        claims.AddRange(token.Roles.Select(r => new Claim(ClaimTypes.Role, r)));
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name, ClaimTypes.Name, ClaimTypes.Role));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name)));
    }
}
