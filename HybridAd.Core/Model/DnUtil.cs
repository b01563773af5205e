/*
 * Splits a distinguished name at its first comma not preceded by a backslash: Parent keeps what
 * follows and Rdn keeps the value of the first component.
 */
namespace HybridAd.Core.Model;

public static class DnUtil
{
    public static string Parent(string dn)
    {
        var first = IndexOfUnescapedComma(dn);
        // With no unescaped comma the DN is top-level and its parent is empty.
        return first < 0 ? string.Empty : dn[(first + 1)..].TrimStart();
    }

    public static string Rdn(string dn)
    {
        var first = IndexOfUnescapedComma(dn);
        var head = first < 0 ? dn : dn[..first];
        var eq = head.IndexOf('=');
        // Only "\," is unescaped, so "CN=Smith\, Jo,OU=X" yields "Smith, Jo", while other escapes
        // stay as written.
        return eq < 0 ? head : head[(eq + 1)..].Replace("\\,", ",");
    }

    private static int IndexOfUnescapedComma(string dn)
    {
        for (var i = 0; i < dn.Length; i++)
        {
            if (dn[i] == '\\') { i++; continue; }
            if (dn[i] == ',') return i;
        }
        return -1;
    }
}
