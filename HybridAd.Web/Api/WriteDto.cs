using HybridAd.Core.Write;

namespace HybridAd.Web.Api;

/// <summary>Attribute edits: a name, the new values (empty clears it), and the intent.</summary>
public sealed record ChangeDto(string Name, List<string> Values, ChangeOp Op = default);

/// <summary>Several edits of one object, applied as a single LDAP modify.</summary>
public sealed record ModifyRequestDto(string Dn, List<ChangeDto> Changes);

/// <summary>
/// Reset request: the new password, whether it must be changed at next sign-in, and whether to
/// unlock the account.
/// </summary>
public sealed record PasswordRequestDto(string Dn, string Password, bool MustChange, bool Unlock);
public sealed record EnabledRequestDto(string Dn, bool Enabled);
/// <summary>
/// For actions that need only the object's distinguished name.
/// </summary>
public sealed record DnRequestDto(string Dn);
