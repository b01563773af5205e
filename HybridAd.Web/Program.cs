/*
 * Builds and runs the web host for the directory console. It resolves a data directory, registers
 * the settings, directory, session, audit and licence services, and settles the Kestrel listener
 * and certificate from the settings file before the host is built. It then wires cookie, API-token
 * and OpenID Connect sign-in with role policies. Each request passes through a /api/v1 rewrite, a
 * JSON error handler, authentication, session-activity tracking and auditing before it reaches an
 * endpoint. Most read endpoints query the scoped MergedDirectoryService, attach merged-user data
 * keyed by object GUID, sort the rows and pass them to LicenceCap with the current licence state.
 */
using HybridAd.Core.Abstractions;
using HybridAd.Core.Fakes;
using HybridAd.Core.Model;
using HybridAd.Directory.Graph;
using HybridAd.Directory.Ldap;
using HybridAd.Web.Api;
using HybridAd.Web.Audit;
using HybridAd.Web.Auth;
using HybridAd.Web.Services;
using HybridAd.Web.Settings;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Security.Cryptography.X509Certificates;

namespace HybridAd.Web;

public class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            // A service starts in System32, so the settings file must be
            // anchored to the executable instead.
            ContentRootPath = AppContext.BaseDirectory,
        });
        // Both service integrations are registered; each only changes host behaviour when the
        // process is actually running under that service manager, so a console launch is
        // unaffected.
        builder.Host.UseWindowsService(o => { o.ServiceName = "HybridAd Manager"; });
        builder.Host.UseSystemd();

        // dataDir is the root for the data-protection key ring ("keys") and for settings.json. The
        // early container further down points at the same paths.
        var dataDir = DataDirectory.Resolve(builder.Configuration);
        // The application name and key directory here must match the early container below, or the
        // two would not share a key ring.
        builder.Services.AddDataProtection()
            .SetApplicationName("HybridAd")
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataDir, "keys")));

        builder.Services.AddSingleton<SettingsStore>();
        builder.Services.AddMemoryCache();
        // Named client for Graph calls; a 60-second timeout bounds each request instead of the
        // default.
        builder.Services.AddHttpClient("graph", c => c.Timeout = TimeSpan.FromSeconds(60));
        builder.Services.AddSingleton<DirectoryHub>();

        builder.Services.AddHttpContextAccessor();
        // Scoped services are created once per request, so the directory a request targets is
        // settled per request rather than shared across sessions.
        builder.Services.AddScoped<RequestDirectory>();
        builder.Services.AddScoped<MergedDirectoryService>();

        builder.Services.AddSingleton<AuditLog>();
        // The factory returns the existing AuditLog singleton, so the hosted background service
        // and the instance injected into endpoints are one object rather than two.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<AuditLog>());
        builder.Services.AddSingleton<SessionCredentialStore>();
        builder.Services.AddSingleton<SessionRegistry>();
        builder.Services.AddSingleton<SessionDomainStore>();
        builder.Services.AddScoped<SysvolAccess>();
        builder.Services.AddSingleton<ActiveDirectorySignIn>();
        builder.Services.AddScoped<WriteContext>();

        // Registered as a ready-made instance bound to dataDir, so it exists before any service
        // asks for it.
        builder.Services.AddSingleton(new InstallationId(dataDir));
        builder.Services.AddSingleton<DomainSidCache>();
        builder.Services.AddSingleton<LicenseService>();

        builder.Services.ConfigureHttpJsonOptions(o =>
            // Enums travel as their names.
            o.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));

        // The listener can change between launches via the settings file:
        // Kestrel binds inside Build(), so settle the address and certificate
        // here, before the host exists. HTTPS is the default; plain http is an
        // opt-in, and a launcher that passed an explicit address wins.
        ListenerCertificates listenerCerts;
        AppSettings.ListenerSettings? listen;
        // A throwaway container that carries just logging and data protection, with the same
        // application name and key directory as the main host. It lets a SettingsStore read the
        // settings before Build() runs, and it is disposed at the end of this block.
        using (var early = new ServiceCollection()
            .AddLogging()
            .AddDataProtection()
            .SetApplicationName("HybridAd")
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataDir, "keys")))
            .Services.BuildServiceProvider())
        {
            // Seeding happens only when no settings file exists and the variable is exactly "1";
            // an existing file is never overwritten here.
            var preload = Path.Combine(dataDir, "settings.json");
            if (!File.Exists(preload) &&
                Environment.GetEnvironmentVariable("HYBRIDAD_LISTEN_ALL") == "1")
            {
                // The service launcher asked for the network before any
                // settings existed (first run, or the installer upgraded a
                // factory-configured host).
                File.WriteAllText(
                    preload,
                    """{"Version":1,"IsConfigured":false,"Listener":{"Port":5080,"AllInterfaces":true}}""");
            }

            var settings = new SettingsStore(
                early.GetRequiredService<Microsoft.AspNetCore.DataProtection.IDataProtectionProvider>(),
                builder.Configuration,
                early.GetRequiredService<ILoggerFactory>().CreateLogger<SettingsStore>());
            listen = settings.Current.Listener;
            listenerCerts = new ListenerCertificates(dataDir);
            // The certificate is prepared only for TLS listeners; a plain-http setup never touches
            // it.
            if (!listen.PlainHttp)
            {
                listenerCerts.Initialise(settings);
            }
            // If the launcher supplied an endpoint URL through Kestrel:Endpoints:Http:Url or
            // "urls", that binding is kept and only the HTTPS defaults are adjusted. Otherwise the
            // port and interface come from the settings.
            if ((builder.Configuration["Kestrel:Endpoints:Http:Url"] ?? builder.Configuration["urls"]) is null)
            {
                builder.WebHost.ConfigureKestrel(k =>
                {
                    var addr = listen.AllInterfaces ? System.Net.IPAddress.Any : System.Net.IPAddress.Loopback;
                    if (listen.PlainHttp)
                    {
                        k.Listen(addr, listen.Port);
                    }
                    else
                    {
                        // The selector reads listenerCerts.Current on every TLS handshake, so the
                        // certificate served is whatever that property holds at connection time,
                        // not a copy fixed at startup.
                        k.Listen(addr, listen.Port, o => o.UseHttps(h => h.ServerCertificateSelector = (_, _) => listenerCerts.Current));
                    }
                });
            }
            else
            {
                // The launcher's https address is served with the same certificate.
                builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificateSelector = (_, _) => listenerCerts.Current));
            }
        }
        // The same ListenerCertificates instance the Kestrel selector captured is shared with DI,
        // so services and the listener see one certificate holder.
        builder.Services.AddSingleton(listenerCerts);

        builder.Services.AddAuthentication(o =>
            {
                // With cookies as both default and challenge scheme, an unauthenticated request is
                // answered by the cookie handler; the events below turn its redirects into status
                // codes.
                o.DefaultScheme = CookieAuthenticationDefaults.AuthenticationScheme;
                o.DefaultChallengeScheme = CookieAuthenticationDefaults.AuthenticationScheme;
            })
            .AddCookie(o =>
            {
                o.Cookie.Name = "hybridad-session";
                o.Cookie.HttpOnly = true;
                o.Cookie.SameSite = SameSiteMode.Lax;
                // Secure whenever the connection is HTTPS, which after the
                // first TLS launch is every connection. Plain HTTP stays
                // usable for anyone who deliberately opts into it.
                o.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                o.SlidingExpiration = true;
                o.ExpireTimeSpan = TimeSpan.FromHours(8);
                // Each cookie is checked against the SessionRegistry on every authenticated
                // request, resolved per request from the request's services.
                o.Events.OnValidatePrincipal = c =>
                    c.HttpContext.RequestServices.GetRequiredService<SessionRegistry>().ValidatePrincipal(c);
                o.Events.OnRedirectToLogin = c =>
                {
                    // Returning 401 instead of redirecting to a login page lets the console's
                    // script and API callers react to the status directly.
                    c.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return Task.CompletedTask;
                };
                o.Events.OnRedirectToAccessDenied = c =>
                {
                    // Likewise a role failure yields a bare 403 rather than a redirect.
                    c.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return Task.CompletedTask;
                };
            })
            .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, ApiTokenAuthenticationHandler>(
                "ApiToken", _ => { })
            .AddOpenIdConnect("OpenIdConnect", o =>
            {
                o.SignInScheme = CookieAuthenticationDefaults.AuthenticationScheme;
                // Only an ID token is requested, so no access token or code exchange is involved;
                // the resulting identity is written into the session cookie by the SignInScheme
                // above.
                o.ResponseType = "id_token";
                o.CallbackPath = "/signin-oidc";
                o.SaveTokens = false;
                o.Scope.Clear();
                o.Scope.Add("openid");
                o.Scope.Add("profile");
                // The signed-in name is taken from the preferred_username claim, for example a UPN
                // such as user@tenant.
                o.TokenValidationParameters.NameClaimType = "preferred_username";
                // Token validation hands off to AuthEndpoints with the settings and audit log
                // resolved from the request, so those singletons are looked up per sign-in.
                o.Events.OnTokenValidated = c => AuthEndpoints.OnEntraTokenValidated(
                    c,
                    c.HttpContext.RequestServices.GetRequiredService<SettingsStore>(),
                    c.HttpContext.RequestServices.GetRequiredService<AuditLog>());
                // A failed remote sign-in never bubbles as a 500 to the browser.
                o.Events.OnRemoteFailure = c =>
                {
                    // The failure text is URL-escaped into the query string, so a message
                    // containing spaces or ampersands arrives intact; a null failure becomes
                    // "unknown".
                    c.Response.Redirect("/?signin=failed&reason=" + Uri.EscapeDataString(c.Failure?.Message ?? "unknown"));
                    // HandleResponse stops the OpenID Connect handler from processing further
                    // after the redirect is written.
                    c.HandleResponse();
                    return Task.CompletedTask;
                };
            });

        builder.Services.AddOptions<OpenIdConnectOptions>("OpenIdConnect")
            .Configure<SettingsStore>((o, st) =>
            {
                // Only the first configured tenant drives sign-in. For TenantId "abc" the
                // authority becomes "<login base>/abc/v2.0"; with no tenant it is "<login
                // base>/common/v2.0" and the client id is "unconfigured".
                var tenant = st.Current.Tenants.FirstOrDefault();
                // The login base can be overridden by Directory:Cloud:LoginBaseUrl; otherwise
                // GraphOptions.DefaultLoginBaseUrl is used.
                o.Authority = $"{builder.Configuration["Directory:Cloud:LoginBaseUrl"] ?? GraphOptions.DefaultLoginBaseUrl}/{tenant?.TenantId ?? "common"}/v2.0";
                o.ClientId = tenant?.ClientId ?? "unconfigured";
            });

        builder.Services.AddAuthorization(o =>
        {
            // An endpoint that only calls RequireAuthorization() accepts any authenticated user
            // from either the cookie or the API-token scheme, with no role check.
            o.DefaultPolicy = new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder(
                    CookieAuthenticationDefaults.AuthenticationScheme, "ApiToken")
                .RequireAuthenticatedUser().Build();
            // Admin requires the Administrator role, whichever of the two schemes authenticated
            // the caller.
            o.AddPolicy("Admin", p => p
                .AddAuthenticationSchemes(CookieAuthenticationDefaults.AuthenticationScheme, "ApiToken")
                .RequireRole("Administrator"));
            // Directory passes a caller holding either Reader or Operator; both roles are not
            // needed.
            o.AddPolicy("Directory", p => p
                .AddAuthenticationSchemes(CookieAuthenticationDefaults.AuthenticationScheme, "ApiToken")
                .RequireRole("Reader", "Operator"));
            o.FallbackPolicy = null; // /setup, /api/auth/*, static assets stay open
        });

        // API reference: GET /api/openapi/v1.json.
        builder.Services.AddOpenApi("v1", o => o.AddDocumentTransformer((doc, _, _) =>
        {
            doc.Info.Title = "Hybrid AD Manager API";
            doc.Info.Version = "v1";
            doc.Info.Description = "The same endpoints the console uses. Authenticate with a " +
                "personal API token: Authorization: Bearer hyb_<id>_<secret>. /api/v1/... is a " +
                "stable alias for /api/....";
            return Task.CompletedTask;
        }));

        // Kestrel bindings and service registrations are fixed from here on; everything below only
        // configures the pipeline and endpoints.
        var app = builder.Build();

        // Entra sign-in reads tenant + client from the settings, which can
        // change without a restart. Drop the scheme's cached handler options
        // whenever the settings store changes, so they rebind on the next
        // request.
        app.Services.GetRequiredService<SettingsStore>().Changed += () =>
            app.Services.GetRequiredService<IOptionsMonitorCache<OpenIdConnectOptions>>().TryRemove("OpenIdConnect");

        // Versioned alias for the stable surface (see the OpenAPI
        // description): /api/v1/<endpoint> serves /api/<endpoint>.
        app.Use((ctx, next) =>
        {
            // StartsWithSegments matches whole segments, so /api/v1/users/merged becomes
            // /api/users/merged while /api/v10 is left alone. The rewrite happens before
            // UseRouting, so routes are matched on the rewritten path.
            if (ctx.Request.Path.StartsWithSegments("/api/v1", out var rest))
            {
                ctx.Request.Path = "/api" + rest;
            }

            return next();
        });

        // Every failure becomes a JSON problem instead of ASP.NET Core's
        // plain-text 5xx page, so the console can turn it into a real,
        // specific message (status/type/error).
        app.UseExceptionHandler(eh => eh.Run(async ctx =>
        {
            // The switch arms are tried in order; the first matching exception type decides the
            // status and message.
            var ex = ctx.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>()?.Error;
            // Directory transport and refusal errors map to 502, missing access and missing bind
            // account to 503, Graph errors to 502, and anything else to 500 with the raw exception
            // message.
            var (status, msg) = ex switch
            {
                System.DirectoryServices.Protocols.LdapException l => (StatusCodes.Status502BadGateway,
                    $"The directory did not answer: {l.Message} " +
                    (l.Message.Contains("unavailable", StringComparison.OrdinalIgnoreCase)
                        ? "Check the host and port, that LDAPS is enabled on the DC, and, for a self-signed DC certificate, that certificate validation is switched off in Settings."
                        : "")),
                System.DirectoryServices.Protocols.DirectoryOperationException d =>
                    (StatusCodes.Status502BadGateway,
                        $"The directory refused the request: {d.Response?.ResultCode} {d.Message}"),
                NoDirectoryAccessException a => (StatusCodes.Status503ServiceUnavailable, a.Message),
                InvalidOperationException s when s.Message.Contains("BindUser", StringComparison.OrdinalIgnoreCase) =>
                    (StatusCodes.Status503ServiceUnavailable,
                        "This directory has no service account and the session has no Active Directory credential. Sign in with Active Directory, or configure a service account in Settings."),
                GraphAuthException g => (StatusCodes.Status502BadGateway,
                    "Entra ID sign-in for the app failed: " + g.Message),
                GraphRequestException g => (StatusCodes.Status502BadGateway,
                    "Entra ID request failed: " + g.Message),
                _ => (StatusCodes.Status500InternalServerError, ex?.Message ?? "Unexpected error"),
            };
            ctx.RequestServices.GetRequiredService<ILoggerFactory>()
                .CreateLogger("HybridAd").LogError(ex, "API failure {Path}: {Message}", ctx.Request.Path, msg);
            // Status and content type are set before the body is written, since headers cannot
            // change once the response has started.
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/problem+json";
            // The content type is passed on, or WriteAsJsonAsync would replace it with application/json.
            await ctx.Response.WriteAsJsonAsync(new
            {
                status,
                // Classification for the client.
                type = ex?.GetType().Name,
                error = msg
            }, (System.Text.Json.JsonSerializerOptions?)null, ctx.Response.ContentType);
        }));

        // Routing runs before authentication and authorization so endpoint metadata such as
        // required policies is known when they run.
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();

        // Record activity for the signed-in session.
        app.Use(async (ctx, next) =>
        {
            // The activity touch runs after authentication, so ctx.User is already populated;
            // callers without a "sid" claim skip it.
            var sid = ctx.User.FindFirst("sid")?.Value;
            if (sid is not null)
            {
                ctx.RequestServices.GetRequiredService<SessionRegistry>()
                    .Touch(sid, ctx.Connection.RemoteIpAddress?.ToString());
            }
            await next();
        });

        // Auditing sits after authentication and the session touch, so the user identity is
        // available to it.
        app.UseMiddleware<AuditMiddleware>();

        // Default files must precede static files so a request for "/" is rewritten to index.html
        // before the static file lookup.
        app.UseDefaultFiles();
        app.UseStaticFiles();

        AuthEndpoints.Map(app);
        ApiTokenEndpoints.Map(app);
        // The OpenAPI document sits at /api/openapi/v1.json and needs the default policy, so any
        // signed-in cookie or token user can read it.
        app.MapOpenApi("/api/openapi/{documentName}.json").RequireAuthorization();
        SetupEndpoints.Map(app);
        AuditEndpoints.Map(app);
        WriteEndpoints.Map(app);
        SecurityEndpoints.Map(app);

        // Both groups share the /api prefix. api needs the Directory policy (Reader or Operator),
        // while adminApi needs only the default policy, that is any authenticated user. Individual
        // routes tighten this further, as the licence writes do.
        var api = app.MapGroup("/api").RequireAuthorization("Directory");
        var adminApi = app.MapGroup("/api").RequireAuthorization();

        api.MapGet("/domain", async (MergedDirectoryService svc, DirectoryHub hub, CancellationToken ct) =>
        {
            var r = await svc.RootDseAsync(ct);
            // The domain's DNS name is built from the DC= parts of the naming context:
            // "DC=corp,DC=example,DC=com" yields "corp.example.com", and other RDNs such as OU=
            // are dropped.
            string domainName = string.Join('.', r.DefaultNamingContext.Split(',')
                .Select(p => p.Trim()).Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                .Select(p => p[3..]));
            string? tenant = null;
            string? cloudError = null;
            if (hub.Cloud is GraphCloudDirectory graph)
            {
                // Only these three exception types are caught and reported as cloudError; any
                // other exception reaches the global JSON handler.
                try { tenant = (await graph.GetTenantAsync(ct)).DisplayName; }
                catch (Exception e) when (e is GraphAuthException or GraphRequestException or HttpRequestException)
                { cloudError = e.Message; }
            }
            else if (hub.Cloud is JsonCloudDirectory)
            {
                tenant = "Contoso (sample tenant)";
            }
            // hasSource is false when the tenant lookup failed or no cloud directory is
            // configured.
            bool hasSource = cloudError is null && hub.Cloud is not UnconfiguredCloudDirectory;
            // The last argument tells the console whether the on-premises side is the demo
            // directory.
            return new DomainDto(r.DnsHostName, r.DefaultNamingContext, domainName,
                r.DomainFunctionality, hasSource, tenant, cloudError,
                hub.OnPrem is DemoOnPremDirectory);
        });

        api.MapGet("/tree", async (MergedDirectoryService svc, CancellationToken ct) =>
        {
            var containers = await svc.ContainersAsync(ct);
            return containers.Select(c => new TreeNodeDto(c.DistinguishedName, c.Name, c.ParentDn, c.Kind, c.IsAdvanced, null));
        });

        // badges maps object GUIDs to merged users. An object with no entry gets null source,
        // match and UPN fields and an empty warnings list.
        static ObjectRowDto ToDto(DirectoryObject o, IReadOnlyDictionary<Guid, MergedUser> badges)
        {
            badges.TryGetValue(o.ObjectGuid, out var m);
            return new ObjectRowDto(
                o.DistinguishedName, o.ObjectGuid, o.Name, o.Kind, o.Description, o.Enabled, o.IsAdvanced,
                m?.Source, m?.MatchBasis, m?.OnPrem?.UserPrincipalName, m?.Warnings ?? []);
        }
        // Containers and OUs sort first (key 0), everything else second (key 1), each group
        // alphabetically ignoring case. For example, OU "Staff" comes before user "Alice".
        static IEnumerable<ObjectRowDto> OrderRows(IEnumerable<ObjectRowDto> rows) =>
            rows.OrderBy(r => r.Kind is ObjectKind.Container or ObjectKind.OrganizationalUnit ? 0 : 1)
                .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase);

        api.MapGet("/children", async (string dn, MergedDirectoryService svc, HttpContext ctx,
            LicenseService lic, CancellationToken ct) =>
        {
            // The merged-user lookup is fetched once per request and reused for every child row.
            var badges = await svc.MergedByGuidAsync(ct);
            var rows = new List<ObjectRowDto>();
            await foreach (var o in svc.ChildrenAsync(dn, ct))
            {
                rows.Add(ToDto(o, badges));
            }
            // Rows are sorted before the licence cap is applied, so the cap sees them in display
            // order.
            return LicenceCap.Apply(OrderRows(rows), ctx, lic.State);
        });

        api.MapGet("/search", async (string q, MergedDirectoryService svc, HttpContext ctx,
            LicenseService lic, CancellationToken ct) =>
        {
            // Queries shorter than two characters after trimming, such as "a " or blanks, return
            // an empty list without touching the directory.
            if (string.IsNullOrWhiteSpace(q) || q.Trim().Length < 2)
            {
                return Results.Ok(Array.Empty<ObjectRowDto>());
            }
            var badges = await svc.MergedByGuidAsync(ct);
            var rows = new List<ObjectRowDto>();
            await foreach (var o in svc.SearchAsync(q, ct))
            {
                rows.Add(ToDto(o, badges));
            }
            // Cloud-only people have no on-premises home to file under; they
            // are matched here so a search still reaches them.
            var needle = q.Trim();
            // Only merged users with a cloud account and no on-premises account are scanned. A
            // match on display name, UPN or mail, ignoring case, adds a row.
            foreach (var m in (await svc.MergedUsersAsync(ct)).Where(m => m.OnPrem is null && m.Cloud is not null))
            {
                if (!(m.Cloud!.DisplayName?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true
                    || m.Cloud.UserPrincipalName?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true
                    || m.Cloud.Mail?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true))
                {
                    continue;
                }
                // The row's DN slot carries "cloud:" plus the cloud id. The GUID is the parsed id,
                // or Guid.Empty when the id is not a GUID.
                rows.Add(new ObjectRowDto(
                    "cloud:" + m.Cloud.Id, Guid.TryParse(m.Cloud.Id, out var g) ? g : Guid.Empty,
                    m.DisplayName, ObjectKind.CloudUser, "Entra ID only", m.Cloud.AccountEnabled, false,
                    m.Source, m.MatchBasis, m.Cloud.UserPrincipalName, m.Warnings));
            }
            // At most 200 rows survive, taken after sorting, so containers and OUs come first,
            // then other objects alphabetically; the licence cap then applies to those 200.
            return Results.Ok(LicenceCap.Apply(OrderRows(rows).Take(200), ctx, lic.State));
        });

        api.MapGet("/memberof", async (string dn, MergedDirectoryService svc, HttpContext ctx,
            LicenseService lic, CancellationToken ct) =>
        {
            var badges = await svc.MergedByGuidAsync(ct);
            // Each group the object belongs to gets the same merged-user annotation as the other
            // listings.
            return LicenceCap.Apply((await svc.MemberOfAsync(dn, ct)).Select(o => ToDto(o, badges)), ctx, lic.State);
        });

        api.MapGet("/group", async (string dn, MergedDirectoryService svc, HttpContext ctx,
            LicenseService lic, CancellationToken ct) =>
        {
            // A missing group yields 404 before the merged-user data is fetched.
            var g = await svc.GroupAsync(dn, ct);
            if (g is null)
            {
                return Results.NotFound();
            }
            var badges = await svc.MergedByGuidAsync(ct);
            // Members and MemberOf are capped separately, each list getting its own LicenceCap
            // pass.
            return Results.Ok(new GroupDto(ToDto(g.Group, badges), g.Scope, g.IsSecurity, g.Mail,
                LicenceCap.Apply(g.Members.Select(o => ToDto(o, badges)), ctx, lic.State),
                LicenceCap.Apply(g.MemberOf.Select(o => ToDto(o, badges)), ctx, lic.State)));
        });

        api.MapGet("/users/merged", async (MergedDirectoryService svc, HttpContext ctx,
            LicenseService lic, CancellationToken ct) =>
        {
            var users = await svc.MergedUsersAsync(ct);
            // Each merged user is flattened into a DTO carrying both the on-premises and the cloud
            // side.
            return LicenceCap.Apply(users.Select(m => new MergedUserDto(
                m.Source, m.MatchBasis, m.DisplayName, m.Enabled, m.Warnings, m.OnPrem, m.Cloud)), ctx, lic.State);
        });

        // The {guid:guid} constraint means a non-GUID segment never reaches this handler. It gets
        // no match here, typically a 404.
        api.MapGet("/users/{guid:guid}", async (Guid guid, MergedDirectoryService svc, CancellationToken ct) =>
        {
            var users = await svc.MergedByGuidAsync(ct);
            // The lookup is in the same GUID-keyed dictionary the row badges use.
            return users.TryGetValue(guid, out var m)
                ? Results.Ok(new MergedUserDto(m.Source, m.MatchBasis, m.DisplayName, m.Enabled, m.Warnings, m.OnPrem, m.Cloud))
                : Results.NotFound();
        });

        // Raw on-premises attribute values: anything the typed DTO does not
        // carry.
        api.MapGet("/attributes", async (string dn, MergedDirectoryService svc, CancellationToken ct) =>
        {
            // A null result, meaning no object at that DN, becomes 404.
            var attrs = await svc.OnPrem.GetAttributesAsync(dn, ct);
            return attrs is null ? Results.NotFound() : Results.Ok(attrs);
        });

        // Tools. HTTP 402 marks a tool the licence does not include; the
        // gate picks the tool area from the path before the handler runs.
        Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object?>> toolGate =
            async (ctx, next) =>
            {
                var p = ctx.HttpContext.Request.Path.Value ?? "";
                // The first matching substring wins. /api/tools/dns/zones maps to dns; both /gpos
                // and /gpo/links contain "/gpo" and map to gpmc; /api/cloud/groups maps to entra.
                // A path matching none of them passes through ungated.
                var area = p.Contains("/dns/") ? ("dns", "DNS")
                    : p.Contains("/sites/") ? ("sites", "Sites and Services")
                    : p.Contains("/gpo") || p.Contains("/gplinks") ? ("gpmc", "Group Policy Management")
                    : p.Contains("/forest") || p.Contains("/trusts") ? ("trusts", "Domains and Trusts")
                    : p.Contains("/cloud/") ? ("entra", "Entra ID")
                    : (null, null);
                if (area.Item1 is not null)
                {
                    var check = ctx.HttpContext.RequestServices.GetRequiredService<LicenseService>();
                    // The licence state is read on every call, so a licence installed or removed
                    // later applies to the next request without a restart.
                    if (!check.State.ToolAllowed(area.Item1))
                    {
                        return Results.Problem(
                            detail: $"The {area.Item2} tool is not included in this licence.",
                            statusCode: StatusCodes.Status402PaymentRequired,
                            title: "licence");
                    }
                }
                return await next(ctx);
            };

        // Tool routes inherit the Directory policy from api and add the licence gate, so a caller
        // must pass both.
        var tools = api.MapGroup("/tools")
            .AddEndpointFilter(toolGate);

        // AD Sites and Services
        tools.MapGet("/sites/tree", async (MergedDirectoryService svc, CancellationToken ct) =>
            (await svc.SitesTreeAsync(ct)).Select(o =>
                new TreeNodeDto(o.DistinguishedName, o.Name, o.ParentDn, o.Kind, o.IsAdvanced, o.Description)));

        // Domains and Trusts: forest/domain functional levels + trust relationships.
        tools.MapGet("/forest", async (MergedDirectoryService svc, CancellationToken ct) =>
            await svc.OnPrem.GetForestInfoAsync(ct));
        // Trust listings go through the same licence cap as the other lists.
        tools.MapGet("/trusts", async (MergedDirectoryService svc, HttpContext ctx, LicenseService lic, CancellationToken ct) =>
            LicenceCap.Apply(await svc.OnPrem.ListTrustsAsync(ct), ctx, lic.State));

        // Group Policy Management
        tools.MapGet("/gpos", async (MergedDirectoryService svc, HttpContext ctx, LicenseService lic, CancellationToken ct) =>
            LicenceCap.Apply(await svc.GposAsync(ct), ctx, lic.State));
        // Everything a policy is linked to.
        tools.MapGet("/gpo/links", async (Guid id, MergedDirectoryService svc, CancellationToken ct) =>
            await svc.OnPrem.GetGpoLinkTargetsAsync(id, ct));
        tools.MapGet("/gplinks", async (string dn, MergedDirectoryService svc, CancellationToken ct) =>
        {
            // GPOs are indexed by Id to name each link. ToDictionary requires the Ids to be
            // unique, as it throws on a repeated key.
            var gpos = (await svc.GposAsync(ct)).ToDictionary(g => g.Id);
            // A link whose GPO is not in the list shows the GPO's GUID string as its name.
            return (await svc.OnPrem.GetGpLinksAsync(dn, ct)).Select(l =>
                new GpLinkDto(l.GpoId, l.GpoDn, gpos.TryGetValue(l.GpoId, out var g) ? g.DisplayName : l.GpoId.ToString(),
                    l.Order, l.Enforced, l.Disabled));
        });

        // DNS zones + records
        tools.MapGet("/dns/zones", async (MergedDirectoryService svc, CancellationToken ct) =>
            await svc.DnsZonesAsync(ct));
        tools.MapGet("/dns/records", async (string zone, MergedDirectoryService svc, HttpContext ctx,
            LicenseService lic, CancellationToken ct) =>
        {
            var list = new List<DnsRecordInfo>();
            // All records are collected first, since sorting needs the whole set.
            await foreach (var r in svc.OnPrem.ListDnsRecordsAsync(zone, ct)) { list.Add(r); }
            // Names beginning with '(' sort ahead of all others. The rest sort by name ignoring
            // case, then by type, so records sharing a name group together.
            return LicenceCap.Apply(list
                .OrderBy(r => r.Name.StartsWith('(') ? 0 : 1).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Type).ToList(), ctx, lic.State);
        });

        // Entra ID (read-only)
        api.MapGet("/cloud/groups", async (DirectoryHub hub, HttpContext ctx, LicenseService lic, CancellationToken ct) =>
        {
            // These cloud routes sit on api rather than tools, so the gate's "/cloud/" match is
            // what ties them to the entra licence area.
            var list = new List<CloudGroup>();
            await foreach (var g in hub.Cloud.ListGroupsAsync(ct)) { list.Add(g); }
            return LicenceCap.Apply(list.OrderBy(g => g.DisplayName, StringComparer.OrdinalIgnoreCase).ToList(), ctx, lic.State);
        }).AddEndpointFilter(toolGate);
        api.MapGet("/cloud/group/{id}/members", async (string id, DirectoryHub hub, HttpContext ctx,
                LicenseService lic, CancellationToken ct) =>
            LicenceCap.Apply(await hub.Cloud.GetGroupMembersAsync(id, ct), ctx, lic.State))
            .AddEndpointFilter(toolGate);

        // Per-session domain selection (multi-domain consoles)
        adminApi.MapGet("/domains", async (
            HttpContext ctx, SettingsStore settings, SessionDomainStore domains,
            Microsoft.Extensions.Caching.Memory.IMemoryCache cache, CancellationToken ct) =>
        {
            // The session's current directory is resolved from its "sid"; cur is used only to flag
            // the matching entry.
            var sid = ctx.User.FindFirst("sid")?.Value;
            var cur = domains.Resolve(sid);
            var list = new List<object>();
            foreach (var d in settings.Current.Directories)
            {
                // The display name is the domain partition name, resolved once
                // from the directory's rootDSE and cached.
                var name = string.IsNullOrEmpty(d.DisplayName)
                    || d.DisplayName.Equals(d.Host, StringComparison.OrdinalIgnoreCase)
                    || d.DisplayName.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                    ? await cache.GetOrCreateAsync("domainname:" + d.Id, async e =>
                    {
                        // The cached name lives for an hour. A failed rootDSE lookup caches the
                        // host name for that hour as well.
                        e.AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(1);
                        try
                        {
                            // A fresh on-premises connection is built for each directory here, not
                            // the request's own directory, so every listed domain can be named.
                            var r = await DirectoryHub.BuildOnPrem(d, null).GetRootDseAsync(ct);
                            return string.Join('.', r.DefaultNamingContext.Split(',')
                                .Select(p => p.Trim()).Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                                .Select(p => p[3..]));
                        }
                        catch { return d.Host; }
                    }) ?? d.Host
                    : d.DisplayName;
                // current is true only for the entry whose Id matches the session's resolved
                // directory.
                list.Add(new { id = d.Id, name, host = d.Host, demo = d.IsDemo, current = d.Id == cur?.Id });
            }
            return list;
        });

        adminApi.MapPost("/domains/select", (SelectDomainDto r, HttpContext ctx,
            SettingsStore settings, SessionDomainStore domains, AuditLog audit) =>
        {
            // An unknown directory Id returns 404 before anything is stored or audited.
            var t = settings.Current.Directories.FirstOrDefault(x => x.Id == r.Id);
            if (t is null) return Results.NotFound();
            var sid = ctx.User.FindFirst("sid")?.Value;
            // Without a "sid" claim nothing is stored, but the selection is still audited and
            // answered with 204.
            if (sid is not null) domains.Set(sid, t.Id);
            audit.Event(ctx.User.Identity?.Name ?? "?", ctx.User.FindFirst("method")?.Value ?? "-", sid,
                "domain.select", "ok", t.Host);
            return Results.NoContent();
        });

        // ----- licensing (visible to any signed-in session; install is admin)
        adminApi.MapGet("/license", async (LicenseService lic, DomainSidCache sids, RequestDirectory rd, CancellationToken ct) =>
        {
            // The domain SID cache is refreshed first, with the request's target id and directory
            // when both are resolved, so the returned DomainSids reflect the current connection.
            await sids.RefreshAsync(
                ct,
                rd.Directory is not null && rd.Target is not null ? (rd.Target.Id, rd.Directory) : null);
            return LicenseDto.From(lic.State, lic.InstallationId, lic.DomainSids, lic.InstalledKey);
        });

        adminApi.MapPost("/license", async (LicenseKeyDto req, LicenseService lic,
            DomainSidCache sids, RequestDirectory rd, AuditLog audit, HttpContext ctx) =>
        {
            await sids.RefreshAsync(
                ctx.RequestAborted,
                rd.Directory is not null && rd.Target is not null ? (rd.Target.Id, rd.Directory) : null);
            try
            {
                // Install signals a rejected key by throwing InvalidOperationException, which is
                // caught below. Any other exception type reaches the global JSON handler instead.
                var state = lic.Install(req.Key);
                audit.Event(ctx.User.Identity!.Name!, ctx.User.FindFirst("method")?.Value ?? "-", null,
                    "license.installed", "ok", null, $"{state.License.Id} {state.License.Edition} {state.License.Customer}");
                return Results.Ok(LicenseDto.From(state, lic.InstallationId, lic.DomainSids, lic.InstalledKey));
            }
            catch (InvalidOperationException ex)
            {
                audit.Event(ctx.User.Identity!.Name!, "-", null, "license.installed", "failed", null, ex.Message);
                // A rejected key is answered with 422 and the exception message as the problem
                // detail, after a failed audit entry.
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status422UnprocessableEntity);
            }
        }).RequireAuthorization("Admin");

        adminApi.MapDelete("/license", (LicenseService lic, AuditLog audit, HttpContext ctx) =>
        {
            // After removal, the response reports the state the service now holds, not the removed
            // licence.
            lic.Remove();
            audit.Event(ctx.User.Identity!.Name!, "-", null, "license.removed", "ok");
            return Results.Ok(LicenseDto.From(lic.State, lic.InstallationId, lic.DomainSids, lic.InstalledKey));
        }).RequireAuthorization("Admin");

        adminApi.MapPost("/refresh", (MergedDirectoryService svc, DirectoryHub hub) =>
        {
            // The hub is reset and 204 returned; the scoped MergedDirectoryService is not
            // otherwise used here.
            hub.Reset();
            return Results.NoContent();
        });

        // Everything else is the operator UI.
        app.MapFallbackToFile("index.html");

        // Run blocks until the host shuts down, whether it is stopped by the service manager or
        // the console.
        app.Run();
    }
}
