using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;

namespace EntraStandIn;

public sealed record RegisteredClient(ClientSeed Seed, X509Certificate2 Certificate);
public sealed record IssuedToken(string ClientId, DateTimeOffset Expires);

/// <summary>
/// Entra ID's client-credentials token endpoint (certificate assertions only) and the plain OpenID
/// Connect pieces the console's sign-in uses: discovery, keys and an authorize page that issues an
/// id_token by form_post for the user named in login_hint. There are no passwords: this is for tests.
/// </summary>
public sealed class IdentityEndpoints(string baseUrl, TenantDirectory directory,
    IReadOnlyDictionary<string, RegisteredClient> clients, RSA signingKey)
{
    private const string GraphResource = "https://graph.microsoft.com";
    private static readonly TimeSpan Skew = TimeSpan.FromSeconds(60);
    private readonly ConcurrentDictionary<string, IssuedToken> _tokens = new();
    private readonly string _kid = Jwt.B64(SHA256.HashData(signingKey.ExportParameters(false).Modulus!))[..22];
    private string Tid => directory.Tenant.Id;

    // The tenant may be named by id or by a verified domain, as Entra allows.
    private bool KnownTenant(string t) => t.Equals(Tid, StringComparison.OrdinalIgnoreCase) ||
        directory.Tenant.VerifiedDomains.Any(d => d.Name.Equals(t, StringComparison.OrdinalIgnoreCase));

    public void Map(WebApplication app)
    {
        app.MapPost("/{tenant}/oauth2/v2.0/token", Token);
        app.MapGet("/{tenant}/v2.0/.well-known/openid-configuration", (string tenant) => !KnownTenant(tenant)
            ? OAuthError(400, "invalid_tenant", $"AADSTS90002: Tenant '{tenant}' not found.")
            : Results.Json(new JsonObject
            {
                ["issuer"] = $"{baseUrl}/{Tid}/v2.0",
                ["authorization_endpoint"] = $"{baseUrl}/{Tid}/oauth2/v2.0/authorize",
                ["token_endpoint"] = $"{baseUrl}/{Tid}/oauth2/v2.0/token",
                ["jwks_uri"] = $"{baseUrl}/{Tid}/discovery/v2.0/keys",
                ["response_types_supported"] = new JsonArray("id_token"),
                ["response_modes_supported"] = new JsonArray("form_post"),
                ["subject_types_supported"] = new JsonArray("pairwise"),
                ["scopes_supported"] = new JsonArray("openid", "profile"),
                ["id_token_signing_alg_values_supported"] = new JsonArray("RS256"),
                ["token_endpoint_auth_methods_supported"] = new JsonArray("private_key_jwt"),
                ["grant_types_supported"] = new JsonArray("client_credentials", "implicit"),
                ["claims_supported"] = new JsonArray("iss", "aud", "sub", "oid", "tid", "nonce", "iat", "nbf", "exp",
                    "name", "preferred_username", "groups", "ver"),
            }));
        app.MapGet("/{tenant}/discovery/v2.0/keys", (string tenant) =>
        {
            var p = signingKey.ExportParameters(false);
            return !KnownTenant(tenant) ? OAuthError(400, "invalid_tenant", $"AADSTS90002: Tenant '{tenant}' not found.")
                : Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = _kid, n = Jwt.B64(p.Modulus!), e = Jwt.B64(p.Exponent!) } } });
        });
        app.MapGet("/{tenant}/oauth2/v2.0/authorize", Authorize);
    }

    /// <summary>Null when the bearer token is one we issued for Graph and still live, else why not.</summary>
    public string? CheckAccessToken(string token) =>
        !_tokens.TryGetValue(token, out var t) ? "Access token validation failure. Invalid audience or unknown token."
        : t.Expires <= DateTimeOffset.UtcNow ? "Lifetime validation failed, the token is expired."
        : null;

    private static IResult OAuthError(int status, string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: status);

    private async Task<IResult> Token(HttpContext c, string tenant)
    {
        if (!KnownTenant(tenant)) return OAuthError(400, "invalid_request", $"AADSTS90002: Tenant '{tenant}' not found.");
        if (!c.Request.HasFormContentType) return OAuthError(400, "invalid_request", "AADSTS900144: The request body must be application/x-www-form-urlencoded.");
        var f = await c.Request.ReadFormAsync();
        string clientId = f["client_id"].ToString(), scope = f["scope"].ToString();
        if (f["grant_type"] != "client_credentials")
            return OAuthError(400, "unsupported_grant_type", $"AADSTS70003: The grant type '{f["grant_type"]}' is not supported; only client_credentials is.");
        if (!clients.TryGetValue(clientId, out var client))
            return OAuthError(401, "invalid_client", $"AADSTS700016: Application with identifier '{clientId}' was not found in the directory '{directory.Tenant.DisplayName}'.");
        if (!scope.EndsWith("/.default", StringComparison.Ordinal))
            return OAuthError(400, "invalid_scope", $"AADSTS1002012: The provided value for scope '{scope}' is not valid. Client credential flows must have a scope value with /.default suffixed to the resource identifier.");
        if (!scope[..^"/.default".Length].TrimEnd('/').Equals(GraphResource, StringComparison.OrdinalIgnoreCase))
            return OAuthError(400, "invalid_resource", $"AADSTS500011: The resource principal named '{scope[..^"/.default".Length]}' was not found in the tenant; only Microsoft Graph is served here.");
        if (f["client_assertion_type"] != "urn:ietf:params:oauth:client-assertion-type:jwt-bearer" || string.IsNullOrEmpty(f["client_assertion"]))
            return OAuthError(400, "invalid_request", "AADSTS7000218: The request body must contain client_assertion with client_assertion_type urn:ietf:params:oauth:client-assertion-type:jwt-bearer.");

        var reason = CheckAssertion(f["client_assertion"].ToString(), client, tenant, c);
        if (reason is not null) return OAuthError(401, "invalid_client", reason);

        foreach (var (k, v) in _tokens) if (v.Expires <= DateTimeOffset.UtcNow) _tokens.TryRemove(k, out _);
        var token = Jwt.B64(RandomNumberGenerator.GetBytes(32));
        _tokens[token] = new IssuedToken(client.Seed.ClientId, DateTimeOffset.UtcNow.AddHours(1));
        c.Response.Headers.CacheControl = "no-store";
        return Results.Json(new { token_type = "Bearer", expires_in = 3600, ext_expires_in = 3600, access_token = token });
    }

    // Null when the assertion is good; else the reason, in Entra's words where it has some.
    private string? CheckAssertion(string assertion, RegisteredClient client, string tenant, HttpContext c)
    {
        JsonObject header, claims; byte[] signed, signature;
        try { (header, claims, signed, signature) = Jwt.Parse(assertion); }
        catch (FormatException e) { return $"AADSTS50027: JWT token is invalid or malformed ({e.Message})."; }

        if ((string?)header["alg"] != "RS256") return $"AADSTS5002738: Client assertion uses algorithm '{header["alg"]}'; only RS256 is accepted.";
        var cert = client.Certificate;
        // The certificate is picked by thumbprint, as Entra does; a header naming another one fails here.
        var x5t = (string?)header["x5t"];
        var x5tS256 = (string?)header["x5t#S256"];
        if (x5t is null && x5tS256 is null) return "AADSTS700027: Client assertion contains an invalid signature. [Reason - The header has neither x5t nor x5t#S256.]";
        if ((x5t is not null && x5t != Jwt.B64(cert.GetCertHash(HashAlgorithmName.SHA1))) ||
            (x5tS256 is not null && x5tS256 != Jwt.B64(cert.GetCertHash(HashAlgorithmName.SHA256))))
            return $"AADSTS700027: Client assertion contains an invalid signature. [Reason - The key was not found., Thumbprint of key used by client: '{x5t ?? x5tS256}']";
        using (var key = cert.GetRSAPublicKey())
            if (key is null || !Jwt.VerifyRs256(key, signed, signature))
                return "AADSTS700027: Client assertion contains an invalid signature. [Reason - The signature does not verify with the registered certificate's key.]";
        if (cert.NotAfter < DateTime.Now) return "AADSTS700027: Client assertion contains an invalid signature. [Reason - The registered certificate has expired.]";

        var id = client.Seed.ClientId;
        if (!id.Equals((string?)claims["iss"], StringComparison.OrdinalIgnoreCase) || !id.Equals((string?)claims["sub"], StringComparison.OrdinalIgnoreCase))
            return "AADSTS700021: Client assertion application identifier doesn't match 'client_id' parameter (iss and sub must both be the client id).";
        // The audience is this token endpoint, by tenant id or by the name the request used.
        var accepted = new[] { $"{baseUrl}/{Tid}/oauth2/v2.0/token", $"{baseUrl}/{tenant}/oauth2/v2.0/token", $"https://{c.Request.Host}{c.Request.Path}" };
        var aud = claims["aud"] is JsonArray arr ? arr.Select(a => (string?)a).ToList() : [(string?)claims["aud"]];
        if (!aud.Any(a => accepted.Contains(a, StringComparer.OrdinalIgnoreCase)))
            return $"AADSTS50013: Assertion audience claim does not match the required value. Expected '{accepted[0]}', got '{string.Join(",", aud)}'.";
        if (claims["jti"] is not JsonValue) return "AADSTS50027: JWT token is invalid or malformed (no jti claim).";
        long? Time(string n) => claims[n] is JsonValue v && v.TryGetValue<long>(out var t) ? t : null;
        var now = DateTimeOffset.UtcNow;
        if (Time("exp") is not { } exp) return "AADSTS50027: JWT token is invalid or malformed (no numeric exp claim).";
        var nbf = Time("nbf");
        if (DateTimeOffset.FromUnixTimeSeconds(exp) + Skew < now || (nbf is { } n && DateTimeOffset.FromUnixTimeSeconds(n) - Skew > now))
            return $"AADSTS700024: Client assertion is not within its valid time range. Current time: {now:u}, nbf: {(nbf is { } nb ? DateTimeOffset.FromUnixTimeSeconds(nb).ToString("u") : "-")}, exp: {DateTimeOffset.FromUnixTimeSeconds(exp):u}.";
        return null;
    }

    private IResult Authorize(HttpContext c, string tenant)
    {
        var q = c.Request.Query;
        string clientId = q["client_id"].ToString(), redirect = q["redirect_uri"].ToString(), hint = q["login_hint"].ToString().Trim();
        IResult Error(string message) => Html(400, "Sign-in failed", $"<p>{Enc(message)}</p>");

        if (!KnownTenant(tenant)) return Error($"AADSTS90002: Tenant '{tenant}' not found.");
        if (!clients.TryGetValue(clientId, out var client))
            return Error($"AADSTS700016: Application with identifier '{clientId}' was not found in the directory '{directory.Tenant.DisplayName}'.");
        // Without registered redirect URIs any http(s) URL is taken: the console's address varies by test.
        var uris = client.Seed.RedirectUris;
        if (!Uri.TryCreate(redirect, UriKind.Absolute, out var ru) || ru.Scheme is not ("https" or "http") ||
            (uris is { Count: > 0 } && !uris.Contains(redirect)))
            return Error($"AADSTS50011: The redirect URI '{redirect}' is not valid for application '{clientId}'.");
        if (q["response_type"] != "id_token") return Error($"AADSTS700054: response_type '{q["response_type"]}' is not supported here; only id_token is.");
        if (!string.IsNullOrEmpty(q["response_mode"]) && q["response_mode"] != "form_post")
            return Error($"AADSTS900352: response_mode '{q["response_mode"]}' is not supported here; only form_post is.");
        if (!q["scope"].ToString().Split(' ').Contains("openid")) return Error("AADSTS900144: The scope must include 'openid'.");
        if (string.IsNullOrEmpty(q["nonce"])) return Error("AADSTS900144: The request must contain a nonce for response_type id_token.");

        if (hint.Length == 0)
        {
            // Ask for the account name, then come back here with login_hint and everything else as it was.
            var hidden = string.Concat(q.Where(kv => kv.Key != "login_hint")
                .Select(kv => $"<input type=\"hidden\" name=\"{Enc(kv.Key)}\" value=\"{Enc(kv.Value.ToString())}\">"));
            return Html(200, "Sign in", $"<form method=\"get\" action=\"{Enc(c.Request.Path)}\">{hidden}" +
                "<label>Account (user principal name) <input name=\"login_hint\" autofocus></label> <button type=\"submit\">Sign in</button></form>");
        }
        var user = directory.FindUserByUpn(hint);
        if (user is null) return Error($"AADSTS50034: The user account {hint} does not exist in the {directory.Tenant.DisplayName} directory.");
        if (user.Props["accountEnabled"]?.GetValue<bool>() != true) return Error($"AADSTS50057: The user account {hint} is disabled.");

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var oid = user.Id;
        var claims = new JsonObject
        {
            ["aud"] = client.Seed.ClientId, ["iss"] = $"{baseUrl}/{Tid}/v2.0", ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600,
            ["name"] = (string?)user.Props["displayName"], ["nonce"] = q["nonce"].ToString(), ["oid"] = oid,
            ["preferred_username"] = (string?)user.Props["userPrincipalName"],
            // sub is pairwise, per user and application, like Entra's.
            ["sub"] = Jwt.B64(SHA256.HashData(Encoding.UTF8.GetBytes($"{oid}:{client.Seed.ClientId}"))),
            ["tid"] = Tid, ["ver"] = "2.0",
            ["groups"] = new JsonArray(directory.TransitiveGroupIds(oid).Select(g => (JsonNode)g).ToArray()),
        };
        var idToken = Jwt.Sign(signingKey, new JsonObject { ["typ"] = "JWT", ["alg"] = "RS256", ["kid"] = _kid }, claims);
        var fields = $"<input type=\"hidden\" name=\"id_token\" value=\"{Enc(idToken)}\">" +
            (q.ContainsKey("state") ? $"<input type=\"hidden\" name=\"state\" value=\"{Enc(q["state"].ToString())}\">" : "");
        return Html(200, "Signing in", $"<form method=\"post\" action=\"{Enc(redirect)}\">{fields}" +
            "<noscript><button type=\"submit\">Continue</button></noscript></form><script>document.forms[0].submit()</script>");
    }

    private static string Enc(string? s) => HtmlEncoder.Default.Encode(s ?? "");

    private static IResult Html(int status, string title, string body)
    {
        var page = $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>";
        return Results.Text(page, "text/html; charset=utf-8", Encoding.UTF8, status);
    }
}
