/*
 * Builds and caches the on-premises and cloud directory clients, taking the first directory or
 * tenant saved in the settings store and falling back to Directory:* configuration keys when there
 * is none. The default on-premises and cloud instances are created lazily on first access under
 * one lock, and further on-premises targets are cached by Id. Every settings change triggers
 * Rebuild, which drops all cached instances and bumps Generation, so the next access builds
 * clients from current values.
 */
using HybridAd.Core.Abstractions;
using HybridAd.Core.Fakes;
using HybridAd.Core.Model;
using HybridAd.Web.Config;
using HybridAd.Web.Settings;
using HybridAd.Directory.Graph;
using HybridAd.Directory.Ldap;

namespace HybridAd.Web.Services;

/// <summary>
/// Annuaires local et cloud construits à partir des réglages (ou, à défaut, de la configuration), gardés en mémoire
/// et reconstruits à chaque changement de réglages.
/// </summary>
public sealed class DirectoryHub
{
    private readonly SettingsStore _settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly IHttpClientFactory _http;
    private readonly Microsoft.Extensions.Caching.Memory.IMemoryCache _cache;
    private readonly object _gate = new();
    /// <summary>
    /// On-premises clients for targets other than the first, keyed by target Id; emptied on each
    /// Rebuild.
    /// </summary>
    private readonly Dictionary<string, IOnPremDirectory> _byId = [];
    private IOnPremDirectory? _onPrem;
    private ICloudDirectory? _cloud;

    public DirectoryHub(
        SettingsStore settings, Microsoft.Extensions.Configuration.IConfiguration config, IHttpClientFactory http, Microsoft.Extensions.Caching.Memory.IMemoryCache cache)
    {
        _settings = settings;
        _config = config;
        _http = http;
        _cache = cache;
        // Rebuild runs on every settings change, so instances built from old settings are dropped.
        settings.Changed += Rebuild;
    }

    /// <summary>L'annuaire local d'une cible donnée ; la première cible partage l'instance par défaut.</summary>
    public IOnPremDirectory OnPremFor(AppSettings.DirectoryTarget d)
    {
        lock (_gate)
        {
            // The first target returns the OnPrem instance so that both paths share one client;
            // the nested lock in OnPrem works because a lock is re-entrant on the same thread.
            if (_settings.Current.Directories.Count > 0 && _settings.Current.Directories[0].Id == d.Id) return OnPrem;
            // The password is unprotected once, at build time; the cached client keeps it until
            // the next Rebuild.
            if (!_byId.TryGetValue(d.Id, out var onPrem)) _byId[d.Id] = onPrem = BuildOnPrem(d, _settings.Unprotect(d.ServiceAccountPassword));
            return onPrem;
        }
    }

    /// <summary>Vrai si la cible a un compte de service, ou est l'annuaire de démonstration, qui n'en a pas besoin.</summary>
    public static bool HasServiceAccountFor(AppSettings.DirectoryTarget d)
        => d.IsDemo || !string.IsNullOrEmpty(d.ServiceAccount) && !string.IsNullOrEmpty(d.ServiceAccountPassword);

    public IOnPremDirectory OnPrem
    {
        get
        {
            // Built on first read and reused until Rebuild clears it.
            lock (_gate) return _onPrem ??= BuildOnPrem();
        }
    }

    public ICloudDirectory Cloud
    {
        get
        {
            lock (_gate) return _cloud ??= BuildCloud();
        }
    }

    /// <summary>
    /// Only a null check: a Directory:Ldap:Host key that is present but empty still counts as a
    /// directory.
    /// </summary>
    public bool HasDirectory => _settings.Current.Directories.Count > 0 || _config["Directory:Ldap:Host"] is not null;

    /// <summary>
    /// Un annuaire sans compte de service ne peut servir que l'annuaire de démonstration, qui n'en a pas besoin.
    /// </summary>
    public bool HasServiceAccount
        => _settings.Current.Directories.Count > 0
            ? (_settings.Current.Directories[0].IsDemo
                || (!string.IsNullOrEmpty(_settings.Current.Directories[0].ServiceAccount)
                    && !string.IsNullOrEmpty(_settings.Current.Directories[0].ServiceAccountPassword)))
            : _config["Directory:Ldap:Host"] == "demo" || !string.IsNullOrEmpty(_config["Directory:Ldap:BindUser"]);

    /// <summary>Incrémenté à chaque reconstruction des annuaires.</summary>
    public int Generation { get; private set; }
    /// <summary>
    /// Only bumps Generation; the cached instances stay. Rebuild is what clears them.
    /// </summary>
    public void Reset() => Generation++;

    public bool HasTenant => _settings.Current.Tenants.Count > 0 || _config["Directory:Cloud:TenantId"] is not null;

    public void Rebuild()
    {
        // Cleared under the same lock the getters use, so a getter never hands out an instance
        // that is half replaced.
        lock (_gate) { _onPrem = null; _cloud = null; _byId.Clear(); }
        Reset();
    }

    /// <summary>
    /// Demo is chosen by the IsDemo flag or by a host of "demo" in any casing, and reads its seed
    /// file from beside the executable.
    /// </summary>
    public static IOnPremDirectory BuildOnPrem(AppSettings.DirectoryTarget d, string? password)
        => d.IsDemo || string.Equals(d.Host, "demo", StringComparison.OrdinalIgnoreCase)
            ? new DemoOnPremDirectory(Path.Combine(AppContext.BaseDirectory, "seed-users.json"))
            : new LdapOnPremDirectory(new LdapOptions
            {
                Host = d.Host, Port = d.Port, UseSsl = d.UseSsl, ValidateCertificate = d.ValidateCertificate,
                PinnedThumbprintSha256 = d.PinnedThumbprintSha256,
                TrustedCertificatesDirectory = d.TrustedCertificatesDirectory,
                BaseDn = d.BaseDn, BindUser = d.ServiceAccount, BindPassword = password,
            });

    /// <summary>
    /// The same named "graph" client serves both the directory calls and the token provider;
    /// certificate paths go through Expand first.
    /// </summary>
    public ICloudDirectory BuildCloud(AppSettings.TenantTarget t)
    {
        var opts = new GraphOptions
        {
            TenantId = t.TenantId, ClientId = t.ClientId,
            CertificatePemPath = Expand(t.CertificatePemPath), CertificateKeyPath = Expand(t.CertificateKeyPath),
            CertificateThumbprint = t.CertificateThumbprint,
            // Without these settings the public Graph and sign-in hosts stay.
            GraphBaseUrl = _config["Directory:Cloud:GraphBaseUrl"] ?? GraphOptions.DefaultGraphBaseUrl,
            LoginBaseUrl = _config["Directory:Cloud:LoginBaseUrl"] ?? GraphOptions.DefaultLoginBaseUrl,
        };
        var client = _http.CreateClient("graph");
        return new GraphCloudDirectory(opts, client, new ClientCertificateTokenProvider(opts, client));
    }

    private IOnPremDirectory BuildOnPrem()
    {
        var cur = _settings.Current;
        // A directory saved in the settings takes precedence over the configuration keys.
        if (cur.Directories.Count > 0) { var d = cur.Directories[0]; return BuildOnPrem(d, _settings.Unprotect(d.ServiceAccountPassword)); }

        // Sinon : clés de configuration Directory:Ldap:*.
        var host = _config["Directory:Ldap:Host"] ?? "demo";
        // Config fallback: host "demo" when the key is missing, port 636 when it is missing or not
        // an integer, and SSL and certificate validation on unless the value is "false" in any
        // casing. For example, UseSsl "no" still gives true. IsDemo compares case-sensitively, but
        // BuildOnPrem also checks the host without regard to case, so "DEMO" still yields the demo
        // directory.
        return BuildOnPrem(new AppSettings.DirectoryTarget
        {
            Host = host, Port = int.TryParse(_config["Directory:Ldap:Port"], out var p) ? p : 636,
            UseSsl = !string.Equals(_config["Directory:Ldap:UseSsl"], "false", StringComparison.OrdinalIgnoreCase),
            ValidateCertificate = !string.Equals(_config["Directory:Ldap:ValidateCertificate"], "false", StringComparison.OrdinalIgnoreCase),
            BaseDn = _config["Directory:Ldap:BaseDn"], ServiceAccount = _config["Directory:Ldap:BindUser"], IsDemo = host == "demo",
        }, SecretSources.BindPassword(_config["Directory:Ldap:BindUser"]));
    }

    private ICloudDirectory BuildCloud()
    {
        var cur = _settings.Current;
        // A tenant saved in the settings takes precedence over the configuration keys.
        if (cur.Tenants.Count > 0) return BuildCloud(cur.Tenants[0]);

        var tenantId = _config["Directory:Cloud:TenantId"];
        // Configuration is used only when TenantId is non-empty; ClientId falls back to an empty
        // string.
        if (!string.IsNullOrEmpty(tenantId))
            return BuildCloud(new AppSettings.TenantTarget
            {
                TenantId = tenantId, ClientId = _config["Directory:Cloud:ClientId"] ?? "",
                CertificatePemPath = _config["Directory:Cloud:CertificatePemPath"],
                CertificateKeyPath = _config["Directory:Cloud:CertificateKeyPath"],
                CertificateThumbprint = _config["Directory:Cloud:CertificateThumbprint"],
            });

        // With no tenant, the JSON-backed cloud is used only alongside a demo on-premises
        // directory: any saved directory that is demo, or no saved directories and a config host
        // of "demo". For example, two saved directories where only the second is demo still select
        // the JSON cloud.
        if (!(cur.Directories.Any(d => d.IsDemo || string.Equals(d.Host, "demo", StringComparison.OrdinalIgnoreCase))
            || (cur.Directories.Count == 0 && string.Equals(_config["Directory:Ldap:Host"], "demo", StringComparison.OrdinalIgnoreCase))))
            return new UnconfiguredCloudDirectory();

        // Directory:Cloud:JsonPath overrides the file beside the executable.
        return new JsonCloudDirectory(_config["Directory:Cloud:JsonPath"] ?? Path.Combine(AppContext.BaseDirectory, "fake-entra-users.json"));
    }

    /// <summary>
    /// Null passes through unchanged, so an unset certificate path stays unset.
    /// </summary>
    private static string? Expand(string? p) => p is null ? null : DataDirectory.Expand(p);
}
