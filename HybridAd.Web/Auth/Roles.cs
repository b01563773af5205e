/*
 * Turns a user's directory or token groups into the console's cumulative roles using the
 * configured mappings, checked from Administrator down.
 */
using HybridAd.Web.Settings;

namespace HybridAd.Web.Auth;

public static class Roles
{
    public const string Administrator = "Administrator";
    public const string Operator = "Operator";
    public const string Reader = "Reader";

    // Highest role wins; a member of several groups gets the most permissive.
    public static IReadOnlyList<string> Resolve(AppSettings.RoleMappings map, IEnumerable<string> groups)
    {
        var set = new HashSet<string>(groups, StringComparer.OrdinalIgnoreCase);
        // A group matches a wanted name either exactly or as the leading CN of a distinguished
        // name, ignoring case: "CN=Helpdesk,OU=Groups,..." matches Helpdesk.
        bool InAny(List<string> wanted) => wanted.Any(w =>
            set.Contains(w) || set.Any(g => g.StartsWith("CN=" + w + ",", StringComparison.OrdinalIgnoreCase)));

        if (InAny(map.Administrators)) return [Administrator, Operator, Reader];
        if (InAny(map.Operators))      return [Operator, Reader];
        // A "*" in Readers grants Reader to any account not already matched higher.
        if (InAny(map.Readers) || map.Readers.Contains("*")) return [Reader];
        return [];
    }
}
