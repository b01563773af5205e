namespace HybridAd.Web.Services;

using HybridAd.Web.Auth;
using HybridAd.Web.Settings;

/// <summary>
/// Which configured domain each session is currently looking at, held in process memory and keyed
/// on the session id.
/// </summary>
public sealed class SessionDomainStore(SettingsStore settings)
{
    // _current: the directory id each session is looking at.
    // _home: the directory id each session authenticated against.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _current = new();
    /// <summary>
    /// Entries live until Forget is called, and a restart empties both maps, so sessions then
    /// resolve to the first domain.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _home = new();

    /// <summary>Moves a session to a configured domain.</summary>
    public void Set(string sid, string directoryId) => _current[sid] = directoryId;

    /// <summary>
    /// Moves a session to a configured domain AND records it as the session's home domain.
    /// </summary>
    public void SetHome(string sid, string directoryId)
    {
        // Home is written before current; a concurrent reader sees the new home at most one step
        // before the new current.
        _home[sid] = directoryId;
        _current[sid] = directoryId;
    }

    /// <summary>The id of the domain this session authenticated against, if any.</summary>
    public string? Home(string? sid)
        => sid != null && _home.TryGetValue(sid, out var d) ? d : null;

    public void Forget(string? sid)
    {
        if (sid != null)
        {
            _current.TryRemove(sid, out _);
            _home.TryRemove(sid, out _);
        }
    }

    /// <summary>The directory this session is looking at. A session with no entry and an id the
    /// settings no longer list both answer with the first configured domain.</summary>
    public AppSettings.DirectoryTarget? Resolve(string? sid)
    {
        var all = settings.Current.Directories;
        if (all.Count == 0) return null;
        // A removed or renamed id falls back to the first domain instead of failing the request.
        if (sid != null && _current.TryGetValue(sid, out var id))
        {
            var chosen = all.FirstOrDefault(d => d.Id == id);
            if (chosen != null) return chosen;
        }
        return all[0];
    }
}
