using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace HybridAd.Web.Settings;

/// <summary>
/// Where the server keeps its writable state. Packagers pin it with the
/// DataDirectory configuration key or HYBRIDAD_DATA; otherwise a per-OS
/// default: the machine-wide application data folder on Windows,
/// /var/lib/hybridad on Linux when it exists, and otherwise one per-user folder.
/// </summary>
public static class DataDirectory
{
    public static string Resolve(IConfiguration config)
    {
        // The configuration key wins over the environment variable, and an empty value counts as
        // unset.
        var configured = string.IsNullOrEmpty(config["DataDirectory"]) ? System.Environment.GetEnvironmentVariable("HYBRIDAD_DATA") : config["DataDirectory"];
        if (!string.IsNullOrEmpty(configured))
        {
            // Only a leading "~/" is expanded; any other path is used as given.
            var pinned = Expand(configured);
            System.IO.Directory.CreateDirectory(pinned);
            return pinned;
        }

        var shared = OperatingSystem.IsWindows()
            ? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "HybridAd")
            : OperatingSystem.IsLinux() && System.IO.Directory.Exists("/var/lib/hybridad")
                ? "/var/lib/hybridad"
                : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".hybridad");

        // If the shared folder cannot be created, the per-user folder is used. An exception from
        // that second attempt leaves the SettingsStore constructor.
        try
        {
            System.IO.Directory.CreateDirectory(shared);
            return shared;
        }
        catch
        {
            var fallback = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".hybridad");
            System.IO.Directory.CreateDirectory(fallback);
            return fallback;
        }
    }

    /// <summary>No Path.GetFullPath("~/..") in .NET - expand by hand.</summary>
    public static string Expand(string p)
    {
        // A bare "~" or "~name" is returned unchanged.
        if (!p.StartsWith("~/")) return p;
        var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        return Path.Combine(home, p[2..]);
    }
}

/// <summary>
/// settings.json under <see cref="DataDirectory"/>. On first start there is no
/// configuration: the server writes a one-time setup token to a file and the
/// dashboard is reachable only to whoever can read that file. The token is
/// deleted on completion, so it is single-use by construction.
/// </summary>
public sealed class SettingsStore
{
    private readonly IDataProtector _protector;
    private readonly ILogger<SettingsStore> _log;
    private readonly object _gate = new();
    private AppSettings _current;

    public event Action? Changed;

    public SettingsStore(IDataProtectionProvider dp, IConfiguration config, ILogger<SettingsStore> log)
    {
        // The purpose string is part of the key derivation. Changing it makes every stored "dp:"
        // value fail to decrypt.
        _protector = dp.CreateProtector("HybridAd.Settings.v1");
        _log = log;
        DataDir = DataDirectory.Resolve(config);
        // Load runs first, because the setup token is issued only when the loaded settings are not
        // configured.
        _current = Load();
        if (!_current.IsConfigured)
        {
            EnsureSetupToken();
        }
    }

    public string DataDir { get; }
    public string SettingsPath => Path.Combine(DataDir, "settings.json");
    public string SetupTokenPath => Path.Combine(DataDir, "setup-token.txt");

    /// <summary>
    /// This returns the live instance. Change it only through Update, which swaps in a new object.
    /// </summary>
    public AppSettings Current { get { lock (_gate) return _current; } }

    public void Update(Action<AppSettings> edit)
    {
        lock (_gate)
        {
            // The JSON round-trip makes a deep copy. If edit or the write throws, _current and the
            // file on disk are left untouched.
            var next = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(_current, Json), Json)!;
            edit(next);
            // Writing to a temp file and then replacing the target means readers see either the
            // old or the new whole file, never a partial write.
            var tmp = SettingsPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(next, Json));
            File.Move(tmp, SettingsPath, overwrite: true);
            // Permissions are applied to the final file after the move.
            TryRestrictPermissions(SettingsPath);
            _current = next;
        }
        // Raised outside the lock, so handlers run without holding _gate.
        Changed?.Invoke();
    }

    /// <summary>
    /// The "dp:" prefix is what tells Unprotect to decrypt this value rather than return it as-is.
    /// </summary>
    public string Protect(string secret) => "dp:" + _protector.Protect(secret);

    /// <summary>
    /// "dp:"-prefixed values are decrypted; anything else is returned as-is so
    /// hand-edited plaintext values keep working.
    /// </summary>
    public string? Unprotect(string? stored)
    {
        // Null and empty both yield null.
        if (string.IsNullOrEmpty(stored)) return null;
        if (!stored.StartsWith("dp:")) return stored;        // hand-edited plaintext: use as-is
        try { return _protector.Unprotect(stored[3..]); }
        catch (CryptographicException)
        {
            // A key mismatch yields null, so callers treat the secret as absent rather than
            // failing.
            _log.LogError("Cannot decrypt a stored secret: the Data Protection keys in {Dir}/keys do not match", DataDir);
            return null;
        }
    }

    // ---- first-run bootstrap ------------------------------------------------

    public bool ValidateSetupToken(string token)
    {
        // Always false once configured or after the token file is gone, which makes the token
        // single-use.
        if (_current.IsConfigured || !File.Exists(SetupTokenPath)) return false;
        var expected = File.ReadAllText(SetupTokenPath).Trim();
        // Both sides are trimmed because the file ends with a newline. FixedTimeEquals also
        // returns false when the byte lengths differ.
        return CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(expected), System.Text.Encoding.UTF8.GetBytes(token.Trim()));
    }

    public void CompleteSetup()
    {
        // Settings are marked configured before the file is deleted. If the delete fails, the
        // IsConfigured check still rejects the token.
        Update(s => { s.IsConfigured = true; s.ConfiguredAt = DateTimeOffset.UtcNow; });
        try { File.Delete(SetupTokenPath); } catch { }
    }

    private void EnsureSetupToken()
    {
        // An existing token is kept across restarts, so the file an operator already read stays
        // valid.
        if (File.Exists(SetupTokenPath))
        {
            _log.LogWarning("Setup required. Setup token is in {Path}", SetupTokenPath);
            return;
        }
        // 16 random bytes give 32 lowercase hex characters.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        File.WriteAllText(SetupTokenPath, token + Environment.NewLine);
        TryRestrictPermissions(SetupTokenPath);
        _log.LogWarning("Setup required. Open the console and enter the setup token from {Path}", SetupTokenPath);
    }

    private AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // A file containing the literal null deserializes to null and falls back to
                // defaults.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), Json) ?? new();
            }
        }
        catch (Exception ex)
        {
            // An unreadable file leaves the server unconfigured, so a setup token is issued; the
            // next Update overwrites the file.
            _log.LogError(ex, "settings.json is unreadable; starting unconfigured");
        }
        return new();
    }

    private static void TryRestrictPermissions(string path)
    {
        // Windows: the file inherits the ACLs of its folder.
        if (OperatingSystem.IsWindows()) return;
        try
        {
            // Owner read/write only.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch { }
    }

    /// <summary>
    /// Null optional values are omitted from settings.json, and missing fields keep their property
    /// defaults when read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}
