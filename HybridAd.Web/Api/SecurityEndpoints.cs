using HybridAd.Core;
using HybridAd.Core.Abstractions;
using HybridAd.Core.Security;
using HybridAd.Core.Write;
using HybridAd.Web.Services;
using Microsoft.AspNetCore.Authorization;

namespace HybridAd.Web.Api;

/// <summary>
/// The security descriptor endpoints — the ACL and owner of one object, plus
/// the rights catalogue the editor describes each access mask with.
/// </summary>
public static class SecurityEndpoints
{
    public static void Map(WebApplication app)
    {
        var read = app.MapGroup("/api").RequireAuthorization("Directory");

        read.MapGet("/security", async (string dn, MergedDirectoryService svc, CancellationToken ct) =>
        {
            var raw = await svc.OnPrem.GetSecurityDescriptorAsync(dn, ct);
            // A missing descriptor is reported as 404 instead of parsing an empty value.
            if (raw == null) return Results.NotFound();

            var sd = SecurityDescriptor.Parse(raw);

            // The object's classes.
            var classBytes = await svc.OnPrem.GetBinaryValuesAsync(dn, "objectClass", ct);
            var classes = classBytes.Select(b => System.Text.Encoding.UTF8.GetString(b)).ToList();

            // Everyone mentioned on screen in one resolve: the ACL's trustees
            // plus the owner.
            var sids = (sd.Dacl ?? [])
                .Where(a => a.Raw == null)
                .Select(a => a.Sid)
                .Concat(sd.Owner == null ? [] : [sd.Owner]);
            var names = await svc.ResolveSidsAsync(sids, ct);

            string Trustee(string s)
            {
                // A SID the resolver returned no name for is shown as the SID itself rather than
                // dropped.
                return names.TryGetValue(s, out var n) ? n.Name : s;
            }

            string Kind(string s)
            {
                return names.TryGetValue(s, out var n) ? n.Kind : "Unknown";
            }

            return Results.Ok(new SecurityDto(
                dn, sd.Owner, sd.Owner == null ? null : Trustee(sd.Owner),
                sd.IsProtected, classes,
                (sd.Dacl ?? []).Select(a => a.Raw != null
                    ? new AceDto("", "(unsupported entry)", "Unknown", false, 0, a.Flags, null, null, Opaque: true)
                    : new AceDto(a.Sid, Trustee(a.Sid), Kind(a.Sid), a.IsDeny, a.Mask, a.Flags,
                        a.ObjectType, a.InheritedObjectType)).ToList()));
        });

        // The rights the directory knows by name.
        read.MapGet("/security/catalogue",
            async (MergedDirectoryService svc, CancellationToken ct) => await svc.RightsCatalogueAsync(ct));

        // A comma-separated list of SIDs resolved to names in one batch.
        read.MapGet("/security/names", async (string sids, MergedDirectoryService svc, CancellationToken ct) =>
        {
            // Empty items and surrounding spaces are dropped, so "a, ,b" resolves two SIDs.
            var parts = sids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var names = await svc.ResolveSidsAsync(parts, ct);
            // Only SIDs the resolver returned appear; unknown ones are absent rather than echoed
            // back.
            return names.Values.Select(n => new SidNameDto(n.Sid, n.Name, n.Kind));
        });

        // The certificates on an object, newest first.
        read.MapGet("/certificates", async (string dn, MergedDirectoryService svc, CancellationToken ct) =>
        {
            var values = await svc.OnPrem.GetBinaryValuesAsync(dn, "userCertificate", ct);
            // Values that do not parse as certificates are skipped rather than failing the
            // request.
            return values.Select(CertificateInfo.TryParse).Where(c => c != null)
                .OrderByDescending(c => c!.NotAfter);
        });

        // Needs both the directory and admin policies; reads need only the directory one.
        app.MapPost("/api/write/security", async (SecurityWriteDto req, HttpContext ctx, WriteContext wc, MergedDirectoryService svc, CancellationToken ct) =>
            await wc.Run(ctx, "security", req.Dn, async (wr, c) =>
            {
                // Merge rather than rebuild: ACEs that cannot be interpreted
                // are carried through verbatim, in their original relative
                // order after the entries the form sent. The control, the
                // owner and the group of the current descriptor are kept.
                var raw = await svc.OnPrem.GetSecurityDescriptorAsync(req.Dn, c);
                // With no current descriptor the write starts from an empty one, so there is
                // nothing to carry over.
                var current = raw != null ? SecurityDescriptor.Parse(raw) : new SecurityDescriptor();
                var unsupported = (current.Dacl ?? new List<Ace>()).Where(a => a.Raw != null).ToList();

                var next = new SecurityDescriptor
                {
                    Control = current.Control, Owner = current.Owner, Group = current.Group,
                    Dacl = []
                };
                foreach (var a in req.Aces)
                {
                    // Validated before building the descriptor, so one bad SID rejects the whole
                    // write and nothing is sent.
                    if (!Sid.IsValid(a.Sid)) throw new DirectoryWriteException($"'{a.Sid}' is not a SID.", "format");
                    next.Dacl.Add(new Ace
                    {
                        Type = (byte)(a.Deny ? 1 : 0),
                        Flags = (byte)a.Flags, Mask = a.Mask, Sid = a.Sid,
                        ObjectType = a.ObjectType, InheritedObjectType = a.InheritedObjectType
                    });
                }
                // Appended after the form's entries so they keep their relative order; the form
                // never sees these, so rebuilding from the form alone would lose them.
                next.Dacl.AddRange(unsupported);
                next.IsProtected = req.Protected;

                // The owner is only rewritten when it differs, and that flag is passed on so an
                // unchanged owner is not written.
                var changeOwner = req.OwnerSid != null && req.OwnerSid != current.Owner;
                if (changeOwner)
                {
                    if (!Sid.IsValid(req.OwnerSid!)) throw new DirectoryWriteException("The owner is not a SID.", "format");
                    next.Owner = req.OwnerSid;
                }
                // Puts the merged entries into canonical order after the unsupported ones were
                // appended at the end.
                next.Canonicalize();
                return await wr.SetSecurityDescriptorAsync(req.Dn, next.ToBytes(), changeOwner, c);
            }, ct, $"aces={req.Aces.Count} protected={req.Protected}{(req.OwnerSid == null ? "" : $" owner={req.OwnerSid}")}"))
            .RequireAuthorization("Directory")
            .RequireAuthorization("Admin");
    }
}
