using System.Collections.Concurrent;
using System.Text;
using Microsoft.AspNetCore.DataProtection;

namespace HybridAd.Web.Auth;

/// <summary>
/// Holds a directory credential for the life of a signed-in session, so that
/// reads and writes go to the directory as *that* user rather than as the
/// service account.
///
/// - Held in memory only, encrypted with a data-protection key. The browser
///   gets a session cookie, never the credential. Nothing is persisted, so a
///   restart signs everyone out once.
/// - Discarded on sign-out and on expiry.
/// </summary>
public sealed class SessionCredentialStore
{
    private readonly IDataProtector _protector;
    private readonly ConcurrentDictionary<string, (byte[] Data, DateTimeOffset Expires)> _store = new();

    public SessionCredentialStore(IDataProtectionProvider dp)
        => _protector = dp.CreateProtector("HybridAd.SessionCredential.v1");

    // The cross-domain username is optional. Stored in the same protected blob.
    public void Put(string sessionId, string username, string password, TimeSpan lifetime, string? crossDomainUsername = null)
        => _store[sessionId] = (_protector.Protect(Encoding.UTF8.GetBytes(username + "\n" + password + "\n" + crossDomainUsername)), DateTimeOffset.UtcNow + lifetime);

    // (username, password, crossDomainUsername-or-null)
    public (string Username, string Password, string? CrossDomainUsername)? Get(string? sessionId)
    {
        if (sessionId is null || !_store.TryGetValue(sessionId, out var e)) return null;
        // An expired entry is removed on read, so the caller sees the same null as for an unknown
        // session.
        if (e.Expires < DateTimeOffset.UtcNow) { _store.TryRemove(sessionId, out _); return null; }
        // Unprotect throws if the data-protection key ring can no longer decrypt the blob.
        var plain = Encoding.UTF8.GetString(_protector.Unprotect(e.Data));
        var parts = plain.Split('\n', 3);
        // An empty third field is read back as null, matching a Put without a cross-domain name.
        return (parts[0], parts[1], parts.Length > 2 && parts[2].Length > 0 ? parts[2] : null);
    }

    public void Remove(string? sessionId)
    {
        if (sessionId is not null) _store.TryRemove(sessionId, out _);
    }

    // Entries already expire on read; this also reclaims ones that are never
    // read again.
    public void Sweep()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var kv in _store)
            if (kv.Value.Expires < now) _store.TryRemove(kv.Key, out _);
    }
}
