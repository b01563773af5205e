/*
 * Reads and writes users, groups, group memberships and tenant details through the Microsoft Graph
 * REST API, sending a bearer token from the client-certificate token provider with every request.
 * The list methods walk result pages by following @odata.nextLink until a page has none, and map
 * the nullable wire models into core model types with defaults. Reads go through GetAsync, which
 * retries throttled or unavailable responses. Creates, deletes and membership changes go through
 * SendJsonAsync, while field updates and password resets go through PatchAsync. Each helper turns
 * a non-success status into GraphRequestException, with error text shortened by Trim.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using HybridAd.Core.Abstractions;
using HybridAd.Core.Model;

namespace HybridAd.Directory.Graph;

public sealed class GraphCloudDirectory : ICloudDirectory, ICloudDirectoryWriter
{
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON such as userPrincipalName bind to the
    /// PascalCase wire-model properties. Only GetAsync uses these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    // ---- wire models ---------------------------------------------------------------------------------
    private sealed class Page<T> { [JsonPropertyName("@odata.nextLink")] public string? NextLink { get; set; } [JsonPropertyName("value")] public List<T> Value { get; set; } = new(); }
    /// <summary>
    /// Every property is nullable, so a field absent from the response deserializes as null.
    /// ListUsersAsync decides the defaults.
    /// </summary>
    private sealed class GraphUser
    {
        public string? Id { get; set; }
        public string? UserPrincipalName { get; set; }
        public string? DisplayName { get; set; }
        public string? Mail { get; set; }
        public bool? AccountEnabled { get; set; }
        public string? OnPremisesImmutableId { get; set; }
        public bool? OnPremisesSyncEnabled { get; set; }
    }
    private sealed class GraphGroup
    {
        public string? Id { get; set; }
        public string? DisplayName { get; set; }
        public string? Mail { get; set; }
        public string? Description { get; set; }
        public bool? SecurityEnabled { get; set; }
        public bool? MailEnabled { get; set; }
        public List<string>? GroupTypes { get; set; }
        public bool? OnPremisesSyncEnabled { get; set; }
        public string? OnPremisesSecurityIdentifier { get; set; }
    }
    /// <summary>
    /// ODataType holds the member's type annotation. GetGroupMembersAsync strips its namespace
    /// prefix.
    /// </summary>
    private sealed class GraphMember
    {
        [JsonPropertyName("@odata.type")] public string? ODataType { get; set; }
        public string? Id { get; set; }
        public string? DisplayName { get; set; }
        public string? UserPrincipalName { get; set; }
        public string? Mail { get; set; }
    }
    private sealed class GraphOrganization { public string? Id { get; set; } public string? DisplayName { get; set; } public List<VerifiedDomain> VerifiedDomains { get; set; } = new(); }
    private sealed class VerifiedDomain { public string? Name { get; set; } public bool? IsDefault { get; set; } }

    /// <summary>
    /// Keep this list in step with GraphUser. A property left out is not returned and maps to null,
    /// or to true for accountEnabled.
    /// </summary>
    private const string UserSelect = "id,userPrincipalName,displayName,mail,accountEnabled,onPremisesImmutableId,onPremisesSyncEnabled";

    private readonly GraphOptions _options;
    private readonly HttpClient _http;
    /// <summary>
    /// The token provider is asked for a token before every HTTP request, including each retry in
    /// GetAsync.
    /// </summary>
    private readonly ClientCertificateTokenProvider _tokens;

    public GraphCloudDirectory(GraphOptions options, HttpClient http, ClientCertificateTokenProvider tokens)
    {
        _options = options; _http = http; _tokens = tokens;
    }

    /// <summary>
    /// Users are streamed lazily, and a page is fetched only when enumeration reaches it, so a
    /// caller that stops early triggers no further requests. EnumeratorCancellation routes a token
    /// passed via WithCancellation into ct.
    /// </summary>
    public async IAsyncEnumerable<CloudUser> ListUsersAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        string? url = $"{_options.GraphBaseUrl}/users?$select={UserSelect}&$top={_options.PageSize}";
        while (url is not null)
        {
            var page = await GetAsync<Page<GraphUser>>(url, ct);
            foreach (var u in page.Value)
            {
                // A missing accountEnabled maps to true, so a user counts as enabled unless the
                // response says false.
                yield return new CloudUser
                {
                    Id = u.Id, UserPrincipalName = u.UserPrincipalName, DisplayName = u.DisplayName, Mail = u.Mail,
                    AccountEnabled = u.AccountEnabled ?? true,
                    OnPremisesImmutableId = u.OnPremisesImmutableId, OnPremisesSyncEnabled = u.OnPremisesSyncEnabled,
                };
            }
            // The nextLink is used verbatim as the next URL, without re-adding $select or $top. A
            // null link ends the loop.
            url = page.NextLink;
        }
    }

    /// <summary>
    /// Uses the same lazy paging as ListUsersAsync. Missing securityEnabled or mailEnabled becomes
    /// false, and missing groupTypes becomes an empty list, so consumers never see null there.
    /// </summary>
    public async IAsyncEnumerable<CloudGroup> ListGroupsAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        string? url = $"{_options.GraphBaseUrl}/groups?$select=id,displayName,mail,description,securityEnabled,mailEnabled,groupTypes,onPremisesSyncEnabled,onPremisesSecurityIdentifier&$top={_options.PageSize}";
        while (url is not null)
        {
            var page = await GetAsync<Page<GraphGroup>>(url, ct);
            foreach (var g in page.Value)
            {
                yield return new CloudGroup
                {
                    Id = g.Id, DisplayName = g.DisplayName, Mail = g.Mail, Description = g.Description,
                    SecurityEnabled = g.SecurityEnabled ?? false, MailEnabled = g.MailEnabled ?? false,
                    GroupTypes = g.GroupTypes ?? new List<string>(),
                    OnPremisesSyncEnabled = g.OnPremisesSyncEnabled, OnPremisesSecurityIdentifier = g.OnPremisesSecurityIdentifier,
                };
            }
            url = page.NextLink;
        }
    }

    /// <summary>
    /// Unlike the list methods, this collects every page into memory before returning, because the
    /// result must be sorted as a whole.
    /// </summary>
    public async Task<IReadOnlyList<CloudMember>> GetGroupMembersAsync(string groupId, CancellationToken ct = default)
    {
        var all = new List<CloudMember>();
        string? url = $"{_options.GraphBaseUrl}/groups/{Uri.EscapeDataString(groupId)}/members?$select=id,displayName,userPrincipalName,mail&$top={_options.PageSize}";
        while (url is not null)
        {
            var page = await GetAsync<Page<GraphMember>>(url, ct);
            // The type annotation loses its prefix, so "#microsoft.graph.user" becomes "user". A
            // missing annotation becomes an empty string rather than null.
            foreach (var m in page.Value)
                all.Add(new CloudMember(m.Id, (m.ODataType ?? "").Replace("#microsoft.graph.", ""), m.DisplayName, m.UserPrincipalName, m.Mail));
            url = page.NextLink;
        }
        // Sorting uses ordinal, case-insensitive comparison, so "alice" and "Alice" compare equal.
        // Members with a null DisplayName sort first.
        return all.OrderBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<TenantInfo> GetTenantAsync(CancellationToken ct = default)
    {
        // Only the first organization in the response is used. An empty value list throws instead
        // of returning a partial TenantInfo.
        var org = (await GetAsync<Page<GraphOrganization>>($"{_options.GraphBaseUrl}/organization?$select=id,displayName,verifiedDomains", ct)).Value.FirstOrDefault()
                  ?? throw new GraphRequestException("No organization returned");
        // A missing Id falls back to the configured TenantId. Domains whose name is null or empty
        // are dropped, and IsDefault is read but not used here.
        return new TenantInfo(org.Id ?? _options.TenantId, org.DisplayName ?? "",
            org.VerifiedDomains.Select(d => d.Name ?? "").Where(n => n.Length > 0).ToList());
    }

    /// <summary>Enables or disables a user's cloud sign-in. Patch accountEnabled.</summary>
    public Task SetAccountEnabledAsync(string id, bool enabled, CancellationToken ct = default) =>
        PatchAsync($"{_options.GraphBaseUrl}/users/{Uri.EscapeDataString(id)}",
            new Dictionary<string, object?> { ["accountEnabled"] = enabled }, ct);

    /// <summary>PATCHes the editable subset of user fields.</summary>
    public Task UpdateUserAsync(string id, IReadOnlyDictionary<string, string> properties, CancellationToken ct = default)
    {
        // This is an allow-list checked case-insensitively. The key is still sent exactly as the
        // caller spelled it, e.g. "DisplayName".
        var editableProps = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "displayName", "givenName", "surname", "jobTitle", "department", "officeLocation", "mobilePhone", "businessPhones", "usageLocation", "mail" };
        var body = new Dictionary<string, object?>();
        foreach (var (name, value) in properties)
        {
            // Validation happens while the body is built, before any request. A single disallowed
            // key therefore stops the whole update, and no field is sent.
            if (!editableProps.Contains(name)) throw new GraphRequestException($"'{name}' cannot be edited from the console.");
            // businessPhones is sent as a collection, so one value is wrapped: "555 0100" becomes
            // ["555 0100"]. A null value becomes an empty array, which clears the list.
            body[name] = string.Equals(name, "businessPhones", StringComparison.OrdinalIgnoreCase)
                ? (value is null ? Array.Empty<string>() : new[] { value })
                : value;
        }
        return PatchAsync($"{_options.GraphBaseUrl}/users/{Uri.EscapeDataString(id)}", body, ct);
    }
    /// <summary>Creates a user and returns the new id.</summary>
    public async Task<string?> CreateUserAsync(NewCloudUser u, CancellationToken ct = default)
    {
        // Required fields and the nested passwordProfile are always sent. The initial password
        // travels in this body.
        var body = new Dictionary<string, object?>
        {
            ["accountEnabled"] = u.AccountEnabled, ["displayName"] = u.DisplayName, ["mailNickname"] = u.MailNickname,
            ["userPrincipalName"] = u.UserPrincipalName,
            ["passwordProfile"] = new Dictionary<string, object?> { ["forceChangePasswordNextSignIn"] = u.ForceChangePassword, ["password"] = u.Password },
        };
        // Optional name fields and usageLocation are added only when non-empty, so an empty string
        // never reaches the request.
        if (!string.IsNullOrEmpty(u.GivenName)) body["givenName"] = u.GivenName;
        if (!string.IsNullOrEmpty(u.Surname)) body["surname"] = u.Surname;
        if (!string.IsNullOrEmpty(u.UsageLocation)) body["usageLocation"] = u.UsageLocation;
        using var doc = await SendJsonAsync(HttpMethod.Post, $"{_options.GraphBaseUrl}/users", body, ct);
        // The create response is expected to carry a JSON body with an id. The null-forgiving
        // operator assumes SendJsonAsync did not return null.
        return doc!.RootElement.GetProperty("id").GetString();
    }

    /// <summary>Creates a group and returns the new id.</summary>
    public async Task<string?> CreateGroupAsync(NewCloudGroup g, CancellationToken ct = default)
    {
        // One flag selects the group kind. Microsoft365 = true gives mailEnabled true,
        // securityEnabled false and groupTypes ["Unified"]; false gives a security group with
        // mailEnabled false and no group types.
        var body = new Dictionary<string, object?>
        {
            ["displayName"] = g.DisplayName, ["mailNickname"] = g.MailNickname, ["description"] = g.Description,
            ["mailEnabled"] = g.Microsoft365, ["securityEnabled"] = !g.Microsoft365,
            ["groupTypes"] = g.Microsoft365 ? new[] { "Unified" } : Array.Empty<string>(),
        };
        using var doc = await SendJsonAsync(HttpMethod.Post, $"{_options.GraphBaseUrl}/groups", body, ct);
        return doc!.RootElement.GetProperty("id").GetString();
    }

    /// <summary>Deletes a user.</summary>
    public async Task DeleteUserAsync(string id, CancellationToken ct = default)
        => (await SendJsonAsync(HttpMethod.Delete, $"{_options.GraphBaseUrl}/users/{Uri.EscapeDataString(id)}", null, ct))?.Dispose();

    /// <summary>Deletes a group.</summary>
    public async Task DeleteGroupAsync(string id, CancellationToken ct = default)
        => (await SendJsonAsync(HttpMethod.Delete, $"{_options.GraphBaseUrl}/groups/{Uri.EscapeDataString(id)}", null, ct))?.Dispose();

    /// <summary>POST /groups/{id}/members/$ref.</summary>
    public async Task AddGroupMemberAsync(string groupId, string memberId, CancellationToken ct = default)
    {
        // The member is referenced by an absolute directoryObjects URL built from the configured
        // base URL, so it works for users and groups alike.
        var body = new Dictionary<string, object?> { ["@odata.id"] = $"{_options.GraphBaseUrl}/directoryObjects/{memberId}" };
        (await SendJsonAsync(HttpMethod.Post, $"{_options.GraphBaseUrl}/groups/{Uri.EscapeDataString(groupId)}/members/$ref", body, ct))?.Dispose();
    }

    /// <summary>DELETE /groups/{id}/members/{memberId}/$ref.</summary>
    public async Task RemoveGroupMemberAsync(string groupId, string memberId, CancellationToken ct = default)
        => (await SendJsonAsync(HttpMethod.Delete, $"{_options.GraphBaseUrl}/groups/{Uri.EscapeDataString(groupId)}/members/{Uri.EscapeDataString(memberId)}/$ref", null, ct))?.Dispose();

    /// <summary>
    /// Only passwordProfile is sent, so other user properties are left unchanged. There is no
    /// retry, as with every write path.
    /// </summary>
    public Task ResetPasswordAsync(string id, string password, bool forceChange, CancellationToken ct = default) =>
        PatchAsync($"{_options.GraphBaseUrl}/users/{Uri.EscapeDataString(id)}", new Dictionary<string, object?>
        { ["passwordProfile"] = new Dictionary<string, object?> { ["forceChangePasswordNextSignIn"] = forceChange, ["password"] = password } }, ct);

    /// <summary>Sends a JSON request; returns the parsed body, or null for empty responses (204).</summary>
    private async Task<JsonDocument?> SendJsonAsync(HttpMethod method, string url, Dictionary<string, object?>? body, CancellationToken ct)
    {
        // The request and the response are both disposed when the method returns. Only the parsed
        // JsonDocument outlives the call, and the caller owns it.
        using var req = new HttpRequestMessage(method, url);
        if (body is not null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _tokens.GetTokenAsync(ct));
        using var res = await _http.SendAsync(req, ct);
        // The body is read before the status check, so the error message can include Graph's error
        // text.
        var text = await res.Content.ReadAsStringAsync(ct);
        // Only the URL path goes into the message; the query string is omitted.
        if (!res.IsSuccessStatusCode) throw new GraphRequestException($"Graph {method} {new Uri(url).AbsolutePath} failed ({(int)res.StatusCode}): {Trim(text)}");
        // A blank body, such as a 204 reply to a delete, yields null. Callers handle that with
        // ?.Dispose().
        return string.IsNullOrWhiteSpace(text) ? null : JsonDocument.Parse(text);
    }

    /// <summary>
    /// On success the response body is never read. On failure it is read only to build the
    /// exception message.
    /// </summary>
    private async Task PatchAsync(string url, Dictionary<string, object?> body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Patch, url)
        { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _tokens.GetTokenAsync(ct));
        using var res = await _http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
            throw new GraphRequestException($"Graph PATCH {new Uri(url).AbsolutePath} failed ({(int)res.StatusCode}): {Trim(await res.Content.ReadAsStringAsync(ct))}");
    }

    private async Task<T> GetAsync<T>(string url, CancellationToken ct)
    {
        // Attempts run from 0 upward. On 429 or 503, attempts 0, 1 and 2 wait and retry, so there
        // are at most four requests. A throttled fourth response falls through and throws.
        for (int attempt = 0; ; attempt++)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _tokens.GetTokenAsync(ct));
            // ConsistencyLevel: eventual is attached to every GET, including paged nextLink
            // requests.
            req.Headers.Add("ConsistencyLevel", "eventual");
            // ResponseHeadersRead lets the body be deserialized from the stream. The using
            // declaration disposes each throttled response when continue starts the next
            // iteration.
            using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if ((res.StatusCode == HttpStatusCode.TooManyRequests || res.StatusCode == HttpStatusCode.ServiceUnavailable) && attempt < 3)
            {
                // A Retry-After given in seconds is honoured. Otherwise, including the date form,
                // the wait grows 2s, 4s, 6s for attempts 0, 1, 2. Cancellation during the wait
                // throws.
                await Task.Delay(res.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2 * (attempt + 1)), ct);
                continue;
            }
            if (!res.IsSuccessStatusCode)
                throw new GraphRequestException($"Graph GET {new Uri(url).AbsolutePath} failed ({(int)res.StatusCode}): {Trim(await res.Content.ReadAsStringAsync(ct))}");
            await using var stream = await res.Content.ReadAsStreamAsync(ct);
            // A body that deserializes to null, such as a literal null, becomes a
            // GraphRequestException rather than a null result.
            return await JsonSerializer.DeserializeAsync<T>(stream, Json, ct) ?? throw new GraphRequestException("Empty Graph response");
        }
    }

    /// <summary>
    /// Trim pulls error.message from a Graph error body. If parsing fails or the property is
    /// missing, it returns the raw text cut to 300 characters. A null message returns the raw text
    /// uncut.
    /// </summary>
    private static string Trim(string s)
    {
        try { using var doc = JsonDocument.Parse(s); return doc.RootElement.GetProperty("error").GetProperty("message").GetString() ?? s; }
        catch { return s.Length > 300 ? s[..300] : s; }
    }
}
