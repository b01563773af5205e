using System.Security.Cryptography;
using System.Text;

namespace HybridAd.Web.Services;

/// <summary>
/// Empreinte stable de l'installation, à laquelle une licence peut être liée. Dérivée du MachineGuid sous Windows,
/// de machine-id ailleurs, sinon d'un aléa conservé avec les données.
/// </summary>
public sealed class InstallationId
{
    public string Value { get; }

    public InstallationId(string dataDir)
    {
        // The persisted random value is used only when no machine identity can be read.
        var seed = MachineIdentity() ?? PersistedRandom(dataDir);
        // The prefix keeps this hash distinct from any other hash of the same machine identifier.
        Value = Format(SHA256.HashData(Encoding.UTF8.GetBytes("hybridad-installation:" + seed)));
    }

    private static string? MachineIdentity()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string;
            }
            foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                if (File.Exists(f)) { var v = File.ReadAllText(f).Trim(); if (v.Length > 0) return v; }
        }
        catch { }
        return null;
    }

    /// <summary>Sans identité machine : généré une fois, conservé avec les données.</summary>
    private static string PersistedRandom(string dataDir)
    {
        var path = Path.Combine(dataDir, "installation-id");
        try { if (File.Exists(path)) { var v = File.ReadAllText(path).Trim(); if (v.Length > 0) return v; } } catch { }
        // If the write fails, a new value is generated at every start, so the fingerprint changes
        // between runs.
        var v2 = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        try { System.IO.Directory.CreateDirectory(dataDir); File.WriteAllText(path, v2); } catch { }
        return v2;
    }

    // Base32 sans O/0/I/1, en groupes de cinq.
    internal static string Format(byte[] hash)
    {
        const string alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
        var sb = new StringBuilder();
        // Only the first 20 hash bytes are used, each mapped to one of 32 characters, giving four
        // dashes: for example XXXXX-XXXXX-XXXXX-XXXXX.
        for (var i = 0; i < 20; i++) { if (i > 0 && i % 5 == 0) sb.Append('-'); sb.Append(alphabet[hash[i] % alphabet.Length]); }
        return sb.ToString();
    }
}
