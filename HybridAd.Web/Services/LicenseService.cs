/*
 * Holds the installed licence key and reports its state, checking the key's signature with a
 * vendor public key. The public key can be overridden by the License:PublicKeyPem configuration
 * value. The key file is read once at construction, and Install and Remove replace or clear it on
 * disk and in memory. Each State read advances a persisted clock high-water mark and, when the
 * system clock has fallen too far behind that mark, reports the licence as invalid. Otherwise
 * State passes the licence, the installation id and the domain SIDs currently known to
 * DomainSidCache to LicenseCodec.Evaluate.
 */
using System.Globalization;
using System.Security.Cryptography;
using HybridAd.Core.Licensing;
using HybridAd.Web.Settings;

namespace HybridAd.Web.Services;

/// <summary>
/// Licence du logiciel : clé signée, vérifiée avec la clé publique de l'éditeur, liée à l'installation et aux domaines
/// locaux, et tenue pour invalide si l'horloge recule au-delà d'une tolérance.
/// </summary>
public sealed class LicenseService
{
    private const string EmbeddedVendorKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEtvcunZN0fYP7aFgMHLMx/U68Vcar\npdM92Z5dVsr7DabmwZa8DaNs5WkH+UktwL9yYET8lUI1Kosoz+Yc6jHAxA==\n-----END PUBLIC KEY-----";
    /// <summary>
    /// Days the clock may fall behind the high-water mark before the licence is treated as invalid.
    /// </summary>
    private const int RollbackToleranceDays = 3;

    private readonly SettingsStore _settings;
    private readonly ECDsa _vendorKey;
    private readonly string _clockPath;
    private readonly DomainSidCache _sids;
    private readonly object _gate = new();
    private string? _key;
    private License? _license;
    private string? _failure;
    /// <summary>
    /// Latest UTC time seen by State; it is loaded from the clock file and only ever moves forward.
    /// </summary>
    private DateTimeOffset _highWater = DateTimeOffset.MinValue;
    /// <summary>
    /// Time of the last clock-file write, which keeps writes to at most one per hour.
    /// </summary>
    private DateTimeOffset _lastWrite = DateTimeOffset.MinValue;

    public LicenseService(SettingsStore settings, Microsoft.Extensions.Configuration.IConfiguration config, InstallationId installation, DomainSidCache sids)
    {
        _settings = settings;
        _sids = sids;
        InstallationId = installation.Value;
        _vendorKey = LicenseCodec.ImportPublicKey(config["License:PublicKeyPem"] ?? EmbeddedVendorKeyPem);
        KeyPath = Path.Combine(settings.DataDir, "licence.key");
        _clockPath = Path.Combine(settings.DataDir, "licence-clock");
        try
        {
            // A missing or unreadable clock file leaves the mark at MinValue, so the first State
            // read sets it to the current time.
            if (File.Exists(_clockPath) && DateTimeOffset.TryParse(File.ReadAllText(_clockPath).Trim(), null, DateTimeStyles.AssumeUniversal, out var hw)) _highWater = hw;
        }
        catch { }
        Load();
    }

    public string KeyPath { get; }

    /// <summary>L'empreinte de cette installation, à laquelle une clé peut être liée.</summary>
    public string InstallationId { get; }

    /// <summary>SID connus des domaines locaux — voir DomainSidCache.</summary>
    public IReadOnlyList<string> DomainSids => _sids.Known;

    public LicenseState State
    {
        get
        {
            lock (_gate)
            {
                var cur = _settings.Current;
                // Counts non-demo directories but never less than one; with no directories, or
                // only demo ones, the count is 1.
                var local = Math.Max(1, cur.Directories.Count(d => !d.IsDemo));

                // Une horloge qui recule de plus que la tolérance depuis la dernière exécution rend la licence invalide ;
                // une horloge qui avance n'est jamais pénalisée.
                var now = DateTimeOffset.UtcNow;
                if (now > _highWater)
                {
                    _highWater = now;
                    // The mark in memory advances on every read, but the file lags by up to an
                    // hour, so after a restart the mark can be up to an hour older.
                    if (now - _lastWrite > TimeSpan.FromHours(1))
                    {
                        _lastWrite = now;
                        try { File.WriteAllText(_clockPath, now.ToString("o")); } catch { }
                    }
                }
                else if (_license is not null && _highWater - now > TimeSpan.FromDays(RollbackToleranceDays))
                    return LicenseCodec.Evaluate(null,
                        $"The system clock is {(int)(_highWater - now).TotalDays} days behind the time this server last ran at ({_highWater:d}). Correct the clock; the licence is treated as invalid until then.",
                        local, cur.Tenants.Count);

                return LicenseCodec.Evaluate(_license, _failure, local, cur.Tenants.Count, installationId: InstallationId, domainSids: _sids.Known);
            }
        }
    }

    /// <summary>Clé actuellement installée.</summary>
    public string? InstalledKey { get { lock (_gate) return _key; } }

    /// <summary>Installe ou remplace la clé après vérification de la signature, de l'installation et des domaines.</summary>
    public LicenseState Install(string key)
    {
        // Each check throws InvalidOperationException with the codec's message, and nothing is
        // written until every check has passed.
        var license = LicenseCodec.Verify(key, _vendorKey, out var error) ?? throw new InvalidOperationException(error);
        if (!LicenseCodec.BoundTo(license, InstallationId))
            throw new InvalidOperationException(LicenseCodec.InstallationMismatch(license, InstallationId));
        var domainSids = _sids.Known;
        if (!LicenseCodec.BoundToDomain(license, domainSids))
            throw new InvalidOperationException(LicenseCodec.DomainMismatch(license, domainSids));
        License? current;
        lock (_gate) current = _license;
        // The replacement rules compare against the licence held when the check ran.
        var problem = LicenseCodec.ReplacementProblem(current, license);
        if (problem is not null) throw new InvalidOperationException(problem);

        lock (_gate)
        {
            // The file is written before the fields change, so if the write throws, the in-memory
            // state is left as it was.
            File.WriteAllText(KeyPath, key.Trim() + Environment.NewLine);
            _key = key.Trim();
            _license = license;
            _failure = null;
        }
        // This is re-evaluated, so a clock rollback can still make the new key report as invalid.
        return State;
    }

    /// <summary>Supprime la clé installée.</summary>
    public void Remove()
    {
        lock (_gate)
        {
            // A failed delete is ignored, and the in-memory state is cleared anyway.
            try { File.Delete(KeyPath); } catch { }
            _key = null;
            _license = null;
            _failure = null;
        }
    }

    /// <summary>
    /// Only the signature is checked here; the installation and domain binding are handled when
    /// State passes them to Evaluate.
    /// </summary>
    private void Load()
    {
        if (!File.Exists(KeyPath)) return;
        try
        {
            var key = File.ReadAllText(KeyPath).Trim();
            _license = LicenseCodec.Verify(key, _vendorKey, out var error);
            // The key is kept even when verification fails, so InstalledKey shows it alongside the
            // failure.
            _key = key;
            _failure = _license is null ? error : null;
        }
        catch (Exception ex)
        {
            // A read error becomes the failure message, and no licence is loaded.
            _failure = "licence.key could not be read: " + ex.Message;
        }
    }
}
