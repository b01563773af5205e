using System.DirectoryServices.Protocols;
using HybridAd.Directory.Ldap;
using HybridAd.Web.Settings;

namespace HybridAd.Web.Auth;

/// <summary>
/// What an Active Directory sign-in found. CrossDomainLogin is the down-level DOMAIN\sAMAccountName
/// that the session binds with on the other configured directories.
/// </summary>
public sealed record AdSignInResult(bool Ok, string? Error, IReadOnlyList<string> Groups, string? Upn,
    string? DisplayName, string? DirectoryId, string? CrossDomainLogin);

/// <summary>
/// Binds as the user against each configured directory that is not the demo; the first that
/// accepts the password is the account's home, and the account and its groups are read there
/// with the user's own credential.
/// </summary>
public sealed class ActiveDirectorySignIn(SettingsStore settings)
{
    private const int InvalidCredentials = 49;

    public async Task<AdSignInResult> TryAsync(string username, string password, CancellationToken ct)
    {
        // An empty password would be an anonymous bind, which a directory accepts for anyone.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            return Failed("Enter your user name and password.");

        string? error = null;
        foreach (var d in settings.Current.Directories.Where(d => !d.IsDemo && !string.Equals(d.Host, "demo", StringComparison.OrdinalIgnoreCase)))
        {
            LdapOnPremDirectory Connect(string? user, string? pw) => new(new LdapOptions
            {
                Host = d.Host, Port = d.Port, UseSsl = d.UseSsl, ValidateCertificate = d.ValidateCertificate,
                PinnedThumbprintSha256 = d.PinnedThumbprintSha256,
                TrustedCertificatesDirectory = d.TrustedCertificatesDirectory,
                BaseDn = d.BaseDn, BindUser = user, BindPassword = pw,
            });
            try
            {
                // A directory does not take a bare sAMAccountName as a bind name, but it takes the
                // account's implicit UPN, name@domain, with the domain read from the anonymous rootDSE.
                var bindName = username.Contains('\\') || username.Contains('@') ? username
                    : username + "@" + LdapOnPremDirectory.DnToDns((await Connect(null, null).GetRootDseAsync(ct)).DefaultNamingContext);
                var dir = Connect(bindName, password);
                // The typed name may be DOMAIN\sam, a UPN or a bare sAMAccountName.
                var sam = username.Contains('\\') ? username[(username.IndexOf('\\') + 1)..] : username;
                var user = await dir.ListUsersAsync(d.BaseDn, ct).FirstOrDefaultAsync(u =>
                    string.Equals(u.SamAccountName, sam, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(u.UserPrincipalName, bindName, StringComparison.OrdinalIgnoreCase), ct);
                if (user is null) { error = "The account was not found in the directory."; continue; }

                var groups = await dir.GetMemberOfAsync(user.DistinguishedName, ct);
                var domain = await dir.GetNetBiosDomainNameAsync(ct);
                return new AdSignInResult(true, null,
                    groups.SelectMany(g => new[] { g.DistinguishedName, g.Name }).ToList(),
                    user.UserPrincipalName, user.DisplayName, d.Id,
                    domain is null ? null : domain + "\\" + user.SamAccountName);
            }
            catch (LdapException e) when (e.ErrorCode == InvalidCredentials)
            {
                error = "The user name or password is incorrect.";
            }
            catch (Exception e) when (e is LdapException or DirectoryOperationException)
            {
                // An unreachable directory is not the user's fault; another may still accept them.
                error ??= "The directory could not be reached: " + e.Message;
            }
        }
        return Failed(error ?? "Active Directory sign-in needs a configured directory.");
    }

    private static AdSignInResult Failed(string error) => new(false, error, [], null, null, null, null);
}
