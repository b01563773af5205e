using HybridAd.Core.Model;

namespace HybridAd.Core.Abstractions;

/// <summary>A cloud directory user to create (Microsoft Graph terms).</summary>
public sealed record NewCloudUser(
    string DisplayName, string UserPrincipalName, string MailNickname,
    string Password, bool ForceChangePassword, bool AccountEnabled,
    string? GivenName, string? Surname, string? UsageLocation);

/// <summary>A cloud group to create.</summary>
public sealed record NewCloudGroup(
    string DisplayName, string MailNickname, string? Description, bool Microsoft365);

/// <summary>
/// Write operations against the cloud directory — its <c>Cloud*</c> cmdlet family (user /
/// group lifecycle and membership), Entra as the authority for cloud-only and synced users.
/// </summary>
public interface ICloudDirectoryWriter
{
    /// <summary>Enables or disables a cloud user's account.</summary>
    Task SetAccountEnabledAsync(string id, bool enabled, CancellationToken ct = default);

    /// <summary>
    /// Updates a cloud user's identity properties — the name-based subset: first/last
    /// name, display/known-as names, job/mail/alias, UPN, and profile/location fields.
    /// </summary>
    Task UpdateUserAsync(string id, IReadOnlyDictionary<string, string> properties, CancellationToken ct = default);

    /// <summary>Creates a cloud user and returns its id.</summary>
    Task<string?> CreateUserAsync(NewCloudUser user, CancellationToken ct = default);

    /// <summary>Creates a cloud group and returns its id.</summary>
    Task<string?> CreateGroupAsync(NewCloudGroup group, CancellationToken ct = default);

    /// <summary>Deletes a cloud user (soft-delete to the recycle bin).</summary>
    Task DeleteUserAsync(string id, CancellationToken ct = default);

    /// <summary>Deletes a cloud group.</summary>
    Task DeleteGroupAsync(string id, CancellationToken ct = default);

    /// <summary>Adds a member (user, group, or device object) to a group.</summary>
    Task AddGroupMemberAsync(string groupId, string memberId, CancellationToken ct = default);

    /// <summary>Removes a member from a group (the identity is whatever member listing surfaced).</summary>
    Task RemoveGroupMemberAsync(string groupId, string memberId, CancellationToken ct = default);

    /// <summary>Resets a cloud user's password; <paramref name="forceChange"/> requires a change at next sign-in.</summary>
    Task ResetPasswordAsync(string id, string password, bool forceChange, CancellationToken ct = default);
}
