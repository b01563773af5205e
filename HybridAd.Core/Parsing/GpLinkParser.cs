/*
 * Converts between the gPLink attribute string and a list of GpLink models. Format writes the
 * links in Order, packing Disabled into bit 0 and Enforced into bit 1. Parse reads the bracketed
 * entries in string order and numbers them from 1.
 */
using System.Text.RegularExpressions;

namespace HybridAd.Core.Parsing;

/// <summary>The server's gPLink serialisation: [LDAP://{gpo-dn};{options}][…] with options bit0=disabled, bit1=enforced.</summary>
public static partial class GpLinkParser
{
    [GeneratedRegex(@"\[LDAP://([^;\]]+);(\d+)\]", RegexOptions.IgnoreCase)]
    private static partial Regex Entry();
    [GeneratedRegex(@"cn=\{([0-9a-f-]{36})\}", RegexOptions.IgnoreCase)]
    private static partial Regex GuidInDn();

    public static string Format(IEnumerable<Model.GpLink> links)
        => string.Concat(links.OrderBy(l => l.Order)
            .Select(l => $"[LDAP://{l.GpoDn};{(l.Disabled ? 1 : 0) | (l.Enforced ? 2 : 0)}]"));

    public static IReadOnlyList<Model.GpLink> Parse(string? gpLink)
    {
        if (string.IsNullOrWhiteSpace(gpLink)) return [];
        var o = new List<Model.GpLink>();
        int order = 1;
        foreach (Match m in Entry().Matches(gpLink))
        {
            var dn = m.Groups[1].Value; int opts = int.Parse(m.Groups[2].Value);
            var gm = GuidInDn().Match(dn);
            // An entry whose DN has no cn={GUID} is skipped without using up an order number, so
            // the numbers stay consecutive. The constructor takes enforced before disabled, and
            // options 3 sets both.
            if (gm.Success) o.Add(new(Guid.Parse(gm.Groups[1].Value), dn, order++, (opts & 2) != 0, (opts & 1) != 0));
        }
        return o;
    }
}
