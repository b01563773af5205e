/*
 * Runs GraphCloudDirectory against a shared Graph and sign-in test service. It checks paged reads
 * of users, groups, members and the tenant, and the full create, update and delete cycle of a user
 * and of a group. It also checks that HTTP and sign-in failures come back as GraphRequestException
 * and GraphAuthException. Each directory gets a new HttpClient, shared with a
 * ClientCertificateTokenProvider built from the same options, so token and Graph calls use the
 * same settings. Objects a test makes get GUID-based names and are deleted in finally blocks, and
 * only then is their absence checked.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using HybridAd.Core.Abstractions;
using HybridAd.Core.Model;
using HybridAd.Directory.Graph;

namespace HybridAd.Tests.Graph;

/// <summary>
/// GraphCloudDirectory against the Entra / Graph stand-in (stubs/EntraStandIn, started by .ci/run).
/// The stand-in is shared: tests only assert on seeded objects they leave untouched and on objects they
/// create and delete themselves.
/// </summary>
public sealed class GraphCloudDirectoryTests
{
    /// <summary>
    /// A variable that is unset or set but empty falls back to the default.
    /// </summary>
    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
    /// <summary>
    /// The folder holding the app certificate and key. Options reads both from here unless a test
    /// passes its own paths.
    /// </summary>
    private static readonly string StateDir = Env("ENTRA_STANDIN_DIR", "/var/lib/hybridad-entra");
    /// <summary>
    /// Ids of seeded objects that tests read or add as members but never change.
    /// </summary>
    private const string AllStaff = "10423a20-e5d6-46b9-afa9-419963d65189";
    private const string Erin = "b67ad6bd-f1be-4e87-89ed-cf9839f2b526";

    // PageSize 2 makes every list in the seed span several pages.
    private static GraphOptions Options(string? certPath = null, string? keyPath = null) => new()
    {
        TenantId = Env("ENTRA_TENANT_ID", "7c1f3a52-5d0e-4a8b-9a57-2f6b1c9e0d11"),
        ClientId = Env("ENTRA_CLIENT_ID", "3f9e2b1a-6c4d-4e8f-9a0b-1c2d3e4f5a6b"),
        CertificatePemPath = certPath ?? Path.Combine(StateDir, "app.crt.pem"),
        CertificateKeyPath = keyPath ?? Path.Combine(StateDir, "app.key.pem"),
        GraphBaseUrl = Env("GRAPH_BASE_URL", "https://localhost:9443/v1.0"),
        LoginBaseUrl = Env("ENTRA_BASE_URL", "https://localhost:9443"),
        PageSize = 2,
    };

    /// <summary>
    /// Passing options lets a test swap in other certificate files while keeping everything else.
    /// </summary>
    private static GraphCloudDirectory Directory(GraphOptions? options = null)
    {
        options ??= Options();
        var http = new HttpClient();
        return new GraphCloudDirectory(options, http, new ClientCertificateTokenProvider(options, http));
    }

    // Password changes and business phones are not in the directory's own selects, so they are read raw
    // (one page of up to 999 users holds every user of the stand-in).
    private static async Task<JsonElement> ReadUserRaw(string id, string select)
    {
        var options = Options();
        using var http = new HttpClient();
        // $top=999 asks for one large page, so no next-page link is followed. This call bypasses
        // GraphCloudDirectory but gets its token the same way.
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{options.GraphBaseUrl}/users?$select=id,{select}&$top=999");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await new ClientCertificateTokenProvider(options, http).GetTokenAsync());
        using var res = await http.SendAsync(req);
        using var page = JsonDocument.Parse(await res.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        // Single fails if the id is missing or appears twice. Clone copies the element out of the
        // JsonDocument, which is disposed when the method returns.
        return page.RootElement.GetProperty("value").EnumerateArray().Single(u => u.GetProperty("id").GetString() == id).Clone();
    }

    [Fact]
    public async Task Users_are_read_across_pages()
    {
        // With a page size of 2, reaching eight users means following at least four pages.
        var users = await Directory().ListUsersAsync().ToListAsync();
        Assert.True(users.Count >= 8);
        var alice = Assert.Single(users, u => u.UserPrincipalName == "alice.morgan@contoso.test");
        // The immutable id is compared as its literal base64 string. OnPremisesSyncEnabled is
        // nullable, hence the cast for the tuple comparison.
        Assert.Equal(("Alice Morgan", "7Y+Gw++KBEi9nzWC3T37+A==", true, (bool?)true),
            (alice.DisplayName, alice.OnPremisesImmutableId, alice.AccountEnabled, alice.OnPremisesSyncEnabled));
        // A disabled seeded account shows that AccountEnabled is read, not defaulted to true.
        Assert.False(Assert.Single(users, u => u.UserPrincipalName == "hugo.contractor@contoso.test").AccountEnabled);
    }

    [Fact]
    public async Task Groups_and_members_are_read_across_pages_and_members_sorted_by_name()
    {
        var groups = await Directory().ListGroupsAsync().ToListAsync();
        Assert.Subset(groups.Select(g => g.DisplayName).ToHashSet(),
            new HashSet<string?> { "Entra Console Admins", "Entra Console Readers", "All Staff", "Nobody Group", "Finance Team" });
        // A synced group keeps its on-premises SID as text.
        Assert.Equal("S-1-5-21-3623811015-3361044348-30300820-1104", groups.Single(g => g.DisplayName == "Finance Team").OnPremisesSecurityIdentifier);

        var members = await Directory().GetGroupMembersAsync(AllStaff);
        // Members come back sorted by display name, with users and a nested group mixed together.
        Assert.Equal(["Alice Morgan", "Ben Okafor", "Chloe Patel", "Entra Console Readers", "Erin Cloud"], members.Select(m => m.DisplayName));
        Assert.Equal("group", members.Single(m => m.DisplayName == "Entra Console Readers").Type);
        // Index 4 is the last member in name order.
        Assert.Equal(("user", "erin.cloud@contoso.test"), (members[4].Type, members[4].UserPrincipalName));
    }

    [Fact]
    public async Task Tenant_is_read()
    {
        var tenant = await Directory().GetTenantAsync();
        Assert.Equal((Options().TenantId, "Contoso Test Tenant"), (tenant.Id, tenant.DisplayName));
        Assert.Equal(["contoso.test"], tenant.VerifiedDomains);
    }

    [Fact]
    public async Task User_is_created_updated_disabled_given_a_password_and_deleted()
    {
        var dir = Directory();
        // A fresh GUID in the UPN keeps runs apart on the shared service. The mail nickname is the
        // part before the @.
        var upn = $"graph-test-{Guid.NewGuid():N}@contoso.test";
        var id = await dir.CreateUserAsync(new NewCloudUser("Graph Test", upn, upn.Split('@')[0], "Init1al!Pass", true, true, "Graph", "", "GB"));
        Assert.NotNull(id);
        try
        {
            // Reads go through the paged list rather than a single-object call, so each read walks
            // every page.
            async Task<CloudUser> Read() => await dir.ListUsersAsync().SingleAsync(u => u.Id == id);
            var user = await Read();
            Assert.Equal((upn, "Graph Test", true), (user.UserPrincipalName, user.DisplayName, user.AccountEnabled));

            // Two fields are patched in one call. businessPhones is sent as one string and read
            // back as the first array element.
            await dir.UpdateUserAsync(id, new Dictionary<string, string> { ["displayName"] = "Graph Test Renamed", ["businessPhones"] = "+44 20 7946 0000" });
            await dir.SetAccountEnabledAsync(id, false);
            var updated = await Read();
            Assert.Equal(("Graph Test Renamed", false), (updated.DisplayName, updated.AccountEnabled));
            Assert.Equal("+44 20 7946 0000", (await ReadUserRaw(id, "businessPhones")).GetProperty("businessPhones")[0].GetString());

            // The stand-in stamps password changes to the second, so the reset waits for the next one.
            async Task<DateTimeOffset> PasswordChanged() => (await ReadUserRaw(id, "lastPasswordChangeDateTime")).GetProperty("lastPasswordChangeDateTime").GetDateTimeOffset();
            var created = await PasswordChanged();
            // Comparing with > below would fail if creation and reset landed in the same second.
            await Task.Delay(1100);
            await dir.ResetPasswordAsync(id, "N3w!Passw0rd", forceChange: true);
            Assert.True(await PasswordChanged() > created);

            // A name outside the editable set is refused before anything is sent.
            var refused = await Assert.ThrowsAsync<GraphRequestException>(() => dir.UpdateUserAsync(id, new Dictionary<string, string> { ["userPrincipalName"] = "x@contoso.test" }));
            Assert.Contains("'userPrincipalName' cannot be edited", refused.Message);
        }
        finally
        {
            // The delete runs even when an assertion fails, so no test user is left behind. The
            // absence check runs only after a delete that succeeded.
            await dir.DeleteUserAsync(id);
        }
        Assert.False(await dir.ListUsersAsync().AnyAsync(u => u.Id == id));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Group_is_created_given_a_member_which_is_removed_and_deleted(bool microsoft365)
    {
        var dir = Directory();
        var nick = $"graph-test-{Guid.NewGuid():N}";
        // A Microsoft 365 group is made without a description and is expected to be mail-enabled
        // with the Unified type. A plain group is expected to be security-enabled with no group
        // types.
        var id = await dir.CreateGroupAsync(new NewCloudGroup(nick, nick, microsoft365 ? null : "made by a test", microsoft365));
        Assert.NotNull(id);
        try
        {
            var group = await dir.ListGroupsAsync().SingleAsync(g => g.Id == id);
            Assert.Equal((nick, !microsoft365, microsoft365), (group.DisplayName, group.SecurityEnabled, group.MailEnabled));
            Assert.Equal(microsoft365 ? ["Unified"] : [], group.GroupTypes);

            await dir.AddGroupMemberAsync(id, Erin);
            // Membership is compared by object id.
            Assert.Equal([Erin], (await dir.GetGroupMembersAsync(id)).Select(m => m.Id));
            await dir.RemoveGroupMemberAsync(id, Erin);
            Assert.Empty(await dir.GetGroupMembersAsync(id));
        }
        finally
        {
            await dir.DeleteGroupAsync(id);
        }
        Assert.False(await dir.ListGroupsAsync().AnyAsync(g => g.Id == id));
    }

    [Fact]
    public async Task Unknown_ids_become_GraphRequestException_with_Graphs_message()
    {
        var dir = Directory();
        // A random GUID names no object, so each call must meet a 404.
        var missing = Guid.NewGuid().ToString();
        // Reads, JSON writes and PATCHes each check the status on their own path.
        foreach (var call in new Func<Task>[] { () => dir.GetGroupMembersAsync(missing), () => dir.DeleteGroupAsync(missing), () => dir.SetAccountEnabledAsync(missing, true) })
        {
            // The message must carry both the status code and the service's own error text.
            var e = await Assert.ThrowsAsync<GraphRequestException>(call);
            Assert.Contains("(404): Resource '" + missing + "' does not exist", e.Message);
        }
    }

    [Fact]
    public async Task Assertion_signed_by_an_unregistered_certificate_becomes_GraphAuthException()
    {
        // A new self-signed certificate, valid from a day before now to a day after, so only its
        // not being registered can make sign-in fail.
        using var rsa = RSA.Create(2048);
        using var cert = new CertificateRequest("CN=Not the registered app", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Temp files give Options real paths. They are deleted in finally even when the assertion
        // fails.
        var certPath = Path.GetTempFileName();
        var keyPath = Path.GetTempFileName();
        try
        {
            await File.WriteAllTextAsync(certPath, cert.ExportCertificatePem());
            await File.WriteAllTextAsync(keyPath, rsa.ExportPkcs8PrivateKeyPem());
            // Any Graph call needs a token first, and the sign-in error code must survive into the
            // exception message.
            var e = await Assert.ThrowsAsync<GraphAuthException>(() => Directory(Options(certPath, keyPath)).GetTenantAsync());
            Assert.Contains("AADSTS700027", e.Message);
        }
        finally
        {
            File.Delete(certPath);
            File.Delete(keyPath);
        }
    }
}
