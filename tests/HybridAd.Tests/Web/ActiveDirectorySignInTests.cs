/*
 * Exercises Active Directory sign-in end to end through the in-process host, and the group-to-role
 * resolution it depends on. Each HTTP test builds its own host, runs setup against the test DC
 * with the shared Mapping, then signs accounts in through /api/auth/ad from separate clients, each
 * holding its own session cookie, and reads the session back from /api/auth/me. The last test
 * calls Roles.Resolve directly, without a host.
 */
using System.Net;
using HybridAd.Web.Auth;
using HybridAd.Web.Settings;
using static HybridAd.Tests.Web.ConsoleHost;

namespace HybridAd.Tests.Web;

/// <summary>
/// Active Directory sign-in against the Samba DC through the program (J4), the role mapping it rests
/// on and the free edition's single seat.
/// </summary>
public sealed class ActiveDirectorySignInTests
{
    /// <summary>
    /// Local sign-in stays allowed alongside AD so that the break-glass administrator that
    /// SetUpAsync signs in keeps working.
    /// </summary>
    private static readonly object Mapping = new
    {
        administrators = new[] { "HybridAd Admins" }, readers = new[] { "HybridAd Readers" },
        allowLocal = true, allowActiveDirectory = true,
    };

    /// <summary>
    /// Every DC account in these tests shares DcPassword, so only the name varies between them.
    /// </summary>
    private static object Account(string name) => new { username = name, password = DcPassword };

    [Fact]
    public async Task AD_sign_in_takes_roles_from_groups_and_reads_the_DC_as_the_user()
    {
        using var host = new ConsoleHost();
        var admin = await host.SetUpAsync(SambaDc(), Mapping);
        await Send(host.Browser(), "/api/auth/ad", new { username = "alice.morgan", password = "Wrong!Passw0rd" }, HttpStatusCode.Unauthorized);
        // The shared password is correct here, yet the sign-in is still expected to be refused, so
        // a good password alone does not admit an account.
        await Send(host.Browser(), "/api/auth/ad", Account("dan.reid"), HttpStatusCode.Unauthorized);

        var alice = host.Browser();
        await Send(alice, "/api/auth/ad", Account("alice.morgan"));
        var me = await Get(alice, "/api/auth/me");
        // The credentials value "user" records that the session holds the account's own
        // credential, which the rest of this test depends on.
        Assert.Equal(("alice.morgan@contoso.test", "ad", "user"), ((string?)me["user"], (string?)me["method"], (string?)me["credentials"]));
        // Membership of the administrators group alone yields all three roles, because a higher
        // role carries every lower one.
        Assert.Equal("[\"Administrator\",\"Operator\",\"Reader\"]", me["roles"]!.ToJsonString());
        Assert.Equal("contoso.test", (string?)(await Get(alice, "/api/domain"))["domainName"]);

        // Without the service account only a session's own credential reaches the DC: Alice still
        // reads, her token (which carries none) is turned away.
        var token = (string)(await Send(alice, "/api/auth/tokens", new { name = "t", roles = new[] { "Reader" } }))!["secret"]!;
        // With serviceAccount null, SambaDc also sends a null password, so the saved directory has
        // no account of its own to bind with.
        await Send(admin, "/api/setup/directory", SambaDc(serviceAccount: null));
        // The session's search still succeeds because it binds with the credential captured at
        // sign-in.
        Assert.Contains((await Get(alice, "/api/search?q=ben.okafor")).AsArray(), r => (string?)r!["userPrincipalName"] == "ben.okafor@contoso.test");
        var bearer = host.CreateClient(new() { BaseAddress = new Uri("https://localhost") });
        bearer.DefaultRequestHeaders.Authorization = new("Bearer", token);
        // The token was issued before the change and carries no credential, so with no service
        // account the DC cannot be reached and 503 is expected.
        await Get(bearer, "/api/domain", HttpStatusCode.ServiceUnavailable);
    }

    [Fact]
    public async Task The_free_seat_goes_to_the_first_AD_sign_in_and_local_sign_ins_take_none()
    {
        using var host = new ConsoleHost();
        await host.SetUpAsync(SambaDc(), Mapping);
        var alice = host.Browser();
        await Send(alice, "/api/auth/ad", Account("alice.morgan"));
        var ben = host.Browser();
        // The only seat is held by the first AD session, so a second one is refused with 403 and
        // the problem title "seats".
        Assert.Equal("seats", (string?)(await Send(ben, "/api/auth/ad", Account("ben.okafor"), HttpStatusCode.Forbidden))!["title"]);
        // A local sign-in succeeds while the seat is taken, showing that local sessions do not
        // count against seats.
        await Send(host.Browser(), "/api/auth/local", new { username = Admin, password = AdminPassword });

        // Signing out releases the seat, which lets the second account in on its next attempt.
        await Send(alice, "/api/auth/signout", new { });
        await Send(ben, "/api/auth/ad", Account("ben.okafor"));
        Assert.Equal("[\"Reader\"]", (await Get(ben, "/api/auth/me"))["roles"]!.ToJsonString());
    }

    [Fact]
    public void Roles_come_from_plain_names_or_DNs_the_highest_wins_and_a_star_lets_anyone_read()
    {
        var map = new AppSettings.RoleMappings { Administrators = ["HybridAd Admins"], Operators = ["Ops"], Readers = ["HybridAd Readers"] };
        // Group names match regardless of case.
        Assert.Equal(["Administrator", "Operator", "Reader"], Roles.Resolve(map, ["hybridad admins"]));
        // For a DN, the CN value is what gets compared with the plain names in the mapping.
        Assert.Equal(["Reader"], Roles.Resolve(map, ["CN=HybridAd Readers,OU=Groups,DC=contoso,DC=test"]));
        // Several groups combine into the union of their roles, with lower roles implied by each
        // higher one.
        Assert.Equal(["Operator", "Reader"], Roles.Resolve(map, ["HybridAd Readers", "CN=Ops,OU=Groups,DC=contoso,DC=test"]));
        // "Ops Team" does not match "Ops" because the whole CN has to match, and an unmapped group
        // contributes nothing.
        Assert.Empty(Roles.Resolve(map, ["CN=Ops Team,OU=Groups,DC=contoso,DC=test", "Domain Users"]));
        map.Readers.Add("*");
        // A "*" entry in Readers grants Reader even when the user has no groups at all.
        Assert.Equal(["Reader"], Roles.Resolve(map, []));
    }
}
