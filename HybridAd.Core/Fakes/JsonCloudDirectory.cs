using System.Runtime.CompilerServices;
using System.Text.Json;
using HybridAd.Core.Abstractions;
using HybridAd.Core.Model;

namespace HybridAd.Core.Fakes;

/// <summary>
/// The sample tenant offered beside <see cref="DemoOnPremDirectory"/>: users, groups and group
/// members read once from a JSON file of the same shape as Graph's objects, each group listing
/// its members' ids.
/// </summary>
public sealed class JsonCloudDirectory : ICloudDirectory
{
    private sealed class TenantFile
    {
        public List<CloudUser> Users { get; set; } = [];
        public List<CloudGroup> Groups { get; set; } = [];
    }

    private readonly List<CloudUser> _users;
    private readonly List<CloudGroup> _groups;
    private readonly Dictionary<string, List<string>> _members;

    public JsonCloudDirectory(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var file = doc.RootElement.Deserialize<TenantFile>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        // Each group lists its members' ids beside the group's own fields.
        _members = doc.RootElement.GetProperty("groups").EnumerateArray().ToDictionary(
            g => g.GetProperty("id").GetString()!,
            g => g.GetProperty("members").EnumerateArray().Select(m => m.GetString()!).ToList(),
            StringComparer.OrdinalIgnoreCase);
        _users = file.Users;
        _groups = file.Groups.Select(g => g with { MemberCount = _members[g.Id].Count }).ToList();
    }

    public async IAsyncEnumerable<CloudUser> ListUsersAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        await Task.CompletedTask;
        foreach (var u in _users) yield return u;
    }

    public async IAsyncEnumerable<CloudGroup> ListGroupsAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        await Task.CompletedTask;
        foreach (var g in _groups) yield return g;
    }

    /// <summary>An unknown group id answers with an empty list, as an empty group would.</summary>
    public Task<IReadOnlyList<CloudMember>> GetGroupMembersAsync(string groupId, CancellationToken ct = default)
    {
        var ids = _members.GetValueOrDefault(groupId) ?? [];
        // Members are users or nested groups; the type is named as Graph names it.
        return Task.FromResult<IReadOnlyList<CloudMember>>(ids.Select(id =>
            _users.FirstOrDefault(u => u.Id == id) is { } u
                ? new CloudMember(u.Id, "user", u.DisplayName, u.UserPrincipalName, u.Mail)
                : _groups.FirstOrDefault(g => g.Id == id) is { } g
                    ? new CloudMember(g.Id, "group", g.DisplayName, null, g.Mail)
                    : null).OfType<CloudMember>().ToList());
    }
}
