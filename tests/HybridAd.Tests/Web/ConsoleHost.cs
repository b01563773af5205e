using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using HybridAd.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace HybridAd.Tests.Web;

/// <summary>
/// The console as Program wires it, hosted in-process over a fresh data directory of its own, with
/// the Graph and sign-in hosts pointed at the Entra stand-in. SetUpAsync walks first-run setup as
/// the page does and signs the break-glass administrator in.
/// </summary>
public sealed class ConsoleHost : WebApplicationFactory<Program>
{
    public const string Admin = "breakglass", AdminPassword = "Br3akGlass!Passw0rd", DcPassword = "Us3r!Passw0rd";
    public const string StandIn = "https://localhost:9443";

    public string DataDir { get; } = System.IO.Directory.CreateTempSubdirectory("hybridad-web-").FullName;

    public static readonly object Demo = new { host = "demo", port = 636, useSsl = true, isDemo = true };

    /// <summary>The Samba DC of .ci/samba-dc.sh, read with its seeded service account.</summary>
    public static object SambaDc(int port = 636, string? displayName = null, string? serviceAccount = "svc-hybridad@contoso.test") => new
    {
        displayName, host = "127.0.0.1", port, useSsl = true, validateCertificate = false, baseDn = "DC=contoso,DC=test",
        serviceAccount, password = serviceAccount is null ? null : DcPassword,
    };

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("DataDirectory", DataDir);
        builder.UseSetting("Directory:Cloud:GraphBaseUrl", StandIn + "/v1.0");
        builder.UseSetting("Directory:Cloud:LoginBaseUrl", StandIn);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { System.IO.Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }

    /// <summary>A browser of its own: cookies kept, redirects not followed, HTTPS so secure cookies travel.</summary>
    public HttpClient Browser() => CreateClient(new() { BaseAddress = new Uri("https://localhost"), AllowAutoRedirect = false });

    public string SetupToken => File.ReadAllText(Path.Combine(DataDir, "setup-token.txt")).Trim();

    /// <summary>Setup from token to complete, then the local administrator signed in.</summary>
    public async Task<HttpClient> SetUpAsync(object? directory = null, object? roles = null)
    {
        var browser = Browser();
        await Send(browser, "/api/setup/token", new { token = SetupToken });
        await Send(browser, "/api/setup/local-admin", new { username = Admin, password = AdminPassword });
        await Send(browser, "/api/setup/directory", directory ?? Demo);
        await Send(browser, "/api/setup/roles", roles ?? new { allowLocal = true });
        await Send(browser, "/api/setup/complete", new { });
        await Send(browser, "/api/auth/local", new { username = Admin, password = AdminPassword });
        return browser;
    }

    /// <summary>POSTs JSON and checks the status; the body as JSON when there is one.</summary>
    public static async Task<JsonNode?> Send(HttpClient client, string path, object body, HttpStatusCode expect = HttpStatusCode.OK)
    {
        using var response = await client.PostAsJsonAsync(path, body);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(expect == response.StatusCode, $"POST {path}: {(int)response.StatusCode} {text}");
        return text.Length > 0 && text[0] is '{' or '[' ? JsonNode.Parse(text) : null;
    }

    public static async Task<JsonNode> Get(HttpClient client, string path, HttpStatusCode expect = HttpStatusCode.OK)
    {
        using var response = await client.GetAsync(path);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(expect == response.StatusCode, $"GET {path}: {(int)response.StatusCode} {text}");
        return JsonNode.Parse(text.Length > 0 ? text : "null") ?? new JsonObject();
    }
}
