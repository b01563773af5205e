namespace HybridAd.Web.Services;

using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using HybridAd.Core.Write;
using HybridAd.Web.Auth;
using HybridAd.Web.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Filesystem access to the SYSVOL share that holds GPO folders.
///
/// Creating the directory object alone leaves a GPO without its folder, so the folder is created
/// (and deleted) here as well.
///
/// Whose credential: this session's own delegated one, or else the service account configured for
/// the session's directory. Access uses a logon that carries network credentials
/// (LOGON32_LOGON_NEW_CREDENTIALS, the `runas /netonly` shape).
/// </summary>
public sealed class SysvolAccess(
    IHttpContextAccessor http, SessionCredentialStore creds, RequestDirectory request,
    SettingsStore settings, SessionDomainStore domains)
{
    private readonly IHttpContextAccessor _http = http;
    private readonly SessionCredentialStore _creds = creds;
    private readonly RequestDirectory _request = request;
    private readonly SettingsStore _settings = settings;
    private readonly SessionDomainStore _domains = domains;

    // This session's delegated credential, if it has one, under the name it is bound with on the
    // directory it is looking at. Otherwise the service account of that directory, if configured.
    private (string User, string Password)? Credential()
    {
        var sid = _http.HttpContext?.User.FindFirst("sid")?.Value;
        // A delegated credential is used even when the request resolved to Demo or Service mode,
        // so folder writes may run under a different identity than the directory bind.
        if (_creds.Get(sid) is (var username, var pw, var crossDomainUsername))
        {
            // If this session moved to another directory than its home, use the name for that one.
            var home = _domains.Home(sid);
            // When the session has moved away from its home domain the alternate name is used,
            // the same choice RequestDirectory makes.
            var movedAway = home != null && _request.Target != null && home != _request.Target.Id;
            return (movedAway && crossDomainUsername != null ? crossDomainUsername : username, pw);
        }

        var target = _request.Target;
        // A password that fails to unprotect yields null, and Run then refuses instead of using
        // the service account name alone.
        if (target != null && !string.IsNullOrEmpty(target.ServiceAccount)
            && _settings.Unprotect(target.ServiceAccountPassword) is { } servicePassword)
        {
            return (target.ServiceAccount, servicePassword);
        }
        return null;
    }

    /// <summary>True when this process can do it at all (SYSVOL access needs Windows).</summary>
    public bool Available => OperatingSystem.IsWindows();

    /// <summary>
    /// Creates a GPO's SYSVOL folder with the skeleton GPMC gives a new GPO: the folder itself plus
    /// the Machine and User directories, and a GPT.INI at version 0.
    /// </summary>
    public void CreateGpoFolder(string sysvolPath) => Run(() =>
    {
        System.IO.Directory.CreateDirectory(sysvolPath);
        System.IO.Directory.CreateDirectory(Path.Combine(sysvolPath, "Machine"));
        System.IO.Directory.CreateDirectory(Path.Combine(sysvolPath, "User"));
        // The file names and INI content are written literally; the folder is created first so
        // these paths exist.
        File.WriteAllText(Path.Combine(sysvolPath, "GPT.INI"), "[General]\r\nVersion=0\r\n");
    }, "create the GPO's SYSVOL folder");

    /// <summary>
    /// Removes a GPO's whole folder; an absent folder is a no-op.
    /// </summary>
    public void DeleteGpoFolder(string sysvolPath) => Run(() =>
    {
        // Exists is checked inside the impersonation, so a folder the credential cannot see is
        // treated as absent.
        if (System.IO.Directory.Exists(sysvolPath)) System.IO.Directory.Delete(sysvolPath, recursive: true);
    }, "delete the GPO's SYSVOL folder");

    // Runs the work impersonating the session's credential; without one the work is refused with a
    // reason instead of being attempted under the process identity.
    private void Run(Action action, string what)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new DirectoryWriteException(
                $"Cannot {what}: SYSVOL access needs the console to run on Windows. " +
                "The directory object was created; create the folder with GPMC or by hand.", "sysvol", null);
        }
        // Refusing here keeps the work from running as the process identity.
        if (Credential() is not (var user, var password))
        {
            throw new DirectoryWriteException(
                $"Cannot {what}: this session has no directory credential and no service account is configured.", "sysvol", null);
        }
        RunAsWindows(user, password, action, what);
    }

#pragma warning disable CA1416 // only reached on Windows (checked by Run)
    [SupportedOSPlatform("windows")]
    private static void RunAsWindows(string user, string password, Action action, string what)
    {
        var (account, domain) = user.Contains('\\')
            ? (user.Split('\\')[1], user.Split('\\')[0])
            // No DOMAIN\ prefix: the name is passed as it is, with no separate domain.
            : (user, (string?)null);

        // A NEW_CREDENTIALS logon does not check the password locally; a wrong password usually
        // surfaces later as an access error on the share, caught below.
        if (!LogonUser(account, domain, password,
                LogonNewCredentials, LogonProviderWinNt50, out var token))
        {
            throw new DirectoryWriteException(
                $"Cannot {what}: Windows refused the credentials for SYSVOL access (error {Marshal.GetLastWin32Error()}).", "sysvol", null);
        }
        using (token)
        {
            try
            {
                // Only IO and access errors are wrapped; any other exception from the action
                // propagates unchanged.
                WindowsIdentity.RunImpersonated(token, action);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new DirectoryWriteException($"Cannot {what}: {ex.Message}", "sysvol", ex);
            }
        }
    }
#pragma warning restore CA1416

    /// <summary>
    /// These are the Win32 values for LOGON32_LOGON_NEW_CREDENTIALS and LOGON32_PROVIDER_WINNT50.
    /// </summary>
    private const int LogonNewCredentials = 9;
    private const int LogonProviderWinNt50 = 3;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(
        string lpszUsername, string? lpszDomain, string lpszPassword,
        int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);
}
