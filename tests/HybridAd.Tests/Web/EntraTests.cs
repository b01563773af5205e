/*
 * Exercises the tenant connection and OpenID Connect sign-in through the in-process host, with the
 * Graph and login base URLs pointed at StandIn. Both tests save the same app registration; the
 * second then maps two group object ids to roles and, for each user, runs the whole browser round
 * trip in SignInAsync. That round trip takes the challenge, fetches the authorize page for a login
 * hint, scrapes the id_token and state fields, and posts them to /signin-oidc.
 */
using System.Net;
using System.Text.RegularExpressions;
using static HybridAd.Tests.Web.ConsoleHost;

namespace HybridAd.Tests.Web;

/// <summary>
/// Entra ID through the stand-in (stubs/EntraStandIn): tenant setup, the tenant's groups and the
/// OpenID Connect sign-in (J5, J9), through the program.
/// </summary>
public sealed class EntraTests
{
    /// <summary>
    /// The tenant id appears in the authorize URL path that SignInAsync asserts on.
    /// </summary>
    private const string Tenant = "7c1f3a52-5d0e-4a8b-9a57-2f6b1c9e0d11";
    /// <summary>
    /// Roles are mapped by these group object ids, not by display names.
    /// </summary>
    private const string ConsoleAdmins = "d1f59979-593c-4ebe-93c6-c852ec94bb0b", ConsoleReaders = "85895afb-a8fc-4b27-8ef0-1e27a30a0a25";
    /// <summary>
    /// Holds the tenant, client id and certificate paths, sent unchanged to both the test endpoint
    /// and the save endpoint.
    /// </summary>
    private static readonly object Registration = new
    {
        tenantId = Tenant, clientId = "3f9e2b1a-6c4d-4e8f-9a0b-1c2d3e4f5a6b",
        certificatePemPath = "/var/lib/hybridad-entra/app.crt.pem", certificateKeyPath = "/var/lib/hybridad-entra/app.key.pem",
    };

    [Fact]
    public async Task The_tenant_is_tested_saved_under_its_name_and_its_groups_read()
    {
        using var host = new ConsoleHost();
        var admin = await host.SetUpAsync();
        // The test call only probes the connection and reports the tenant's name; the call after
        // it is the one that saves.
        var test = await Send(admin, "/api/setup/tenant/test", Registration);
        Assert.Equal((true, "Connected to Contoso Test Tenant"), ((bool)test!["ok"]!, (string?)test["message"]));
        await Send(admin, "/api/setup/tenant", Registration);
        // Once saved, the tenant's display name shows up in /api/auth/me's signIn block.
        Assert.Equal("Contoso Test Tenant", (string?)(await Get(admin, "/api/auth/me"))["signIn"]!["tenantName"]);

        var domain = await Get(admin, "/api/domain");
        Assert.Equal(("Contoso Test Tenant", true), ((string?)domain["tenantName"], (bool)domain["cloudConnected"]!));
        Assert.Contains((await Get(admin, "/api/cloud/groups")).AsArray(), g => (string?)g!["displayName"] == "Entra Console Admins");
        var members = await Get(admin, $"/api/cloud/group/{ConsoleReaders}/members");
        // The readers group is expected to hold exactly one member.
        Assert.Equal("Erin Cloud", (string?)Assert.Single(members.AsArray())!["displayName"]);
    }

    [Fact]
    public async Task Entra_sign_in_takes_roles_from_the_mapped_group_and_refuses_an_unmapped_user()
    {
        using var host = new ConsoleHost();
        var admin = await host.SetUpAsync();
        await Send(admin, "/api/setup/tenant", Registration);
        // Entra sign-in must be enabled explicitly, and allowLocal is kept so the break-glass
        // session still works.
        await Send(admin, "/api/setup/roles", new
        {
            administrators = new[] { ConsoleAdmins }, readers = new[] { ConsoleReaders }, allowLocal = true, allowEntra = true,
        });

        var alice = host.Browser();
        // A successful sign-in sends the browser back to the root path.
        Assert.Equal("/", await SignInAsync(alice, "alice.morgan@contoso.test"));
        var me = await Get(alice, "/api/auth/me");
        Assert.Equal(("alice.morgan@contoso.test", "entra"), ((string?)me["user"], (string?)me["method"]));
        // Membership of the administrators group yields all three roles.
        Assert.Equal("[\"Administrator\",\"Operator\",\"Reader\"]", me["roles"]!.ToJsonString());
        await Send(alice, "/api/auth/signout", new { });

        var erin = host.Browser();
        Assert.Equal("/", await SignInAsync(erin, "erin.cloud@contoso.test"));
        Assert.Equal("[\"Reader\"]", (await Get(erin, "/api/auth/me"))["roles"]!.ToJsonString());

        var frank = host.Browser();
        // This user is in neither mapped group, so the console redirects to a failure URL instead
        // of the root.
        var refused = await SignInAsync(frank, "frank.guest@contoso.test");
        Assert.StartsWith("/?signin=failed&reason=", refused);
        // The refusal reason is URL-encoded in the query string, so it is decoded before matching.
        Assert.Contains("has not been granted access", Uri.UnescapeDataString(refused));
        // A refused sign-in leaves no session behind.
        Assert.False((bool)(await Get(frank, "/api/auth/me"))["authenticated"]!);
    }

    /// <summary>
    /// The browser's round trip: the challenge, the stand-in's authorize page for the user, and its
    /// id_token form posted back to /signin-oidc. Returns where the console sends the browser next.
    /// </summary>
    private static async Task<string> SignInAsync(HttpClient browser, string upn)
    {
        // The browser client does not follow redirects, so the challenge's Location header can be
        // read directly.
        using var challenge = await browser.GetAsync("/api/auth/entra");
        var authorize = challenge.Headers.Location!.AbsoluteUri;
        Assert.StartsWith($"{StandIn}/{Tenant}/oauth2/v2.0/authorize?", authorize);
        // A separate client is used because the authorize page belongs to the other host and needs
        // none of the console's cookies.
        using var standIn = new HttpClient();
        // The login_hint chooses which user the authorize page signs in.
        var page = await standIn.GetStringAsync(authorize + "&login_hint=" + Uri.EscapeDataString(upn));
        // Only the id_token and state hidden inputs are taken, HTML-decoded, and reposted as a
        // form, the way a browser would submit them.
        var form = Regex.Matches(page, "name=\"(id_token|state)\" value=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        using var back = await browser.PostAsync("/signin-oidc", new FormUrlEncodedContent(form));
        // The callback answers with a plain redirect whether the user is admitted or refused, so
        // the caller inspects its target.
        Assert.Equal(HttpStatusCode.Redirect, back.StatusCode);
        return back.Headers.Location!.OriginalString;
    }
}
