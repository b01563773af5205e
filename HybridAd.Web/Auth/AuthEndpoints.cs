/*
 * Maps the /api/auth endpoints that report the current session, list and end live sessions, sign
 * users in by a local account, Active Directory or Entra ID, and sign them out. Local and AD
 * sign-ins go through SignInAsync, which first calls SeatGate to refuse a new seat-counting
 * session when the licence is full. It then registers the session in SessionRegistry and issues a
 * cookie carrying the name, method, session id and role claims. Entra repeats the same gate,
 * registration and claims inside the OpenID Connect token-validated callback. The session id claim
 * is the key shared by the registry, the credential store and the domain store.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using HybridAd.Core.Fakes;
using HybridAd.Web.Audit;
using HybridAd.Web.Services;
using HybridAd.Web.Settings;

namespace HybridAd.Web.Auth;

public static class AuthEndpoints
{
    public static void Map(WebApplication app)
    {
        var auth = app.MapGroup("/api/auth");

        // Open to anonymous callers. It reports whether anyone is signed in, which sign-in methods
        // the page should offer and the licence state. Each method is offered only when it is both
        // allowed and has something behind it: AllowLocal with no local admins yields false, and a
        // list holding only demo directories yields false for AD.
        auth.MapGet("/me", async (HttpContext ctx, SettingsStore settings, IConfiguration config, LicenseService lic, DirectoryHub hub, SessionCredentialStore creds) =>
        {
            var s = settings.Current;
            var user = ctx.User;
            // The SPA's session probe is cookie-authed, so a bearer client lands
            // here unauthenticated. Accept a valid token here too.
            if (user.Identity?.IsAuthenticated != true)
            {
                // Tried only when the cookie did not authenticate, so a cookie session wins over
                // any token sent alongside it.
                var byToken = await ctx.AuthenticateAsync("ApiToken");
                if (byToken.Succeeded) user = byToken.Principal;
            }
            // Credentials is decided in order: demo directory first, then a stored credential for
            // an AD session, then the service account. A stored credential past its expiry reads
            // as absent, because Get drops it.
            return new MeDto(
                Authenticated: user.Identity?.IsAuthenticated == true,
                User: user.Identity?.Name,
                Method: user.FindFirst(MethodClaim)?.Value,
                Roles: user.FindAll(ClaimTypes.Role).Select(c => c.Value).ToList(),
                NeedsSetup: !s.IsConfigured,
                SignIn: new SignInOptionsDto(
                    s.SignIn.AllowLocal && s.LocalAdmins.Count > 0,
                    s.SignIn.AllowActiveDirectory && s.Directories.Any(d => !d.IsDemo),
                    s.SignIn.AllowEntra && s.Tenants.Count > 0,
                    s.Directories.FirstOrDefault()?.DisplayName,
                    s.Tenants.FirstOrDefault()?.DisplayName),
                License: new LicenseSummaryDto(lic.State.Status.ToString(), lic.State.License.Edition, lic.State.WritesAllowed, lic.State.Message, lic.State.Seats, lic.State.License.Tools, lic.State.IsFree, lic.State.ListCap, lic.State.License.ExpiresAt),
                // Whose account do directory calls run as. "demo" = the seeded
                // dataset, so it needs no account at all.
                Credentials: hub.OnPrem is HybridAd.Core.Fakes.DemoOnPremDirectory ? "demo"
                    : user.FindFirst(MethodClaim)?.Value == "ad" && creds.Get(user.FindFirst(SessionIdClaim)?.Value) is not null ? "user"
                    : hub.HasServiceAccount ? "service" : "none",
                // Where help links go, read from configuration.
                new ProductDto(
                    Product.Name, Product.Company, Product.Version,
                    SupportEmail: config["Product:SupportEmail"] ?? "",
                    SupportNote:  config["Product:SupportNote"]  ?? "",
                    OrderUrl:     config["Product:OrderUrl"]      ?? ""));
        });

        // Live sessions, distinct from the audit log: this is *now*. Admin-only
        // because it names people. `seats`/`seatsInUse` let the page show "2 of 5"
        // against the licence rather than just listing names.
        auth.MapGet("/sessions", (HttpContext ctx, SessionRegistry reg, LicenseService lic) =>
        {
            // Compared with each session's Sid to flag the caller's own row.
            var me = ctx.User.FindFirst(SessionIdClaim)?.Value;
            return new
            {
                seats = lic.State.Seats,
                seatsInUse = reg.SeatsInUse,
                sessions = reg.Live().Select(s => new SessionDto(
                    s.Sid, s.Sid == me, s.User, s.Method, s.SignedIn, s.LastSeen, s.Expires, s.Ip,
                    SessionRegistry.CountsTowardSeats(s.Method))).ToList()
            };
        }).RequireAuthorization("Admin");

        // End someone's session.
        auth.MapDelete("/sessions/{sid}", (string sid, HttpContext ctx, SessionRegistry reg, SessionCredentialStore creds, AuditLog audit) =>
        {
            // Looked up among live sessions first, so an unknown or already-ended sid answers 404.
            // The stored credential is removed along with the registry entry, so the ended
            // session's directory password is dropped.
            var s = reg.Live().FirstOrDefault(x => x.Sid == sid);
            if (s is null) return Results.NotFound();
            reg.Remove(sid);
            creds.Remove(sid);
            audit.Event(ctx.User.Identity?.Name ?? "?", ctx.User.FindFirst(MethodClaim)?.Value ?? "-", ctx.User.FindFirst(SessionIdClaim)?.Value,
                "session.disconnect", "ok", s.User, $"sid={sid[..8]} method={s.Method}", ctx.Connection.RemoteIpAddress?.ToString());
            return Results.NoContent();
        }).RequireAuthorization("Admin");

        // Local break-glass account, with a hashed password held in settings,
        // so there is always a way in when the directory is down.
        auth.MapPost("/local", async (LocalSignInRequest req, HttpContext ctx, SettingsStore settings, AuditLog audit, DirectoryHub hub) =>
        {
            var s = settings.Current;
            var ip = ctx.Connection.RemoteIpAddress?.ToString();

            // Username matching ignores case. With local sign-in disabled, acct stays null, so the
            // request fails exactly like a wrong password.
            var acct = s.SignIn.AllowLocal
                ? s.LocalAdmins.FirstOrDefault(a => a.Username.Equals(req.Username, StringComparison.OrdinalIgnoreCase))
                : null;

            var hasher = new PasswordHasher<string>();
            // Any result but Failed counts, so a hash that verifies but needs rehashing still lets
            // the user in.
            var ok = acct is not null && hasher.VerifyHashedPassword(req.Username, acct.PasswordHash, req.Password) != PasswordVerificationResult.Failed;

            if (!ok)
            {
                // Slow down guessing; a 200-500 ms stall is invisible to a person
                // and expensive for a script.
                await Task.Delay(Random.Shared.Next(200, 500));
                audit.Event(req.Username, "local", null, "signin.failed", "denied", null, null, ip);
                return Results.Problem("The user name or password is incorrect.", statusCode: 401);
            }

            // Against the demo directory a local account gets every role; against
            // a real directory it is an administrator only.
            IReadOnlyList<string> roles = hub.OnPrem is DemoOnPremDirectory ? ["Administrator", "Operator", "Reader"] : ["Administrator"];

            try
            {
                // SignInAsync replaces ctx.User, which is why the audit line below can read the
                // new session id from it.
                await SignInAsync(ctx, req.Username, "local", roles, s.SignIn.SessionHours);
            }
            catch (SeatsExhaustedException ex)
            {
                return Results.Problem(ex.Message, statusCode: 403, title: "seats");
            }
            audit.Event(req.Username, "local", ctx.User.FindFirst(SessionIdClaim)?.Value, "signin.ok", "ok", null, null, ip);
            return Results.Ok();
        });

        // Active Directory sign-in; roles come from the account's mapped groups.
        auth.MapPost("/ad", async (LocalSignInRequest req, HttpContext ctx, SettingsStore settings,
            ActiveDirectorySignIn ad, SessionCredentialStore creds, AuditLog audit, SessionDomainStore domains, CancellationToken ct) =>
        {
            var s = settings.Current;
            var ip = ctx.Connection.RemoteIpAddress?.ToString();

            if (!s.SignIn.AllowActiveDirectory)
                return Results.Problem("Active Directory sign-in is disabled.", statusCode: 403);

            // Nothing is stored on failure; only a successful result reaches Put below.
            var r = await ad.TryAsync(req.Username, req.Password, ct);
            if (!r.Ok)
            {
                audit.Event(req.Username, "ad", null, "signin.failed", "denied", null, r.Error, ip);
                return Results.Problem(r.Error ?? "Sign-in failed.", statusCode: 401);
            }

            // Resolve returns the highest tier the account's groups reach. An empty list means the
            // account authenticated but is unmapped, so it is answered with 403 rather than 401.
            var roles = Roles.Resolve(s.Roles, r.Groups);
            if (roles.Count == 0)
            {
                audit.Event(r.Upn ?? req.Username, "ad", null, "signin.failed", "no-role", null, "Authenticated but not in any mapped group", ip);
                return Results.Problem(
                    "Your account is valid but has not been granted access to this console. Ask an administrator to map your group.",
                    statusCode: 403);
            }

            string sid;
            try
            {
                sid = await SignInAsync(ctx, r.Upn ?? req.Username, "ad", roles, s.SignIn.SessionHours, r.DisplayName);
            }
            catch (SeatsExhaustedException ex)
            {
                return Results.Problem(ex.Message, statusCode: 403, title: "seats");
            }
            // Kept for the session's life so directory reads run as this user.
            // Never persisted, never logged, never echoed back.
            creds.Sweep();
            creds.Put(sid, r.Upn ?? req.Username, req.Password, TimeSpan.FromHours(s.SignIn.SessionHours), r.CrossDomainLogin);
            // Which directory the account lives in, so its queries go there.
            if (r.DirectoryId is not null) domains.SetHome(sid, r.DirectoryId);
            audit.Event(r.Upn ?? req.Username, "ad", sid, "signin.ok", "ok", null, string.Join(",", roles), ip);
            return Results.Ok();
        });

        // Entra ID: challenge through OpenID Connect.
        auth.MapGet("/entra", (HttpContext ctx, SettingsStore settings) =>
        {
            if (!settings.Current.SignIn.AllowEntra || settings.Current.Tenants.Count == 0)
                return Results.Problem("Entra ID sign-in is not configured.", statusCode: 403);

            // Hands off to the OpenID Connect handler. After the provider returns,
            // OnEntraTokenValidated decides roles and seats, and the browser lands back on the
            // root.
            return Results.Challenge(new AuthenticationProperties { RedirectUri = "/" }, [OpenIdConnectDefaults.AuthenticationScheme]);
        });

        auth.MapPost("/signout", async (HttpContext ctx, SessionCredentialStore creds, SessionRegistry sessions, AuditLog audit, SessionDomainStore domains) =>
        {
            // sid may be null for a caller with no session claim; the credential store ignores
            // null. Every server-side store is cleared before the cookie is removed.
            var sid = ctx.User.FindFirst(SessionIdClaim)?.Value;
            creds.Remove(sid);
            domains.Forget(sid);
            sessions.Remove(sid);
            audit.Event(ctx.User.Identity?.Name ?? "?", ctx.User.FindFirst(MethodClaim)?.Value ?? "-", sid, "signout", "ok", null, null, null);
            await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Results.Ok();
        });
    }

    // Claim types issued on sign-in.
    public const string MethodClaim = "method";
    public const string SessionIdClaim = "sid";

    // When the licensed seats are all in use a new sign-in is refused rather
    // than disconnecting anyone already signed in.
    public static void SeatGate(HttpContext ctx, string name, string method)
    {
        // Methods that do not count toward seats skip the check entirely.
        if (!SessionRegistry.CountsTowardSeats(method)) return;

        var lic = ctx.RequestServices.GetRequiredService<LicenseService>().State;
        var registry = ctx.RequestServices.GetRequiredService<SessionRegistry>();
        var audit = ctx.RequestServices.GetRequiredService<AuditLog>();

        // Seats of zero or less means no limit. With 5 seats and 5 in use, 5 >= 5 refuses the
        // sixth sign-in. The refusal is audited here and thrown as SeatsExhaustedException, which
        // callers turn into a 403 or a redirect.
        if (lic.Seats > 0 && registry.SeatsInUse >= lic.Seats)
        {
            audit.Event(name, method, null, "signin.failed", "seats", null,
                $"{registry.SeatsInUse} of {lic.Seats} seat(s) in use", ctx.Connection.RemoteIpAddress?.ToString());
            throw new SeatsExhaustedException(
                $"The licence limit of {lic.Seats} signed-in user{(lic.Seats == 1 ? "" : "s")} has been reached. Contact {Product.Company} for additional licences, or ask an administrator to disconnect a session.");
        }
    }

    /// <summary>
    /// Order matters: the seat check throws before anything is recorded, then the session is
    /// registered, then the cookie is issued. It returns the new session id, which the AD path uses
    /// as the key for the stored credential and home directory.
    /// </summary>
    public static async Task<string> SignInAsync(HttpContext ctx, string name, string method, IReadOnlyList<string> roles, int hours, string? displayName = null)
    {
        // Before anything is issued, so being refused costs nothing.
        SeatGate(ctx, name, method);

        // 32 hex digits with no dashes. It becomes the sid claim and the key in the registry and
        // the credential store.
        var sessionId = Guid.NewGuid().ToString("N");
        var sessions = ctx.RequestServices.GetRequiredService<SessionRegistry>();
        sessions.Add(sessionId, name, method, TimeSpan.FromHours(hours), ctx.Connection.RemoteIpAddress?.ToString());

        var claims = new List<Claim>
        {
            new(ClaimTypes.Name, name),
            new(MethodClaim, method),
            new(SessionIdClaim, sessionId)
        };
        if (displayName is not null) claims.Add(new Claim("display", displayName));
        claims.AddRange(roles.Select(r => new Claim(ClaimTypes.Role, r)));

        // Naming ClaimTypes.Name and ClaimTypes.Role as the name and role claim types makes
        // Identity.Name and role-based authorization read these claims.
        var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme, ClaimTypes.Name, ClaimTypes.Role);
        var principal = new ClaimsPrincipal(identity);

        await ctx.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal, new AuthenticationProperties
        {
            IsPersistent = false,                              // dies with the browser session
            ExpiresUtc = DateTimeOffset.UtcNow.AddHours(hours),
            AllowRefresh = true
        });
        // Set so the rest of this request sees the new user, since the issued cookie only arrives
        // with the next request.
        ctx.User = principal;
        return sessionId;
    }

    /// <summary>
    /// Runs inside the OpenID Connect handler once the provider's token has been validated. The
    /// handler itself then signs in with c.Principal and c.Properties, so SignInAsync is not used
    /// here; its seat gate, registration and claims are repeated by hand.
    /// </summary>
    public static Task OnEntraTokenValidated(TokenValidatedContext c, SettingsStore settings, AuditLog audit)
    {
        var s = settings.Current;
        var p = c.Principal!;
        // The first non-null of preferred_username, UPN, email and the identity name becomes the
        // sign-in name, falling back to "?".
        var upn = p.FindFirst("preferred_username")?.Value
            ?? p.FindFirst(ClaimTypes.Upn)?.Value
            ?? p.FindFirst(ClaimTypes.Email)?.Value
            ?? p.Identity?.Name ?? "?";

        // Roles come from the groups and roles claims.
        var groups = p.FindAll("groups").Select(g => g.Value)
            .Concat(p.FindAll("roles").Select(r => r.Value))
            .ToList();
        // Group ids and app role values are matched together against the same mappings.
        var roles = Roles.Resolve(s.Roles, groups);

        if (roles.Count == 0)
        {
            audit.Event(upn, "entra", null, "signin.failed", "no-role", null, "Authenticated but not in any mapped group", null);
            c.Fail("Your account is valid but has not been granted access to this console.");
            return Task.CompletedTask;
        }

        string sid;
        try { AuthEndpoints.SeatGate(c.HttpContext, upn, "entra"); }
        catch (SeatsExhaustedException ex)
        {
            // HandleResponse stops the handler from completing the sign-in. The browser gets this
            // redirect, with the reason in the query string, and no cookie.
            c.Response.Redirect("/?signin=failed&reason=" + Uri.EscapeDataString(ex.Message));
            c.HandleResponse();
            return Task.CompletedTask;
        }

        sid = Guid.NewGuid().ToString("N");
        c.HttpContext.RequestServices.GetRequiredService<SessionRegistry>()
            .Add(sid, upn, "entra", TimeSpan.FromHours(s.SignIn.SessionHours), c.HttpContext.Connection.RemoteIpAddress?.ToString());

        var claims = new ClaimsIdentity(CookieAuthenticationDefaults.AuthenticationScheme, ClaimTypes.Name, ClaimTypes.Role);
        claims.AddClaim(new Claim(ClaimTypes.Name, upn));
        claims.AddClaim(new Claim(AuthEndpoints.MethodClaim, "entra"));
        claims.AddClaim(new Claim(AuthEndpoints.SessionIdClaim, sid));
        // Shown in the shell; the sign-in name stays the UPN.
        var display = p.FindFirst("name")?.Value;
        if (display is not null) claims.AddClaim(new Claim("display", display));
        foreach (var r in roles) claims.AddClaim(new Claim(ClaimTypes.Role, r));

        // The provider's principal is replaced, so only the claims built here end up in the
        // cookie, in the same shape SignInAsync produces.
        c.Principal = new ClaimsPrincipal(claims);
        // Ties the cookie's expiry to SessionHours, as on the local and AD paths.
        c.Properties!.ExpiresUtc = DateTimeOffset.UtcNow.AddHours(s.SignIn.SessionHours);
        audit.Event(upn, "entra", sid, "signin.ok", "ok", null, string.Join(",", roles), null);
        return Task.CompletedTask;
    }

    // Read the shipping version from the assembly rather than retyping it.
    public static readonly ProductDto Product = new(
        "Hybrid AD Manager", "Northwind Software",
        (typeof(AuthEndpoints).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .FirstOrDefault() as System.Reflection.AssemblyInformationalVersionAttribute)?.InformationalVersion?.Split('+')[0] ?? "0.0.0",
        "", "", "");
}
