using HybridAd.Core.Model;
using HybridAd.Core.Write;

namespace HybridAd.Core.Abstractions;

/// <summary>
/// The write surface against the on-prem directory — the in-scope guts of
/// <c>Hybrid.ActiveDirectoryLib</c> (user / group / OU lifecycle and attribute writes). Each op
/// returns a <see cref="WriteResult"/> that never silently truncates and reports its clamped
/// outcome. Async with CancellationToken throughout.
/// </summary>
public interface IOnPremDirectoryWriter
{
    /// <summary>Modifies attributes on an object: replace/clear single-valued, add/remove multi-valued.</summary>
    Task<WriteResult> ModifyAsync(string dn, IReadOnlyList<AttributeChange> changes, CancellationToken ct = default);

    /// <summary>Sets a user's password. The clearText secret is encoded in the core and never logged.</summary>
    Task<WriteResult> SetPasswordAsync(string dn, string newPassword, bool mustChangeAtNextLogon, bool unlock, CancellationToken ct = default);

    /// <summary>Enables or disables a user account.</summary>
    Task<WriteResult> SetEnabledAsync(string dn, bool enabled, CancellationToken ct = default);

    /// <summary>Unlocks a locked-out account (clears <c>lockoutTime</c>).</summary>
    Task<WriteResult> UnlockAsync(string dn, CancellationToken ct = default);

    /// <summary>Adds a user/group to a group's <c>member</c> (capped at the range link limit).</summary>
    Task<WriteResult> AddGroupMemberAsync(string groupDn, string memberDn, CancellationToken ct = default);

    /// <summary>Removes a member from a group's <c>member</c>.</summary>
    Task<WriteResult> RemoveGroupMemberAsync(string groupDn, string memberDn, CancellationToken ct = default);

    /// <summary>Moves an object to a new parent container.</summary>
    Task<WriteResult> MoveAsync(string dn, string newParentDn, CancellationToken ct = default);

    /// <summary>Renames an object (RDN change under its current parent).</summary>
    Task<WriteResult> RenameAsync(string dn, string newName, CancellationToken ct = default);

    /// <summary>Deletes an object; <paramref name="subtree"/> deletes a subtree (opt-in).</summary>
    Task<WriteResult> DeleteAsync(string dn, bool subtree, CancellationToken ct = default);

    /// <summary>Creates a user and returns its DN in the result.</summary>
    Task<WriteResult> CreateUserAsync(NewUser user, CancellationToken ct = default);

    /// <summary>Creates a group and returns its DN in the result.</summary>
    Task<WriteResult> CreateGroupAsync(NewGroup group, CancellationToken ct = default);

    /// <summary>Creates an OU and returns its DN in the result.</summary>
    Task<WriteResult> CreateOuAsync(NewOu ou, CancellationToken ct = default);

    /// <summary>Creates a computer account and returns its DN in the result.</summary>
    Task<WriteResult> CreateComputerAsync(NewComputer computer, CancellationToken ct = default);

    /// <summary>Creates an AD site and returns its DN in the result.</summary>
    Task<WriteResult> CreateSiteAsync(NewSite site, CancellationToken ct = default);

    /// <summary>
    /// Creates one of the AD object kinds the specialised creators don't cover
    /// — group policy, subnet, site link / bridge, DNS zone / node, and the
    /// AD-internal containers — and returns its DN in the result.
    /// </summary>
    Task<WriteResult> CreateObjectAsync(NewObject obj, CancellationToken ct = default);

    /// <summary>Sets a scope's complete GPO link list — in link order — replacing
    /// what is there. The scope is any <c>gPLink</c> holder: a domain or OU here;
    /// site-level links are matched by their caller today.</summary>
    Task<WriteResult> SetGpLinksAsync(string scopeDn, IReadOnlyList<GpLink> links, CancellationToken ct = default);

    /// <summary>Sets a scope's GPO Options — <c>BlockInheritance</c> — writing the
    /// <c>gPOptions</c> attribute (1 = blocked).</summary>
    Task<WriteResult> SetGpOptionsAsync(string scopeDn, bool blockInheritance, CancellationToken ct = default);

    /// <summary>Creates a group policy object: its directory record, GPC file-system
    /// object template, and <c>versionNumber</c> 0. <paramref name="gpo"/>'s
    /// <see cref="NewGpo.Sysvol"/> is a staging directory laid into the GPC —
    /// pointing it at the domain's own <c>Policies</c> share publishes the policy.</summary>
    Task<WriteResult> CreateGpoAsync(NewGpo gpo, CancellationToken ct = default);

    /// <summary>Deletes a group policy object — its directory record and GPC
    /// file-system object — disabling it first, as AD itself deletes one for good.</summary>
    Task<WriteResult> DeleteGpoAsync(string gpoDn, CancellationToken ct = default);

    /// <summary>Adds a DNS record to a zone (or zone apex).</summary>
    Task<WriteResult> AddDnsRecordAsync(string zoneDn, string name, string type, string data, int ttl, CancellationToken ct = default);

    /// <summary>Updates a DNS record: the old record is removed and the replacement written.</summary>
    Task<WriteResult> UpdateDnsRecordAsync(string zoneDn, string name, string type, string oldData, string newData, int ttl, CancellationToken ct = default);

    /// <summary>Deletes a DNS record; an empty <paramref name="data"/> matches on name and type alone.</summary>
    Task<WriteResult> DeleteDnsRecordAsync(string zoneDn, string name, string type, string data, CancellationToken ct = default);

    /// <summary>
    /// Writes an object's discretionary ACL from a binary self-relative security
    /// descriptor — the template and restore-from-XML targets and SD paste.
    /// <paramref name="includeOwner"/> also replaces the owner; the write reuses the
    /// read session, so its <c>SeSecurityPrivilege</c> covers SACL and owner.
    /// </summary>
    Task<WriteResult> SetSecurityDescriptorAsync(string dn, byte[] descriptor, bool includeOwner, CancellationToken ct = default);
}
