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
        public List<JsonGroup> Groups { get; set; } = [];
    }

    private sealed class JsonGroup
    {
        public required string Id { get; set; }
        public string? DisplayName { get; set; }
        public string? Mail { get; set; }
        public string? Description { get; set; }
        public bool SecurityEnabled { get; set; }
        public bool MailEnabled { get; set; }
        public List<string> GroupTypes { get; set; } = [];
        public bool? OnPremisesSyncEnabled { get; set; }
        public string? OnPremisesSecurityIdentifier { get; set; }
        public List<string> Members { get; set; } = [];
    }

    private readonly List<CloudUser> _users;
    private readonly List<CloudGroup> _groups;
    private readonly Dictionary<string, List<string>> _members;

    public JsonCloudDirectory(string path)
    {
        var file = JsonSerializer.Deserialize<TenantFile>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        _users = file.Users;
        _groups = file.Groups.Select(g => new CloudGroup
        {
            Id = g.Id, DisplayName = g.DisplayName, Mail = g.Mail, Description = g.Description,
            SecurityEnabled = g.SecurityEnabled, MailEnabled = g.MailEnabled, GroupTypes = g.GroupTypes,
            OnPremisesSyncEnabled = g.OnPremisesSyncEnabled, OnPremisesSecurityIdentifier = g.OnPremisesSecurityIdentifier,
            MemberCount = g.Members.Count,
        }).ToList();
        _members = file.Groups.ToDictionary(g => g.Id, g => g.Members, StringComparer.OrdinalIgnoreCase);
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
