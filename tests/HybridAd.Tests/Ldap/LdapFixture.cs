using HybridAd.Core.Write;
using HybridAd.Directory.Ldap;

namespace HybridAd.Tests.Ldap;

/// <summary>
/// The Samba AD DC that .ci/samba-dc.sh starts, reached with the options DirectoryHub builds for a
/// directory (LDAPS, or StartTLS on the plain port; the certificate not validated). What a test
/// class writes goes under its own OU, which is removed with everything in it afterwards.
/// </summary>
public sealed class LdapFixture : IAsyncLifetime
{
    static string Env(string name, string fallback) =>
        Environment.GetEnvironmentVariable("HYBRIDAD_TEST_LDAP_" + name) is { Length: > 0 } v ? v : fallback;

    public string Host { get; } = Env("HOST", "127.0.0.1");
    public string BaseDn { get; } = Env("BASEDN", "DC=contoso,DC=test");
    public string User { get; } = Env("USER", "Administrator@contoso.test");
    public string Password { get; } = Env("PASSWORD", "Adm1n!Passw0rd");
    public string DnsDomain => string.Join('.', BaseDn.Split(',').Select(p => p.Trim()[3..])).ToLowerInvariant();
    /// <summary>Keeps this run's names apart from other runs and from the seeded objects.</summary>
    public string Suffix { get; } = Guid.NewGuid().ToString("N")[..6];
    public string RunOu => $"OU=hyb-test-{Suffix},{BaseDn}";
    public LdapOnPremDirectory Directory { get; }

    public LdapFixture() => Directory = Connect(useSsl: true);

    /// <summary>A directory as the service account, or as <paramref name="user"/>; null binds nobody.</summary>
    public LdapOnPremDirectory Connect(bool useSsl, string? user = "", string? password = null) => new(new LdapOptions
    {
        Host = Host,
        Port = int.Parse(useSsl ? Env("PORT", "636") : Env("STARTTLS_PORT", "389")),
        UseSsl = useSsl,
        ValidateCertificate = false,
        BindUser = user == "" ? User : user,
        BindPassword = user == "" ? Password : password,
    });

    public Task InitializeAsync() => Directory.CreateOuAsync(new NewOu(BaseDn, $"hyb-test-{Suffix}", "LDAP tests; removed afterwards"));

    public Task DisposeAsync() => Directory.DeleteAsync(RunOu, subtree: true);
}
