/*
 * Immutable request records for cloud directory calls: property updates by id, new users and
 * groups, a bare id, and group membership changes.
 */
namespace HybridAd.Web.Api;

/// <summary>
/// Properties is a string-to-string map paired with the object named by Id.
/// </summary>
public sealed record CloudUpdateDto(
    string Id,
    Dictionary<string, string> Properties);

public sealed record NewCloudUserDto(
    string DisplayName,
    string UserPrincipalName,
    string Password,
    bool ForceChangePassword,
    bool AccountEnabled,
    string GivenName,
    string Surname,
    string UsageLocation);

public sealed record NewCloudGroupDto(
    string DisplayName,
    string Description,
    bool Microsoft365);

public sealed record CloudIdDto(string Id);

/// <summary>
/// Add carries the direction of the membership change for MemberId in GroupId.
/// </summary>
public sealed record CloudMemberDto(
    string GroupId,
    string MemberId,
    bool Add);
