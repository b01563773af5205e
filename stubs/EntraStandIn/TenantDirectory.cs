using System.Text.Json;
using System.Text.Json.Nodes;

namespace EntraStandIn;

public sealed record SeedFile(TenantSeed Tenant, List<ClientSeed> Clients, List<JsonObject> Users, List<JsonObject> Groups);
public sealed record TenantSeed(string Id, string DisplayName, List<DomainSeed> VerifiedDomains);
public sealed record DomainSeed(string Name, bool IsDefault);
/// <summary>A registered application. Without CertificatePath the certificate given at start-up is used.</summary>
public sealed record ClientSeed(string ClientId, string? DisplayName, string? CertificatePath, List<string>? RedirectUris);

/// <summary>A failed Graph call, written out as Graph's error envelope.</summary>
public sealed class GraphException(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public static GraphException BadRequest(string message) => new(400, "Request_BadRequest", message);
    public static GraphException NotFound(string id) =>
        new(404, "Request_ResourceNotFound", $"Resource '{id}' does not exist or one of its queried reference-property objects are not present.");
}

/// <summary>A user, group or the organization. Props holds only known properties, under their Graph spelling.</summary>
public sealed class DirObject(string kind, JsonObject props)
{
    public string Kind { get; } = kind;
    public JsonObject Props { get; } = props;
    public string Id => (string)Props["id"]!;
    public bool Synced => Props["onPremisesSyncEnabled"]?.GetValue<bool>() == true;
    public List<string> Members { get; } = new();
}

/// <summary>
/// The tenant's users and groups, in memory. One lock guards everything: calls are few and small,
/// and it keeps multi-step checks (duplicate UPN, membership) consistent.
/// </summary>
public sealed class TenantDirectory
{
    // Properties each type exposes, in the order they are written when no $select is given.
    public static readonly string[] UserProps = ["id", "userPrincipalName", "displayName", "givenName", "surname", "mail",
        "mailNickname", "accountEnabled", "jobTitle", "department", "officeLocation", "mobilePhone", "businessPhones",
        "usageLocation", "onPremisesImmutableId", "onPremisesSyncEnabled", "createdDateTime", "lastPasswordChangeDateTime"];
    public static readonly string[] GroupProps = ["id", "displayName", "description", "mail", "mailNickname", "mailEnabled",
        "securityEnabled", "groupTypes", "onPremisesSyncEnabled", "onPremisesSecurityIdentifier", "createdDateTime"];
    public static readonly string[] OrgProps = ["id", "displayName", "tenantType", "verifiedDomains"];
    // What a create or PATCH may set; every other known property is read-only.
    private static readonly string[] UserWritable = ["userPrincipalName", "displayName", "givenName", "surname", "mail",
        "mailNickname", "accountEnabled", "jobTitle", "department", "officeLocation", "mobilePhone", "businessPhones",
        "usageLocation", "passwordProfile"];
    private static readonly string[] GroupWritable = ["displayName", "description", "mailNickname", "mailEnabled", "securityEnabled", "groupTypes"];
    private const string OnPremMastered =
        "Unable to update the specified properties for on-premises mastered Directory Sync objects or objects currently undergoing migration.";

    private readonly object _gate = new();
    private readonly List<DirObject> _objects = new();   // insertion order is the listing order

    public TenantSeed Tenant { get; }

    public TenantDirectory(SeedFile seed)
    {
        Tenant = seed.Tenant;
        // Seed keys are matched ignoring case and stored under the Graph spelling, so a typo fails at start.
        JsonObject Load(JsonObject src, string kind) => new(src.Where(kv => kv.Key != "members").Select(kv =>
            KeyValuePair.Create(Canon(kv.Key, Known(kind)) ?? throw new InvalidDataException($"Seed {kind} has unknown property '{kv.Key}'."),
                kv.Value?.DeepClone())));
        foreach (var u in seed.Users) _objects.Add(new DirObject("user", Load(u, "user")));
        foreach (var g in seed.Groups)
        {
            var group = new DirObject("group", Load(g, "group"));
            group.Members.AddRange(g["members"]?.AsArray().Select(m => (string)m!) ?? []);
            _objects.Add(group);
        }
        foreach (var m in _objects.SelectMany(g => g.Members).Where(m => Find(m) is null))
            throw new InvalidDataException($"A seed group names unknown member '{m}'.");
    }

    private static string[] Known(string kind) => kind switch { "user" => UserProps, "group" => GroupProps, _ => OrgProps };
    private static string? Canon(string name, string[] names) => names.FirstOrDefault(p => p.Equals(name, StringComparison.OrdinalIgnoreCase));
    private static string Now => DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
    private DirObject? Find(string id) => _objects.FirstOrDefault(o => o.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    private DirObject Get(string kind, string id) => Find(id) is { } o && o.Kind == kind ? o : throw GraphException.NotFound(id);

    /// <summary>Fails a $select naming a property that none of the given types has.</summary>
    public static string[]? ParseSelect(string? raw, params string[][] types)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var names = raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (var n in names.Where(n => !types.Any(t => Canon(n, t) is not null)))
            throw GraphException.BadRequest($"Could not find a property named '{n}' on the requested type.");
        return names;
    }

    /// <summary>Writes the $select'ed properties (all known ones when none), unset ones as null.</summary>
    private static JsonObject Project(DirObject o, string[]? select, bool withType)
    {
        var r = new JsonObject();
        if (withType) r["@odata.type"] = "#microsoft.graph." + o.Kind;
        // A name valid only on the other type (members hold both) is left out, as Graph does.
        foreach (var name in (select ?? Known(o.Kind)).Select(n => Canon(n, Known(o.Kind))).OfType<string>())
            r[name] = o.Props[name]?.DeepClone();
        return r;
    }

    public List<JsonObject> List(string kind, string[]? select)
    {
        lock (_gate) return _objects.Where(o => o.Kind == kind).Select(o => Project(o, select, false)).ToList();
    }

    public List<JsonObject> ListMembers(string groupId, string[]? select)
    {
        lock (_gate) return Get("group", groupId).Members.Select(m => Project(Find(m)!, select, true)).ToList();
    }

    public JsonObject Organization(string[]? select) => Project(new DirObject("organization", new JsonObject
    {
        ["id"] = Tenant.Id, ["displayName"] = Tenant.DisplayName, ["tenantType"] = "AAD",
        ["verifiedDomains"] = new JsonArray(Tenant.VerifiedDomains.Select(d => (JsonNode)new JsonObject
            { ["name"] = d.Name, ["isDefault"] = d.IsDefault, ["isInitial"] = d.IsDefault, ["type"] = "Managed" }).ToArray()),
    }), select, false);

    public DirObject? FindUserByUpn(string upn)
    {
        lock (_gate) return _objects.FirstOrDefault(o => o.Kind == "user" &&
            string.Equals((string?)o.Props["userPrincipalName"], upn, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Every group the object is in, directly or through nested groups, as Entra's groups claim.</summary>
    public List<string> TransitiveGroupIds(string id)
    {
        lock (_gate)
        {
            var found = new List<string>();
            var todo = new Queue<string>([id]);
            while (todo.TryDequeue(out var cur))
                foreach (var g in _objects.Where(o => o.Kind == "group" && o.Members.Contains(cur, StringComparer.OrdinalIgnoreCase)))
                    if (!found.Contains(g.Id)) { found.Add(g.Id); todo.Enqueue(g.Id); }   // also what stops cycles
            return found;
        }
    }

    // ---- request bodies ----------------------------------------------------------------------------
    // Keys come back under the Graph spelling; a name that cannot be set fails the whole call.
    private static Dictionary<string, JsonNode?> Settable(JsonObject body, string[] writable, string kind)
    {
        var r = new Dictionary<string, JsonNode?>();
        foreach (var (k, v) in body)
            r[Canon(k, writable) ?? throw GraphException.BadRequest(Canon(k, Known(kind)) is null
                ? $"Property '{k}' does not exist on type 'microsoft.graph.{kind}'." : $"Property '{k}' is read-only and cannot be set.")] = v;
        return r;
    }

    private static GraphException Invalid(string name, string kind) =>
        GraphException.BadRequest($"Invalid value specified for property '{name}' of resource '{kind}'.");

    // A non-blank string; when not required, absent, null or "" give null (clearing the property).
    private static string? Text(Dictionary<string, JsonNode?> d, string name, string kind, bool required)
    {
        var s = d.GetValueOrDefault(name) is JsonValue v && v.TryGetValue<string>(out var t) ? t : null;
        if (s is { Length: > 0 } && s.Trim().Length > 0) return s;
        return !required && (s is "" || d.GetValueOrDefault(name) is null) ? null : throw Invalid(name, kind);
    }

    private static bool Flag(Dictionary<string, JsonNode?> d, string name, string kind) =>
        d.GetValueOrDefault(name) is JsonValue v && v.TryGetValue<bool>(out var b) ? b : throw Invalid(name, kind);

    // Entra's rule for cloud passwords: 8 to 256 characters, with three of the four character kinds.
    private static bool Complex(string pw) => pw.Length is >= 8 and <= 256 &&
        new[] { pw.Any(char.IsLower), pw.Any(char.IsUpper), pw.Any(char.IsDigit), pw.Any(c => !char.IsLetterOrDigit(c)) }.Count(x => x) >= 3;

    // ---- writes ------------------------------------------------------------------------------------
    public JsonObject CreateUser(JsonObject body)
    {
        lock (_gate)
        {
            var user = new DirObject("user", new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["createdDateTime"] = Now });
            ApplyUserChanges(user, body, creating: true);
            _objects.Add(user);
            return Project(user, null, false);
        }
    }

    public void PatchUser(string id, JsonObject body)
    {
        lock (_gate) ApplyUserChanges(Get("user", id), body, creating: false);
    }

    // Every value is checked before any is written, so a refused call changes nothing.
    private void ApplyUserChanges(DirObject user, JsonObject body, bool creating)
    {
        var d = Settable(body, UserWritable, "user");
        foreach (var req in new[] { "accountEnabled", "displayName", "mailNickname", "userPrincipalName", "passwordProfile" })
            if (creating && !d.ContainsKey(req)) throw GraphException.BadRequest($"Property '{req}' is required when creating a user.");
        // On a synced user the on-premises directory owns all of these but usageLocation, as in Entra ID.
        if (!creating && user.Synced && d.Keys.Any(k => k != "usageLocation")) throw GraphException.BadRequest(OnPremMastered);
        var set = new Dictionary<string, JsonNode?>();
        foreach (var (name, value) in d)
            set[name == "passwordProfile" ? "lastPasswordChangeDateTime" : name] = name switch
            {
                "accountEnabled" => Flag(d, name, "User"),
                // Graph keeps at most one business phone on a user.
                "businessPhones" => value is JsonArray { Count: <= 1 } a && a.All(p => p is JsonValue pv && pv.TryGetValue<string>(out _))
                    ? a.DeepClone() : throw Invalid(name, "User"),
                // The password is checked, never kept: only the time of the change is.
                "passwordProfile" => Complex(value?["password"] is JsonValue pv && pv.TryGetValue<string>(out var pw) ? pw : "") ? Now
                    : throw GraphException.BadRequest("The specified password does not comply with password complexity requirements. Please provide a different password."),
                "userPrincipalName" => CheckUpn(Text(d, name, "User", true)!, user),
                "usageLocation" => Text(d, name, "User", false) is not { } loc ? null
                    : loc.Length == 2 && loc.All(char.IsAsciiLetter) ? loc.ToUpperInvariant() : throw Invalid(name, "User"),
                "mail" => Text(d, name, "User", false) is not { } m ? null : m.Contains('@') ? m : throw Invalid(name, "User"),
                _ => Text(d, name, "User", required: name is "displayName" or "mailNickname"),
            };
        foreach (var (name, value) in set) user.Props[name] = value;
    }

    private string CheckUpn(string upn, DirObject user)
    {
        var domain = upn[(upn.LastIndexOf('@') + 1)..];
        if (!upn.Contains('@') || !Tenant.VerifiedDomains.Any(d => d.Name.Equals(domain, StringComparison.OrdinalIgnoreCase)))
            throw GraphException.BadRequest("The domain portion of the userPrincipalName property is invalid. You must use one of the verified domain names in your organization.");
        if (_objects.Any(o => o != user && o.Kind == "user" && upn.Equals((string?)o.Props["userPrincipalName"], StringComparison.OrdinalIgnoreCase)))
            throw GraphException.BadRequest("Another object with the same value for property userPrincipalName already exists.");
        return upn;
    }

    public JsonObject CreateGroup(JsonObject body)
    {
        var d = Settable(body, GroupWritable, "group");
        string name = Text(d, "displayName", "Group", true)!, nick = Text(d, "mailNickname", "Group", true)!;
        var (mailEnabled, securityEnabled) = (Flag(d, "mailEnabled", "Group"), Flag(d, "securityEnabled", "Group"));
        var types = d.GetValueOrDefault("groupTypes") switch
        {
            null => [],
            JsonArray a when a.All(t => t is JsonValue) => a.Select(t => t!.ToString()).ToList(),
            _ => throw Invalid("groupTypes", "Group"),
        };
        // Graph creates only Microsoft 365 groups and security groups; mail-enabled security groups
        // and distribution lists are Exchange's to make.
        var unified = types.SequenceEqual(["Unified"]);
        if ((types.Count > 0 && !unified) || unified != mailEnabled || (!unified && !securityEnabled))
            throw GraphException.BadRequest("Only Microsoft 365 groups (groupTypes ['Unified'], mailEnabled true) and security groups (securityEnabled true, mailEnabled false) can be created.");
        if (nick.Any(c => char.IsWhiteSpace(c) || "@()\\[]\";:<>,".Contains(c))) throw Invalid("mailNickname", "Group");
        lock (_gate)
        {
            var mail = unified ? $"{nick}@{(Tenant.VerifiedDomains.FirstOrDefault(x => x.IsDefault) ?? Tenant.VerifiedDomains[0]).Name}" : null;
            if (mail is not null && _objects.Any(o => mail.Equals((string?)o.Props["mail"], StringComparison.OrdinalIgnoreCase)))
                throw GraphException.BadRequest("Another object with the same value for property proxyAddresses already exists.");
            var g = new DirObject("group", new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["displayName"] = name, ["description"] = Text(d, "description", "Group", false),
                ["mail"] = mail, ["mailNickname"] = nick, ["mailEnabled"] = mailEnabled, ["securityEnabled"] = securityEnabled,
                ["groupTypes"] = new JsonArray(types.Select(t => (JsonNode)t).ToArray()), ["createdDateTime"] = Now,
            });
            _objects.Add(g);
            return Project(g, null, false);
        }
    }

    /// <summary>Deletes a user or group and drops it from every group it was in.</summary>
    public void Delete(string kind, string id)
    {
        lock (_gate)
        {
            var o = Get(kind, id);
            if (o.Synced) throw GraphException.BadRequest(OnPremMastered);
            _objects.Remove(o);
            foreach (var g in _objects) g.Members.RemoveAll(m => m.Equals(o.Id, StringComparison.OrdinalIgnoreCase));
        }
    }

    public void AddMember(string groupId, JsonObject body)
    {
        // The reference is a URL ending in /directoryObjects/{id} (or /users/{id}, /groups/{id}).
        var reference = body["@odata.id"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        var parts = Uri.TryCreate(reference, UriKind.Absolute, out var uri) ? uri.AbsolutePath.TrimEnd('/').Split('/') : [];
        if (parts.Length < 2 || parts[^2] is not ("directoryObjects" or "users" or "groups"))
            throw GraphException.BadRequest($"Invalid object identifier '{reference}'.");
        var memberId = Uri.UnescapeDataString(parts[^1]);
        lock (_gate)
        {
            var g = Get("group", groupId);
            var m = Find(memberId) ?? throw GraphException.NotFound(memberId);
            if (g.Synced) throw GraphException.BadRequest(OnPremMastered);
            if (m == g) throw GraphException.BadRequest("A group cannot be a member of itself.");
            if (m.Kind == "group" && g.Props["groupTypes"]!.AsArray().Any(t => (string?)t == "Unified"))
                throw GraphException.BadRequest("Microsoft 365 groups cannot have groups as members.");
            if (g.Members.Contains(m.Id, StringComparer.OrdinalIgnoreCase))
                throw GraphException.BadRequest("One or more added object references already exist for the following modified properties: 'members'.");
            g.Members.Add(m.Id);
        }
    }

    public void RemoveMember(string groupId, string memberId)
    {
        lock (_gate)
        {
            var g = Get("group", groupId);
            if (g.Synced) throw GraphException.BadRequest(OnPremMastered);
            if (g.Members.RemoveAll(m => m.Equals(memberId, StringComparison.OrdinalIgnoreCase)) == 0) throw GraphException.NotFound(memberId);
        }
    }

    public static JsonSerializerOptions SeedJson { get; } = new() { PropertyNameCaseInsensitive = true };
}
