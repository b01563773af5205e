/*
 * Serves HTTP endpoints under /api/auth/tokens that list, mint and revoke API tokens kept in the
 * settings store. Listing and revoking cover only the caller's own tokens unless the caller holds
 * the Administrator role. Minting refuses callers who signed in with a token, narrows the
 * requested roles to those the caller holds, and extends them down the role ladder. It stores only
 * a hash of the secret and returns the plain secret once, in the response. Creating and revoking
 * each write an audit event.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using HybridAd.Web.Audit;
using HybridAd.Web.Settings;

namespace HybridAd.Web.Auth;

/// <summary>
/// Public view of a stored token with no secret or hash, which is what listing and creation return.
/// </summary>
public sealed record TokenDto(
    string Id,
    string Name,
    string Owner,
    IReadOnlyList<string> Roles,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? LastUsedAt);

/// <summary>
/// Secret is the full credential, "hyb_" + id + "_" + secret, and it appears only in the creation
/// response, since the store keeps just its hash.
/// </summary>
public sealed record CreatedTokenDto(TokenDto Token, string Secret);

/// <summary>
/// A token to mint: Roles are intersected with the caller's; ExpiresDays outside 1-3650, or null,
/// means it never expires.
/// </summary>
public sealed record NewTokenRequest(string Name, List<string> Roles, int? ExpiresDays);

public static class ApiTokenEndpoints
{
    // Administration happens through the web only — a token can never mint another
    // token.
    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/auth/tokens")
                       .RequireAuthorization();  // any role — you can manage your own

        group.MapGet("/", (HttpContext ctx, SettingsStore st) =>
        {
            // Administrators see every token, and everyone else sees only tokens whose Owner
            // matches their name, ignoring case.
            bool all = ctx.User.IsInRole("Administrator");
            string me = ctx.User.Identity!.Name!;
            return st.Current.ApiTokens
                .Where(t => all || t.Owner.Equals(me, StringComparison.OrdinalIgnoreCase))
                .Select(ToDto)
                .OrderByDescending(t => t.CreatedAt);
        });

        group.MapPost("/", (NewTokenRequest req, HttpContext ctx, SettingsStore st, AuditLog audit) =>
        {
            if (ctx.User.FindFirst("method")?.Value == "token")
                // Minting a token with a token would outlive the token being revoked.
                return Results.Problem("Tokens cannot create tokens. Sign in to the console.", statusCode: 403);

            if (string.IsNullOrWhiteSpace(req.Name) || req.Name.Length > 60)
                return Results.Problem("Give the token a short name.", statusCode: 400);

            var have = ctx.User.FindAll(ClaimTypes.Role).Select(c => c.Value).ToHashSet();
            // Requested roles the caller does not hold are dropped and duplicates are removed, so
            // a Reader asking for Operator and Reader gets just Reader.
            var roles = req.Roles.Where(have.Contains).Distinct().ToList();
            if (roles.Count == 0)
                return Results.Problem("Pick at least one role you hold.", statusCode: 400);

            // Grant the role ladder, not just one step of it.
            if (roles.Contains("Administrator")) roles = ["Administrator", "Operator", "Reader"];
            else if (roles.Contains("Operator")) roles = ["Operator", "Reader"];

            // 4 random bytes give an 8-character lowercase hex id.
            string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
            // 24 bytes encode to 32 Base64 characters with no padding, and swapping '+' and '/'
            // for '-' and '.' means '_' appears in the returned credential only as its two
            // separators.
            string secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
                                   .TrimEnd('=').Replace('+', '-').Replace('/', '.');

            var token = new AppSettings.ApiToken
            {
                Id = id, Name = req.Name.Trim(), Owner = ctx.User.Identity!.Name!,
                SecretHash = ApiTokenAuthenticationHandler.Hash(secret), Roles = roles,
                ExpiresAt = req.ExpiresDays is > 0 and <= 3650 ? DateTimeOffset.UtcNow.AddDays(req.ExpiresDays.Value) : null,
            };
            st.Update(s => s.ApiTokens.Add(token));
            audit.Event(token.Owner, ctx.User.FindFirst("method")?.Value ?? "-", ctx.User.FindFirst("sid")?.Value,
                        "token.created", "ok", id, token.Name + " roles=" + string.Join(",", roles));
            return Results.Ok(new CreatedTokenDto(ToDto(token), "hyb_" + id + "_" + secret));
        });

        group.MapDelete("/{id}", (string id, HttpContext ctx, SettingsStore st, AuditLog audit) =>
        {
            var t = st.Current.ApiTokens.FirstOrDefault(x => x.Id == id);
            if (t is null) return Results.NotFound();
            // Only the owner or an administrator may revoke a token.
            if (!ctx.User.IsInRole("Administrator") &&
                !t.Owner.Equals(ctx.User.Identity!.Name!, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            // Removes by the same exact Id match that the lookup above used.
            st.Update(s => s.ApiTokens.RemoveAll(x => x.Id == id));
            audit.Event(ctx.User.Identity!.Name!, ctx.User.FindFirst("method")?.Value ?? "-", ctx.User.FindFirst("sid")?.Value,
                        "token.revoked", "ok", id, t.Name);
            return Results.NoContent();
        });
    }

    private static TokenDto ToDto(AppSettings.ApiToken t) =>
        new(t.Id, t.Name, t.Owner, t.Roles, t.CreatedAt, t.ExpiresAt, t.LastUsedAt);
}
