// A stand-in for Microsoft Graph and Entra ID's token and OpenID Connect sign-in endpoints, for tests
// and trying the console on this machine; it serves only the calls the console makes, over loopback.
//
// Configuration (command line or environment, section StandIn): Seed (seed.json path), TlsCert and
// TlsKey (PEM files), ClientCert (PEM certificate of the registered client(s) that name none),
// SigningKey (PEM file for the id_token key; made on first start), Port (9443), InfoFile (a
// shell-sourceable summary written once listening).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using EntraStandIn;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration.GetSection("StandIn");
var port = cfg.GetValue("Port", 9443);
string Need(string key) => cfg[key] ?? throw new InvalidOperationException($"StandIn:{key} is not set.");

var seed = JsonSerializer.Deserialize<SeedFile>(File.ReadAllText(Need("Seed")), TenantDirectory.SeedJson)
           ?? throw new InvalidDataException("Empty seed file.");
var directory = new TenantDirectory(seed);
var clients = seed.Clients.ToDictionary(c => c.ClientId, c => new RegisteredClient(c,
    X509Certificate2.CreateFromPem(File.ReadAllText(c.CertificatePath ?? Need("ClientCert")))), StringComparer.OrdinalIgnoreCase);
var identity = new IdentityEndpoints($"https://localhost:{port}", directory, clients, LoadSigningKey(cfg["SigningKey"]));

var tls = X509Certificate2.CreateFromPemFile(Need("TlsCert"), Need("TlsKey"));
// Loopback only (127.0.0.1 and ::1), never a public interface.
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, l => l.UseHttps(tls)));
var app = builder.Build();

identity.Map(app);

// ---- Graph ------------------------------------------------------------------------------------
// Every Graph call needs a live token from our token endpoint; errors become Graph's error envelope.
app.UseWhen(c => c.Request.Path.StartsWithSegments("/v1.0"), b => b.Use(async (c, next) =>
{
    var header = c.Request.Headers.Authorization.ToString();
    var problem = !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? "Access token is empty."
        : identity.CheckAccessToken(header[7..].Trim());
    if (problem is not null)
    {
        c.Response.Headers.WWWAuthenticate = "Bearer";
        await GraphError(c, new GraphException(401, "InvalidAuthenticationToken", problem));
        return;
    }
    try { await next(c); }
    catch (GraphException e) { await GraphError(c, e); }
    catch (JsonException) { await GraphError(c, GraphException.BadRequest("Write request body is not valid JSON.")); }
}));

var graph = app.MapGroup("/v1.0");
graph.MapGet("/users", (HttpContext c) => Paged(c, "users", directory.List("user", Select(c, TenantDirectory.UserProps))));
graph.MapPost("/users", async Task<IResult> (HttpContext c) => Results.Json(directory.CreateUser(await Body(c)), statusCode: 201));
graph.MapPatch("/users/{id}", async (HttpContext c, string id) => { directory.PatchUser(id, await Body(c)); return Results.NoContent(); });
graph.MapDelete("/users/{id}", (string id) => { directory.Delete("user", id); return Results.NoContent(); });

graph.MapGet("/groups", (HttpContext c) => Paged(c, "groups", directory.List("group", Select(c, TenantDirectory.GroupProps))));
graph.MapPost("/groups", async Task<IResult> (HttpContext c) => Results.Json(directory.CreateGroup(await Body(c)), statusCode: 201));
graph.MapDelete("/groups/{id}", (string id) => { directory.Delete("group", id); return Results.NoContent(); });
graph.MapGet("/groups/{id}/members", (HttpContext c, string id) =>
    Paged(c, "directoryObjects", directory.ListMembers(id, Select(c, TenantDirectory.UserProps, TenantDirectory.GroupProps))));
graph.MapPost("/groups/{id}/members/$ref", async (HttpContext c, string id) => { directory.AddMember(id, await Body(c)); return Results.NoContent(); });
graph.MapDelete("/groups/{id}/members/{memberId}/$ref", (string id, string memberId) => { directory.RemoveMember(id, memberId); return Results.NoContent(); });
graph.MapGet("/organization", (HttpContext c) =>
    Results.Json(new JsonObject { ["value"] = new JsonArray(directory.Organization(Select(c, TenantDirectory.OrgProps))) }));
// A Graph path the console does not use gets Graph's answer for an unknown segment.
graph.MapFallback(IResult (HttpContext c) =>
    throw GraphException.BadRequest($"Resource not found for the segment '{c.Request.Path.Value?.Split('/').LastOrDefault()}'."));

app.Lifetime.ApplicationStarted.Register(() =>
{
    if (cfg["InfoFile"] is not { } info) return;
    var c = seed.Clients[0];
    File.WriteAllText(info, $"""
        ENTRA_TENANT_ID={seed.Tenant.Id}
        ENTRA_CLIENT_ID={c.ClientId}
        ENTRA_CLIENT_CERT={c.CertificatePath ?? Need("ClientCert")}
        ENTRA_BASE_URL=https://localhost:{port}
        ENTRA_AUTHORITY=https://localhost:{port}/{seed.Tenant.Id}/v2.0
        ENTRA_TOKEN_ENDPOINT=https://localhost:{port}/{seed.Tenant.Id}/oauth2/v2.0/token
        GRAPH_BASE_URL=https://localhost:{port}/v1.0

        """);
});
app.Run();

// Only $select, $top and $skiptoken are implemented; other query options are refused rather than ignored,
// so a caller relying on, say, $filter finds out here instead of getting unfiltered data.
static string[]? Select(HttpContext c, params string[][] types)
{
    foreach (var key in c.Request.Query.Keys)
        if (key.StartsWith('$') && key is not ("$select" or "$top" or "$skiptoken"))
            throw GraphException.BadRequest($"Query option '{key}' is not supported by this stand-in.");
    return TenantDirectory.ParseSelect(c.Request.Query["$select"], types);
}

// One page of at most $top items, with an absolute nextLink carrying the offset as $skiptoken.
static IResult Paged(HttpContext c, string entitySet, List<JsonObject> all)
{
    var q = c.Request.Query;
    var top = 100;
    if (q.ContainsKey("$top") && (!int.TryParse(q["$top"], out top) || top is < 1 or > 999))
        throw GraphException.BadRequest($"Invalid page size specified: '{q["$top"]}'. Must be between 1 and 999 inclusive.");
    var skip = 0;
    if (q.ContainsKey("$skiptoken"))
    {
        try { skip = int.Parse(System.Text.Encoding.ASCII.GetString(Jwt.FromB64(q["$skiptoken"]!)).Split(':')[1]); }
        catch (Exception) { throw GraphException.BadRequest("The specified page token value has expired or is invalid."); }
    }
    var page = new JsonObject { ["@odata.context"] = $"https://{c.Request.Host}/v1.0/$metadata#{entitySet}" };
    if (skip + top < all.Count)
    {
        static string Esc(string s) => Uri.EscapeDataString(s).Replace("%24", "$").Replace("%2C", ",");
        var kept = q.Where(kv => kv.Key != "$skiptoken").Select(kv => $"{Esc(kv.Key)}={Esc(kv.Value.ToString())}");
        var token = Jwt.B64(System.Text.Encoding.ASCII.GetBytes($"offset:{skip + top}"));
        page["@odata.nextLink"] = $"https://{c.Request.Host}{c.Request.Path}?{string.Join('&', kept.Append("$skiptoken=" + token))}";
    }
    page["value"] = new JsonArray(all.Skip(skip).Take(top).Select(o => (JsonNode)o).ToArray());
    return Results.Json(page);
}

static async Task<JsonObject> Body(HttpContext c) =>
    await JsonNode.ParseAsync(c.Request.Body) as JsonObject ?? throw GraphException.BadRequest("The request body must be a JSON object.");

static Task GraphError(HttpContext c, GraphException e)
{
    c.Response.StatusCode = e.Status;
    return c.Response.WriteAsJsonAsync(new { error = new { code = e.Code, message = e.Message } });
}

// The id_token key survives restarts when a path is given, so a running console's cached keys stay valid.
static RSA LoadSigningKey(string? path)
{
    var rsa = RSA.Create(2048);
    if (path is null) return rsa;
    if (File.Exists(path)) rsa.ImportFromPem(File.ReadAllText(path));
    else
    {
        File.WriteAllText(path, rsa.ExportPkcs8PrivateKeyPem());
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
    return rsa;
}
