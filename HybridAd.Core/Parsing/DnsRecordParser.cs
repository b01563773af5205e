using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HybridAd.Core.Parsing;

/// <summary>Reading and writing the dnsRecord binary form: a 24-byte header followed by the record data.</summary>
public static class DnsRecordParser
{
    // Timestamp field: hours since 1601-01-01 (MS-DNSP DNS_RPC_RECORD_DATA.TimeStamp).
    private static readonly DateTimeOffset Epoch1601 = new(1601, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public sealed record Parsed(string Type, string Data, int Ttl, DateTimeOffset? Timestamp, bool IsTombstone);

    public static Parsed Parse(ReadOnlySpan<byte> r)
    {
        // Too short for the header: a placeholder is returned rather than throwing.
        if (r.Length < 24) return new("?", $"({r.Length} bytes)", 0, null, false);
        ushort dataLen = BinaryPrimitives.ReadUInt16LittleEndian(r);
        ushort type = BinaryPrimitives.ReadUInt16LittleEndian(r[2..]);
        // TTL is big-endian while the other header fields are little-endian.
        int ttl = (int)BinaryPrimitives.ReadUInt32BigEndian(r[12..]);
        uint hours = BinaryPrimitives.ReadUInt32LittleEndian(r[20..]);
        // Zero hours means no timestamp, a static record.
        DateTimeOffset? ts = hours == 0 ? null : Epoch1601.AddHours(hours);
        // The declared data length is clamped to the bytes actually present.
        var d = r.Slice(24, Math.Min(dataLen, r.Length - 24));

        if (type == 0) return new("TOMBSTONE", "", ttl, ts, true);
        (string n, string s) = type switch
        {
            1 => ("A", d.Length >= 4 ? new IPAddress(d[..4]).ToString() : ""),
            28 => ("AAAA", d.Length >= 16 ? new IPAddress(d[..16]).ToString() : ""),
            2 => ("NS", ReadName(d)),
            5 => ("CNAME", ReadName(d)),
            12 => ("PTR", ReadName(d)),
            6 => ("SOA",
                $"[{BinaryPrimitives.ReadUInt32BigEndian(d)}], {ReadName(d[20..], out int used)}, {ReadName(d[20..][used..])}, " +
                $"refresh {BinaryPrimitives.ReadUInt32BigEndian(d[4..])}, retry {BinaryPrimitives.ReadUInt32BigEndian(d[8..])}, " +
                $"expire {BinaryPrimitives.ReadUInt32BigEndian(d[12..])}, min TTL {BinaryPrimitives.ReadUInt32BigEndian(d[16..])}"),
            15 => ("MX", $"[{BinaryPrimitives.ReadUInt16BigEndian(d)}] {ReadName(d[2..])}"),
            33 => ("SRV", $"[{BinaryPrimitives.ReadUInt16BigEndian(d)}][{BinaryPrimitives.ReadUInt16BigEndian(d[2..])}][{BinaryPrimitives.ReadUInt16BigEndian(d[4..])}] {ReadName(d[6..])}"),
            16 => ("TXT", Txt(d)),
            _ => ($"TYPE{type}", Convert.ToHexString(d)),
        };
        return new(n, s, ttl, ts, false);
    }

    private static string ReadName(ReadOnlySpan<byte> d) => ReadName(d, out _);
    /// <summary>
    /// Counted name: a total length byte, a label count, then length-prefixed labels ending in a
    /// zero byte. <paramref name="used"/> reports the bytes the name occupies.
    /// </summary>
    private static string ReadName(ReadOnlySpan<byte> d, out int used)
    {
        used = 0;
        if (d.Length < 2) return "";
        // The first byte counts the label bytes with the closing zero (as AD writes it), the second
        // the labels.
        int h = d[0], count = d[1];
        int p = 2;
        var labels = new List<string>();
        for (int i = 0; i < count && p < d.Length; i++)
        {
            int l = d[p++];
            if (l == 0) break;
            labels.Add(Encoding.ASCII.GetString(d.Slice(p, Math.Min(l, d.Length - p))));
            p += l;
        }
        // The name occupies the two count bytes plus the length the first declares, which lets SOA
        // find its second name.
        used = Math.Min(2 + h, d.Length);
        return labels.Count == 0 ? "." : string.Join('.', labels) + ".";
    }

    /// <summary>Inverse of ReadName: total length, label count, then the length-prefixed labels and a terminating zero.</summary>
    public static byte[] EncodeName(string fqdn)
    {
        var labels = fqdn.TrimEnd('.').Split('.', StringSplitOptions.RemoveEmptyEntries);
        var body = new List<byte>();
        foreach (var lbl in labels) { var b = Encoding.ASCII.GetBytes(lbl); body.Add((byte)b.Length); body.AddRange(b); }
        body.Add(0);
        // The label bytes with the closing zero, as AD counts them: "a.b." gives 1+1+1+1+1 = 5.
        var h = (byte)body.Count;
        var c = (byte)labels.Length;
        return [h, c, .. body];
    }

    /// <summary>Header + data. <paramref name="serial"/> is the record's version.</summary>
    public static byte[] Encode(ushort type, byte[] data, uint ttl = 3600, uint timestampHours = 0, uint serial = 0)
    {
        var r = new byte[24 + data.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(r, (ushort)data.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(2), type);
        // Fixed header bytes written for every record this code produces.
        r[4] = 5;
        r[5] = 0xF0;
        BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(8), serial);
        // Big-endian, matching how Parse reads the TTL.
        BinaryPrimitives.WriteUInt32BigEndian(r.AsSpan(12), ttl);
        BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(20), timestampHours);
        data.CopyTo(r, 24);
        return r;
    }

    /// <summary>The record's own version, read from the header.</summary>
    public static uint Serial(ReadOnlySpan<byte> r) => r.Length >= 12 ? BinaryPrimitives.ReadUInt32LittleEndian(r[8..]) : 0;

    /// <summary>A copy of an SOA blob with the serial changed, in both its places: the header (offset 8) and the data (offset 24).</summary>
    public static byte[] WithSoaSerial(ReadOnlySpan<byte> soa, uint serial)
    {
        var b = soa.ToArray();
        // Needs the 24-byte header and the four serial bytes of the data, and type 6.
        if (b.Length < 28 || BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(2)) != 6) throw new ArgumentException("Not an SOA record");
        // The data copy is big-endian, the header copy little-endian; both must change together.
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(24), serial);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(8), serial);
        return b;
    }

    /// <summary>A type-0 tombstone record carrying the deletion time.</summary>
    public static byte[] Tombstone(DateTimeOffset when)
    {
        var ud = new byte[8];
        // The data is the deletion time as a little-endian file time.
        BinaryPrimitives.WriteInt64LittleEndian(ud, when.ToFileTime());
        return Encode(0, ud, 0, 0, 0);
    }

    private static string Txt(ReadOnlySpan<byte> d)
    {
        var parts = new List<string>();
        int p = 0;
        while (p < d.Length)
        {
            int l = d[p];
            parts.Add('"' + Encoding.UTF8.GetString(d.Slice(p + 1, Math.Min(l, d.Length - p - 1))) + '"');
            // Advances past the length byte and the string; a declared length beyond the end is
            // clamped above and ends the loop.
            p += 1 + l;
        }
        return string.Join(' ', parts);
    }
}
