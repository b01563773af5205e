using HybridAd.Core.Model;

namespace HybridAd.Core.Abstractions;

/// <summary>
/// Read access to the cloud directory (Entra for M365) — users, groups, and group
/// membership. Nothing here writes it.
/// Listings stream as IAsyncEnumerable<T>.
/// </summary>
public interface ICloudDirectory
{
    /// <summary>Every cloud user — including licensed service accounts, which sync excludes.</summary>
    IAsyncEnumerable<CloudUser> ListUsersAsync(CancellationToken ct = default);

    /// <summary>Every cloud group.</summary>
    IAsyncEnumerable<CloudGroup> ListGroupsAsync(CancellationToken ct = default);

    /// <summary>Member ids of one cloud group, by group id. A finite result — it materialises.</summary>
    Task<IReadOnlyList<CloudMember>> GetGroupMembersAsync(string groupId, CancellationToken ct = default);
}
