/*
 * Registers the POST routes that change on-premises directory objects, GPOs, DNS records and cloud
 * users and groups. Each handler binds a request DTO, builds an action label and a target, and
 * passes a delegate to WriteContext.Run or RunCloud, often with a trailing detail string; the
 * delegate receives a writer and a token and performs the actual change. GPO creation and deletion
 * also touch SYSVOL folders through SysvolAccess, ordering the steps so a failed folder creation
 * does not leave a half-made GPO behind.
 */
using System.Security.Claims;

using HybridAd.Core.Abstractions;
using HybridAd.Web.Services;
using HybridAd.Core.Model;
using HybridAd.Core.Write;

namespace HybridAd.Web.Api;
// The write API: modify, password, enable/disable, unlock, group membership, move, rename,
// delete and create. Each endpoint is operator-gated.

public static class WriteEndpoints
{
    /// <summary>
    /// Called once with the built application; every route below hangs off one group, so the
    /// authorization rule applies to all of them without per-route setup.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // The policy authenticates with either the cookie or the API-token scheme, so browser
        // sessions and token clients share the same routes, and the Operator role is then required
        // of that identity.
        RouteGroupBuilder g = app.MapGroup("/api/write")
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Cookies", "ApiToken")
                                          .RequireRole("Operator"));

        // A change with null Values becomes an empty array, so AttributeChange always receives a
        // collection; the list is built inside the delegate, when Run invokes it.
        g.MapPost("/modify", (ModifyRequestDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.Run(ctx, "modify", r.Dn,
                (wr, c) => wr.ModifyAsync(r.Dn,
                    r.Changes.Select(x => new AttributeChange(x.Name, x.Values ?? [], x.Op)).ToList(), c), ct));

        g.MapPost("/password", (PasswordRequestDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.Run(ctx, "password", r.Dn, (wr, c) => wr.SetPasswordAsync(r.Dn, r.Password, r.MustChange, r.Unlock, c), ct));

        // The action label follows the requested state, so one route reports "enable" or "disable"
        // distinctly.
        g.MapPost("/enabled", (EnabledRequestDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.Run(ctx, r.Enabled ? "enable" : "disable", r.Dn, (wr, c) => wr.SetEnabledAsync(r.Dn, r.Enabled, c), ct));

        g.MapPost("/unlock", (DnRequestDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.Run(ctx, "unlock", r.Dn, (wr, c) => wr.UnlockAsync(r.Dn, c), ct));

        // The group is the target and the member DN goes as the trailing detail; the same flag
        // picks both the label and the writer method.
        g.MapPost("/group/member", (MemberRequestDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.Run(ctx, r.Add ? "group.add" : "group.remove", r.GroupDn,
                (wr, c) => r.Add ? wr.AddGroupMemberAsync(r.GroupDn, r.MemberDn, c) : wr.RemoveGroupMemberAsync(r.GroupDn, r.MemberDn, c),
                ct, r.MemberDn));

        g.MapPost("/move", (MoveRequestDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.Run(ctx, "move", r.Dn, (wr, c) => wr.MoveAsync(r.Dn, r.NewParentDn, c), ct, r.NewParentDn));

        g.MapPost("/rename", (RenameRequestDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.Run(ctx, "rename", r.Dn, (wr, c) => wr.RenameAsync(r.Dn, r.NewName, c), ct, r.NewName));

        // A subtree delete gets its own label, "delete.subtree", separating it from a
        // single-object delete.
        g.MapPost("/delete", (DeleteRequestDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.Run(ctx, r.Subtree ? "delete.subtree" : "delete", r.Dn, (wr, c) => wr.DeleteAsync(r.Dn, r.Subtree, c), ct));

        // Creation targets the parent container; the new account's SamAccountName is the detail.
        g.MapPost("/user", (NewUserDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.Run(ctx, "create.user", r.ParentDn,
                (wr, c) => wr.CreateUserAsync(new NewUser(r.ParentDn, r.Name, r.SamAccountName, r.UserPrincipalName,
                    r.GivenName, r.Surname, r.DisplayName, r.Description, r.Password, r.MustChangePassword, r.Enabled), c),
                ct, r.SamAccountName));

        g.MapPost("/group", (NewGroupDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.Run(ctx, "create.group", r.ParentDn,
                (wr, c) => wr.CreateGroupAsync(new NewGroup(r.ParentDn, r.Name, r.SamAccountName, r.Scope, r.IsSecurity, r.Description), c),
                ct, r.Name));

        // The fourth NewOu argument is fixed to true whatever the request holds.
        g.MapPost("/ou", (NewOuDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.Run(ctx, "create.ou", r.ParentDn,
                (wr, c) => wr.CreateOuAsync(new NewOu(r.ParentDn, r.Name, r.Description, true), c),
                ct, r.Name));

        g.MapPost("/computer", (NewComputerDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.Run(ctx, "create.computer", r.ParentDn,
                (wr, c) => wr.CreateComputerAsync(new NewComputer(r.ParentDn, r.Name, r.Description), c),
                ct, r.Name));

        g.MapPost("/site", (NewSiteDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.Run(ctx, "create.site", r.ParentDn,
                (wr, c) => wr.CreateSiteAsync(new NewSite(r.ParentDn, r.Name, r.SiteLinkDn), c),
                ct, r.Name));

        // The label comes from the last object class, lowercased: ["top","person","user"] gives
        // "create.user", an empty list gives "create.object".
        g.MapPost("/object", (NewObjectDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.Run(ctx,
                "create." + (r.ObjectClasses.LastOrDefault() ?? "object").ToLowerInvariant(), r.ParentDn,
                (w, c) => w.CreateObjectAsync(new NewObject(r.ParentDn, r.Rdn, r.ObjectClasses, r.Attributes), c),
                ct, r.Rdn));

        // Only the link count is passed as detail, e.g. three links give "links=3".
        g.MapPost("/gpo/links", (GpLinksDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.Run(ctx, "gpo.links", r.ScopeDn,
                (wr, c) => wr.SetGpLinksAsync(r.ScopeDn, r.Links
                    .Select(l => new GpLink(l.GpoId, l.GpoDn, l.Order, l.Enforced, l.Disabled)).ToList(), c),
                ct, $"links={r.Links.Count}"));

        g.MapPost("/gpo/options", (GpOptionsDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.Run(ctx, "gpo.inheritance", r.ScopeDn,
                (wr, c) => wr.SetGpOptionsAsync(r.ScopeDn, r.BlockInheritance, c),
                ct, r.BlockInheritance ? "blocked" : "inherits"));

        g.MapPost("/gpo/new", (NewGpoDto r, HttpContext ctx, WriteContext wc, SysvolAccess sysvol, RequestDirectory request, CancellationToken ct) =>
            wc.Run(ctx, "gpo.create", r.Name, async (wr, c) =>
            {
                WriteResult result = await wr.CreateGpoAsync(new NewGpo(r.Name), c);
                // The SYSVOL path is taken from the result as the last changed attribute beginning
                // with two backslashes; if none matches, no folder is made.
                string? sysvolPath = result.ChangedAttributes?
                    .LastOrDefault(a => a.StartsWith(@"\\"));
                // Folder creation is skipped in Demo mode or when SYSVOL is unavailable, even if a
                // path was found.
                bool createFolder = sysvolPath != null
                    && request.Access != RequestDirectory.Mode.Demo
                    && sysvol.Available;
                if (createFolder)
                {
                    try
                    {
                        sysvol.CreateGpoFolder(sysvolPath!);
                    }
                    catch (DirectoryWriteException)
                    {
                        // If the folder cannot be created, the just-created GPO object is removed
                        // (by its new DN, or its DN when none is set) and the original exception
                        // is rethrown, so the caller sees the failure and no orphan object
                        // remains.
                        await wr.DeleteGpoAsync(result.NewDn ?? result.Dn, c);
                        throw;
                    }
                }

                // ChangedAttributes is replaced by a fixed list, dropping the path entry;
                // "sysvol:skipped" is added only when the folder was not created outside Demo
                // mode.
                return result with
                {
                    ChangedAttributes = createFolder || request.Access == RequestDirectory.Mode.Demo
                        ? ["objectClass", "displayName", "gPCFileSysPath"]
                        : ["objectClass", "displayName", "gPCFileSysPath", "sysvol:skipped"],
                };
            }, ct, r.Name));

        g.MapPost("/gpo/delete", (GpoDto r, HttpContext ctx, WriteContext wc, SysvolAccess sysvol, CancellationToken ct) =>
            wc.Run(ctx, "gpo.delete", r.Dn, async (wr, c) =>
            {
                // The directory object is deleted first; folder removal runs only afterwards and
                // only when the caller supplied a SYSVOL path.
                WriteResult result = await wr.DeleteGpoAsync(r.Dn, c);
                if (r.SysvolPath != null)
                {
                    try
                    {
                        sysvol.DeleteGpoFolder(r.SysvolPath);
                    }
                    catch (DirectoryWriteException)
                    {
                        // best effort; the AD object is already gone
                    }
                }

                return result;
            }, ct));

        g.MapPost("/dns/record", (DnsRecordDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
        {
            string action = r.OldData == null ? "dns.add" : "dns.update";
            return wc.Run(ctx, action, r.ZoneDn,
                (wr, c) => r.OldData == null
                    ? wr.AddDnsRecordAsync(r.ZoneDn, r.Name, r.Type, r.Data, r.Ttl, c)
                    : wr.UpdateDnsRecordAsync(r.ZoneDn, r.Name, r.Type, r.OldData, r.Data, r.Ttl, c),
                ct, $"{r.Name} {r.Type} {r.Data}");
        });

        // Deletion names the exact data, so only the matching record value is targeted.
        g.MapPost("/dns/delete", (DnsDeleteDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.Run(ctx, "dns.delete", r.ZoneDn,
                (wr, c) => wr.DeleteDnsRecordAsync(r.ZoneDn, r.Name, r.Type, r.Data, c),
                ct, $"{r.Name} {r.Type} {r.Data}"));

        // Cloud routes go through RunCloud and target an object id instead of a DN.
        g.MapPost("/cloud/enabled", (CloudEnabledDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.RunCloud(ctx, r.Enabled ? "cloud.enable" : "cloud.disable", r.Id,
                (wr, c) => wr.SetAccountEnabledAsync(r.Id, r.Enabled, c), ct));

        // Only the property names are passed as detail, not their values:
        // {"jobTitle":…,"department":…} gives "jobTitle,department".
        g.MapPost("/cloud/user", (CloudUpdateDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.RunCloud(ctx, "cloud.update", r.Id,
                (wr, c) => wr.UpdateUserAsync(r.Id, r.Properties, c), ct,
                string.Join(",", r.Properties.Keys)));

        g.MapPost("/cloud/user/new", (NewCloudUserDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.RunCloud(ctx, "cloud.create.user", r.UserPrincipalName,
                async (wr, c) => await wr.CreateUserAsync(new NewCloudUser(r.DisplayName, r.UserPrincipalName,
                    r.UserPrincipalName.Split('@')[0], r.Password, r.ForceChangePassword, r.AccountEnabled,
                    r.GivenName, r.Surname, r.UsageLocation), c),
                ct, r.DisplayName));

        // The second argument keeps only letters and digits, lowercased: "Sales Team 2" gives
        // "salesteam2", while "--" gives "group". The detail is the group kind.
        g.MapPost("/cloud/group/new", (NewCloudGroupDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.RunCloud(ctx, "cloud.create.group", r.DisplayName,
                async (wr, c) => await wr.CreateGroupAsync(new NewCloudGroup(r.DisplayName,
                    new string(r.DisplayName.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant() is { Length: > 0 } a
                        ? a : "group", r.Description, r.Microsoft365), c),
                ct, r.Microsoft365 ? "Microsoft 365" : "Security"));

        g.MapPost("/cloud/user/delete", (CloudIdDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.RunCloud(ctx, "cloud.delete.user", r.Id, (wr, c) => wr.DeleteUserAsync(r.Id, c), ct));

        g.MapPost("/cloud/group/delete", (CloudIdDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.RunCloud(ctx, "cloud.delete.group", r.Id, (wr, c) => wr.DeleteGroupAsync(r.Id, c), ct));

        // The Add flag picks both the label and whether the member is added or removed.
        g.MapPost("/cloud/group/member", (CloudMemberDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.RunCloud(ctx, r.Add ? "cloud.group.add" : "cloud.group.remove", r.GroupId,
                (wr, c) => r.Add ? wr.AddGroupMemberAsync(r.GroupId, r.MemberId, c)
                                 : wr.RemoveGroupMemberAsync(r.GroupId, r.MemberId, c),
                ct, r.MemberId));

        // The new password goes only to the writer; no detail string is passed for this route.
        g.MapPost("/cloud/password", (CloudPasswordDto r, HttpContext ctx, WriteContext wc, CancellationToken ct) =>
            wc.RunCloud(ctx, "cloud.password", r.Id,
                (wr, c) => wr.ResetPasswordAsync(r.Id, r.Password, r.ForceChange, c), ct));
    }
}
