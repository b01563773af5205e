using HybridAd.Core.Licensing;
using Microsoft.Extensions.Primitives;

namespace HybridAd.Web.Api;

/// <summary>
/// Truncates object/principal listings to the edition's visibility cap.
/// The header tells the UI to say the listing is capped.
/// </summary>
public static class LicenceCap
{
    /// <summary>Header the UI reads to render the "Limited" notice. Present only while capped.</summary>
    public const string Header = "X-Licence-Truncated";

    public static IReadOnlyList<T> Apply<T>(IEnumerable<T> rows, HttpContext ctx, LicenseState state)
    {
        // Materialises the rows once, so a lazy sequence is never enumerated twice.
        var all = rows as IReadOnlyList<T> ?? rows.ToList();
        if (all.Count <= state.ListCap) return all;

        // Merge with a count already reported earlier in the same response rather than overwriting it.
        var hidden = all.Count - state.ListCap;
        // If a header value is present but not an integer, the earlier count is dropped and
        // overwritten.
        if (ctx.Response.Headers.TryGetValue(Header, out var prior) && int.TryParse(prior, out var n))
            hidden += n;
        // Example: cap 50, 80 rows and a prior 10 give 40.
        ctx.Response.Headers[Header] = hidden.ToString();

        return all.Take(state.ListCap).ToList();
    }
}
