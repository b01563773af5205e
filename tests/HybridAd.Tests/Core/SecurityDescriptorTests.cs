/*
 * Checks how security descriptors are handled as bytes and as SDDL. ACEs and whole descriptors are
 * parsed from hex and written back byte for byte. A DACL is reordered into canonical order, and a
 * built descriptor is rendered as SDDL with aliases. SIDs are converted between text and binary,
 * and checked for validity. The hex constants are joined into ACE and descriptor images, so one
 * SID or GUID blob is reused across cases.
 */
using HybridAd.Core.Security;

namespace HybridAd.Tests.Core;

public sealed class SecurityDescriptorTests
{
    /// <summary>
    /// Binary SIDs as hex, reused as ACE trustees and as the owner inside the images below.
    /// </summary>
    private const string Ba = "01020000000000052000000020020000";          // S-1-5-32-544
    private const string Ps = "01010000000000050A000000";                  // S-1-5-10
    private const string Wd = "010100000000000100000000";                  // S-1-1-0
    /// <summary>
    /// GUIDs in the byte order they have inside object ACEs. The expected SDDL carries the text
    /// form given in each comment.
    /// </summary>
    private const string ResetPassword = "70CC23C1025E203309BD2A7A1855ECF8"; // 00299570-246d-11d0-a768-00aa006e0529
    private const string UserClass = "BA7A96BFE60DD011A28500AA003049E2";     // bf967aba-0de6-11d0-a285-00aa003049e2

    /// <summary>
    /// Each row is an ACE image and the SDDL expected for it. The last row's type is not modelled,
    /// so it must still round-trip but renders as a lone question mark.
    /// </summary>
    [Theory]
    [InlineData("00121800" + "FF010F00" + Ba, "A;CIID;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA")]
    [InlineData("05002800" + "00010000" + "01000000" + ResetPassword + Ps, "OA;;CR;00299570-246d-11d0-a768-00aa006e0529;;PS")]
    [InlineData("06022800" + "30000000" + "02000000" + UserClass + Ps, "OD;CI;RPWP;;bf967aba-0de6-11d0-a285-00aa003049e2;PS")]
    [InlineData("051A3C00" + "00010000" + "03000000" + ResetPassword + UserClass + Ba,
        "OA;CIIOID;CR;00299570-246d-11d0-a768-00aa006e0529;bf967aba-0de6-11d0-a285-00aa003049e2;BA")]
    [InlineData("11001400" + "01000000" + "010100000000001000300000", "?")] // a mandatory label: not modelled, kept raw
    public void Ace_parse_then_to_bytes_gives_the_same_bytes(string hex, string sddl)
    {
        var bytes = Convert.FromHexString(hex);
        var ace = Ace.Parse(bytes);
        // Byte equality proves that parsing loses and normalises nothing, even for the unmodelled
        // type.
        Assert.Equal(bytes, ace.ToBytes());
        Assert.Equal(sddl, ace.ToSddl());
    }

    [Fact]
    public void Descriptor_parse_then_to_bytes_gives_the_same_bytes()
    {
        const string group = "01050000000000051500000001000000020000000300000001020000"; // S-1-5-21-1-2-3-513
        const string sacl = "02001C00" + "01000000" + "02C01400" + "00000100" + Wd;
        const string dacl = "04007000" + "03000000" + "00121800" + "FF010F00" + Ba
            + "051A3C00" + "00010000" + "03000000" + ResetPassword + UserClass + Ba
            + "09001400" + "01000000" + Wd;
        // Self-relative, protected, auto-inherited, DACL and SACL present; owner at 20, group at 36,
        // SACL at 64, DACL at 92.
        var bytes = Convert.FromHexString("01001494" + "14000000" + "24000000" + "40000000" + "5C000000" + Ba + group + sacl + dacl);
        // The header offsets match the joined lengths: a 20-byte header, then the 16-byte owner
        // (20 to 36), then the 28-byte group (36 to 64), then the 28-byte SACL (64 to 92).
        var sd = SecurityDescriptor.Parse(bytes);
        // The SACL stays raw bytes, so its length is the 56 hex digits of sacl, which is 28 bytes.
        // The DACL is parsed into its three ACEs.
        Assert.Equal(("S-1-5-32-544", "S-1-5-21-1-2-3-513", 28, 3, true), (sd.Owner, sd.Group, sd.SaclRaw!.Length, sd.Dacl!.Count, sd.IsProtected));
        Assert.Equal(bytes, sd.ToBytes());

        // DACL present at offset zero is a null DACL (everyone has access): it must not come back
        // as an empty DACL, which would deny everyone.
        var nullDacl = SecurityDescriptor.Parse(Convert.FromHexString("01000480" + "14000000" + "00000000" + "00000000" + "00000000" + Ba));
        // The null DACL is checked after a full ToBytes and Parse round trip, so both the writer
        // and the reader must keep it null.
        Assert.Null(SecurityDescriptor.Parse(nullDacl.ToBytes()).Dacl);
    }

    [Fact]
    public void Canonicalize_puts_explicit_deny_then_explicit_allow_then_inherited_in_their_own_order()
    {
        // All entries share one mask, so their order depends only on type and inheritance.
        static Ace A(byte type, byte flags, string sid) => new() { Type = type, Flags = flags, Mask = AdRights.ReadProp, Sid = sid };
        var sd = new SecurityDescriptor
        {
            Dacl = [A(Ace.AccessAllowed, Ace.Inherited, "S-1-1-0"), A(Ace.AccessAllowed, 0, "S-1-5-11"), A(Ace.AccessDenied, Ace.Inherited, "S-1-5-7"),
                    A(Ace.AccessDeniedObject, 0, "S-1-5-10"), A(Ace.AccessAllowedObject, 0, "S-1-5-18"), A(Ace.AccessDenied, 0, "S-1-5-32-545")],
        };
        // Explicit denies come first in input order (S-1-5-10, then S-1-5-32-545), then explicit
        // allows (S-1-5-11, S-1-5-18), then inherited entries in input order, even though the
        // inherited deny follows an inherited allow.
        sd.Canonicalize();
        Assert.Equal(["S-1-5-10", "S-1-5-32-545", "S-1-5-11", "S-1-5-18", "S-1-1-0", "S-1-5-7"], sd.Dacl!.Select(a => a.Sid));
    }

    [Fact]
    public void Sddl_renders_owner_group_dacl_flags_and_aces_with_aliases()
    {
        var sd = new SecurityDescriptor
        {
            Owner = "S-1-5-21-1-2-3-512",
            Group = "S-1-5-21-1-2-3-1105",
            Control = SecurityDescriptor.DaclProtected | SecurityDescriptor.DaclAutoInheritReq | SecurityDescriptor.DaclAutoInherited,
            Dacl =
            [
                new() { Type = Ace.AccessDenied, Flags = 0x1F, Mask = AdRights.StandardRead, Sid = "S-1-1-0" },
                new() { Type = Ace.AccessAllowed, Mask = 0x200, Sid = "S-1-5-21-1-2-3-1105" },
                new() { Type = Ace.AccessAllowedObject, Mask = AdRights.WriteProp, InheritedObjectType = new("bf967aba-0de6-11d0-a285-00aa003049e2"), Sid = "S-1-5-21-1-2-3-512" },
            ],
        };
        // Flags 0x1F become OICINPIOID. Mask 0x200 has no letter code, so it stays hex. The RID
        // 512 SID becomes DA while the 1105 SID stays numeric, and the three control bits give
        // PARAI.
        Assert.Equal("O:DAG:S-1-5-21-1-2-3-1105D:PARAI(D;OICINPIOID;LCRPLORC;;;WD)(A;;0x00000200;;;S-1-5-21-1-2-3-1105)"
            + "(OA;;WP;;bf967aba-0de6-11d0-a285-00aa003049e2;DA)", sd.ToSddl());
    }

    [Theory]
    [InlineData("S-1-5-32-544", Ba)]
    [InlineData("S-1-5-21-1004336348-1177238915-682003330-512", "010500000000000515000000DCF4DC3B833D2B46828BA62800020000")]
    [InlineData("S-1-16-12288", "010100000000001000300000")]
    public void Sid_text_and_binary_convert_both_ways(string text, string hex)
    {
        var bytes = Convert.FromHexString(hex);
        // Text to bytes is checked here; bytes to text, with the consumed length, is checked
        // below.
        Assert.Equal(bytes, Sid.ToBytes(text));
        // Trailing bytes belong to whatever follows the SID and are not read.
        Assert.Equal(text, Sid.Read([.. bytes, 0xFF, 0xFF], out var length));
        Assert.Equal(bytes.Length, length);
    }

    [Fact]
    public void Malformed_sids_are_refused_and_domain_parts_need_the_domain_form()
    {
        Assert.All(["S-1", "X-1-5-32", "S-2-5-32", "S-1-5-x"], text => Assert.False(Sid.IsValid(text)));
        // These are the bytes of Ba with the first byte changed from 01 to 02. Read refuses them
        // with FormatException, as the S-2 text form is refused above.
        Assert.Throws<FormatException>(() => Sid.Read(Convert.FromHexString("02020000000000052000000020020000"), out _));
        Assert.Equal(("S-1-5-21-1-2-3", 1105u), (Sid.DomainOf("S-1-5-21-1-2-3-1105"), Sid.RidOf("S-1-5-21-1-2-3-1105")));
        // DomainOf gives null for a SID outside the S-1-5-21 form, while RidOf still takes the
        // last part.
        Assert.Equal((null, 544u), (Sid.DomainOf("S-1-5-32-544"), Sid.RidOf("S-1-5-32-544")));
    }
}
