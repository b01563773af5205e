/*
 * Turns a record type name and the text a user typed into a complete dnsRecord blob. Encode looks
 * up the numeric type, and EncodeData hands the trimmed text to a per-type encoder. Each encoder
 * validates the text and builds the data section, with integers written big-endian and names in
 * the counted form from DnsRecordParser.EncodeName. DnsRecordParser.Encode then adds the 24-byte
 * header carrying TTL, timestamp and serial. Normalise encodes the text and parses it back, so
 * accepted input is shown in the parser's display form. Input that is not accepted raises
 * FormatException with a message for the user.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace HybridAd.Core.Parsing;

/// <summary>
/// Encoding of typed DNS record data (A/AAAA/CNAME/NS/PTR/MX/SOA/SRV/TXT) into the dnsRecord
/// binary form, validating the text the user entered.
/// </summary>
public static class DnsRecordCodec
{
    /// <summary>
    /// The lookup ignores case, so "mx" and "MX" both map to 15; these are the codes the parser
    /// switches on.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ushort> TypeCodes = new Dictionary<string, ushort>(StringComparer.OrdinalIgnoreCase)
    { ["A"] = 1, ["NS"] = 2, ["CNAME"] = 5, ["SOA"] = 6, ["PTR"] = 12, ["MX"] = 15, ["TXT"] = 16, ["AAAA"] = 28, ["SRV"] = 33 };
    public static bool IsSupported(string type) => TypeCodes.ContainsKey(type);

    /// <summary>
    /// The parameter order differs from DnsRecordParser.Encode, which takes timestampHours before
    /// serial, so the call below swaps them into place.
    /// </summary>
    public static byte[] Encode(string type, string data, uint ttl, uint serial, uint timestampHours = 0)
    {
        if (!TypeCodes.TryGetValue(type, out var code)) throw new FormatException($"Record type {type} is not supported.");
        var d = EncodeData(code, data.Trim());
        return DnsRecordParser.Encode(code, d, ttl, timestampHours, serial);
    }
    /// <summary>Canonical display form of the data, as the parser renders it.</summary>
    public static string Normalise(string type, string data) => DnsRecordParser.Parse(Encode(type, data, 0, 0, 0)).Data;

    // ── data encoders: the inverse of DnsRecordParser's readers ─────────────────────────────

    public static byte[] EncodeData(ushort code, string data) => code switch
    {
        1 => IPAddress.TryParse(data, out var a) && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? a.GetAddressBytes()
            : throw new FormatException("Enter an IPv4 address such as 192.168.0.10."),
        28 => IPAddress.TryParse(data, out var a) && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? a.GetAddressBytes()
            : throw new FormatException("Enter an IPv6 address such as 2001:db8::10."),
        2 or 5 or 12 => DnsRecordParser.EncodeName(RequireName(data, "a fully qualified host name")),
        15 => Mx(data),
        33 => Srv(data),
        6 => Soa(data),
        16 => Txt(data),
        _ => throw new FormatException("That record type cannot be edited from the console."),
    };

    /// <summary>
    /// Rejects only empty text, spaces and slashes; every other character, and a name with or
    /// without a trailing dot, is passed on to EncodeName.
    /// </summary>
    private static string RequireName(string s, string what)
    {
        s = s.Trim();
        if (s.Length == 0 || s.Contains(' ') || s.Contains('/')) throw new FormatException($"Enter {what}.");
        return s;
    }
    private static byte[] Mx(string data)
    {
        // Splits into at most two parts, so a host containing another space reaches RequireName
        // whole and is rejected rather than cut. The preference may be bracketed as the parser
        // shows it: "[10] mail.example.com" gives 10.
        var p = data.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length != 2 || !ushort.TryParse(p[0].Trim('[', ']'), out var pref))
            throw new FormatException("Enter MX data as \"preference host\", for example \"10 mail.example.com\".");
        // The 2-byte preference comes first, which is why the parser reads the host name from
        // offset 2.
        var head = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(head, pref);
        return [.. head, .. DnsRecordParser.EncodeName(RequireName(p[1], "the mail server host name"))];
    }
    private static byte[] Srv(string data)
    {
        // Turning brackets into spaces lets both "0 100 389 dc01" and the displayed "[0][100][389]
        // dc01" split into exactly four tokens.
        var p = data.Replace("[", " ").Replace("]", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length != 4 || !ushort.TryParse(p[0], out var pri) || !ushort.TryParse(p[1], out var wei) || !ushort.TryParse(p[2], out var port))
            throw new FormatException("Enter SRV data as \"priority weight port target\", for example \"0 100 389 dc01.example.com\".");
        // Priority, weight and port sit at offsets 0, 2 and 4, and the target name starts at
        // offset 6.
        var head = new byte[6];
        BinaryPrimitives.WriteUInt16BigEndian(head, pri);
        BinaryPrimitives.WriteUInt16BigEndian(head.AsSpan(2), wei);
        BinaryPrimitives.WriteUInt16BigEndian(head.AsSpan(4), port);
        return [.. head, .. DnsRecordParser.EncodeName(RequireName(p[3], "the target host name"))];
    }
    private static byte[] Soa(string data)
    {
        // The brackets, commas and field labels of the display form are layout; real names do not contain them.
        var flat = data.Replace("[", " ").Replace("]", " ").Replace(",", " ");
        // The \b anchors strip labels only as whole words. For example, "[5], ns1.x., admin.x.,
        // refresh 900, retry 600, expire 86400, min TTL 3600" reduces to seven tokens.
        foreach (var w in new[] { "refresh", "retry", "expire", "min", "TTL" }) flat = Regex.Replace(flat, $@"\b{w}\b", " ", RegexOptions.IgnoreCase);
        var p = flat.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The tokens follow the display order: serial, primary server, responsible person, then
        // refresh, retry, expire and minimum.
        if (p.Length != 7 || !uint.TryParse(p[0], out var serial) || !uint.TryParse(p[3], out var refresh) || !uint.TryParse(p[4], out var retry)
            || !uint.TryParse(p[5], out var expire) || !uint.TryParse(p[6], out var min))
            throw new FormatException("Enter SOA data as \"serial primary-server responsible-person refresh retry expire minimum-TTL\".");
        // Five 4-byte fields make a fixed 20-byte part, so both names start at offset 20, where
        // the parser looks for them.
        var head = new byte[20];
        BinaryPrimitives.WriteUInt32BigEndian(head, serial);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(4), refresh);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(8), retry);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(12), expire);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(16), min);
        // The primary server comes before the responsible person; the parser finds the second name
        // from the length the first one declares.
        return [.. head,
                .. DnsRecordParser.EncodeName(RequireName(p[1], "the primary server")), .. DnsRecordParser.EncodeName(RequireName(p[2], "the responsible person"))];
    }
    private static byte[] Txt(string data)
    {
        // The console shows TXT values "quoted"; stripping the quotes is the inverse, and a value
        // typed without them is taken as it is. Stored as UTF-8 in chunks of at most 255 bytes.
        var s = data.Length >= 2 && data[0] == '"' && data[^1] == '"' ? data[1..^1] : data;
        var utf8 = Encoding.UTF8.GetBytes(s);
        var o = new List<byte>();
        // A 600-byte value becomes chunks of 255, 255 and 90 bytes, each preceded by its length
        // byte, for 603 bytes in total.
        for (int i = 0; i < utf8.Length; i += 255)
        {
            var n = Math.Min(255, utf8.Length - i);
            o.Add((byte)n);
            o.AddRange(utf8.AsSpan(i, n).ToArray());
        }
        // Empty text still produces one zero-length string, so the data section is a single 0 byte
        // and never empty.
        if (o.Count == 0) o.Add(0);
        return [.. o];
    }
}
