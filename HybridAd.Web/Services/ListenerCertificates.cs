using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using HybridAd.Web.Settings;

namespace HybridAd.Web.Services;

/// <summary>
/// The certificate Kestrel serves HTTPS with.
///
/// Three ways to get one, in order of preference:
///   1. configured: a certificate in the Local Computer Personal store (by thumbprint), a .pfx file, or a PEM pair
///   2. generated: a self-signed certificate, written to the data directory on first run
///   3. kept: if a generated one already exists on disk it is reused rather than replaced, so browsers that have
///      accepted it keep working across restarts
///
/// The generated certificate's subject is the machine's host name, and it lists <c>localhost</c> and the loopback
/// address in its SANs. It is not signed by anything a browser trusts, so an admin can replace it by uploading
/// their own; the Security page says so. <see cref="Ephemeral"/> is the last resort if none of these works.
/// </summary>
public sealed class ListenerCertificates
{
    /// <summary>
    /// File names the listener writes into the data directory.
    /// </summary>
    public const string SelfSignedFile = "listener-selfsigned.pfx";
    public const string UploadedFile = "listener.pfx";

    /// <summary>
    /// Flags on a certificate's private key. On Windows the key goes into the machine key set and is persisted,
    /// so the account the listener runs as can open it regardless of its user profile.
    /// </summary>
    private static readonly X509KeyStorageFlags KeyFlags = OperatingSystem.IsWindows()
        ? X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet
        : X509KeyStorageFlags.Exportable;

    private readonly string _dataDir;
    private X509Certificate2? _current;
    private int _nullWarned;
    private readonly object _gate = new();

    public ListenerCertificates(string dataDir) => _dataDir = dataDir;

    /// <summary>Write a line where an operator who cannot get past the certificate prompt can find it.</summary>
    private void Log(string msg)
    {
        // A failed file write is swallowed, and the line still reaches stderr.
        try { File.AppendAllText(Path.Combine(_dataDir, "listener-cert.log"), $"{DateTimeOffset.UtcNow:u} {msg}{Environment.NewLine}"); }
        catch { }
        Console.Error.WriteLine(msg);
    }

    /// <summary>
    /// The current certificate. Called once per TLS handshake, so the certificate can be swapped from the admin UI
    /// without restarting Kestrel.
    ///
    /// A missing certificate is logged once.
    /// </summary>
    public X509Certificate2? Current
    {
        get
        {
            lock (_gate)
            {
                // The warning fires only for the first null seen over the life of this instance,
                // because _nullWarned is set to 1 and never cleared. A later stretch with no
                // certificate, after one has been loaded, is not logged again.
                if (_current is null && Interlocked.Exchange(ref _nullWarned, 1) == 0)
                    Log("Handshake requested but no certificate is loaded.");

                return _current;
            }
        }
    }

    /// <summary>
    /// Pick the certificate to use at start-up. Order: configured certificate, self-signed file from a previous
    /// run, freshly generated self-signed, in-memory ephemeral as the last resort.
    ///
    /// Every step is logged to listener-cert.log.
    /// </summary>
    public void Initialise(SettingsStore st)
    {
        var l = st.Current.Listener;

        X509Certificate2? loaded = null;
        try
        {
            // Load never throws and returns null on any failure. Generating the self-signed one
            // rewrites the listener settings, so it is done only when no certificate of the
            // admin's is configured; one that fails to load stays configured for the next start,
            // and this run uses the in-memory certificate below.
            var configured = (!string.IsNullOrEmpty(l.CertificateThumbprint) && OperatingSystem.IsWindows())
                || !string.IsNullOrEmpty(l.CertificatePemPath)
                || (!string.IsNullOrEmpty(l.CertificatePfxPath) && Path.GetFileName(l.CertificatePfxPath) != SelfSignedFile);
            loaded = Load(l, st) ?? (configured ? null : SelfSigned(st, regenerate: false));
        }
        catch (Exception ex)
        {
            Log($"Could not load or create the stored certificate: {ex}");
        }

        if (loaded is null)
        {
            try
            {
                loaded = Ephemeral();
                Log("Using an in-memory certificate for this run.");
            }
            catch (Exception ex)
            {
                Log($"In-memory certificate failed too: {ex}");
            }
        }

        // Report whether the private key is usable here, rather than discovering it on the wire.
        if (loaded is not null)
        {
            try
            {
                // Only the key handle is disposed; the certificate stays in use. A key that is not
                // RSA reports as MISSING.
                using var key = loaded.GetRSAPrivateKey();
                Log($"Loaded {loaded.Subject} thumbprint {loaded.Thumbprint}, private key " +
                    $"{(key is null ? "MISSING" : key.KeySize + "-bit, " + key.GetType().Name)} as {Environment.UserName}");
            }
            catch (Exception ex) { Log($"Loaded {loaded.Subject} but the private key is not usable: {ex}"); }
        }

        // Assigned under the lock so a concurrent handshake sees either the old certificate or the
        // new one.
        lock (_gate) { _current = loaded; }
    }

    /// <summary>
    /// What the running listener is serving. Drives the Security page.
    /// </summary>
    public ListenerCertificateInfo Info()
    {
        var c = Current;
        // Fields the record declares as non-null are null here, so consumers must check Source for
        // "none" first.
        if (c is null) return new(null!, null!, null, null, null!, [], "none", false, "The listener has no certificate; it is serving plain HTTP.");

        var sans = new List<string>();
        foreach (var x in c.Extensions)
            if (x is X509SubjectAlternativeNameExtension san) sans.AddRange(san.EnumerateDnsNames());

        // Any certificate whose subject equals its issuer counts as self-signed, whatever its
        // origin.
        bool self = c.Subject == c.Issuer;
        // The friendly name is set only on Windows, in SelfSigned. Where it is absent, a generated
        // certificate falls into the "self-signed (customer)" branch.
        var source = self && string.Equals(c.FriendlyNameSafe(), "Hybrid AD Manager self-signed", StringComparison.Ordinal)
            ? "self-signed" : self ? "self-signed (customer)" : "installed";
        // The value truncates toward zero: 29.9 days left shows as 29. It goes negative once the
        // certificate has expired.
        int daysLeft = (int)(c.NotAfter - DateTime.UtcNow).TotalDays;
        string note = self
            ? "Browsers warn about self-signed certificates. Install a certificate issued by your own CA or a public CA so admins see a padlock."
            : daysLeft < 30 ? $"Expires in {daysLeft} day(s)." : "";

        return new(c.Subject, c.Issuer, c.NotBefore.ToUniversalTime(), c.NotAfter.ToUniversalTime(),
                   c.Thumbprint, sans, source, self, note);
    }

    /// <summary>
    /// Install a certificate from an uploaded PFX. Takes effect for new connections immediately.
    ///
    /// The password is stored encrypted and the PFX is written into the data directory.
    /// </summary>
    public ListenerCertificateInfo InstallPfx(SettingsStore st, byte[] pfx, string password)
    {
        X509Certificate2 cert;
        try { cert = X509CertificateLoader.LoadPkcs12(pfx, password, KeyFlags); }
        catch (CryptographicException ex) { throw new InvalidOperationException("The file could not be opened as a PFX/PKCS#12 with that password: " + ex.Message); }

        if (!cert.HasPrivateKey) throw new InvalidOperationException("The PFX does not contain the private key. Export the certificate again with the private key included.");
        if (cert.NotAfter < DateTime.UtcNow) throw new InvalidOperationException($"That certificate expired on {cert.NotAfter:d}.");

        // Re-encrypt with a password we generate, so the stored copy is always ours.
        var pw = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        var path = Path.Combine(_dataDir, UploadedFile);
        // The file is written before the settings are updated. If the update fails, the file on
        // disk no longer matches the stored password.
        File.WriteAllBytes(path, cert.Export(X509ContentType.Pfx, pw));

        st.Update(s =>
        {
            s.Listener.CertificatePfxPath = path;
            s.Listener.CertificatePfxPassword = st.Protect(pw);
            // The other sources are cleared because Load checks the thumbprint first. A leftover
            // thumbprint would otherwise win over this PFX on the next start.
            s.Listener.CertificateThumbprint = null;
            s.Listener.CertificatePemPath = null;
            s.Listener.CertificateKeyPath = null;
        });

        // The previous certificate is not disposed, because handshakes already in progress may
        // still hold it.
        lock (_gate) { _current = cert; }
        return Info();
    }

    /// <summary>
    /// Use a certificate that is already in the Local Computer Personal store, by thumbprint.
    /// </summary>
    public ListenerCertificateInfo UseStoreCertificate(SettingsStore st, string thumbprint)
    {
        // The check comes before the store is opened, so callers get a readable message instead of
        // a platform exception.
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("The Windows certificate store is only available on Windows.");

        // The stored thumbprint is taken from the certificate itself, so it is saved without
        // spaces.
        X509Certificate2? cert = FromStore(thumbprint) ?? throw new InvalidOperationException(
            "No certificate with that thumbprint, with a private key, is in the Local Computer Personal store.");

        st.Update(s =>
        {
            s.Listener.CertificateThumbprint = cert.Thumbprint;
            s.Listener.CertificatePfxPath = null;
            s.Listener.CertificatePfxPassword = null;
            s.Listener.CertificatePemPath = null;
            s.Listener.CertificateKeyPath = null;
        });

        lock (_gate) { _current = cert; }
        return Info();
    }

    /// <summary>
    /// Generate a fresh self-signed certificate and use it.
    /// </summary>
    public ListenerCertificateInfo ResetToSelfSigned(SettingsStore st)
    {
        // The regenerate flag skips reuse, so the file and its password are always replaced.
        X509Certificate2 cert = SelfSigned(st, regenerate: true);
        lock (_gate) { _current = cert; }
        return Info();
    }

    /// <summary>
    /// Unexpired certificates with a private key that could be bound, read from the Local Computer Personal store.
    /// Windows only; empty on macOS and Linux.
    /// </summary>
    public IReadOnlyList<StoreCertificate> StoreCertificates()
    {
        // An empty list keeps the page usable on hosts without the Windows store. Any error
        // opening the store also yields an empty list.
        if (!OperatingSystem.IsWindows()) return [];

        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates
                .Where(c => c.HasPrivateKey && c.NotAfter > DateTime.UtcNow)
                .Select(c => new StoreCertificate(c.Thumbprint, c.Subject, c.Issuer, c.NotAfter.ToUniversalTime(), c.FriendlyNameSafe()))
                .OrderBy(c => c.Subject).ToList();
        }
        catch { return []; }
    }

    // ---------------------------------------------------------------------------------------------

    private X509Certificate2? Load(AppSettings.ListenerSettings l, SettingsStore st)
    {
        try
        {
            // A thumbprint is honoured only on Windows. Elsewhere the lookup is skipped and the
            // PFX and PEM settings are tried instead.
            if (!string.IsNullOrEmpty(l.CertificateThumbprint) && OperatingSystem.IsWindows())
                return FromStore(l.CertificateThumbprint);

            // A PFX path whose file is missing is not treated as an error. It falls through to the
            // PEM settings and, failing those, to the fallback in Initialise.
            if (!string.IsNullOrEmpty(l.CertificatePfxPath) && File.Exists(DataDirectory.Expand(l.CertificatePfxPath)))
                return X509CertificateLoader.LoadPkcs12FromFile(DataDirectory.Expand(l.CertificatePfxPath), st.Unprotect(l.CertificatePfxPassword), KeyFlags);

            if (!string.IsNullOrEmpty(l.CertificatePemPath))
            {
                var pem = DataDirectory.Expand(l.CertificatePemPath);
                // With no key path, CreateFromPemFile expects the private key in the same PEM
                // file.
                var key = l.CertificateKeyPath is null ? null : DataDirectory.Expand(l.CertificateKeyPath);
                var cert = X509Certificate2.CreateFromPemFile(pem, key);
                // Kestrel cannot use a PEM certificate directly (ephemeral private key), export round-trips it.
                return OperatingSystem.IsWindows()
                    ? X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null, KeyFlags)
                    : cert;
            }
        }
        catch (Exception ex)
        {
            Log($"Configured certificate could not be loaded, falling back to self-signed: {ex}");
        }
        return null;
    }

    private static X509Certificate2? FromStore(string thumbprint)
    {
        // StoreLocation.LocalMachine, not CurrentUser.
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        // Spaces are stripped so a thumbprint pasted with separators still matches. With validOnly
        // false, expired or untrusted certificates are also found. Among several matches, the
        // first one holding a private key is used.
        return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ", ""), false)
                                 .FirstOrDefault(c => c.HasPrivateKey);
    }

    /// <summary>
    /// A temporary self-signed certificate for this run only, valid for 30 days and never written to disk.
    /// </summary>
    private static X509Certificate2 Ephemeral()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest(
            $"CN={Environment.MachineName}, O=Hybrid AD Manager (temporary)", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(Environment.MachineName);
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());

        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1") /* serverAuth */], critical: false));

        // Starting five minutes back tolerates small clock differences between server and client.
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null, KeyFlags);
    }

    private X509Certificate2 SelfSigned(SettingsStore st, bool regenerate)
    {
        var path = Path.Combine(_dataDir, SelfSignedFile);

        if (!regenerate && File.Exists(path))
        {
            var listener = st.Current.Listener;
            // The generated file is reused only when the settings still point at a file of that
            // name, because the password needed to open it lives only in the settings. Otherwise a
            // fresh certificate is generated and the existing file is overwritten.
            if (listener.CertificatePfxPath is not null && Path.GetFileName(listener.CertificatePfxPath) == SelfSignedFile)
            {
                // If the stored password no longer opens the file, this falls through to
                // regeneration. The file is replaced and browsers that accepted the old
                // certificate will prompt again.
                try { return X509CertificateLoader.LoadPkcs12FromFile(path, st.Unprotect(listener.CertificatePfxPassword), KeyFlags); }
                catch { }
            }
        }

        var host = Environment.MachineName;
        var fqdn = host;
        try
        {
            // An empty name resolves the local host. A dotted result is taken as the fully
            // qualified name for the CN, and otherwise the bare machine name is used.
            var entry = System.Net.Dns.GetHostEntry("");
            if (!string.IsNullOrEmpty(entry.HostName) && entry.HostName.Contains('.')) fqdn = entry.HostName;
        }
        catch { }

        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest(
            $"CN={fqdn}, O=Hybrid AD Manager", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var san = new SubjectAlternativeNameBuilder();
        // Distinct avoids listing the same DNS name twice when no qualified name was found.
        foreach (var name in new[] { fqdn, host, "localhost" }.Distinct(StringComparer.OrdinalIgnoreCase))
            san.AddDnsName(name);
        san.AddIpAddress(System.Net.IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());

        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, critical: false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1") /* serverAuth */], critical: false));
        // Marks the certificate as an end entity, not a CA.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));

        var notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
        // The certificate is valid for five years from notBefore.
        using var cert = req.CreateSelfSigned(notBefore, notBefore.AddYears(5));

        var pw = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        File.WriteAllBytes(path, cert.Export(X509ContentType.Pfx, pw));
        st.Update(s =>
        {
            s.Listener.CertificatePfxPath = path;
            s.Listener.CertificatePfxPassword = st.Protect(pw);
            s.Listener.CertificateThumbprint = null;
            s.Listener.CertificatePemPath = null;
            s.Listener.CertificateKeyPath = null;
        });

        // The certificate is reloaded from the file so its key is held with KeyFlags. On Windows
        // that means the persisted machine key set.
        var loaded = X509CertificateLoader.LoadPkcs12FromFile(path, pw, KeyFlags);
        // FriendlyName has no effect on Linux/macOS and throws on some of them; it is cosmetic, Certificate
        // Manager on Windows is the only thing that shows it.
        if (OperatingSystem.IsWindows())
            try { loaded.FriendlyName = "Hybrid AD Manager self-signed"; } catch { }
        return loaded;
    }
}

/// <summary>
/// What the listener is serving, for the Security page.
/// <paramref name="Source"/> is one of: self-signed, self-signed (customer), installed, none.
/// </summary>
public sealed record ListenerCertificateInfo(
    string Subject,
    string Issuer,
    DateTime? NotBefore,
    DateTime? NotAfter,
    string Thumbprint,
    IReadOnlyList<string> DnsNames,
    string Source,
    bool SelfSigned,
    string Note);
