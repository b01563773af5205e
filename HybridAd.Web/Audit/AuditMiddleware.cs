/*
 * Times every request under /api/ except /api/auth/me and queues one audit entry after the rest of
 * the pipeline runs, using a finally block so that requests that throw are recorded too. GETs are
 * queued only when the current settings turn LogReads on.
 */
using System.Diagnostics;

namespace HybridAd.Web.Audit;

/// <summary>
/// Records administrative calls. GETs are skipped unless the operator turned
/// LogReads on.
/// </summary>
public sealed class AuditMiddleware
{
    private readonly RequestDelegate _next;
    private readonly AuditLog _audit;
    private readonly HybridAd.Web.Settings.SettingsStore _settings;

    public AuditMiddleware(RequestDelegate next, AuditLog audit, HybridAd.Web.Settings.SettingsStore settings)
    { _next = next; _audit = audit; _settings = settings; }

    public async Task InvokeAsync(HttpContext ctx)
    {
        // A null path becomes empty, which fails the /api/ check and passes straight through.
        var path = ctx.Request.Path.Value ?? "";

        // API surface only.
        if (!path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) || path.Equals("/api/auth/me", StringComparison.OrdinalIgnoreCase))
        {
            await _next(ctx);
            return;
        }

        var sw = Stopwatch.StartNew();
        try
        {
            await _next(ctx);
        }
        finally
        {
            if (!HttpMethods.IsGet(ctx.Request.Method) || _settings.Current.Audit.LogReads)
            {
                var u = ctx.User;

                // The subject we act on, when the route carries one.
                string? target = null;
                // When both dn and zone are present, dn wins; routes with neither leave Target
                // null.
                if (ctx.Request.Query.TryGetValue("dn",   out var dn))   target = dn.ToString();
                else if (ctx.Request.Query.TryGetValue("zone", out var z)) target = z.ToString();

                // Write only queues the entry, so the request never waits on disk I/O. An
                // unauthenticated caller is logged as (anonymous), and an authenticated user with
                // no name is logged as ?.
                _audit.Write(new AuditEntry(
                    At:         DateTimeOffset.UtcNow,
                    Actor:      u.Identity?.IsAuthenticated == true ? u.Identity!.Name ?? "?" : "(anonymous)",
                    Method:     u.FindFirst("method")?.Value ?? "-",
                    SessionId:  u.FindFirst("sid")?.Value,
                    Action:     $"{ctx.Request.Method} {path}",
                    Target:     target,
                    Result:     ctx.Response.StatusCode.ToString(),
                    DurationMs: (int)sw.ElapsedMilliseconds,
                    ClientIp:   ctx.Connection.RemoteIpAddress?.ToString(),
                    Detail:     null));
            }
        }
    }
}
