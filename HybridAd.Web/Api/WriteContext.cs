/*
 * Every write first passes a licence gate that can end the request with a 402 problem. On-premises
 * writes then run through the writer taken from the per-request directory, and cloud writes
 * through the hub's cloud connection. A completed write resets the hub, is audited as "ok" and
 * returns a WriteResponseDto. Known directory and Graph failures are audited as "failed" and
 * turned into problem responses with a status chosen from the error.
 */
using HybridAd.Core.Abstractions;
using HybridAd.Core.Write;
using HybridAd.Web.Audit;
using HybridAd.Web.Auth;
using HybridAd.Web.Services;
using HybridAd.Web.Settings;
using Microsoft.AspNetCore.Http;

namespace HybridAd.Web.Api;

/// <summary>
/// Runs write operations: checks the licence, resolves the writer for the request and the context it runs as,
/// performs the change, drops the directory cache so the next read is fresh, and records an audit entry.
/// </summary>
public sealed class WriteContext
{
    private readonly DirectoryHub _hub;
    private readonly MergedDirectoryService _merged;
    private readonly AuditLog _audit;
    private readonly LicenseService _license;
    private readonly RequestDirectory _request;

    public WriteContext(DirectoryHub hub, SettingsStore settings, SessionCredentialStore creds, MergedDirectoryService merged, AuditLog audit, LicenseService license, RequestDirectory request)
    {
        _hub = hub;
        _merged = merged;
        _audit = audit;
        _license = license;
        _request = request;
    }

    /// <summary>
    /// Returns null when the operation may proceed, otherwise a 402 problem. Checks run in order:
    /// the "dns." and "cloud." tool checks reject without an audit entry, and only the last check
    /// records an "unlicensed" event.
    /// </summary>
    private IResult? LicenceGate(HttpContext ctx, string op, string target)
    {
        var lic = _license.State;
        if (op.StartsWith("dns.") && !lic.ToolAllowed("dns"))
        {
            return Results.Problem("The DNS tool is not included in this licence.", statusCode: 402, title: "licence");
        }

        if (op.StartsWith("cloud.") && !lic.ToolAllowed("entra"))
        {
            return Results.Problem("The Entra ID tool is not included in this licence.", statusCode: 402, title: "licence");
        }

        // With writes allowed but Allows("dns") false, an op such as "dns.addRecord" gets the
        // DNS-editing message; with writes disallowed, any op gets the licence message appended.
        if (!lic.WritesAllowed || (op.StartsWith("dns.") && !lic.Allows("dns")))
        {
            _audit.Event(ctx.User.Identity?.Name ?? "?", "-", null, "write." + op, "unlicensed", target, lic.Message);
            return Results.Problem(
                lic.WritesAllowed
                    ? "This licence does not include DNS editing."
                    : "Writes are not enabled by the current licence. " + lic.Message,
                statusCode: 402,
                title: "licence");
        }

        return null;
    }

    /// <summary>Performs a directory write (on-premises Active Directory).</summary>
    public async Task<IResult> Run(HttpContext ctx, string op, string dn, Func<IOnPremDirectoryWriter, CancellationToken, Task<WriteResult>> action, CancellationToken ct, string? detail = null)
    {
        var gate = LicenceGate(ctx, op, dn);
        if (gate is not null)
        {
            return gate;
        }

        // Resolve runs outside the try, so its InvalidOperationException reaches the caller
        // without an audit entry.
        var (writer, ranAs) = Resolve(ctx);
        var actor = ctx.User.Identity?.Name ?? "?";
        var sid = ctx.User.FindFirst("sid")?.Value;

        try
        {
            var result = await action(writer, ct);
            // Reached only when the action completed without throwing, so failed writes leave the
            // hub untouched.
            _hub.Reset();
            // A sync hint wins; the SYSVOL message is used only when there is no sync hint and
            // ChangedAttributes holds the "sysvol:skipped" marker.
            var hint = await SyncHintAsync(dn, ct) ?? (result.ChangedAttributes?.Contains("sysvol:skipped") == true
                ? "The GPO's SYSVOL folder was not created because the console is not running on Windows. Create it with GPMC (or copy an empty GPO's folder) before editing settings."
                : null);
            // The detail is built piecewise: with ranAs "svc", attributes mail and title, and a
            // NewDn equal to dn, it reads "as=svc attrs=mail,title"; newDn is added only when it
            // differs from dn.
            _audit.Event(actor, ctx.User.FindFirst("method")?.Value ?? "-", sid, "write." + op, "ok", dn, $"as={ranAs}" + (result.ChangedAttributes is { Count: > 0 } ? " attrs=" + string.Join(",", result.ChangedAttributes) : "") + (result.NewDn is not null && result.NewDn != dn ? " newDn=" + result.NewDn : "") + (detail is null ? "" : " " + detail), ctx.Connection.RemoteIpAddress?.ToString());
            return Results.Ok(new WriteResponseDto(result.Dn, result.NewDn, result.ChangedAttributes ?? [], ranAs, hint));
        }
        catch (DirectoryWriteException e)
        {
            _audit.Event(actor, ctx.User.FindFirst("method")?.Value ?? "-", sid, "write." + op, "failed", dn, $"as={ranAs} {e.Code}: {e.Message}", ctx.Connection.RemoteIpAddress?.ToString());
            // Maps the writer's error code to an HTTP status, e.g. "exists" gives 409 and
            // "password" gives 422; any unlisted code falls back to 400.
            var status = e.Code switch
            {
                "denied" => 403,
                "notfound" => 404,
                "exists" or "nonleaf" or "protected" => 409,
                "format" or "password" or "constraint" => 422,
                _ => 400
            };
            return Results.Problem(e.Message, statusCode: status, title: e.Code);
        }
    }

    public async Task<IResult> RunCloud(HttpContext ctx, string op, string id, Func<ICloudDirectoryWriter, CancellationToken, Task> action, CancellationToken ct, string? detail = null)
    {
        var gate = LicenceGate(ctx, op, id);
        if (gate is not null)
        {
            return gate;
        }

        var actor = ctx.User.Identity?.Name ?? "?";
        var sid = ctx.User.FindFirst("sid")?.Value;
        // If the hub has no cloud connection or it cannot write, the request ends with 400 before
        // any audit entry is made.
        if (_hub.Cloud is not ICloudDirectoryWriter writer)
        {
            return Results.Problem("No Entra ID tenant is connected. Add one under Settings before creating or changing cloud objects.", statusCode: 400);
        }

        try
        {
            await action(writer, ct);
            _hub.Reset();
            _audit.Event(actor, ctx.User.FindFirst("method")?.Value ?? "-", sid, "write." + op, "ok", id, "as=app" + (detail is null ? "" : " " + detail), ctx.Connection.RemoteIpAddress?.ToString());
            // Cloud writes report no new DN or changed attributes and always run as "app".
            return Results.Ok(new WriteResponseDto(id, null, [], "app", null));
        }
        catch (Directory.Graph.GraphRequestException e) when (e.Message.Contains("403") || e.Message.Contains("Insufficient", StringComparison.OrdinalIgnoreCase))
        {
            _audit.Event(actor, "-", sid, "write." + op, "failed", id, e.Message);
            return Results.Problem("Entra ID refused the write. The app registration needs User.ReadWrite.All and Group.ReadWrite.All (application permissions, admin consent); password resets also need User-PasswordProfile.ReadWrite.All.", statusCode: 403, title: "denied");
        }
        catch (Exception e) when (e is Directory.Graph.GraphRequestException or Directory.Graph.GraphAuthException)
        {
            _audit.Event(actor, "-", sid, "write." + op, "failed", id, e.Message);
            return Results.Problem(e.Message, statusCode: 400);
        }
    }

    /// <summary>Resolves the backend to write through and the credential context it runs as.</summary>
    private (IOnPremDirectoryWriter writer, string ranAs) Resolve(HttpContext ctx)
    {
        var directory = _request.Require();
        // A configured directory that cannot write is treated as a server-side condition, not a
        // problem response.
        if (directory is not IOnPremDirectoryWriter writer)
        {
            throw new InvalidOperationException("The configured directory does not support writes.");
        }

        return (writer, _request.RanAs);
    }

    /// <summary>If the account is cloud-synced, says changes are made on-premises and flow up at the next sync.</summary>
    private async Task<string?> SyncHintAsync(string dn, CancellationToken ct)
    {
        // Any failure while loading merged users yields no hint, so a write that already succeeded
        // is never reported as failed because of this lookup.
        try
        {
            var merged = await _merged.MergedUsersAsync(ct);
            // Matches the written DN case-insensitively against each merged user's on-premises DN
            // and takes the first match; users with no on-premises part never match.
            var user = merged.FirstOrDefault(x => x.OnPrem?.DistinguishedName.Equals(dn, StringComparison.OrdinalIgnoreCase) == true);
            return user?.Source == Core.Model.IdentitySource.Synced
                ? "This account is synced to Entra ID. Changes appear in the cloud after the next sync cycle."
                : null;
        }
        catch
        {
            return null;
        }
    }
}
