/*
 * Tests the DNS record blob codec and parser. Each record type is encoded with a TTL, a serial and
 * an hour-count timestamp, then parsed back into a display form, and that display form re-encodes
 * to the same bytes. Malformed data raises FormatException on encode, while parse reports short,
 * unknown and tombstone blobs without throwing. SOA serial rewriting and the splitting of long TXT
 * data are checked on the raw bytes.
 */
using HybridAd.Core.Parsing;

namespace HybridAd.Tests.Core;

public sealed class DnsRecordTests
{
    /// <summary>
    /// Display forms normalise the input: IPv6 is compressed, names gain a trailing dot, numeric
    /// fields are bracketed and a lowercase type comes back upper-cased.
    /// </summary>
    [Theory]
    [InlineData("A", "192.168.0.10", "192.168.0.10")]
    [InlineData("AAAA", "2001:0db8::0010", "2001:db8::10")]
    [InlineData("NS", "dc01.contoso.com", "dc01.contoso.com.")]
    [InlineData("CNAME", " www.contoso.com. ", "www.contoso.com.")]
    [InlineData("PTR", "host.contoso.com", "host.contoso.com.")]
    [InlineData("MX", "10 mail.contoso.com", "[10] mail.contoso.com.")]
    [InlineData("SRV", "0 100 389 dc01.contoso.com", "[0][100][389] dc01.contoso.com.")]
    [InlineData("SOA", "157 dc01.contoso.com hostmaster.contoso.com 900 600 86400 3600",
        "[157], dc01.contoso.com., hostmaster.contoso.com., refresh 900, retry 600, expire 86400, min TTL 3600")]
    [InlineData("txt", "\"v=spf1 -all\"", "\"v=spf1 -all\"")]
    public void Encode_then_parse_gives_the_display_form_which_encodes_back_to_the_same_bytes(string type, string input, string display)
    {
        var blob = DnsRecordCodec.Encode(type, input, ttl: 600, serial: 7, timestampHours: 3_700_000);
        var parsed = DnsRecordParser.Parse(blob);
        Assert.Equal((type.ToUpperInvariant(), display, 600, false), (parsed.Type, parsed.Data, parsed.Ttl, parsed.IsTombstone));
        // The stored timestamp counts hours from the start of 1601 UTC.
        Assert.Equal(new DateTimeOffset(1601, 1, 1, 0, 0, 0, TimeSpan.Zero).AddHours(3_700_000), parsed.Timestamp);
        Assert.Equal(7u, DnsRecordParser.Serial(blob));
        // The console sends the display form back when a record is edited.
        Assert.Equal(blob, DnsRecordCodec.Encode(type, display, 600, 7, 3_700_000));
    }

    /// <summary>
    /// Covers an address of the wrong family, missing numeric or name fields, and a type the codec
    /// does not encode.
    /// </summary>
    [Theory]
    [InlineData("A", "2001:db8::1")]
    [InlineData("AAAA", "10.0.0.1")]
    [InlineData("NS", "dc01 contoso.com")]
    [InlineData("MX", "mail.contoso.com")]
    [InlineData("SRV", "0 100 dc01.contoso.com")]
    [InlineData("SOA", "1 dc01.contoso.com hostmaster.contoso.com 900 600 86400")]
    [InlineData("HINFO", "x86 linux")]
    public void Encode_refuses_malformed_data_and_unsupported_types(string type, string data)
        => Assert.Throws<FormatException>(() => DnsRecordCodec.Encode(type, data, 0, 0));

    [Fact]
    public void Txt_longer_than_255_bytes_is_stored_as_several_strings()
    {
        var data = DnsRecordCodec.EncodeData(16, new string('a', 600));
        Assert.Equal(603, data.Length);
        // Each chunk has a length byte before it: 255 at offset 0, 255 at 256 and 90 at 512. That
        // is why 600 characters take 603 bytes.
        Assert.Equal([255, 255, 90], new[] { data[0], data[256], data[512] });
        var shown = DnsRecordParser.Parse(DnsRecordParser.Encode(16, data)).Data;
        Assert.Equal($"\"{new string('a', 255)}\" \"{new string('a', 255)}\" \"{new string('a', 90)}\"", shown);
    }

    [Fact]
    public void Parse_reports_short_unknown_and_tombstone_records_without_throwing()
    {
        // A 10-byte blob is too short to hold a record, so it parses to type "?" plus its length
        // instead of throwing.
        Assert.Equal(("?", "(10 bytes)"), (DnsRecordParser.Parse(new byte[10]).Type, DnsRecordParser.Parse(new byte[10]).Data));
        // Type 99 has no name, so it shows as TYPE99 with its data in hex.
        var unknown = DnsRecordParser.Parse(DnsRecordParser.Encode(99, [0xAB, 0xCD]));
        Assert.Equal(("TYPE99", "ABCD"), (unknown.Type, unknown.Data));
        Assert.True(DnsRecordParser.Parse(DnsRecordParser.Tombstone(DateTimeOffset.UtcNow)).IsTombstone);
    }

    [Fact]
    public void Soa_serial_is_changed_in_header_and_data_and_only_on_an_soa()
    {
        var soa = DnsRecordCodec.Encode("SOA", "1 dc01.contoso.com hostmaster.contoso.com 900 600 86400 3600", 3600, 1);
        var bumped = DnsRecordParser.WithSoaSerial(soa, 2);
        Assert.Equal(2u, DnsRecordParser.Serial(bumped));
        Assert.StartsWith("[2],", DnsRecordParser.Parse(bumped).Data);
        // A non-SOA record is refused with ArgumentException rather than FormatException.
        Assert.Throws<ArgumentException>(() => DnsRecordParser.WithSoaSerial(DnsRecordCodec.Encode("A", "10.0.0.1", 0, 0), 2));
    }
}
