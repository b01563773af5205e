/*
 * Registers the HTTP endpoints that drive first-run configuration: creating a local administrator,
 * finding and testing domain controllers, saving directory and cloud tenant targets, role
 * mappings, the HTTPS listener certificate and the final completion step. Every handler except
 * /state and /token first calls Authorised. Authorised admits an Administrator at any time, and
 * admits a holder of the setup-token cookie only while the stored settings are not yet configured.
 * Changes go through SettingsStore.Update, and successful writes are recorded with AuditLog. The
 * usual order is to post /token, then the configuration steps, then /complete, which refuses to
 * run until a local admin and a directory exist.
 */
using System.Net;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Primitives;
using HybridAd.Directory.Graph;
using HybridAd.Directory.Ldap;
using HybridAd.Web.Audit;
using HybridAd.Web.Services;
using HybridAd.Web.Settings;

namespace HybridAd.Web.Auth;

/// <summary>
/// Setup endpoints under <c>/api/setup</c>. Until the wizard finishes they accept the setup-token
/// cookie; afterwards they require <c>Administrator</c>. <c>/state</c> stays readable signed-out.
/// </summary>
public static class SetupEndpoints
{
    /// <summary>
    /// Called once at startup; the handlers get their parameters from request binding and
    /// dependency injection for each request, so no state is held here between calls.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Every route below is relative to this group, so "/state" is served as /api/setup/state.
        var g = app.MapGroup("/api/setup");

        // Anonymous: the page needs this while nobody is signed in. It reveals only shape, never
        // secrets.
        g.MapGet("/state", (SettingsStore st, IConfiguration cfg) =>
        {
            // Only the first directory and first tenant are reported; when none is stored yet,
            // each field falls back to configuration values so the form can be prefilled.
            var s = st.Current;
            // Port falls back to 636 when the configuration value is missing or not an integer;
            // ssl and validate count as true unless configuration holds "false" in any case.
            var dir = s.Directories.FirstOrDefault();
            // thumbprint has no configuration fallback and is null until a tenant is saved;
            // passwordSet is false when no directory exists.
            var tenant = s.Tenants.FirstOrDefault();
            return new
            {
                configured = s.IsConfigured,
                hasLocalAdmin = s.LocalAdmins.Count > 0,
                localAdmins = s.LocalAdmins.Select(a => a.Username),
                dataDir = st.DataDir,
                ldap = new
                {
                    host = dir?.Host ?? cfg["Directory:Ldap:Host"] ?? "",
                    port = dir?.Port ?? (int.TryParse(cfg["Directory:Ldap:Port"], out var p) ? p : 636),
                    ssl = dir?.UseSsl ?? !string.Equals(cfg["Directory:Ldap:UseSsl"], "false", StringComparison.OrdinalIgnoreCase),
                    validate = dir?.ValidateCertificate ?? !string.Equals(cfg["Directory:Ldap:ValidateCertificate"], "false", StringComparison.OrdinalIgnoreCase),
                    baseDn = dir?.BaseDn ?? cfg["Directory:Ldap:BaseDn"],
                    serviceAccount = dir?.ServiceAccount ?? cfg["Directory:Ldap:BindUser"],
                    passwordSet = dir?.ServiceAccountPassword != null,
                    demo = dir?.IsDemo ?? string.Equals(cfg["Directory:Ldap:Host"], "demo", StringComparison.OrdinalIgnoreCase)
                },
                cloud = new
                {
                    tenantId = tenant?.TenantId ?? cfg["Directory:Cloud:TenantId"] ?? "",
                    clientId = tenant?.ClientId ?? cfg["Directory:Cloud:ClientId"] ?? "",
                    pemPath = tenant?.CertificatePemPath ?? cfg["Directory:Cloud:CertificatePemPath"],
                    keyPath = tenant?.CertificateKeyPath ?? cfg["Directory:Cloud:CertificateKeyPath"],
                    thumbprint = tenant?.CertificateThumbprint
                },
                roles = s.Roles,
                signIn = s.SignIn,
                listener = new
                {
                    port = s.Listener.Port,
                    allInterfaces = s.Listener.AllInterfaces,
                    https = s.Listener.Https,
                    plainHttp = s.Listener.PlainHttp
                }
            };
        });

        // The installer's secret authenticates once, then becomes a cookie.
        g.MapPost("/token", (SetupTokenRequest req, HttpContext ctx, SettingsStore st) =>
        {
            // The token is checked against the store, and a wrong token produces a 401 problem
            // whose text tells where to find the right one.
            if (!st.ValidateSetupToken(req.Token))
            {
                return Results.Problem("That setup token is not valid. It is in setup-token.txt in the data directory.",
                    statusCode: StatusCodes.Status401Unauthorized);
            }
            // The cookie holds the raw token, and Authorised checks it against the store again on
            // each request, so a token the store no longer accepts stops working even before the
            // hour-long MaxAge runs out.
            ctx.Response.Cookies.Append("hybridad-setup", req.Token, new CookieOptions
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Strict,
                Secure = ctx.Request.IsHttps,
                MaxAge = TimeSpan.FromHours(1)
            });
            return Results.Ok();
        });

        g.MapPost("/local-admin", (LocalAdminRequest req, HttpContext ctx,
            SettingsStore st, AuditLog audit) =>
        {
            // The same gate opens nearly every handler below; it fails with 401 here, while the
            // listener handlers answer Forbid instead.
            if (!Authorised(ctx, st))
            {
                return Results.Unauthorized();
            }
            // The username is measured after trimming and the password as sent, so "  a " (one
            // character once trimmed) or an 11-character password is rejected with 400.
            if (req.Username.Trim().Length < 2 || req.Password.Length < 12)
            {
                return Results.Problem("Username needs 2+ characters and the password 12+ characters.",
                    statusCode: StatusCodes.Status400BadRequest);
            }
            // Only the hash is kept; the plain password goes no further than this handler.
            var hash = new PasswordHasher<string>().HashPassword(req.Username, req.Password);
            st.Update(s =>
            {
                // Removing any entry whose name matches case-insensitively before adding means
                // posting an existing name replaces its password instead of creating a duplicate.
                s.LocalAdmins.RemoveAll(a => a.Username.Equals(req.Username.Trim(), StringComparison.OrdinalIgnoreCase));
                s.LocalAdmins.Add(new AppSettings.LocalAdmin { Username = req.Username.Trim(), PasswordHash = hash });
            });
            // The audit detail is the username as sent, before trimming.
            audit.Event(Actor(ctx), "setup", null, "settings.localadmin", "ok", req.Username);
            return Results.Ok();
        });

        // Before anyone is signed in, so it carries the setup token like /directories does.
        g.MapGet("/directory/discover", async (HttpContext ctx, SettingsStore st, CancellationToken ct) =>
        {
            // Discovery needs no request body; it works from this machine's own domain membership.
            if (!Authorised(ctx, st))
            {
                return Results.Unauthorized();
            }

            string domain = "";
            // Any failure in reading the machine's domain name is ignored, and the code moves on
            // to the DNS fallback.
            try { domain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName; }
            catch { }
            if (string.IsNullOrWhiteSpace(domain))
            {
                try
                {
                    // The domain is whatever follows the first dot of this host's fully qualified
                    // name, so "srv01.corp.example.com" gives "corp.example.com"; a name without a
                    // dot, or starting with one, leaves the domain empty.
                    var fqdn = (await Dns.GetHostEntryAsync(Dns.GetHostName(), ct)).HostName;
                    var dot = fqdn.IndexOf('.');
                    if (dot > 0) domain = fqdn[(dot + 1)..];
                }
                catch { }
            }
            // Empty, "local" and "localdomain" are all treated as not domain-joined, and the reply
            // suggests the default of port 636 with SSL for manual entry.
            if (string.IsNullOrWhiteSpace(domain) || domain.Equals("local", StringComparison.OrdinalIgnoreCase)
                || domain.Equals("localdomain", StringComparison.OrdinalIgnoreCase))
            {
                return Results.Ok(new DiscoverResult(false, null, null, 636, true,
                    "This server is not joined to a domain, so no domain controller was detected. Enter the DC's name."));
            }

            // Try LDAPS on 636 first; fall back to the plain port.
            IPAddress[] resolved;
            // The domain name itself is resolved, and the addresses it returns are probed as
            // candidate controllers; a failed lookup gives an empty list and goes straight to the
            // not-found reply.
            try { resolved = await Dns.GetHostAddressesAsync(domain, ct); }
            catch { resolved = []; }
            // At most five addresses are tried, each on 636 and then 389, so up to ten attempts;
            // the first RootDSE that answers wins.
            foreach (var ip in resolved.Take(5))
            {
                foreach (var (port, ssl) in new[] { (636, true), (389, false) })
                {
                    try
                    {
                        // Certificate validation is off and no password is passed, so the probe
                        // reads only the RootDSE, and an LDAPS answer counts even when its
                        // certificate would not validate.
                        var dt = new AppSettings.DirectoryTarget { Host = ip.ToString(), Port = port, UseSsl = ssl, ValidateCertificate = false };
                        var rootDse = await DirectoryHub.BuildOnPrem(dt, null).GetRootDseAsync(ct);
                        // Positionally the result carries found, domain, controller name, port,
                        // ssl and a message; the host reported is the name from the RootDSE, not
                        // the probed IP.
                        return Results.Ok(new DiscoverResult(true, domain, rootDse.DnsHostName, port, ssl,
                            $"Detected {rootDse.DnsHostName} for {domain} on port {port} ({(ssl ? "LDAPS" : "StartTLS")})."));
                    }
                    catch { }
                }
            }
            // Reached when every attempt threw; the domain is still returned so the form can show
            // it.
            return Results.Ok(new DiscoverResult(false, domain, null, 636, true,
                $"This server is in {domain}, but no domain controller answered on 636 or 389. Enter the DC's name."));
        });

        // Reads only, writes nothing.
        g.MapPost("/directory/test", async (DirectoryTestRequest req, HttpContext ctx,
            SettingsStore st, CancellationToken ct) =>
        {
            // The handler opens a connection, reads the RootDSE and counts users, and it saves
            // nothing.
            if (!Authorised(ctx, st))
            {
                return Results.Unauthorized();
            }
            // Test the account that will actually be used, not just the service account.
            var bindUser = !string.IsNullOrEmpty(req.TestUser) ? req.TestUser : req.ServiceAccount;
            // Password and user are picked by the same test, so a TestUser is never paired with
            // the service account's password.
            var bindPass = !string.IsNullOrEmpty(req.TestUser) ? req.TestPassword : req.Password;
            var dt = new Settings.AppSettings.DirectoryTarget
            {
                Host = req.Host, Port = req.Port, UseSsl = req.UseSsl,
                ValidateCertificate = req.ValidateCertificate, BaseDn = req.BaseDn,
                ServiceAccount = bindUser, IsDemo = req.IsDemo
            };
            try
            {
                // BuildOnPrem is used without the injected hub and with the password in plain
                // form, so nothing from the saved settings is read here.
                var dir = DirectoryHub.BuildOnPrem(dt, bindPass);
                var rootDse = await dir.GetRootDseAsync(ct);
                int users = 0;
                // The stopwatch starts after the RootDSE read, so the reported milliseconds cover
                // only the user listing.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // With no bind user and no demo flag the connection is anonymous, so the listing
                // is skipped and only connectivity is reported.
                var authenticated = !string.IsNullOrEmpty(bindUser) || req.IsDemo;
                if (authenticated)
                {
                    await foreach (var u in dir.ListUsersAsync(null, ct))
                    {
                        // Counting stops when users reaches 5000 and the figure then shows
                        // "5000+"; exactly 5000 users also reads "5000+", and 4999 reads "4999".
                        if (++users >= 5000) break;
                    }
                }
                return Results.Ok(new TestResult(true,
                    $"Connected to {rootDse.DnsHostName} over {(req.UseSsl ? "LDAPS" : "StartTLS")}",
                    new Dictionary<string, string>
                    {
                        ["Domain"] = rootDse.DefaultNamingContext,
                        ["Functional level"] = rootDse.DomainFunctionality.ToString(),
                        ["Tested as"] = !string.IsNullOrEmpty(req.TestUser)
                            ? $"{req.TestUser} (not stored)"
                            : string.IsNullOrEmpty(req.ServiceAccount) ? "anonymous (connectivity only)" : $"{req.ServiceAccount} (service account)",
                        ["Users readable"] = authenticated
                            ? $"{users}{(users >= 5000 ? "+" : "")} in {sw.ElapsedMilliseconds} ms"
                            : "each admin reads as themselves after signing in"
                    }));
            }
            catch (Exception ex)
            {
                // Failures still return 200 with a false flag and the exception message, so
                // callers must check the result flag rather than the HTTP status.
                return Results.Ok(new TestResult(false, ex.Message));
            }
        });

        // The directory endpoints carry a setup token so the opt-in page can reach them while nobody is
        // signed in; once setup is complete they require Administrator.
        g.MapPost("/directory", (DirectoryTestRequest req, HttpContext ctx,
            SettingsStore st, AuditLog audit) =>
        {
            // This saves the primary directory, meaning the first entry in the list, the one
            // /state reports.
            if (!Authorised(ctx, st))
            {
                return Results.Unauthorized();
            }
            st.Update(s =>
            {
                // The first directory is edited in place, and a new target is created only when
                // the list is empty, so repeated posts never add a second entry.
                var d = s.Directories.FirstOrDefault() ?? new AppSettings.DirectoryTarget();
                // The host "demo" in any case also turns on demo mode, and demo targets are stored
                // with host "demo" and a fixed display name.
                var isDemo = req.IsDemo || string.Equals(req.Host, "demo", StringComparison.OrdinalIgnoreCase);
                d.DisplayName = isDemo ? "Demo directory" : req.Host;
                d.Host = isDemo ? "demo" : req.Host;
                d.Port = req.Port;
                d.UseSsl = req.UseSsl;
                d.ValidateCertificate = req.ValidateCertificate;
                d.BaseDn = req.BaseDn;
                d.ServiceAccount = req.ServiceAccount;
                d.IsDemo = isDemo;
                // An empty password keeps the stored one, so the form can be resaved without
                // asking for the password again; a new one is stored only in its protected form.
                if (!string.IsNullOrEmpty(req.Password))
                {
                    d.ServiceAccountPassword = st.Protect(req.Password);
                }
                if (s.Directories.Count == 0)
                {
                    s.Directories.Add(d);
                }
            });
            audit.Event(Actor(ctx), "setup", null, "settings.directory", "ok", req.Host);
            return Results.Ok();
        });

        // Additional domain controllers, refused once the licence covers that many.
        g.MapGet("/directories", (HttpContext ctx, SettingsStore st, LicenseService lic) =>
        {
            // allowed is the number of domains the licence covers; stored passwords are never
            // returned, only whether one is set.
            if (!Authorised(ctx, st))
            {
                return Results.Unauthorized();
            }
            return Results.Ok(new
            {
                allowed = lic.State.License.Domains,
                directories = st.Current.Directories.Select(d => new
                {
                    d.Id,
                    d.DisplayName,
                    d.Host,
                    d.Port,
                    d.UseSsl,
                    d.ValidateCertificate,
                    d.BaseDn,
                    d.ServiceAccount,
                    passwordSet = !string.IsNullOrEmpty(d.ServiceAccountPassword),
                    d.IsDemo
                })
            });
        });

        // Adds another directory after checks for a host, the licence limit and duplicates, in
        // that order.
        g.MapPost("/directories", (DirectoryAddRequest req, HttpContext ctx,
            SettingsStore st, LicenseService lic, AuditLog audit) =>
        {
            if (!Authorised(ctx, st))
            {
                return Results.Unauthorized();
            }
            if (string.IsNullOrWhiteSpace(req.Host))
            {
                return Results.Problem("A domain controller name is required.", statusCode: StatusCodes.Status400BadRequest);
            }
            var isDemo = string.Equals(req.Host.Trim(), "demo", StringComparison.OrdinalIgnoreCase);
            // Demo targets are left out of the count and are never refused by the licence check;
            // with a licence for one domain and one real directory stored, 1 + 1 > 1 gives 402.
            var configured = st.Current.Directories.Count(d => !d.IsDemo);
            if (!isDemo && configured + 1 > lic.State.License.Domains)
            {
                return Results.Problem(
                    $"This licence covers {lic.State.License.Domains} domain(s) and {configured} {(configured == 1 ? "is" : "are")} configured. Contact {AuthEndpoints.Product.Company} for a licence with more domains.",
                    statusCode: StatusCodes.Status402PaymentRequired, title: "licence");
            }
            // Hosts are compared without case against the trimmed host that would be stored.
            if (st.Current.Directories.Any(d => d.Host.Equals(req.Host.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                // A duplicate host gets 409 and nothing is stored.
                return Results.Problem("That domain controller is already configured.", statusCode: StatusCodes.Status409Conflict);
            }
            // DisplayName falls back to the host as sent, before trimming, while Host itself is
            // stored trimmed.
            var target = new AppSettings.DirectoryTarget
            {
                DisplayName = string.IsNullOrWhiteSpace(req.DisplayName) ? req.Host : req.DisplayName.Trim(),
                Host = req.Host.Trim(),
                Port = req.Port,
                UseSsl = req.UseSsl,
                ValidateCertificate = req.ValidateCertificate,
                BaseDn = req.BaseDn,
                ServiceAccount = req.ServiceAccount,
                IsDemo = isDemo
            };
            if (!string.IsNullOrEmpty(req.Password))
            {
                target.ServiceAccountPassword = st.Protect(req.Password);
            }
            // The response returns the Id that the new target carries, which DELETE
            // /directories/{id} takes.
            st.Update(s => s.Directories.Add(target));
            audit.Event(Actor(ctx), "setup", null, "settings.directory.add", "ok", target.Host);
            return Results.Ok(new { id = target.Id });
        });

        // Ids are matched exactly, with case counting.
        g.MapDelete("/directories/{id}", (string id, HttpContext ctx, SettingsStore st, AuditLog audit) =>
        {
            if (!Authorised(ctx, st))
            {
                return Results.Unauthorized();
            }
            // An unknown id gets 404 before the count check.
            var target = st.Current.Directories.FirstOrDefault(d => d.Id == id);
            if (target == null)
            {
                return Results.NotFound();
            }
            // The primary directory is edited by the Directory step; only additional ones go here.
            if (st.Current.Directories.Count == 1)
            {
                // Any entry, the first one included, can be removed while two or more exist; after
                // the first is removed, the next one becomes the entry that /state and POST
                // /directory treat as primary.
                return Results.Problem("The last directory cannot be removed; change it on the Directory step instead.",
                    statusCode: StatusCodes.Status409Conflict);
            }
            // The removal is matched by Id again inside Update, so it works on the settings the
            // store passes in rather than on the snapshot read above.
            st.Update(s => s.Directories.RemoveAll(d => d.Id == id));
            audit.Event(Actor(ctx), "setup", null, "settings.directory.remove", "ok", target.Host);
            return Results.NoContent();
        });

        // Exchange a certificate for a token as a connectivity test only, writing nothing.
        g.MapPost("/tenant/test", async (TenantTestRequest req, HttpContext ctx,
            SettingsStore st, DirectoryHub hub, CancellationToken ct) =>
        {
            // The target is built from the request alone and is never stored.
            if (!Authorised(ctx, st))
            {
                return Results.Unauthorized();
            }
            try
            {
                var target = new Settings.AppSettings.TenantTarget
                {
                    TenantId = req.TenantId,
                    ClientId = req.ClientId,
                    CertificatePemPath = req.CertificatePemPath,
                    CertificateKeyPath = req.CertificateKeyPath,
                    CertificateThumbprint = req.CertificateThumbprint
                };
                // The result is cast to GraphCloudDirectory to read tenant details; if that cast
                // or the token exchange throws, the catch below turns it into a failed result.
                var cloud = hub.BuildCloud(target);
                var tenant = await ((GraphCloudDirectory)cloud).GetTenantAsync(ct);
                int users = 0;
                await foreach (var u in cloud.ListUsersAsync(ct))
                {
                    // Counting stops at 999 and the figure has no "+", so 999 means at least 999.
                    if (++users >= 999) break;
                }
                return Results.Ok(new TestResult(true, $"Connected to {tenant.DisplayName}",
                    new Dictionary<string, string>
                    {
                        ["Tenant"] = tenant.Id,
                        ["Domains"] = string.Join(", ", tenant.VerifiedDomains),
                        ["Users readable"] = users.ToString()
                    }));
            }
            catch (Exception ex)
            {
                // As with the directory test, failure is a 200 reply carrying a false flag and the
                // message.
                return Results.Ok(new TestResult(false, ex.Message));
            }
        });

        g.MapPost("/tenant", async (TenantTestRequest req, HttpContext ctx,
            SettingsStore st, DirectoryHub hub, AuditLog audit, CancellationToken ct) =>
        {
            // Saves the single cloud tenant; a blank TenantId removes any tenant instead.
            if (!Authorised(ctx, st))
            {
                return Results.Unauthorized();
            }
            // DisplayName starts as the trimmed tenant id and is replaced below only when the
            // tenant lookup succeeds.
            var target = new AppSettings.TenantTarget
            {
                DisplayName = req.TenantId.Trim(),
                TenantId = req.TenantId.Trim(),
                ClientId = req.ClientId.Trim(),
                CertificatePemPath = req.CertificatePemPath,
                CertificateKeyPath = req.CertificateKeyPath,
                CertificateThumbprint = req.CertificateThumbprint
            };
            if (!string.IsNullOrWhiteSpace(req.TenantId))
            {
                // Record the tenant's own name, so the list reads as a company rather than a GUID.
                try
                {
                    // A failed lookup is ignored, so the tenant is saved with its id as the
                    // display name.
                    var cloud = hub.BuildCloud(target);
                    var info = await ((GraphCloudDirectory)cloud).GetTenantAsync(ct);
                    target.DisplayName = info.DisplayName;
                }
                catch { }
            }
            st.Update(s =>
            {
                // Clearing before the add keeps at most one tenant stored.
                s.Tenants.Clear();
                if (!string.IsNullOrWhiteSpace(req.TenantId))
                {
                    s.Tenants.Add(target);
                }
            });
            audit.Event(Actor(ctx), "setup", null, "settings.tenant", "ok", req.TenantId);
            return Results.Ok();
        });

        // Replaces all role mappings and sign-in options at once; a list left out of the request
        // becomes empty.
        g.MapPost("/roles", (RolesRequest req, HttpContext ctx, SettingsStore st, AuditLog audit) =>
        {
            if (!Authorised(ctx, st))
            {
                return Results.Unauthorized();
            }
            st.Update(s =>
            {
                s.Roles = new AppSettings.RoleMappings
                {
                    Administrators = Clean(req.Administrators),
                    Operators = Clean(req.Operators),
                    Readers = Clean(req.Readers)
                };
                // While no local administrator exists, local sign-in stays enabled whatever the
                // request says.
                s.SignIn.AllowLocal = req.AllowLocal || s.LocalAdmins.Count == 0;
                s.SignIn.AllowActiveDirectory = req.AllowActiveDirectory;
                s.SignIn.AllowEntra = req.AllowEntra;
                // PublicBaseUrl is stored as sent, without trimming or checks.
                s.SignIn.PublicBaseUrl = req.PublicBaseUrl;
            });
            audit.Event(Actor(ctx), "setup", null, "settings.roles", "ok");
            return Results.Ok();
        });

        // Returns the same role and sign-in objects that /state exposes, but behind Authorised.
        g.MapGet("/roles", (HttpContext ctx, SettingsStore st) =>
        {
            return Authorised(ctx, st)
                ? Results.Ok(new { roles = st.Current.Roles, signIn = st.Current.SignIn })
                : Results.Unauthorized();
        });

        // --- HTTPS listener ------------------------------------------------

        g.MapGet("/listener/certificate", (HttpContext ctx, SettingsStore st, ListenerCertificates certs) =>
        {
            // windows reports whether the process runs on Windows, alongside the current
            // certificate, the certificates found in the store, and the listener's port and
            // plain-HTTP setting.
            return Authorised(ctx, st)
                ? Results.Ok(new
                {
                    current = certs.Info(),
                    store = certs.StoreCertificates(),
                    windows = OperatingSystem.IsWindows(),
                    plainHttp = st.Current.Listener.PlainHttp,
                    port = st.Current.Listener.Port
                })
                : Results.Forbid();
        });

        // Antiforgery validation is turned off for this endpoint, so the multipart post is
        // accepted without an antiforgery token.
        g.MapPost("/listener/certificate/pfx", async (HttpContext ctx, SettingsStore st,
            ListenerCertificates certs, AuditLog audit) =>
        {
            if (!Authorised(ctx, st))
            {
                return Results.Forbid();
            }
            if (!ctx.Request.HasFormContentType)
            {
                return Results.Problem("Send the PFX as a multipart form with fields 'file' and 'password'.",
                    statusCode: StatusCodes.Status400BadRequest);
            }
            // A missing password field reads as an empty string.
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files["file"];
            if (file == null || file.Length == 0)
            {
                return Results.Problem("Choose a .pfx or .p12 file.", statusCode: StatusCodes.Status400BadRequest);
            }
            // Certificates are a few kilobytes; anything large is not one.
            if (file.Length > 1_000_000)
            {
                return Results.Problem("That file is too large to be a certificate.",
                    statusCode: StatusCodes.Status400BadRequest);
            }
            using var ms = new MemoryStream();
            // The whole file is copied to memory so InstallPfx receives a byte array.
            await file.CopyToAsync(ms);
            try
            {
                // Only InvalidOperationException becomes a 422 with its message; any other
                // exception is not caught here.
                var info = certs.InstallPfx(st, ms.ToArray(), form["password"].ToString());
                // These listener audits name the actor as the user's name, or "setup" when there
                // is none, instead of using Actor.
                audit.Event(ctx.User.Identity?.Name ?? "setup", "-", null, "listener.certificate", "ok",
                    null, $"pfx {info.Subject} {info.Thumbprint}");
                return Results.Ok(info);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status422UnprocessableEntity);
            }
        }).DisableAntiforgery();

        // Points the listener at a certificate already in the store, chosen by thumbprint; a
        // refusal from UseStoreCertificate becomes a 422.
        g.MapPost("/listener/certificate/thumbprint", (ThumbprintRequest req, HttpContext ctx, SettingsStore st,
            ListenerCertificates certs, AuditLog audit) =>
        {
            if (!Authorised(ctx, st))
            {
                return Results.Forbid();
            }
            try
            {
                var info = certs.UseStoreCertificate(st, req.Thumbprint);
                audit.Event(ctx.User.Identity?.Name ?? "setup", "-", null, "listener.certificate", "ok",
                    null, $"store {info.Subject} {info.Thumbprint}");
                return Results.Ok(info);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status422UnprocessableEntity);
            }
        });

        // Takes no body and has no error handling; ResetToSelfSigned makes a new self-signed
        // certificate and returns its details.
        g.MapPost("/listener/certificate/selfsigned", (HttpContext ctx, SettingsStore st,
            ListenerCertificates certs, AuditLog audit) =>
        {
            if (!Authorised(ctx, st))
            {
                return Results.Forbid();
            }
            var info = certs.ResetToSelfSigned(st);
            audit.Event(ctx.User.Identity?.Name ?? "setup", "-", null, "listener.certificate", "ok",
                null, "self-signed regenerated");
            return Results.Ok(info);
        });

        g.MapPost("/complete", (HttpContext ctx, SettingsStore st, AuditLog audit) =>
        {
            // The wizard cannot finish without at least one local administrator and at least one
            // directory; a cloud tenant and role mappings are not required.
            if (!Authorised(ctx, st))
            {
                return Results.Unauthorized();
            }
            if (st.Current.LocalAdmins.Count == 0)
            {
                return Results.Problem("Create the break-glass administrator first.", statusCode: StatusCodes.Status400BadRequest);
            }
            if (st.Current.Directories.Count == 0)
            {
                return Results.Problem("Configure a directory first.", statusCode: StatusCodes.Status400BadRequest);
            }
            // Authorised accepts the setup cookie only while IsConfigured is false, and the cookie
            // is also deleted here.
            st.CompleteSetup();
            ctx.Response.Cookies.Delete("hybridad-setup");
            // Actor runs after the cookie is deleted; a caller who used the setup token is still
            // recorded as "(setup token)".
            audit.Event(Actor(ctx), "setup", null, "setup.complete", "ok");
            return Results.Ok();
        });
    }

    /// <summary>
    /// Administrators are always allowed; while setup is incomplete, a valid setup-token cookie
    /// is accepted as well.
    /// </summary>
    private static bool Authorised(HttpContext ctx, SettingsStore st)
    {
        // The Administrator role is checked first, so an admin gets through whether or not setup
        // is finished.
        if (ctx.User.IsInRole("Administrator"))
        {
            return true;
        }
        if (st.Current.IsConfigured)
        {
            // Once configured, the setup cookie is ignored even when its token would still
            // validate.
            return false;
        }
        // A missing cookie fails without calling ValidateSetupToken.
        return ctx.Request.Cookies.TryGetValue("hybridad-setup", out var t) && st.ValidateSetupToken(t);
    }

    /// <summary>The signed-in name.</summary>
    private static string? Actor(HttpContext ctx) => ctx.User.Identity?.IsAuthenticated == true
        ? ctx.User.Identity.Name ?? "?" : "(setup token)";

    /// <summary>
    /// Null becomes an empty list; entries are trimmed, blanks dropped and case-insensitive
    /// duplicates removed, keeping the first spelling, so [" Domain Admins ", "domain admins", ""]
    /// gives ["Domain Admins"].
    /// </summary>
    internal static List<string> Clean(List<string>? l) =>
        (l ?? [])
        .Select(x => x.Trim())
        .Where(x => x.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();
}
