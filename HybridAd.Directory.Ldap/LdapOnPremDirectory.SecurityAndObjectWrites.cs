/*
 * Reads the directory's rights catalogue and object security descriptors and performs every kind
 * of write through raw LDAP requests: attribute changes, passwords, enabling, unlocking, group
 * membership, moves, renames, deletes and creation of users, groups, OUs, computers and arbitrary
 * objects. Each write opens its own connection with Connect(true), builds one protocol request,
 * sends it with Send, and is wrapped in Run together with the target DN and a short action label.
 * Each returns a WriteResult holding the target DN, the resulting DN where the object is created,
 * moved or renamed (null otherwise), and the names of the attributes it touched. User creation is
 * the one write that needs several requests, sent in a fixed order.
 */
using System.DirectoryServices.Protocols;
using System.Security.Cryptography;
using System.Text;
using HybridAd.Core.Abstractions;
using HybridAd.Core.Model;
using HybridAd.Core.Security;
using HybridAd.Core.Write;

namespace HybridAd.Directory.Ldap;

/// <summary>
/// An AD implementation of <see cref="IOnPremDirectory"/> that speaks LDAP. Writes happen here through raw
/// LdapConnection requests.
/// </summary>
public sealed partial class LdapOnPremDirectory : IOnPremDirectory, IOnPremDirectoryWriter
{
    /// <summary>
    /// Builds the catalogue from three sources: extended rights under the configuration partition,
    /// then attributes and classes in the schema partition. A missing naming context skips that
    /// source.
    /// </summary>
    public async Task<IReadOnlyList<RightInfo>> GetRightsCatalogueAsync(CancellationToken ct = default)
    {
        RootDse root = await GetRootDseAsync(ct);
        var rights = new List<RightInfo>();

        // Extended rights, with what they apply to, and each one's valid-access flags.
        if (root.ConfigurationNamingContext is { } cc)
        {
            await foreach (var entry in PagedSearchAsync($"CN=Extended-Rights,{cc}", "(objectClass=controlAccessRight)",
                SearchScope.OneLevel, ["rightsGuid", "displayName", "validAccesses", "appliesTo"], ct))
            {
                if (!Guid.TryParse(Str(entry, "rightsGuid"), out Guid g)) continue;
                // validAccesses must match exactly: 0x8 alone is a validated write and 0x30 (read
                // plus write property) is a property set. Anything else, including the 0x100 used
                // when the value is missing or not a number, becomes an extended right.
                int flags = int.TryParse(Str(entry, "validAccesses"), out var f) ? f : 0x100;
                RightKind kind = flags switch
                {
                    0x8 => RightKind.ValidatedWrite,
                    0x30 => RightKind.PropertySet,
                    _ => RightKind.ExtendedRight
                };
                // appliesTo values that are not GUIDs are dropped rather than failing the whole
                // entry.
                List<Guid> appliesTo = Strs(entry, "appliesTo").Select(a => Guid.TryParse(a, out Guid x) ? x : Guid.Empty)
                                                               .Where(x => x != Guid.Empty).ToList();
                // Without a displayName the GUID text is used as the name. Trailing periods are
                // trimmed off either way.
                rights.Add(new RightInfo(g, (Str(entry, "displayName") ?? g.ToString()).TrimEnd('.'), kind, appliesTo));
            }
        }

        if (root.SchemaNamingContext is { } schema)
        {
            await foreach (var entry in PagedSearchAsync(schema, "(objectClass=attributeSchema)", SearchScope.OneLevel,
                ["schemaIDGUID", "lDAPDisplayName", "attributeSecurityGUID"], ct))
            {
                // AD stores schemaIDGUID as 16 raw bytes, and new Guid(byte[]) reads them in the
                // same byte order. Any other length is skipped, since the constructor would throw.
                byte[]? guid = Bytes(entry, "schemaIDGUID");
                if (guid is null || guid.Length != 16) continue;
                // attributeSecurityGUID names the property set an attribute belongs to. It is
                // carried as the attribute's single appliesTo entry, or as none when it is absent
                // or malformed.
                byte[]? pset = Bytes(entry, "attributeSecurityGUID");
                rights.Add(new RightInfo(new Guid(guid), Str(entry, "lDAPDisplayName") ?? "?", RightKind.Property,
                    pset is null || pset.Length != 16 ? Array.Empty<Guid>() : [ new Guid(pset) ]));
            }
            // Object classes can be created too - that's "create child" on a container.
            await foreach (var entry in PagedSearchAsync(schema, "(objectClass=classSchema)", SearchScope.OneLevel,
                ["schemaIDGUID", "lDAPDisplayName"], ct))
            {
                byte[]? guid = Bytes(entry, "schemaIDGUID");
                if (guid is not null && guid.Length == 16)
                    rights.Add(new RightInfo(new Guid(guid), Str(entry, "lDAPDisplayName") ?? "?", RightKind.Class, Array.Empty<Guid>()));
            }
        }

        // If every source was skipped or returned nothing, the built-in catalogue is returned, so
        // callers never get an empty list.
        return rights.Count == 0 ? AdRights.BuiltInCatalogue() : rights;
    }

    public async Task<byte[]?> GetSecurityDescriptorAsync(string dn, CancellationToken ct = default)
    {
        using LdapConnection conn = Connect(true);
        var req = new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, "nTSecurityDescriptor");
        // Without the flags control the SACL is asked for too, and an account that may not read
        // it gets no descriptor at all.
        req.Controls.Add(new SecurityDescriptorFlagControl(SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl));
        var res = (SearchResponse)await Send(conn, req, ct);
        // Returns null when the base search finds no entry. Otherwise it returns whatever Bytes
        // yields for the attribute.
        return res.Entries.Count == 0 ? null : Bytes(res.Entries[0], "nTSecurityDescriptor");
    }

    public Task<WriteResult> SetSecurityDescriptorAsync(string dn, byte[] descriptor, bool includeOwner, CancellationToken ct = default) =>
        Run(async () =>
        {
            using LdapConnection conn = Connect(true);
            // The whole binary descriptor replaces the stored value. The flag control below then
            // limits which parts of it the server applies, so the group and SACL in the bytes are
            // not written.
            var req = new ModifyRequest(dn, []);
            var attribute = new DirectoryAttributeModification { Name = "nTSecurityDescriptor", Operation = DirectoryAttributeOperation.Replace };
            attribute.Add(descriptor);
            req.Modifications.Add(attribute);

            // Only the DACL is written; the owner goes along only when asked for.
            req.Controls.Add(new SecurityDescriptorFlagControl(SecurityMasks.Dacl |
                (includeOwner ? SecurityMasks.Owner : 0)));
            await Send(conn, req, ct);
            return new WriteResult(dn, null, ["nTSecurityDescriptor"]);
        }, dn, "change permissions");

    /// <summary>
    /// Formats each byte as a backslash and two lowercase hex digits, the RFC 4515 filter escape
    /// form; for example { 0x0A, 0xFF } becomes "\0a\ff".
    /// </summary>
    private static string EscapeBinary(byte[] b) => string.Concat(b.Select(x => $"\\{x:x2}"));

    public Task<WriteResult> ModifyAsync(string dn, IReadOnlyList<AttributeChange> changes, CancellationToken ct = default) =>
        Run(async () =>
        {
            // An empty change list returns at once with nothing changed and never opens a
            // connection.
            if (changes.Count == 0) return new WriteResult(dn, null, Array.Empty<string>());
            using LdapConnection conn = Connect(true);
            // All changes go into one modify request, which LDAP applies as a whole or not at all.
            // The reported names follow the input order, duplicates included.
            var request = new ModifyRequest(dn);
            foreach (AttributeChange change in changes)
                request.Modifications.Add(ToModification(change));
            await Send(conn, request, ct);
            return new WriteResult(dn, null, changes.Select(c => c.Name).ToList());
        }, dn, "modify");

    public Task<WriteResult> SetPasswordAsync(string dn, string newPassword, bool mustChangeAtNextLogon,
                                              bool unlock, CancellationToken ct = default) =>
        Run(async () =>
        {
            using LdapConnection conn = Connect(true);
            // AD takes unicodePwd only as the password wrapped in double quotes and encoded as
            // UTF-16LE. It is added first so that Modifications[0] below refers to it.
            var request = new ModifyRequest(dn);
            request.Modifications.Add(new DirectoryAttributeModification
            {
                Name = "unicodePwd", Operation = DirectoryAttributeOperation.Replace
            });
            request.Modifications[0].Add(Encoding.Unicode.GetBytes($"\"{newPassword}\""));
            // pwdLastSet = 0 forces a change at next logon, and lockoutTime = 0 clears a lockout.
            // They travel in the same request as the password, so they apply only if the password
            // is accepted.
            if (mustChangeAtNextLogon)
                request.Modifications.Add(Mod("pwdLastSet", DirectoryAttributeOperation.Replace, "0"));
            if (unlock)
                request.Modifications.Add(Mod("lockoutTime", DirectoryAttributeOperation.Replace, "0"));
            await Send(conn, request, ct);
            // The reported names mirror exactly the modifications that were added above.
            var changed = new List<string> { "unicodePwd" };
            if (mustChangeAtNextLogon) changed.Add("pwdLastSet");
            if (unlock) changed.Add("lockoutTime");
            return new WriteResult(dn, null, changed);
        }, dn, "reset password");

    public Task<WriteResult> SetEnabledAsync(string dn, bool enabled, CancellationToken ct = default) =>
        Run(async () =>
        {
            using LdapConnection conn = Connect(true);
            SearchResultEntry entry = await ReadOn(conn, dn, ["userAccountControl"], ct)
                ?? throw new DirectoryWriteException("The object no longer exists.", "notfound");
            // If userAccountControl cannot be parsed, the flags start from UfNormalAccount. Only
            // the disable bit is then cleared or set, and every other bit is kept.
            int current = int.TryParse(Str(entry, "userAccountControl"), out int uac) ? uac : UfNormalAccount;
            int updated = enabled ? current & ~UfAccountDisable : current | UfAccountDisable;
            // When the bit is already in the wanted state no request is sent. For example,
            // enabling an account whose flags are UfNormalAccount alone reports no changed
            // attributes.
            if (updated == current)
                return new WriteResult(dn, null, Array.Empty<string>());
            var request = new ModifyRequest(dn, DirectoryAttributeOperation.Replace, "userAccountControl", updated.ToString());
            await Send(conn, request, ct);
            return new WriteResult(dn, null, ["userAccountControl"]);
        }, dn, enabled ? "enable" : "disable");

    public Task<WriteResult> UnlockAsync(string dn, CancellationToken ct = default) =>
        Run(async () =>
        {
            using LdapConnection conn = Connect(true);
            // Writing lockoutTime = 0 clears the lockout unconditionally, even if the account was
            // not locked.
            var request = new ModifyRequest(dn, DirectoryAttributeOperation.Replace, "lockoutTime", "0");
            await Send(conn, request, ct);
            return new WriteResult(dn, null, ["lockoutTime"]);
        }, dn, "unlock");

    public Task<WriteResult> AddGroupMemberAsync(string groupDn, string memberDn, CancellationToken ct = default) =>
        Run(async () =>
        {
            using LdapConnection conn = Connect(true);
            try
            {
                // The when clause translates the error only to classify it. If the member is
                // already present, the method returns success with no changed attributes, so
                // repeating an add is harmless.
                await Send(conn, new ModifyRequest(groupDn, DirectoryAttributeOperation.Add, "member", memberDn), ct);
            }
            catch (DirectoryOperationException ex) when (Translate(ex, "add member").Code == "exists")
            {
                return new WriteResult(groupDn, null, Array.Empty<string>());
            }
            return new WriteResult(groupDn, null, ["member"]);
        }, groupDn, "add member");

    public Task<WriteResult> RemoveGroupMemberAsync(string groupDn, string memberDn, CancellationToken ct = default) =>
        Run(async () =>
        {
            using LdapConnection conn = Connect(true);
            // Unlike adding, a failed delete of the value here is not special-cased; the error
            // propagates.
            await Send(conn, new ModifyRequest(groupDn, DirectoryAttributeOperation.Delete, "member", memberDn), ct);
            return new WriteResult(groupDn, null, ["member"]);
        }, groupDn, "remove member");

    public Task<WriteResult> MoveAsync(string dn, string newParentDn, CancellationToken ct = default) =>
        Run(async () =>
        {
            // The RDN is the first RFC 2253 component; LDAP splits it on an unescaped comma.
            string rdn = dn[..IndexOfUnescapedComma(dn)];
            using LdapConnection conn = Connect(true);
            // The RDN is kept unchanged and only the parent changes. For example, "CN=Smith\,
            // Ann,OU=A,DC=ex" moved to "OU=B,DC=ex" keeps "CN=Smith\, Ann" and becomes "CN=Smith\,
            // Ann,OU=B,DC=ex".
            await Send(conn, new ModifyDNRequest(dn, newParentDn, rdn) { DeleteOldRdn = true }, ct);
            return new WriteResult(dn, $"{rdn},{newParentDn}", Array.Empty<string>());
        }, dn, "move");

    public Task<WriteResult> RenameAsync(string dn, string newName, CancellationToken ct = default) =>
        Run(async () =>
        {
            // Splits at the first unescaped comma. "CN=Old,OU=Staff,DC=ex" gives oldRdn "CN=Old"
            // and parent "OU=Staff,DC=ex", and the naming attribute is "CN", the text before the
            // first '='.
            string oldRdn = dn[..IndexOfUnescapedComma(dn)];
            string parent = dn[(IndexOfUnescapedComma(dn) + 1)..];
            string attr = oldRdn[..oldRdn.IndexOf('=')];
            // Only the new value is escaped; the naming attribute is reused as it stands. With
            // newName "New" the object becomes "CN=New,OU=Staff,DC=ex", and DeleteOldRdn removes
            // the old "Old" value.
            string newRdn = $"{attr}={EscapeRdn(newName)}";
            using LdapConnection conn = Connect(true);
            await Send(conn, new ModifyDNRequest(dn, parent, newRdn) { DeleteOldRdn = true }, ct);
            return new WriteResult(dn, $"{newRdn},{parent}", [attr]);
        }, dn, "rename");

    public Task<WriteResult> DeleteAsync(string dn, bool subtree, CancellationToken ct = default) =>
        Run(async () =>
        {
            using LdapConnection conn = Connect(true);
            var request = new DeleteRequest(dn);
            // Microsoft's tree-delete control deletes a container and everything below it in one
            // request; it is sent as critical.
            if (subtree)
                request.Controls.Add(new DirectoryControl(TreeDeleteOid, null, isCritical: true, true));
            try
            {
                await Send(conn, request, ct);
            }
            catch (DirectoryOperationException ex) when (ex.Response?.ResultCode == ResultCode.NotAllowedOnNonLeaf)
            {
                // This error is mapped to the "nonleaf" code, so a caller can ask for confirmation
                // and retry with subtree set.
                throw new DirectoryWriteException(
                    "This container has children. Confirm deleting everything inside it.", "nonleaf");
            }
            return new WriteResult(dn, null, Array.Empty<string>());
        }, dn, "delete");

    public Task<WriteResult> CreateUserAsync(NewUser u, CancellationToken ct = default) =>
        Run(async () =>
        {
            // The name is escaped into the CN, so "Smith, Ann" becomes a single RDN component. Run
            // is given the parent DN because the new object does not exist yet.
            string dn = $"CN={EscapeRdn(u.Name)},{u.ParentDn}";
            using LdapConnection conn = Connect(true);

            var add = new AddRequest(dn, "user");
            add.Attributes.Add(new DirectoryAttribute("sAMAccountName", u.SamAccountName));
            // Optional attributes that are null or empty are left out of the add entirely rather
            // than sent as empty values.
            if (!string.IsNullOrEmpty(u.UserPrincipalName)) add.Attributes.Add(new DirectoryAttribute("userPrincipalName", u.UserPrincipalName));
            if (!string.IsNullOrEmpty(u.GivenName)) add.Attributes.Add(new DirectoryAttribute("givenName", u.GivenName));
            if (!string.IsNullOrEmpty(u.Surname)) add.Attributes.Add(new DirectoryAttribute("sn", u.Surname));
            add.Attributes.Add(new DirectoryAttribute("displayName", u.DisplayName ?? u.Name));
            if (!string.IsNullOrEmpty(u.Description)) add.Attributes.Add(new DirectoryAttribute("description", u.Description));
            // Add it disabled (0x2) and with no password required (0x20); the password has to be set on its own.
            add.Attributes.Add(new DirectoryAttribute("userAccountControl", (UfNormalAccount | UfPasswdNotReqd | UfAccountDisable).ToString()));
            await Send(conn, add, ct);

            // Second of three steps: the password is set on the object that now exists, and step
            // three runs only if this one succeeds.
            var pw = new ModifyRequest(dn);
            pw.Modifications.Add(new DirectoryAttributeModification
            {
                Name = "unicodePwd", Operation = DirectoryAttributeOperation.Replace
            });
            pw.Modifications[0].Add(Encoding.Unicode.GetBytes($"\"{u.Password}\""));
            try
            {
                await Send(conn, pw, ct);
            }
            catch (DirectoryOperationException raw) when (Translate(raw, "set the password") is var ex)
            {
                // The policy rejected the password, so remove what we added.
                await TryDelete(conn, dn);
                throw new DirectoryWriteException($"The user was not created because the password was rejected: {ex.Message}", ex.Code);
            }

            // Third step: the final flags replace the creation-time ones, which drops
            // UfPasswdNotReqd and sets or clears the disable bit according to u.Enabled.
            var finish = new ModifyRequest(dn);
            finish.Modifications.Add(Mod("userAccountControl", DirectoryAttributeOperation.Replace,
                (u.Enabled ? UfNormalAccount : UfNormalAccount | UfAccountDisable).ToString()));
            if (u.MustChangePassword)
                finish.Modifications.Add(Mod("pwdLastSet", DirectoryAttributeOperation.Replace, "0"));
            await Send(conn, finish, ct);
            return new WriteResult(dn, dn, ["objectClass", "sAMAccountName", "userPrincipalName", "unicodePwd", "userAccountControl"]);
        }, u.ParentDn, "create user");

    public Task<WriteResult> CreateGroupAsync(NewGroup g, CancellationToken ct = default) =>
        Run(async () =>
        {
            string dn = $"CN={EscapeRdn(g.Name)},{g.ParentDn}";
            // Global and DomainLocal map directly. Every other scope value becomes universal.
            int kind = g.Scope switch
            {
                GroupScope.Global => GroupTypeGlobal,
                GroupScope.DomainLocal => GroupTypeDomainLocal,
                _ => GroupTypeUniversal
            };
            // The security bit is combined with the scope; a global security group gets
            // GroupTypeGlobal | GroupTypeSecurity, while a distribution group keeps the scope
            // value alone.
            if (g.IsSecurity) kind |= GroupTypeSecurity;

            using LdapConnection conn = Connect(true);
            var add = new AddRequest(dn, "group");
            add.Attributes.Add(new DirectoryAttribute("sAMAccountName", g.SamAccountName));
            add.Attributes.Add(new DirectoryAttribute("groupType", kind.ToString()));
            if (!string.IsNullOrEmpty(g.Description)) add.Attributes.Add(new DirectoryAttribute("description", g.Description));
            await Send(conn, add, ct);
            return new WriteResult(dn, dn, ["objectClass", "sAMAccountName", "groupType"]);
        }, g.ParentDn, "create group");

    public Task<WriteResult> CreateOuAsync(NewOu ou, CancellationToken ct = default) =>
        Run(async () =>
        {
            string dn = $"OU={EscapeRdn(ou.Name)},{ou.ParentDn}";
            using LdapConnection conn = Connect(true);
            var add = new AddRequest(dn, "organizationalUnit");
            if (!string.IsNullOrEmpty(ou.Description)) add.Attributes.Add(new DirectoryAttribute("description", ou.Description));
            await Send(conn, add, ct);
            return new WriteResult(dn, dn, ["objectClass"]);
        }, ou.ParentDn, "create OU");

    public Task<WriteResult> CreateComputerAsync(NewComputer c, CancellationToken ct = default) =>
        Run(async () =>
        {
            // A computer account's name is the machine name without the trailing "$".
            string machine = c.Name.TrimEnd('$').ToUpperInvariant();
            string dn = $"CN={EscapeRdn(machine)},{c.ParentDn}";
            using LdapConnection conn = Connect(true);
            var add = new AddRequest(dn, "computer");
            add.Attributes.Add(new DirectoryAttribute("sAMAccountName", $"{machine}$"));
            // The account is created as a workstation trust with no password required. No password
            // is set here.
            add.Attributes.Add(new DirectoryAttribute("userAccountControl", (UfWorkstationTrust | UfPasswdNotReqd).ToString()));
            if (!string.IsNullOrEmpty(c.Description)) add.Attributes.Add(new DirectoryAttribute("description", c.Description));
            await Send(conn, add, ct);
            return new WriteResult(dn, dn, ["objectClass", "sAMAccountName", "userAccountControl"]);
        }, c.ParentDn, "create computer");

    public Task<WriteResult> CreateObjectAsync(NewObject o, CancellationToken ct = default) =>
        Run(async () =>
        {
            // Unlike the typed creators, the RDN is used exactly as given, so the caller must
            // supply it already escaped.
            string dn = $"{o.Rdn},{o.ParentDn}";
            using LdapConnection conn = Connect(true);
            var add = new AddRequest(
                dn,
                [new DirectoryAttribute("objectClass", [.. o.ObjectClasses])]);
            // Attributes with no values are skipped, and the returned names list filters them out
            // the same way, so it matches what was actually sent.
            foreach (var (attr, values) in o.Attributes)
                if (values.Count > 0)
                    add.Attributes.Add(new DirectoryAttribute(attr, [.. values]));
            await Send(conn, add, ct);
            return new WriteResult(dn, dn, new[] { "objectClass" }.Concat(o.Attributes.Where(a => a.Value.Count > 0).Select(a => a.Key)).ToList());
        }, o.ParentDn, "create object");
}
