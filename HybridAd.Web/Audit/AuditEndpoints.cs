/*
 * Exposes the audit trail through two authenticated GET routes: one lists the days that have a
 * log, the other returns one day's entries, newest first.
 */
using Microsoft.AspNetCore.Authorization;

namespace HybridAd.Web.Audit;

public static class AuditEndpoints
{
    public static void Map(WebApplication app)
    {
        var g = app.MapGroup("/api/audit").RequireAuthorization();

        g.MapGet("/days", (AuditLog log) => log.Days().Select(d => d.ToString("yyyy-MM-dd")));

        // ?day=yyyy-MM-dd&actor=<self, admin only for others>
        g.MapGet("/", async (string? day, string? actor, HttpContext ctx, AuditLog log) =>
        {
            var d = day is null ? DateOnly.FromDateTime(DateTime.UtcNow) : DateOnly.Parse(day);
            // Administrators may name any actor, or none to see all actors; other users always see
            // only their own entries.
            var who = ctx.User.IsInRole("Administrator") ? actor : ctx.User.Identity!.Name;
            var list = new List<AuditEntry>();
            await foreach (var e in log.ReadAsync(d, who))
                list.Add(e);
            list.Reverse();   // newest first for the UI
            return list;
        });
    }
}
