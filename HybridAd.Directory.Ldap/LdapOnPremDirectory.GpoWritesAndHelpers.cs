using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HybridAd.Core;
using HybridAd.Core.Abstractions;
using HybridAd.Core.Model;
using HybridAd.Core.Parsing;
using HybridAd.Core.Security;
using HybridAd.Core.Write;

namespace HybridAd.Directory.Ldap;

/// <summary>
/// Reads and writes the on-premises directory directly over LDAP.
/// </summary>
public sealed partial class LdapOnPremDirectory : IOnPremDirectory, IOnPremDirectoryWriter
{
    // ---------- writes ----------

    public Task<WriteResult> SetGpLinksAsync(string scopeDn, IReadOnlyList<GpLink> links, CancellationToken ct = default)
        => Run(async () =>
        {
            using var conn = Connect(true);
            var value = GpLinkParser.Format(links);
            // An empty link list removes gPLink entirely instead of storing an empty string.
            var mod = value.Length == 0
                ? new ModifyRequest(scopeDn, DirectoryAttributeOperation.Delete, "gPLink")
                : new ModifyRequest(scopeDn, DirectoryAttributeOperation.Replace, "gPLink", value);
            await Send(conn, mod, ct);
            return new WriteResult(scopeDn, null, ["gPLink"]);
        }, scopeDn, "change Group Policy links");

    public Task<WriteResult> SetGpOptionsAsync(string scopeDn, bool blockInheritance, CancellationToken ct = default)
        => Run(async () =>
        {
            using var conn = Connect(true);
            await Send(conn, new ModifyRequest(scopeDn, DirectoryAttributeOperation.Replace,
                "gPOptions", blockInheritance ? "1" : "0"), ct);
            return new WriteResult(scopeDn, null, ["gPOptions"]);
        }, scopeDn, "change inheritance");

    /// <summary>
    /// Mints a GUID and adds the groupPolicyContainer that holds it, together with its
    /// Machine and User containers. If either container cannot be added, what was
    /// already added is removed again, so a failure part-way through leaves nothing behind.
    /// </summary>
    public Task<WriteResult> CreateGpoAsync(NewGpo g, CancellationToken ct = default)
        => Run(async () =>
        {
            var root = await GetRootDseAsync(ct);
            // Builds the DNS name from the DC= parts only, e.g. DC=corp,DC=example,DC=com gives
            // corp.example.com; other parts such as OU= are dropped.
            var domain = string.Join('.', root.DefaultNamingContext.Split(',')
                .Select(p => p.Trim()).Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                .Select(p => p[3..]));
            // Braced, upper-case GUID, used as both the RDN and the SYSVOL folder name so the two
            // agree.
            var guid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            var dn = $"CN={guid},CN=Policies,CN=System,{root.DefaultNamingContext}";
            var path = $@"\\{domain}\SysVol\{domain}\Policies\{guid}";

            using (var conn = Connect(true))
            {
                var add = new AddRequest(dn, "groupPolicyContainer");
                add.Attributes.Add(new DirectoryAttribute("displayName", g.Name));
                add.Attributes.Add(new DirectoryAttribute("gPCFileSysPath", path));
                add.Attributes.Add(new DirectoryAttribute("gPCFunctionalityVersion", "2"));
                add.Attributes.Add(new DirectoryAttribute("flags", "0"));
                add.Attributes.Add(new DirectoryAttribute("versionNumber", "0"));
                // The container is added first; the Machine and User children need it as their
                // parent.
                await Send(conn, add, ct);

                try
                {
                    await Send(conn, new AddRequest($"CN=Machine,{dn}", "container"), ct);
                    await Send(conn, new AddRequest($"CN=User,{dn}", "container"), ct);
                }
                catch
                {
                    // Children go before the parent, since deleting a non-leaf object fails;
                    // deleting a Machine container that was never added just fails quietly inside
                    // TryDelete.
                    await TryDelete(conn, $"CN=Machine,{dn}");
                    await TryDelete(conn, dn);
                    // The original add failure is rethrown, not any cleanup error.
                    throw;
                }
                return new WriteResult(dn, dn, ["objectClass", "displayName", "gPCFileSysPath", path]);
            }
        }, "CN=Policies", "create GPO");

    // ---------- error shaping ----------

    /// <summary>
    /// Turns a raw LDAP failure into something a person can act on. The common ones are
    /// not obscure: 50 (you may not do that here), 68 (something by that name is already
    /// there), 53 (the server refused — for an object this usually means it is protected
    /// from deletion) — each with a message that says what to do about it.
    /// </summary>
    private static async Task<WriteResult> Run(Func<Task<WriteResult>> op, string dn, string what)
    {
        // Already-shaped errors pass through as they are so the message is not wrapped twice.
        try { return await op(); }
        catch (DirectoryWriteException) { throw; }
        catch (DirectoryOperationException ex) { throw Translate(ex, what); }
        catch (LdapException ex) { throw new DirectoryWriteException($"The directory refused to {what}: {ex.Message}", "ldap", ex); }
    }

    private static DirectoryWriteException Translate(DirectoryOperationException ex, string what)
    {
        // Response can be null, in which case code is null and the message comes from the
        // exception itself; such failures fall through to the default case.
        var code = ex.Response?.ResultCode;
        var msg = ex.Response?.ErrorMessage ?? ex.Message;

        return code switch
        {
            ResultCode.InsufficientAccessRights =>
                new DirectoryWriteException($"Access denied. Your account does not have permission to {what} here.", "denied", ex),
            ResultCode.EntryAlreadyExists =>
                new DirectoryWriteException("An object with that name already exists in this container.", "exists", ex),
            ResultCode.NoSuchObject =>
                new DirectoryWriteException("The object no longer exists. Refresh and try again.", "notfound", ex),
            ResultCode.NotAllowedOnNonLeaf =>
                new DirectoryWriteException("The container is not empty.", "nonleaf", ex),
            ResultCode.AttributeOrValueExists =>
                new DirectoryWriteException("That value is already present.", "exists", ex),
            ResultCode.NoSuchAttribute =>
                new DirectoryWriteException("That value is not present.", "notfound", ex),
            ResultCode.ConstraintViolation or ResultCode.UnwillingToPerform when
                msg.Contains("0000052D", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("password", StringComparison.OrdinalIgnoreCase) =>
                new DirectoryWriteException("The password does not meet the domain's length, complexity or history requirements.", "password", ex),
            ResultCode.UnwillingToPerform when
                msg.Contains("00002035", StringComparison.OrdinalIgnoreCase) =>
                new DirectoryWriteException("The object is protected from accidental deletion. Remove the protection first.", "protected", ex),
            ResultCode.UnwillingToPerform =>
                new DirectoryWriteException($"The directory was unwilling to {what}: {Trim(msg)}", "unwilling", ex),
            ResultCode.ConstraintViolation =>
                new DirectoryWriteException($"Constraint violation: {Trim(msg)}", "constraint", ex),
            _ => new DirectoryWriteException($"Could not {what}: {code} {Trim(msg)}", code?.ToString(), ex),
        };
    }

    /// <summary>AD returns several lines; the first says what went wrong.</summary>
    private static string Trim(string s)
    {
        var i = s.IndexOf('\n');
        // A newline at index 0 keeps the whole string; otherwise only the first line is kept.
        s = i > 0 ? s[..i] : s;
        // Caps at 160 characters plus an ellipsis, so a 200-character line shows 160 and "…".
        return s.Length > 160 ? s[..160] + "…" : s;
    }

    /// <summary>
    /// Runs a modification without blocking the caller. The connection is synchronous,
    /// so this is off the request thread rather than truly asynchronous — the result is
    /// the same for the caller, and a slow write does not stall the whole process.
    /// </summary>
    private static Task<DirectoryResponse> Send(LdapConnection conn, DirectoryRequest req, CancellationToken ct)
        => Task.Run(() => conn.SendRequest(req), ct);

    /// <summary>
    /// Reads one object's attributes over an existing connection. The connection is
    /// synchronous throughout, so this runs off the request thread — matching what
    /// <see cref="Send"/> does for writes.
    /// </summary>
    private static async Task<SearchResultEntry?> ReadOn(
        LdapConnection conn, string dn, string[] attrs, CancellationToken ct)
    {
        var req = new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, attrs);
        // A base search for a DN that is not there fails rather than returning no entry.
        try
        {
            var res = await Task.Run(() => (SearchResponse)conn.SendRequest(req), ct);
            return res.Entries.Count == 0 ? null : res.Entries[0];
        }
        catch (DirectoryOperationException ex) when (ex.Response?.ResultCode == ResultCode.NoSuchObject) { return null; }
    }

    /// <summary>
    /// Deletes an object without replacing the caller's error if the cleanup fails too —
    /// the add already didn't happen, and that is what gets reported.
    /// </summary>
    private static async Task TryDelete(LdapConnection conn, string dn)
    {
        // Uses CancellationToken.None so that cleanup still runs after the caller has cancelled.
        try { await Send(conn, new DeleteRequest(dn), CancellationToken.None); }
        catch { /* best effort */ }
    }

    private static DirectoryAttributeModification Mod(string name, DirectoryAttributeOperation op, params string[] values)
    {
        var m = new DirectoryAttributeModification { Name = name, Operation = op };
        foreach (var v in values) m.Add(v);
        return m;
    }

    private static DirectoryAttributeModification ToModification(AttributeChange c) => c.Op switch
    {
        ChangeOp.Clear => Mod(c.Name, DirectoryAttributeOperation.Delete),
        ChangeOp.Add => Mod(c.Name, DirectoryAttributeOperation.Add, c.Values.ToArray()),
        ChangeOp.Remove => Mod(c.Name, DirectoryAttributeOperation.Delete, c.Values.ToArray()),
        _ => c.Values.Count == 0
            ? Mod(c.Name, DirectoryAttributeOperation.Delete)   // replace-with-nothing clears
            : Mod(c.Name, DirectoryAttributeOperation.Replace, c.Values.ToArray()),
    };

    /// <summary>
    /// Escapes an attribute value for a DN component (RFC 4514 part 2).
    /// </summary>
    private static string EscapeRdn(string v)
    {
        var sb = new System.Text.StringBuilder(v.Length + 8);
        for (var i = 0; i < v.Length; i++)
        {
            var c = v[i];
            // Escapes the RFC 4514 specials anywhere, '#' only in first position, and a space only
            // at either end; for example " a#b " becomes "\ a#b\ ".
            var mustEscape = c is '"' or '+' or ',' or ';' or '<' or '=' or '>' or '\\'
                || (c == '#' && i == 0)
                || (c == ' ' && (i == 0 || i == v.Length - 1));
            if (mustEscape) sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static int IndexOfUnescapedComma(string dn)
    {
        for (var i = 0; i < dn.Length; i++)
        {
            // Skips the character after a backslash so that "\," is not taken as a separator.
            if (dn[i] == '\\') { i++; continue; }
            if (dn[i] == ',') return i;
        }
        // With no separator the whole string counts as the RDN.
        return dn.Length;
    }
}
