/*
 * Drives the read API, the licence gate, the audit trail and the API reference through the
 * in-process host, mostly on the built-in demo directory merged with the sample tenant. Each test
 * starts its own host, and SetUpAsync returns a signed-in administrator client. The helpers below
 * build escaped query DNs and check JSON arrays for a field value, and every call goes through
 * ConsoleHost's Send and Get, which assert the status code before parsing the body.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using HybridAd.Core.Licensing;
using static HybridAd.Tests.Web.ConsoleHost;

namespace HybridAd.Tests.Web;

/// <summary>
/// The read API on the demo directory and its sample tenant, domains, licence, the write gate, the
/// audit trail and the API reference (J8–J13, J14's gate, J15, J16), through the program.
/// </summary>
public sealed class ConsoleApiTests
{
    /// <summary>
    /// Root and Staff are the demo directory's OU DNs, and Alice's DN is built on top of Staff.
    /// </summary>
    private const string Root = "OU=Contoso,DC=contoso,DC=com", Staff = "OU=Staff," + Root;
    private const string Alice = "CN=Alice Morgan," + Staff, AliceGuid = "3e1a0000-0000-4000-9111-000000000001";
    /// <summary>
    /// A DNS zone DN under the domain's DomainDnsZones partition, passed as the zone query.
    /// </summary>
    private const string Zone = "DC=contoso.com,CN=MicrosoftDNS,DC=DomainDnsZones,DC=contoso,DC=com";

    /// <summary>
    /// DNs contain commas, equals signs and spaces, so they are escaped before going into a query
    /// string.
    /// </summary>
    private static string Q(string dn) => Uri.EscapeDataString(dn);
    private static JsonArray Rows(JsonNode list) => list.AsArray();
    /// <summary>
    /// Compares a field's value against each row as a string, so a missing field simply reads as
    /// null and fails to match.
    /// </summary>
    private static bool Has(JsonNode list, string field, string value) => Rows(list).Any(r => (string?)r![field] == value);

    [Fact]
    public async Task Browse_reads_the_demo_directory_merged_with_the_sample_tenant()
    {
        using var host = new ConsoleHost();
        var admin = await host.SetUpAsync();
        var domain = await Get(admin, "/api/domain");
        Assert.Equal(("contoso.com", "Contoso (sample tenant)", true),
            ((string?)domain["domainName"], (string?)domain["tenantName"], (bool)domain["isDemo"]!));
        Assert.True(Has(await Get(admin, "/api/tree"), "dn", Staff));
        var alice = Rows(await Get(admin, "/api/children?dn=" + Q(Staff))).Single(r => (string?)r!["dn"] == Alice)!;
        Assert.Equal(("Synced", "alice.morgan@contoso.com"), ((string?)alice["source"], (string?)alice["userPrincipalName"]));
        // Olivia lives only in the tenant; search still finds her.
        var olivia = Rows(await Get(admin, "/api/search?q=olivia")).Single()!;
        Assert.Equal(("cloud:5c0d0000-0000-4000-8000-00000000000b", "CloudUser"), ((string?)olivia["dn"], (string?)olivia["kind"]));
        Assert.True(Has(await Get(admin, "/api/memberof?dn=" + Q(Alice)), "dn", "CN=Finance Team,OU=Groups," + Root));
        var group = await Get(admin, "/api/group?dn=" + Q("CN=Finance Team,OU=Groups," + Root));
        Assert.True(Has(group["members"]!, "dn", Alice));
        var attributes = await Get(admin, "/api/attributes?dn=" + Q(Alice));
        Assert.Equal("alice.morgan", (string?)Rows(attributes).Single(a => (string?)a!["name"] == "sAMAccountName")!["values"]![0]);
        Assert.True(Has(await Get(admin, "/api/users/merged"), "displayName", "Alice Morgan"));
        // Users are looked up by objectGUID, and a synced user carries its tenant counterpart
        // under "cloud".
        var merged = await Get(admin, "/api/users/" + AliceGuid);
        Assert.Equal(("Synced", "5c0d0000-0000-4000-8000-000000000001"), ((string?)merged["source"], (string?)merged["cloud"]!["id"]));
        // A random GUID matches no one, so 404 is expected rather than an empty body.
        await Get(admin, "/api/users/" + Guid.NewGuid(), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Tools_read_sites_forest_policies_dns_and_cloud_groups()
    {
        using var host = new ConsoleHost();
        var admin = await host.SetUpAsync();
        Assert.True(Has(await Get(admin, "/api/tools/sites/tree"), "name", "Branch-Leeds"));
        Assert.Equal("contoso.com", (string?)(await Get(admin, "/api/tools/forest"))["forestRootDns"]);
        Assert.True(Has(await Get(admin, "/api/tools/trusts"), "name", "partner.example"));
        var lockdown = Rows(await Get(admin, "/api/tools/gpos")).Single(g => (string?)g!["displayName"] == "Staff Desktop Lockdown")!;
        Assert.True(Has(await Get(admin, "/api/tools/gpo/links?id=" + lockdown["id"]), "dn", Staff));
        Assert.True(Has(await Get(admin, "/api/tools/gplinks?dn=" + Q(Staff)), "displayName", "Staff Desktop Lockdown"));
        Assert.True(Has(await Get(admin, "/api/tools/dns/zones"), "dn", Zone));
        Assert.NotEmpty(Rows(await Get(admin, "/api/tools/dns/records?zone=" + Q(Zone))));
        Assert.True(Has(await Get(admin, "/api/cloud/groups"), "displayName", "Finance Team"));
        // That cloud group is expected to have exactly two members.
        Assert.Equal(2, Rows(await Get(admin, "/api/cloud/group/9a0e0000-0000-4000-8000-000000000002/members")).Count);
    }

    [Fact]
    public async Task Security_shows_owner_acl_catalogue_names_and_certificates()
    {
        using var host = new ConsoleHost();
        var admin = await host.SetUpAsync();
        var security = await Get(admin, "/api/security?dn=" + Q(Alice));
        var owner = (string)security["ownerSid"]!;
        // The owner SID has to parse as an NT-authority SID so that it can be passed straight into
        // the names lookup below.
        Assert.StartsWith("S-1-5-", owner);
        Assert.NotEmpty(Rows(security["aces"]!));
        Assert.Contains("user", security["objectClasses"]!.AsArray().Select(c => (string?)c));
        Assert.True(Has(await Get(admin, "/api/security/catalogue"), "name", "Reset Password"));
        // Resolving the owner SID through /api/security/names must give the same name that
        // /api/security reported.
        Assert.Equal((string?)security["ownerName"], (string?)Rows(await Get(admin, "/api/security/names?sids=" + owner)).Single()!["name"]);
        Assert.Contains("Alice Morgan", (string?)Rows(await Get(admin, "/api/certificates?dn=" + Q(Alice))).Single()!["subject"]);
    }

    [Fact]
    public async Task Domains_are_listed_and_one_is_picked_for_the_session()
    {
        using var host = new ConsoleHost();
        var admin = await host.SetUpAsync();
        // The new directory's id comes back from the add call and is used below to select it.
        var dc = (string)(await Send(admin, "/api/setup/directories", SambaDc(displayName: "Contoso Test")))!["id"]!;
        var domains = Rows(await Get(admin, "/api/domains"));
        Assert.Equal(2, domains.Count);
        // The demo directory comes first and stays current, because adding a directory does not
        // switch the session to it.
        Assert.Equal(("Demo directory", true), ((string?)domains[0]!["name"], (bool)domains[0]!["current"]!));
        Assert.Equal(("Contoso Test", false), ((string?)domains[1]!["name"], (bool)domains[1]!["current"]!));
        // Selecting a directory applies only to this session and answers 204.
        await Send(admin, "/api/domains/select", new { id = dc }, HttpStatusCode.NoContent);
        Assert.True((bool)Rows(await Get(admin, "/api/domains")).Single(d => (string?)d!["id"] == dc)!["current"]!);
        Assert.Equal("contoso.test", (string?)(await Get(admin, "/api/domain"))["domainName"]);
    }

    [Fact]
    public async Task The_free_licence_is_shown_refuses_a_bad_key_caps_lists_and_gates_writes()
    {
        using var host = new ConsoleHost();
        var admin = await host.SetUpAsync();
        var licence = await Get(admin, "/api/license");
        // The free edition caps lists at 15, grants one seat and forbids writes.
        Assert.Equal(("Free", true, 15, 1, false), ((string?)licence["edition"], (bool)licence["isFree"]!,
            (int)licence["listCap"]!, (int)licence["seats"]!, (bool)licence["writesAllowed"]!));
        // A malformed key is answered with 422, and the edition is left as it was.
        await Send(admin, "/api/license", new { key = "not-a-licence" }, HttpStatusCode.UnprocessableEntity);
        // Removing the key returns the host to the free edition; the refresh that follows answers
        // 204.
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync("/api/license")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsync("/api/refresh", null)).StatusCode);

        // The sample tenant and the demo directory merge to more people than the free edition lists.
        using var merged = await admin.GetAsync("/api/users/merged");
        var shown = Rows(JsonNode.Parse(await merged.Content.ReadAsStringAsync())!).Count;
        // The list is cut to the cap of 15, and the header reports how many rows were left out,
        // which must be more than zero.
        Assert.Equal(15, shown);
        Assert.True(int.Parse(merged.Headers.GetValues("X-Licence-Truncated").Single()) > 0);

        // The free edition lists no tools, so every tool passes the gate; writes answer 402 on both sides.
        Assert.Equal("licence", (string?)(await Send(admin, "/api/write/enabled", new { dn = Alice, enabled = false }, HttpStatusCode.PaymentRequired))!["title"]);
        // The tenant-side write is refused the same way.
        await Send(admin, "/api/write/cloud/enabled", new { id = "5c0d0000-0000-4000-8000-000000000001", enabled = false }, HttpStatusCode.PaymentRequired);
        // The account is still enabled, confirming that the refused write changed nothing.
        Assert.True((bool)Rows(await Get(admin, "/api/children?dn=" + Q(Staff))).Single(r => (string?)r!["dn"] == Alice)!["enabled"]!);
    }

    [Fact]
    public void The_tool_gate_passes_every_tool_without_a_palette_and_only_the_listed_ones_with_one()
    {
        // With no tool palette, the gate passes every tool in License.AllTools.
        Assert.All(License.AllTools, tool => Assert.True(License.Free.ToolAllowed(tool)));
        var palette = License.Free with { Tools = ["DNS"] };
        // With a palette, names match regardless of case ("DNS" admits "dns"), and tools not
        // listed are refused.
        Assert.Equal((true, false), (palette.ToolAllowed("dns"), palette.ToolAllowed("gpmc")));
        // An empty palette is different from no palette: it refuses everything.
        Assert.False((License.Free with { Tools = [] }).ToolAllowed("dns"));
    }

    [Fact]
    public async Task Audit_days_and_entries_and_a_non_administrator_sees_only_their_own()
    {
        using var host = new ConsoleHost();
        var admin = await host.SetUpAsync();
        var reader = host.CreateClient(new() { BaseAddress = new Uri("https://localhost") });
        // The token is created through an upper-case "/API" path; the route still matches, and the
        // audit check below looks for that exact spelling.
        reader.DefaultRequestHeaders.Authorization = new("Bearer",
            (string)(await Send(admin, "/API/auth/tokens", new { name = "audit", roles = new[] { "Reader" } }))!["secret"]!);

        // The audit day is keyed by the UTC date in yyyy-MM-dd form.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        Assert.Contains(today, (await Get(admin, "/api/audit/days")).AsArray().Select(d => (string?)d));
        // The trail is written in the background; setup was done with the token, before anyone signed in.
        JsonArray setup = [];
        // Entries are written in the background, so the query is retried up to 50 times, 100 ms
        // apart (about five seconds), until setup.complete appears.
        for (var i = 0; i < 50 && !Has(setup, "action", "setup.complete"); i++, await Task.Delay(100))
            setup = Rows(await Get(admin, "/api/audit?actor=" + Q("(setup token)")));
        Assert.True(Has(setup, "action", "setup.complete"));
        // Filtering by actor returns only that actor's entries.
        Assert.All(setup, e => Assert.Equal("(setup token)", (string?)e!["actor"]));
        Assert.True(Has(await Get(admin, $"/api/audit?day={today}"), "action", "signin.ok"));
        // The API's routes match in any case, and so does the trail: the token made above is in it.
        JsonNode day = new JsonArray();
        // Retried the same way, since the token request was logged in the background and keeps the
        // path's original casing.
        for (var i = 0; i < 50 && !Has(day, "action", "POST /API/auth/tokens"); i++, await Task.Delay(100))
            day = await Get(admin, $"/api/audit?day={today}");
        Assert.True(Has(day, "action", "POST /API/auth/tokens"));

        // The reader asks for the setup entries and gets their own name's.
        var own = Rows(await Get(reader, "/api/audit?actor=" + Q("(setup token)")));
        Assert.NotEmpty(own);
        // Entries made with the token are recorded under Admin, the name of the user who created
        // it.
        Assert.All(own, e => Assert.Equal(Admin, (string?)e!["actor"]));
    }

    [Fact]
    public async Task The_api_reference_needs_a_session_and_a_directory_down_is_a_502_problem()
    {
        using var host = new ConsoleHost();
        var admin = await host.SetUpAsync();
        // A browser with no session is refused the API reference.
        await Get(host.Browser(), "/api/openapi/v1.json", HttpStatusCode.Unauthorized);
        var reference = await Get(admin, "/api/openapi/v1.json");
        Assert.Equal("Hybrid AD Manager API", (string?)reference["info"]!["title"]);
        Assert.NotNull(reference["paths"]!["/api/domain"]);

        // Binding to port 0 and then stopping the listener yields a local port that nothing is
        // listening on.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        // A directory pointed at that closed port is saved and selected, so the next directory
        // read fails.
        var down = (string)(await Send(admin, "/api/setup/directories", SambaDc(port)))!["id"]!;
        await Send(admin, "/api/domains/select", new { id = down }, HttpStatusCode.NoContent);
        using var response = await admin.GetAsync("/api/domain");
        // A failed directory connection is expected to surface as 502, not 500.
        Assert.Equal(HttpStatusCode.BadGateway, response.StatusCode);
        Assert.Equal("application/problem+json", response.Content.Headers.ContentType?.MediaType);
        var problem = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        // The problem body repeats the 502 and names the exception type, LdapException.
        Assert.Equal((502, "LdapException"), ((int)problem["status"]!, (string?)problem["type"]));
    }
}
