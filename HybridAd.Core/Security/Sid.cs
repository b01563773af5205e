using System.Buffers.Binary;
using System.Text;

namespace HybridAd.Core.Security;

/// <summary>Conversion between the textual and binary forms of a SID.</summary>
public static class Sid
{
    /// <summary>Render the SID at offset 0 of <paramref name="b"/> and report its length.</summary>
    public static string Read(ReadOnlySpan<byte> b, out int length)
    {
        // The revision byte must be 1 and the fixed header is 8 bytes; sub-authorities are not
        // bounds-checked here, so a short span throws from the slice below.
        if (b.Length < 8 || b[0] != 1) throw new FormatException("Not a revision 1 SID.");
        int subAuthorities = b[1];
        // Eight header bytes plus four per sub-authority, e.g. five sub-authorities give 28 bytes.
        length = 8 + 4 * subAuthorities;
        ulong authority = 0;
        // The 48-bit identifier authority is big-endian, unlike the sub-authorities that follow.
        for (int i = 2; i < 8; i++) authority = (authority << 8) | b[i];
        var sb = new StringBuilder($"S-1-{authority}");
        // Sub-authorities are little-endian 32-bit values.
        for (int i = 0; i < subAuthorities; i++) sb.Append('-').Append(BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(8 + 4 * i)));
        return sb.ToString();
    }

    /// <summary>Binary form of a textual SID.</summary>
    public static byte[] ToBytes(string sid)
    {
        var parts = sid.Split('-');
        if (parts.Length < 3 || parts[0] != "S" || parts[1] != "1") throw new FormatException("Not a SID: " + sid);
        // The authority must fit in six bytes; higher bits of a larger value are dropped by the
        // shift below.
        var authority = ulong.Parse(parts[2]);
        var subs = parts.Skip(3).Select(uint.Parse).ToArray();
        var b = new byte[8 + 4 * subs.Length];
        // The count is stored in one byte, so more than 255 sub-authorities would wrap.
        b[0] = 1; b[1] = (byte)subs.Length;
        // Writes the low six bytes of the authority in big-endian order into bytes 2 to 7.
        for (int i = 0; i < 6; i++) b[7 - i] = (byte)(authority >> (8 * i));
        for (int i = 0; i < subs.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(8 + 4 * i), subs[i]);
        return b;
    }
    /// <summary>
    /// Any parse failure, including a null string, counts as invalid.
    /// </summary>
    public static bool IsValid(string s) { try { ToBytes(s); return true; } catch { return false; } }

    /// <summary>Well-known SIDs are written as their SDDL alias; any other SID as it is.</summary>
    public static string ToSddl(string sid) => AdRights.SddlAlias(sid) ?? sid;

    // ── arithmetic on a SID's shape ─────────────────────────

    /// <summary>Everything before the last dash: the part that identifies the domain.</summary>
    /// <remarks>Requires the S-1-5-21- domain form, so a well-known SID is not mistaken for a domain SID — use <see cref="RidOf"/> for the relative part.</remarks>
    public static string? DomainOf(string sid)
        => !sid.StartsWith("S-1-5-21-", StringComparison.Ordinal) ? null : sid[..sid.LastIndexOf('-')] is { Length: > 9 } d ? d : null;

    /// <summary>Last sub-authority, which for a well-known principal is the whole identity.</summary>
    public static uint? RidOf(string sid)
        => IsValid(sid) && uint.TryParse(sid[(sid.LastIndexOf('-') + 1)..], out var r) ? r : null;
}
