/*
 * Reads and writes self-relative security descriptors and their ACEs. Parse reads the 20-byte
 * header, decodes owner and group through Sid, keeps the SACL as raw bytes, and hands the DACL to
 * ParseAcl, which slices it into Ace.Parse calls. ToBytes and EncodeAcl reverse this through
 * Ace.ToBytes. Parse stores the control word as read, IsProtected and ToSddl read it, and ToBytes
 * recomputes the self-relative, DACL-present and SACL-present bits from which parts exist.
 * Canonicalize reorders the DACL ahead of writing or display.
 */
using System.Buffers.Binary;

namespace HybridAd.Core.Security;

/// <summary>
/// Self-relative security descriptor: raw owner/group SID bytes plus a parsed
/// DACL. Offsets from the header are kept verbatim so we can round-trip.
/// </summary>
public sealed class SecurityDescriptor
{
    public const ushort DaclPresent = 0x0004;
    public const ushort SaclPresent = 0x0010;
    public const ushort DaclAutoInheritReq = 0x0100;
    public const ushort DaclAutoInherited = 0x0400;
    public const ushort DaclProtected = 0x1000;
    public const ushort SelfRelative = 0x8000;

    /// <summary>
    /// ToBytes overrides the SelfRelative, DaclPresent and SaclPresent bits on output, so setting
    /// them here has no effect on the bytes written.
    /// </summary>
    public ushort Control { get; set; }
    public string? Owner { get; set; }
    public string? Group { get; set; }
    public List<Ace>? Dacl { get; set; }

    /// <summary>Raw SACL bytes if present; opaque to us, but needed to round-trip.</summary>
    public byte[]? SaclRaw { get; set; }

    /// <summary>
    /// Only the protected bit changes: setting true on 0x8004 gives 0x9004, and clearing it again
    /// restores 0x8004.
    /// </summary>
    public bool IsProtected
    {
        get => (Control & DaclProtected) != 0;
        set => Control = (ushort)(value ? (Control | DaclProtected) : (Control & ~DaclProtected));
    }

    public static SecurityDescriptor Parse(ReadOnlySpan<byte> b)
    {
        // The header holds the revision at byte 0, the control word at 2 and four 32-bit offsets
        // at 4, 8, 12 and 16. Only revision 1 is accepted.
        if (b.Length < 20 || b[0] != 1)
            throw new FormatException("Not a revision 1 security descriptor.");

        var sd = new SecurityDescriptor { Control = BinaryPrimitives.ReadUInt16LittleEndian(b[2..]) };

        // Offsets count from the start of the descriptor; zero means the part is absent.
        var offOwner = (int)BinaryPrimitives.ReadUInt32LittleEndian(b[4..]);
        var offGroup = (int)BinaryPrimitives.ReadUInt32LittleEndian(b[8..]);
        var offSacl = (int)BinaryPrimitives.ReadUInt32LittleEndian(b[12..]);
        var offDacl = (int)BinaryPrimitives.ReadUInt32LittleEndian(b[16..]);

        if (offOwner > 0) sd.Owner = Sid.Read(b[offOwner..], out _);
        if (offGroup > 0) sd.Group = Sid.Read(b[offGroup..], out _);
        if (offSacl > 0 && (sd.Control & SaclPresent) != 0)
        {
            // The SACL size comes from its own ACL header at bytes 2 and 3, so the copy spans the
            // whole SACL, header included.
            var len = BinaryPrimitives.ReadUInt16LittleEndian(b[(offSacl + 2)..]);
            sd.SaclRaw = b.Slice(offSacl, len).ToArray();
        }
        // A DACL-present flag with a zero offset is a null DACL, which grants everyone access, so
        // it stays null like no DACL at all, which means the same; an empty list would deny all.
        if (offDacl > 0 && (sd.Control & DaclPresent) != 0)
            sd.Dacl = ParseAcl(b[offDacl..]);
        else if ((sd.Control & DaclPresent) != 0)
            sd.Dacl = null; // present-but-null is a null DACL

        return sd;
    }

    /// <summary>
    /// The ACL header holds the ACE count at byte 4, and ACEs start at byte 8. Each ACE's size at
    /// its offset 2 moves pos forward. With two ACEs of 20 and 36 bytes, they are read at 8 and 28,
    /// and pos ends at 64.
    /// </summary>
    private static List<Ace> ParseAcl(ReadOnlySpan<byte> a)
    {
        var count = BinaryPrimitives.ReadUInt16LittleEndian(a[4..]);
        var aces = new List<Ace>(count);
        var pos = 8;
        for (var i = 0; i < count; i++)
        {
            var size = BinaryPrimitives.ReadUInt16LittleEndian(a[(pos + 2)..]);
            aces.Add(Ace.Parse(a.Slice(pos, size)));
            pos += size;
        }
        return aces;
    }

    /// <summary>
    /// Serialize to self-relative form:
    /// 20-byte header, then owner, group, SACL (raw) and DACL in that order.
    /// </summary>
    public byte[] ToBytes()
    {
        // Absent parts become empty arrays, so Put skips them and their header offsets stay zero.
        var owner = Owner is null ? [] : Sid.ToBytes(Owner);
        var group = Group is null ? [] : Sid.ToBytes(Group);
        var dacl = Dacl is null ? [] : EncodeAcl(Dacl);
        var sacl = SaclRaw ?? [];

        var c = (ushort)(Control | SelfRelative);
        c = (ushort)(Dacl is null ? c & ~DaclPresent : c | DaclPresent);
        c = (ushort)(SaclRaw is null ? c & ~SaclPresent : c | SaclPresent);

        var buf = new byte[20 + owner.Length + group.Length + sacl.Length + dacl.Length];
        buf[0] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(2), c);
        var pos = 20;
        // Put copies a non-empty part at the running position and stores that position in the
        // given header field. With a 28-byte owner, a 28-byte group, no SACL and a DACL, the owner
        // lands at 20, the group at 48 and the DACL at 76.
        int Put(byte[] part, int offsetField)
        {
            if (part.Length == 0) return 0;
            part.CopyTo(buf, pos);
            BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(offsetField), pos);
            var start = pos;
            pos += part.Length;
            return start;
        }
        Put(owner, 4);
        Put(group, 8);
        Put(sacl, 12);
        Put(dacl, 16);
        return buf;
    }

    private static byte[] EncodeAcl(List<Ace> aces)
    {
        // The ACL size is 8 header bytes plus the encoded ACEs, written at byte 2 with the count
        // at byte 4, both as 16-bit values.
        var blobs = aces.Select(a => a.ToBytes()).ToList();
        var size = 8 + blobs.Sum(b => b.Length);
        var buf = new byte[size];
        // Revision 4 lets object ACEs coexist with legacy ACEs safely.
        buf[0] = (byte)(aces.Any(a => a.IsObjectAce) ? 4 : 2);
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(2), (ushort)size);
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(4), (ushort)aces.Count);
        var pos = 8;
        foreach (var b in blobs) { b.CopyTo(buf, pos); pos += b.Length; }
        return buf;
    }

    /// <summary>
    /// Apply Windows' canonical ordering: explicit denied ACEs first, then
    /// explicit allowed, then inherited. Within each band the original
    /// relative order is preserved.
    /// </summary>
    public void Canonicalize()
    {
        if (Dacl is null) return;
        // Inherited deny and allow ACEs share one band and are not reordered among themselves.
        // Dacl is replaced with a new list, so references to the old list do not see the new
        // order.
        var denied = Dacl.Where(a => !a.IsInherited && a.IsDeny).ToList();
        var allowed = Dacl.Where(a => !a.IsInherited && !a.IsDeny).ToList();
        var inherited = Dacl.Where(a => a.IsInherited).ToList();
        Dacl = [.. denied, .. allowed, .. inherited];
    }

    /// <summary>Render the canonical SDDL string for the security display.</summary>
    public string ToSddl()
    {
        var sb = new System.Text.StringBuilder();
        // Parts are concatenated with no separators, and the SACL is not rendered. A protected,
        // auto-inherited DACL gives "D:PAI" followed by each ACE in parentheses.
        if (Owner is not null) sb.Append("O:").Append(Sid.ToSddl(Owner));
        if (Group is not null) sb.Append("G:").Append(Sid.ToSddl(Group));
        if (Dacl is not null)
        {
            sb.Append("D:");
            if ((Control & DaclProtected) != 0) sb.Append('P');
            if ((Control & DaclAutoInheritReq) != 0) sb.Append("AR");
            if ((Control & DaclAutoInherited) != 0) sb.Append("AI");
            foreach (var ace in Dacl)
                sb.Append('(').Append(ace.ToSddl()).Append(')');
        }
        return sb.ToString();
    }
}

/// <summary>
/// One access control entry. The four modelled types fill the typed properties, and any other type
/// keeps its bytes in Raw.
/// </summary>
public sealed class Ace
{
    public const byte AccessAllowed = 0x00;
    public const byte AccessDenied = 0x01;
    public const byte AccessAllowedObject = 0x05;
    public const byte AccessDeniedObject = 0x06;

    /// <summary>
    /// Inheritance bits stored in the ACE header's flags byte at offset 1.
    /// </summary>
    public const byte ObjectInherit = 0x01;
    public const byte ContainerInherit = 0x02;
    public const byte NoPropagate = 0x04;
    public const byte InheritOnly = 0x08;
    public const byte Inherited = 0x10;

    /// <summary>
    /// Bits of the 32-bit object flags at offset 8 of an object ACE, telling which GUIDs follow.
    /// </summary>
    const uint ObjectTypePresent = 1, InheritedObjectTypePresent = 2;

    public byte Type { get; set; }
    public byte Flags { get; set; }
    public uint Mask { get; set; }
    public string Sid { get; set; } = "";
    public Guid? ObjectType { get; set; }
    public Guid? InheritedObjectType { get; set; }
    public byte[]? Raw { get; set; } // non-null for ACE types we don't model; preserved on write

    public bool IsObjectAce => Type is AccessAllowedObject or AccessDeniedObject;
    public bool IsDeny => Type is AccessDenied or AccessDeniedObject;
    public bool IsInherited => (Flags & Inherited) != 0;
    public bool IsInheritOnly => (Flags & InheritOnly) != 0;

    public static Ace Parse(ReadOnlySpan<byte> b)
    {
        // b is exactly one ACE as sliced by ParseAcl, so an unmodelled type keeps the whole span
        // in Raw.
        var a = new Ace { Type = b[0], Flags = b[1] };
        switch (a.Type)
        {
            case AccessAllowed or AccessDenied:
                a.Mask = BinaryPrimitives.ReadUInt32LittleEndian(b[4..]);
                a.Sid = Core.Security.Sid.Read(b[8..], out _);
                break;
            case AccessAllowedObject or AccessDeniedObject:
                a.Mask = BinaryPrimitives.ReadUInt32LittleEndian(b[4..]);
                var flags = BinaryPrimitives.ReadUInt32LittleEndian(b[8..]);
                // GUIDs start at byte 12 and the SID follows them: with both GUIDs it starts at
                // 44, and with either one alone it starts at 28.
                var pos = 12;
                if ((flags & ObjectTypePresent) != 0) { a.ObjectType = new Guid(b.Slice(pos, 16)); pos += 16; }
                if ((flags & InheritedObjectTypePresent) != 0) { a.InheritedObjectType = new Guid(b.Slice(pos, 16)); pos += 16; }
                a.Sid = Core.Security.Sid.Read(b[pos..], out _);
                break;
            default:
                a.Raw = b.ToArray();
                break;
        }
        return a;
    }

    /// <summary>
    /// Binary form, the inverse of <see cref="Parse"/>: an unmodelled ACE is written back
    /// verbatim, and an object ACE carries the flags for the GUIDs it has.
    /// </summary>
    public byte[] ToBytes()
    {
        // The stored Raw array itself is returned, so edits to Type, Flags or Mask do not reach
        // the output for such an ACE.
        if (Raw is not null) return Raw;
        var sid = Core.Security.Sid.ToBytes(Sid);
        var guids = new[] { ObjectType, InheritedObjectType }.Where(g => g is not null).Select(g => g!.Value).ToList();
        // An object ACE with one GUID and a 28-byte SID gets a 28-byte head and 56 bytes in total,
        // which is the value written to the size field.
        var head = IsObjectAce ? 12 + 16 * guids.Count : 8;
        var buf = new byte[head + sid.Length];
        buf[0] = Type;
        buf[1] = Flags;
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(2), (ushort)buf.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(4), Mask);
        if (IsObjectAce)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(8),
                (ObjectType is null ? 0 : ObjectTypePresent) | (InheritedObjectType is null ? 0 : InheritedObjectTypePresent));
            // GUIDs go out in the order ObjectType then InheritedObjectType, the order Parse reads
            // them, and use the same byte layout as the Guid span constructor.
            for (var i = 0; i < guids.Count; i++) guids[i].TryWriteBytes(buf.AsSpan(12 + 16 * i));
        }
        sid.CopyTo(buf, head);
        return buf;
    }

    /// <summary>SDDL ACE string, e.g. "OA;;WP;bf967aba-…;;S-1-5-21-…".</summary>
    public string ToSddl()
    {
        // An unmodelled ACE renders as "?" because only its raw bytes are kept.
        if (Raw is not null) return "?";
        var sb = new System.Text.StringBuilder();
        // An ACE of a plain type that carries a GUID is still written as an object ACE, "OA" or
        // "OD".
        sb.Append(IsObjectAce || ObjectType is not null || InheritedObjectType is not null
            ? (IsDeny ? "OD" : "OA")
            : (IsDeny ? "D" : "A")).Append(';');
        // Flag letters are appended in a fixed order, whatever the bit layout, with no separators.
        foreach (var (f, s) in new[] {
            (ObjectInherit, "OI"), (ContainerInherit, "CI"), (NoPropagate, "NP"),
            (InheritOnly, "IO"), (Inherited, "ID") })
            if ((Flags & f) != 0) sb.Append(s);
        // Empty GUID fields still keep their semicolons, so an ACE without GUIDs renders as
        // "A;CI;RP;;;" followed by the SID.
        sb.Append(';').Append(AdRights.MaskToSddl(Mask)).Append(';');
        if (ObjectType is { } o) sb.Append(o.ToString("D"));
        sb.Append(';');
        if (InheritedObjectType is { } i) sb.Append(i.ToString("D"));
        sb.Append(';').Append(Core.Security.Sid.ToSddl(Sid));
        return sb.ToString();
    }
}
