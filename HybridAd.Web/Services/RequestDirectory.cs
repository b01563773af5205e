namespace HybridAd.Web.Services;

using System.Security.Claims;
using HybridAd.Core.Abstractions;
using HybridAd.Core.Fakes;
using HybridAd.Directory.Ldap;
using HybridAd.Web.Auth;
using HybridAd.Web.Settings;

/// <summary>
/// Which directory connection THIS request gets, and how it resolves.
///
/// Order:
///   1. The user's own delegated credential (AD logins).
///   2. The configured service account — for sessions that carry no password of their own.
///      Its cache partition is keyed by the directory, separate from delegated sessions.
///   3. The offline demo, and nothing.
/// </summary>
public sealed class RequestDirectory
{
    public enum Mode { User, Service, Demo, None }

    // Which of the configured domains the request is looking at. Its Id goes into the cache
    // partition key, so switching domains is a cache miss.
    public AppSettings.DirectoryTarget? Target { get; }

    public Mode Access { get; }
    public IOnPremDirectory? Directory { get; }

    /// <summary>The cache partition key for any cached view of this request's directory.</summary>
    public string CacheKey { get; }

    /// <summary>What this request bound as, for logs and the Status page.</summary>
    public string RanAs { get; }

    public RequestDirectory(
        IHttpContextAccessor http, DirectoryHub hub, SettingsStore settings,
        SessionCredentialStore creds, SessionDomainStore domains)
    {
        // HttpContext is null outside a request; then method and sid are null, so the request
        // falls through to service or none.
        var user = http.HttpContext?.User;
        var method = user?.FindFirst("method")?.Value;
        var sid = user?.FindFirst("sid")?.Value;
        // Resolve returns the first configured domain for a null sid or a session without a
        // choice, so Target is null only when no domain is configured.
        var target = domains.Resolve(sid);
        Target = target;
        // The directory id is part of every key.
        var tag = target?.Id ?? "-";

        // Demo trigger: either the configured directory is a demo one (explicit flag, or the host
        // "demo") or no directory is configured at all and the hub falls back to DemoOnPremDirectory.
        var demoDirectory = target?.IsDemo == true ||
            string.Equals(target?.Host, "demo", StringComparison.OrdinalIgnoreCase) ||
            (target == null && hub.OnPrem is DemoOnPremDirectory);
        // Demo wins before any credential check, so a demo directory is never bound with a
        // delegated or service credential.
        if (demoDirectory)
        {
            Access = Mode.Demo;
            Directory = target == null ? hub.OnPrem : hub.OnPremFor(target);
            CacheKey = "demo:" + tag;
            RanAs = "demo";
            return;
        }

        // The service account is never tried when a delegated credential exists; only "ad"
        // sign-ins carry a password of their own.
        if (method == "ad" && target != null
            && creds.Get(sid) is (var username, var pw, var crossDomainUsername))
        {
            // Bind under the name that belongs to THIS directory — see SessionDomainStore.Home.
            var home = domains.Home(sid);
            // Example: home "corp", looking at "lab", with an alternate name stored: bind with
            // that name. Staying home, or having no home or alternate, binds with the name the user signed in with.
            var bindUser = home != null && home != target.Id && crossDomainUsername != null ? crossDomainUsername : username;
            Directory = new LdapOnPremDirectory(new LdapOptions
            {
                Host = target.Host,
                Port = target.Port,
                UseSsl = target.UseSsl,
                ValidateCertificate = target.ValidateCertificate,
                PinnedThumbprintSha256 = target.PinnedThumbprintSha256,
                TrustedCertificatesDirectory = target.TrustedCertificatesDirectory,
                BaseDn = target.BaseDn,
                BindUser = bindUser,
                BindPassword = pw,
                PageSize = 500
            });
            Access = Mode.User;
            // Delegated keys carry the session id, so two users on the same domain never share
            // cached results.
            CacheKey = "sid:" + sid + ":" + tag;
            RanAs = "delegated:" + bindUser;
            return;
        }

        // With a target, only that domain's own service account counts; the hub-wide check is used
        // only when no domain is configured.
        if (target != null ? DirectoryHub.HasServiceAccountFor(target) : hub.HasServiceAccount)
        {
            Access = Mode.Service;
            Directory = target == null ? hub.OnPrem : hub.OnPremFor(target);
            CacheKey = "service:" + tag;
            RanAs = "service";
            return;
        }

        Access = Mode.None;
        Directory = null;
        // A single shared key; Directory is null here, so Require throws before anything can be
        // cached under it.
        CacheKey = "none";
        RanAs = "none";
    }

    /// <summary>
    /// Callers that cannot proceed without a directory use this instead of checking Access.
    /// </summary>
    public IOnPremDirectory Require()
        => Directory ?? throw new NoDirectoryAccessException();
}

/// <summary>
/// Thrown when a session has no directory credential at all.
/// </summary>
public sealed class NoDirectoryAccessException : Exception
{
    public NoDirectoryAccessException()
        : base("This session has no directory credential. Sign in with an Active Directory account to browse as yourself, or have an administrator configure a service account in Settings for sessions that cannot (Entra ID sign-in, API tokens).") { }
}
