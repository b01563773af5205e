/*
 * Drives the console web host end to end over HTTP, with each test starting its own ConsoleHost,
 * so no test sees another's data directory, setup token or settings. A Browser client keeps the
 * cookie that a token exchange or sign-in leaves, which unlocks later calls on that same client.
 * Bearer clients present an API token instead. Send and Get, imported from ConsoleHost, post or
 * fetch JSON and can be given the status the test expects. Some tests also take services from the
 * container to change stored settings or files directly and then watch the effect.
 */
using System.Net;
using System.Net.Http.Headers;
using HybridAd.Web.Auth;
using HybridAd.Web.Settings;
using Microsoft.Extensions.DependencyInjection;
using static HybridAd.Tests.Web.ConsoleHost;

namespace HybridAd.Tests.Web;

/// <summary>First start, setup, local sign-in, sessions and API tokens (J1–J3, J6, J7), through the program.</summary>
public sealed class SetupAndSignInTests
{
    [Fact]
    public async Task First_start_writes_the_setup_token_in_the_pinned_data_directory()
    {
        using var host = new ConsoleHost();
        var state = await Get(host.Browser(), "/api/setup/state");
        Assert.False((bool)state["configured"]!);
        Assert.Equal(host.DataDir, (string?)state["dataDir"]);
        // The token must be exactly 32 lowercase hexadecimal characters.
        Assert.Matches("^[0-9a-f]{32}$", host.SetupToken);
    }

    [Fact]
    public async Task Setup_runs_from_token_to_complete()
    {
        using var host = new ConsoleHost();
        var page = host.Browser();
        // Creating the local admin before any token exchange is refused, so every setup step is
        // gated on the token.
        await Send(page, "/api/setup/local-admin", new { username = Admin, password = AdminPassword }, HttpStatusCode.Unauthorized);
        // A wrong token is refused and leaves the client locked; the real one is sent next on the
        // same client.
        await Send(page, "/api/setup/token", new { token = "0123456789abcdef" }, HttpStatusCode.Unauthorized);
        await Send(page, "/api/setup/token", new { token = host.SetupToken });
        await Send(page, "/api/setup/local-admin", new { username = Admin, password = AdminPassword });
        // The connection test reports ok before the demo directory is saved in the next step.
        Assert.True((bool)(await Send(page, "/api/setup/directory/test", Demo))!["ok"]!);
        await Send(page, "/api/setup/directory", Demo);

        // The demo takes no licensed domain: one real DC may join it, a second is refused.
        var added = await Send(page, "/api/setup/directories", SambaDc());
        // A second real DC gets 402, matching the one-DC allowance for an unlicensed demo.
        await Send(page, "/api/setup/directories", new { host = "dc2.contoso.test", port = 636, useSsl = true }, HttpStatusCode.PaymentRequired);
        // The two entries are the demo directory and the DC added above.
        Assert.Equal(2, (await Get(page, "/api/setup/directories"))["directories"]!.AsArray().Count);
        // The id returned by the add identifies the entry to delete, and deletion answers 204.
        Assert.Equal(HttpStatusCode.NoContent, (await page.DeleteAsync($"/api/setup/directories/{added!["id"]}")).StatusCode);

        // The two names differ only in a leading space and letter case; the roles assertion at the
        // end shows they are stored once, trimmed, in the first spelling.
        await Send(page, "/api/setup/roles", new { administrators = new[] { " HybridAd Admins", "hybridad admins" }, allowLocal = true });

        var served = await Get(page, "/api/setup/listener/certificate");
        Assert.True((bool)served["current"]!["selfSigned"]!);
        // An unknown thumbprint is rejected with 422 rather than accepted.
        await Send(page, "/api/setup/listener/certificate/thumbprint", new { thumbprint = "AB12" }, HttpStatusCode.UnprocessableEntity);
        var fresh = await Send(page, "/api/setup/listener/certificate/selfsigned", new { });
        // Regenerating the self-signed certificate must change the thumbprint.
        Assert.NotEqual((string?)served["current"]!["thumbprint"], (string?)fresh!["thumbprint"]);

        await Send(page, "/api/setup/complete", new { });
        var state = await Get(page, "/api/setup/state");
        Assert.True((bool)state["configured"]!);
        Assert.True((bool)state["ldap"]!["demo"]!);
        Assert.Equal("[\"HybridAd Admins\"]", state["roles"]!["administrators"]!.ToJsonString());
    }

    [Fact]
    public async Task An_uploaded_PFX_is_served_and_stays_configured_when_it_cannot_be_loaded_at_a_start()
    {
        using var host = new ConsoleHost();
        var page = host.Browser();
        await Send(page, "/api/setup/token", new { token = host.SetupToken });
        // A 2048-bit RSA key signs a certificate that starts a day in the past, so it is already
        // valid when uploaded, and it lasts 90 days.
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        using var cert = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=console.contoso.test", rsa,
            System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(90));
        // The endpoint reads the PFX from the "file" part and its password from the "password"
        // part.
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, "pfx-pass")), "file", "listener.pfx" },
            { new StringContent("pfx-pass"), "password" },
        };
        Assert.Equal(HttpStatusCode.OK, (await page.PostAsync("/api/setup/listener/certificate/pfx", form)).StatusCode);
        // Seeing the uploaded certificate's thumbprint proves it replaced the self-signed one.
        Assert.Equal(cert.Thumbprint, (string?)(await Get(page, "/api/setup/listener/certificate"))["current"]!["thumbprint"]);

        // The next start cannot read the file (a share not mounted yet): it serves a temporary
        // certificate and keeps the admin's for the start after.
        var store = host.Services.GetRequiredService<SettingsStore>();
        var pfx = store.Current.Listener.CertificatePfxPath!;
        // Moving the file away makes it unreadable at the next start without changing any
        // settings.
        File.Move(pfx, pfx + ".away");
        var listener = host.Services.GetRequiredService<HybridAd.Web.Services.ListenerCertificates>();
        // Initialise repeats the start-up certificate load against the same store.
        listener.Initialise(store);
        Assert.NotNull(listener.Current);
        // The stored path is left unchanged, so the admin's certificate is tried again at the
        // following start.
        Assert.Equal(pfx, store.Current.Listener.CertificatePfxPath);
    }

    [Fact]
    public async Task The_setup_token_works_only_until_setup_completes()
    {
        using var host = new ConsoleHost();
        var early = host.Browser();
        var token = host.SetupToken;
        await Send(early, "/api/setup/token", new { token });
        await host.SetUpAsync();
        // Completing setup removes the token file from the data directory.
        Assert.False(File.Exists(Path.Combine(host.DataDir, "setup-token.txt")));
        // The cookie it left behind opens nothing now, and the token itself is refused.
        await Send(early, "/api/setup/local-admin", new { username = "intruder", password = "Intruder!Passw0rd" }, HttpStatusCode.Unauthorized);
        await Send(host.Browser(), "/api/setup/token", new { token }, HttpStatusCode.Unauthorized);
    }

    [Fact]
    public async Task Local_sign_in_me_and_sign_out()
    {
        using var host = new ConsoleHost();
        await host.SetUpAsync();
        var page = host.Browser();
        await Send(page, "/api/auth/local", new { username = Admin, password = "Not!TheRightOne" }, HttpStatusCode.Unauthorized);
        await Send(page, "/api/auth/local", new { username = Admin, password = AdminPassword });
        var me = await Get(page, "/api/auth/me");
        // A tuple checks user, sign-in method and credential source in one assertion.
        Assert.Equal((Admin, "local", "demo"), ((string?)me["user"], (string?)me["method"], (string?)me["credentials"]));
        // The local admin is given all three roles, in this order.
        Assert.Equal("[\"Administrator\",\"Operator\",\"Reader\"]", me["roles"]!.ToJsonString());
        await Send(page, "/api/auth/signout", new { });
        Assert.False((bool)(await Get(page, "/api/auth/me"))["authenticated"]!);
    }

    [Fact]
    public async Task Sessions_are_listed_and_disconnected()
    {
        using var host = new ConsoleHost();
        var admin = await host.SetUpAsync();
        var other = host.Browser();
        await Send(other, "/api/auth/local", new { username = Admin, password = AdminPassword });
        var live = await Get(admin, "/api/auth/sessions");
        // One seat exists and none is in use.
        Assert.Equal((1, 0), ((int)live["seats"]!, (int)live["seatsInUse"]!));
        // The admin client's own session is marked current, so the predicate selects the other
        // client's session.
        var theirs = Assert.Single(live["sessions"]!.AsArray(), s => !(bool)s!["current"]!)!;
        // A second local sign-in does not use a seat.
        Assert.False((bool)theirs["countsTowardSeats"]!);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/auth/sessions/{theirs["sid"]}")).StatusCode);
        Assert.False((bool)(await Get(other, "/api/auth/me"))["authenticated"]!);
        // Once disconnected, only the admin's own session remains.
        Assert.Single((await Get(admin, "/api/auth/sessions"))["sessions"]!.AsArray());
    }

    [Fact]
    public async Task A_token_is_created_listed_used_as_bearer_on_v1_and_revoked()
    {
        using var host = new ConsoleHost();
        var admin = await host.SetUpAsync();
        var created = await Send(admin, "/api/auth/tokens", new { name = "ci", roles = new[] { "Reader", "Auditor" }, expiresDays = 30 });
        var id = (string)created!["token"]!["id"]!;
        // Reader and Auditor were requested, but only Reader comes back on the token.
        Assert.Equal("[\"Reader\"]", created["token"]!["roles"]!.ToJsonString());
        Assert.Contains((await Get(admin, "/api/auth/tokens")).AsArray(), t => (string?)t!["id"] == id);

        // The full secret is returned only in the create response and is used here as the bearer
        // value.
        var bearer = Bearer(host, (string)created["secret"]!);
        Assert.Equal("contoso.com", (string?)(await Get(bearer, "/api/v1/domain"))["domainName"]);
        // Reader only: the administrator's pages stay shut.
        await Get(bearer, "/api/v1/auth/sessions", HttpStatusCode.Forbidden);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/auth/tokens/{id}")).StatusCode);
        // After revocation the same secret gets 401.
        await Get(bearer, "/api/v1/domain", HttpStatusCode.Unauthorized);
    }

    [Fact]
    public async Task Tokens_are_kept_as_hashes_expire_and_cannot_create_tokens()
    {
        using var host = new ConsoleHost();
        var admin = await host.SetUpAsync();
        var presented = (string)(await Send(admin, "/api/auth/tokens", new { name = "ci", roles = new[] { "Administrator" }, expiresDays = 1 }))!["secret"]!;
        // The presented value has the form hyb_<id>_<secret>, so indices 1 and 2 of the split are
        // the id and the secret.
        var (id, secret) = (presented.Split('_')[1], presented.Split('_')[2]);
        var store = host.Services.GetRequiredService<SettingsStore>();
        // Settings hold only the hash of the secret, and the next assertion checks that the secret
        // text is absent from the settings file.
        Assert.Equal(ApiTokenAuthenticationHandler.Hash(secret), store.Current.ApiTokens.Single().SecretHash);
        Assert.DoesNotContain(secret, File.ReadAllText(store.SettingsPath));

        var bearer = Bearer(host, presented);
        var refused = await Send(bearer, "/api/auth/tokens", new { name = "child", roles = new[] { "Reader" } }, HttpStatusCode.Forbidden);
        Assert.Contains("Tokens cannot create tokens", (string?)refused!["detail"]);
        // Dropping the first character of the secret breaks the hash match and gives 401.
        await Get(Bearer(host, $"hyb_{id}_{secret[1..]}"), "/api/domain", HttpStatusCode.Unauthorized);

        Assert.Equal("Administrator", (await Get(bearer, "/api/auth/me"))["roles"]![0]!.ToString());
        // Moving the expiry one minute into the past is enough to refuse a token that worked just
        // before.
        store.Update(s => s.ApiTokens[0].ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1));
        await Get(bearer, "/api/domain", HttpStatusCode.Unauthorized);
    }

    /// <summary>
    /// Runs once for the root and once for an unknown path.
    /// </summary>
    [Theory]
    [InlineData("/")]
    [InlineData("/some/page")]
    public async Task The_operator_page_is_served_at_the_root_and_for_any_unknown_path(string path)
    {
        using var host = new ConsoleHost();
        using var response = await host.Browser().GetAsync(path);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // An unknown path gets the same HTML page rather than 404.
        Assert.Equal("text/html", response.Content.Headers.ContentType?.MediaType);
    }

    private static HttpClient Bearer(ConsoleHost host, string token)
    {
        var client = host.CreateClient(new() { BaseAddress = new Uri("https://localhost") });
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }
}
