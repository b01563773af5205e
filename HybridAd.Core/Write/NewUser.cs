using HybridAd.Core.Model;

namespace HybridAd.Core.Write;

/// <summary>
/// Input for <see cref="Abstractions.IOnPremDirectoryWriter.CreateUserAsync"/>.
/// </summary>
/// <param name="ParentDn">Distinguished name of the parent container (e.g. "OU=Onboarding,DC=contoso,DC=local").</param>
/// <param name="Name">Object "Name" (cn value).</param>
/// <param name="SamAccountName">AD logon name (pre-Windows 2000).</param>
/// <param name="UserPrincipalName">UPN (user@domain). Optional.</param>
/// <param name="GivenName">First name. Optional.</param>
/// <param name="Surname">Last name. Optional.</param>
/// <param name="DisplayName">Display name. Optional.</param>
/// <param name="Description">Description attribute. Optional.</param>
/// <param name="Password">Initial password. Optional.</param>
/// <param name="MustChangePassword">When true the account is forced to change password on first logon.</param>
/// <param name="Enabled">When false the account is created disabled.</param>
public sealed record NewUser(
    string ParentDn,
    string Name,
    string SamAccountName,
    string? UserPrincipalName,
    string? GivenName,
    string? Surname,
    string? DisplayName,
    string? Description,
    string? Password,
    bool MustChangePassword,
    bool Enabled);
