using System.Collections.Concurrent;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace HybridAd.Web.Auth;

/// <summary>
/// A server-identified live sign-in, as shown on the account page's "Active sessions"
/// list. Carries no directory password — `sid` is a random id stamped on the cookie at
/// sign-in; see <see cref="SessionRegistry"/> for the revocation model.
/// </summary>
/// <remarks>
/// <para>
/// Mutable by design: <see cref="SessionRegistry.Touch"/> updates <see cref="LastSeen"/>
/// and <see cref="Ip"/> in place rather than swapping the entry, so a session keeps a
/// stable identity in the list while it's used. Both mutations are plain assignments on
/// one object the dictionary already points at, and last-writer-wins is exactly right for
/// a "last seen" display.
/// </para>
/// </remarks>
public sealed class SessionInfo
{
    public SessionInfo(string sid, string user, string method,
        DateTimeOffset signedIn, DateTimeOffset expires, string ip)
    {
        Sid = sid;
        User = user;
        Method = method;
        SignedIn = signedIn;
        Expires = expires;
        Ip = ip;
        // LastSeen starts at sign-in time so a session never touched still sorts sensibly in Live.
        LastSeen = signedIn;
    }

    public string Sid { get; }

    /// <summary>Normalized login identifier.</summary>
    public string User { get; }

    /// <summary>e.g. "ad", "local". Not a credential; shown so you can tell the session types apart.</summary>
    public string Method { get; }

    public DateTimeOffset SignedIn { get; }

    /// <summary>
    /// Absolute lifetime, fixed at sign-in, so <see cref="SessionRegistry.Live"/> and
    /// <see cref="SessionRegistry.IsLive"/> give one answer for the same stamped id.
    /// </summary>
    /// <remarks>
    /// Deliberately unchanged by <see cref="SessionRegistry.Touch"/> — this is the hard
    /// cap, not an activity window.
    /// </remarks>
    public DateTimeOffset Expires { get; }

    /// <summary>
    /// Client IP at the last seen request. Mutable metadata — see the class remarks.
    /// </summary>
    public string Ip { get; set; }

    /// <summary>
    /// Last authenticated cookie use; <see cref="SessionRegistry.Live"/> lists the most
    /// recently used sessions first.
    /// </summary>
    public DateTimeOffset LastSeen { get; set; }
}

/// <summary>
/// Server-side record of every cookie this process has authorized, so the web UI can
/// show a user their own "Active sessions" list and let them sign one out instantly.
/// </summary>
/// <remarks>
/// <para>
/// There's no janitor task — an expired session stays listed until something calls
/// <see cref="Live"/>, which both reads and prunes. <see cref="ValidatePrincipal"/>
/// handles revocation: a request with a revoked or unknown `sid` gets its cookie dropped
/// before any handler reads identity.
/// </para>
/// <para>
/// In-memory only: a restart forgets every session, so every cookie issued before it is
/// rejected and the user signs in again.
/// </para>
/// </remarks>
public sealed class SessionRegistry
{
    /// <summary>
    /// Ordinal comparison keeps sid matching exact; ids differing only by case are separate
    /// sessions.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionInfo> _live = new(StringComparer.Ordinal);

    /// <summary>
    /// Records a new session that lives for <paramref name="lifetime"/> from now.
    /// </summary>
    public void Add(string sid, string user, string method, TimeSpan lifetime, string ip)
    {
        var now = DateTimeOffset.UtcNow;
        // Indexer assignment overwrites any existing entry with the same sid instead of throwing,
        // so re-adding an id restarts its lifetime.
        _live[sid] = new SessionInfo(sid, user, method, now, now + lifetime, ip);
    }

    public void Remove(string sid)
    {
        // A null sid is ignored here rather than passed to TryRemove, which would throw on a null
        // key.
        if (sid is not null) _live.TryRemove(sid, out _);
    }

    /// <summary>
    /// Exists + not lapsed from the absolute cap (<see cref="SessionInfo.Expires"/>).
    /// Unknown sid → false, which is what makes revocation and never-signed-in both work
    /// through <see cref="ValidatePrincipal"/>.
    /// </summary>
    public bool IsLive(string? sid) =>
        sid is not null
        && _live.TryGetValue(sid, out var s)
        && s.Expires > DateTimeOffset.UtcNow;

    /// <summary>
    /// Bump a live session's <c>LastSeen</c>, and its <c>Ip</c> when one is given. A
    /// stale/unknown <paramref name="sid"/> is a no-op.
    /// </summary>
    public void Touch(string sid, string? ip)
    {
        // Touch never extends Expires, so frequent use cannot keep a session past its absolute
        // cap; unknown sids are ignored rather than re-added.
        if (sid is not null && _live.TryGetValue(sid, out var info))
        {
            info.LastSeen = DateTimeOffset.UtcNow;
            if (ip is not null) info.Ip = ip;
        }
    }

    /// <summary>
    /// Prunes anything past its <see cref="SessionInfo.Expires"/> first, then returns the
    /// remaining sessions.
    /// </summary>
    public IReadOnlyList<SessionInfo> Live()
    {
        var now = DateTimeOffset.UtcNow;
        // ConcurrentDictionary allows removal during enumeration, so pruning in the same loop is
        // permitted; entries added meanwhile may or may not be seen.
        foreach (var (key, s) in _live)
            if (s.Expires <= now)
                _live.TryRemove(key, out _);
        // Most recently used first reads like a session list ("I was here last").
        return _live.Values.OrderByDescending(s => s.LastSeen).ToList();
    }

    /// <summary>Raw live-session count regardless of method.</summary>
    public int Count => Live().Count;

    /// <summary>
    /// Whether a sign-in method's sessions take one of the server's connection seats.
    /// Every method but "local" counts, unknown ones included.
    /// </summary>
    public static bool CountsTowardSeats(string? method) => method != "local";

    /// <summary>Live sessions occupying seats.</summary>
    public int SeatsInUse => Live().Count(s => CountsTowardSeats(s.Method));

    /// <summary>
    /// Revokes every session for <paramref name="user"/>, optionally sparing one (the
    /// "sign out everywhere else" button spares your own). Returns the revoked sids.
    /// </summary>
    /// <remarks>
    /// Comparison is `OrdinalIgnoreCase` to match how the directory itself treats account
    /// names, which are case-insensitive for lookup.
    /// </remarks>
    public IReadOnlyList<string> RemoveAllFor(string user, string? exceptSid = null)
    {
        // The victim list is materialized before removal so the dictionary is not mutated while
        // this query enumerates it; the returned ids are exactly those removed here.
        var victims = _live.Values
            .Where(s => s.User.Equals(user, StringComparison.OrdinalIgnoreCase) && s.Sid != exceptSid)
            .Select(s => s.Sid)
            .ToList();
        foreach (var sid in victims)
            _live.TryRemove(sid, out _);
        return victims;
    }

    public Task ValidatePrincipal(CookieValidatePrincipalContext c)
    {
        // A missing principal or missing "sid" claim yields null, which IsLive treats as not live,
        // so such cookies are rejected like revoked ones.
        var sid = c.Principal?.FindFirst("sid")?.Value;
        if (!IsLive(sid))
        {
            c.RejectPrincipal();
            // Rejecting the principal only affects this request; signing out also clears the
            // cookie so the browser stops sending a session the registry no longer knows.
            return c.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        }
        return Task.CompletedTask;
    }
}
