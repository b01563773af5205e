namespace HybridAd.Web.Services;

using HybridAd.Core.Abstractions;
using HybridAd.Core.Model;

/// <summary>
/// The site's cloud directory when it has none. Empty rather than absent, so callers need no
/// special case.
/// </summary>
public sealed class UnconfiguredCloudDirectory : ICloudDirectory
{
    /// <summary>
    /// The await keeps this an async iterator matching the interface; it completes synchronously
    /// and yields nothing.
    /// </summary>
    public async IAsyncEnumerable<CloudUser> ListUsersAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    { await Task.CompletedTask; yield break; }

    public async IAsyncEnumerable<CloudGroup> ListGroupsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    { await Task.CompletedTask; yield break; }

    /// <summary>
    /// Any group id answers with an empty list; no lookup or error is made.
    /// </summary>
    public Task<IReadOnlyList<CloudMember>> GetGroupMembersAsync(string groupId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<CloudMember>>([]);
}
