namespace HybridAd.Web.Config;

using System.Diagnostics;

/// <summary>
/// Resolves secret material from the environment or an OS keychain.
/// </summary>
public static class SecretSources
{
    public static string? BindPassword(string? bindUser)
    {
        // Explicit env var always wins.
        var env = Environment.GetEnvironmentVariable("HYBRIDAD_BIND_PASSWORD");
        // An empty variable counts as unset, so the keychain is consulted next.
        if (!string.IsNullOrEmpty(env)) return env;

        // macOS Keychain via /usr/bin/security, looked up by service name and the bind user.
        var keychainService = Environment.GetEnvironmentVariable("HYBRIDAD_BIND_PASSWORD_KEYCHAIN");
        // Both the service name and the bind user are needed because the lookup is by service and
        // account together.
        if (string.IsNullOrEmpty(keychainService) || string.IsNullOrEmpty(bindUser))
            return null;

        if (!OperatingSystem.IsMacOS())
            return null; // keychain path only valid on macOS

        var psi = new ProcessStartInfo("/usr/bin/security", new[] {
            "find-generic-password", "-s", keychainService, "-a", bindUser, "-w"
        }) { RedirectStandardOutput = true, RedirectStandardError = true };

        // Output is read fully before WaitForExit so a full stdout pipe cannot stall the child;
        // stderr is redirected but never read.
        using var p = Process.Start(psi)!;
        // Only trailing newlines are removed; a password ending in other whitespace is kept as is.
        var output = p.StandardOutput.ReadToEnd().TrimEnd('\n');
        p.WaitForExit();

        // A nonzero exit, for example item not found, gives null rather than an exception.
        return p.ExitCode == 0 && output.Length > 0 ? output : null;
    }
}
