/*
 * Holds the Active Directory access-mask bits, tables that pair SIDs and domain RIDs with SDDL
 * aliases and display names, and a catalogue of right, class and attribute GUIDs, along with
 * static helpers that read those tables. MaskToSddl renders a mask through the ordered
 * abbreviation table. SddlAlias and WellKnownName look a SID up first among full well-known SIDs
 * and then by the RID that Sid.RidOf returns. ExpandSddlAliases works in the other direction by
 * inverting both alias tables. None of the shown methods writes to the tables, so the helpers keep
 * no state of their own and can be called in any order. BuiltInCatalogue lists rights first, then
 * classes, then attributes, so a GUID found in more than one source appears more than once, with
 * the earlier entry first; this includes the validated-write GUIDs that reappear as attributes.
 */
namespace HybridAd.Core.Security;

/// <summary>
/// Constants and DACL utilities for Active Directory object rights (SDDL /
/// Advapi32 vocabulary).
/// </summary>
public static class AdRights
{
    // ---- ACCESS_MASK constants per the AD access-mask references ----------

    // Directory Service Access Masks (ads_rights_enum)
    public const uint CreateChild = 0x00000001;
    /// <summary>
    /// Bit 1, which MaskToSddl writes as DC. The same two letters are the Domain Computers alias in
    /// DomainRids. ExpandSddlAliases only rewrites a two-letter token that sits after ':' or ';'
    /// and before ')', whitespace or the end of the string, so a rights field such as ';DC;' is
    /// followed by ';' and keeps its meaning as a right.
    /// </summary>
    public const uint DeleteChild = 0x00000002;
    /// <summary>
    /// Bit 2, written LC, and one of the four bits that make up StandardRead.
    /// </summary>
    public const uint ListChildren = 0x00000004;
    /// <summary>
    /// Bit 3, written SW by MaskToSddl and one of the three bits of StandardWrite. In an AD object
    /// ACE this is the bit that the ValidatedWrite GUIDs of BuiltInRights qualify.
    /// </summary>
    public const uint Self = 0x00000008;
    /// <summary>
    /// Bit 4, written RP and part of StandardRead. In object ACEs it is qualified by a PropertySet
    /// GUID from BuiltInRights or by an attribute GUID from BuiltInAttributes.
    /// </summary>
    public const uint ReadProp = 0x00000010;
    /// <summary>
    /// Bit 5, written WP and part of StandardWrite. It is qualified by property-set or attribute
    /// GUIDs in the same way as ReadProp.
    /// </summary>
    public const uint WriteProp = 0x00000020;
    /// <summary>
    /// Bit 6, written DT; it is not part of either StandardRead or StandardWrite, only FullControl.
    /// </summary>
    public const uint DeleteTree = 0x00000040;
    /// <summary>
    /// Bit 7, written LO and part of StandardRead.
    /// </summary>
    public const uint ListObject = 0x00000080;
    /// <summary>
    /// Bit 8, written CR, the highest of the nine directory-service bits, so together those bits
    /// form 0x1FF, the low part of FullControl. In object ACEs this is the bit that the
    /// ExtendedRight GUIDs of BuiltInRights qualify.
    /// </summary>
    public const uint ControlAccess = 0x00000100;

    // Standard access masks (ntseapi.h)
    public const uint Delete = 0x00010000;
    /// <summary>
    /// Bit 17, written RC, and the one bit shared by StandardRead and StandardWrite. RC is also the
    /// RESTRICTED alias in WellKnown. As with DeleteChild, the alias expansion only touches a
    /// trustee-shaped token, so ';RC;' in a rights field stays a right.
    /// </summary>
    public const uint ReadControl = 0x00020000;
    /// <summary>
    /// Bit 18, written WD, the same letters as the Everyone alias in WellKnown. ExpandSddlAliases
    /// tells the two apart only by position: '(A;;WD;;;AU)' keeps WD as a right because it is
    /// followed by ';'.
    /// </summary>
    public const uint WriteDac = 0x00040000;
    /// <summary>
    /// Bit 19, written WO. With Delete, ReadControl and WriteDac it forms 0xF0000, the high part of
    /// FullControl: 0x10000 + 0x20000 + 0x40000 + 0x80000.
    /// </summary>
    public const uint WriteOwner = 0x00080000;

    // Generic masks
    public const uint GenericAll = 0x10000000;
    /// <summary>
    /// The generic bits take the top four bits, 28 to 31, and SddlRights knows all four, so masks
    /// using them still convert to letters. For example, GenericRead | GenericWrite gives 'GWGR',
    /// because the table lists GW before GR.
    /// </summary>
    public const uint GenericExecute = 0x20000000;
    /// <summary>
    /// Bit 30, written GW by MaskToSddl.
    /// </summary>
    public const uint GenericWrite = 0x40000000;
    /// <summary>
    /// Bit 31, the top bit of a uint and written GR. This constant depends on the uint type; as an
    /// int, 0x80000000 would not fit as a positive value.
    /// </summary>
    public const uint GenericRead = 0x80000000;

    // Composites
    public const uint FullControl = 0x000F01FF;
    /// <summary>
    /// Sums ListChildren 0x4, ReadProp 0x10, ListObject 0x80 and ReadControl 0x20000, so MaskToSddl
    /// renders it as 'LCRPLORC'. FullControl above is 0x1FF of directory-service bits plus 0xF0000
    /// of standard bits, with no generic bit.
    /// </summary>
    public const uint StandardRead = 0x00020094;
    /// <summary>
    /// Sums Self 0x8, WriteProp 0x20 and ReadControl 0x20000, which MaskToSddl renders as 'SWWPRC'.
    /// ReadControl is the only bit it shares with StandardRead, so StandardRead | StandardWrite is
    /// 0x000200BC.
    /// </summary>
    public const uint StandardWrite = 0x00020028;

    /// <summary>Mask → concatenated SDDL right abbreviations (SDDL_ACCESS_RIGHTS order),
    /// or the hex mask when it holds bits without an abbreviation.</summary>
    public static string MaskToSddl(uint mask)
    {
        // Ors every bit of SddlRights into one known-bits mask, 0xF00F01FF: the nine
        // directory-service bits 0x1FF, the four standard bits 0xF0000 and the four generic bits
        // 0xF0000000. It then keeps only the bits of the argument that fall outside that mask. The
        // fold over the table runs again on every call.
        var unknown = mask & ~SddlRights.Aggregate(0u, (a, r) => a | r.Bit);
        // Any bit without an abbreviation switches the whole result to hex instead of partial
        // letters, so no set bit is silently dropped. For example, 0x00100094 leaves 0x00100000
        // unknown and returns '0x00100094'. The x8 format gives lowercase digits zero-padded to
        // eight places.
        if (unknown != 0) return $"0x{mask:x8}";
        // Letters follow the table order, which is ascending bit order, not the order in which the
        // caller combined the bits. For example, FullControl yields 'CCDCLCSWRPWPDTLOCRSDRCWDWO'.
        // A mask of 0 has no unknown bits and no matching entries, so Concat returns the empty
        // string rather than hex.
        return string.Concat(SddlRights.Where(r => (mask & r.Bit) != 0).Select(r => r.Abbrev));
    }

    /// <summary>
    /// The SDDL alias for a SID, or null when there is none. Domain-relative
    /// SIDs get an alias only for the RIDs in <see cref="AliasedInSddl"/>.
    /// </summary>
    public static string? SddlAlias(string sid)
    {
        // Full SIDs are tried first, by exact ordinal match, so a lowercase 's-1-1-0' misses. A
        // hit here is final: 'S-1-5-32-544' gives BA, while a well-known SID whose alias is empty,
        // such as 'S-1-5-15', gives null without reaching the RID lookup.
        if (WellKnown.TryGetValue(sid, out var e))
            return e.Alias == "" ? null : e.Alias;
        // Otherwise the RID that Sid.RidOf returns picks an entry in DomainRids; when RidOf yields
        // null the property pattern fails and the method reaches the final null. Only the RID is
        // consulted here, not the part of the SID before it. The entry also needs a non-empty
        // alias that is listed in AliasedInSddl. RID 512 gives DA, but 519 gives null because EA
        // is absent from that set, and 502 gives null because its alias is empty.
        if (Sid.RidOf(sid) is { } rid && DomainRids.TryGetValue(rid, out var d)
                                      && d.Alias != "" && AliasedInSddl.Contains(d.Alias))
            return d.Alias;
        // Null covers SIDs in neither table, SIDs for which Sid.RidOf yields no RID, and entries
        // whose alias is empty or not listed in AliasedInSddl.
        return null;
    }

    /// <summary>Replaces SDDL alias trustee tokens in an ACE string with their SIDs where one is known.</summary>
    public static string ExpandSddlAliases(string sddl, string? domainSid)
    {
        // Ordinal keys make alias lookup exact and case-sensitive, which fits the regex below
        // because it only captures upper-case letter pairs.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Inverts WellKnown into alias → SID, skipping entries whose alias is empty. Each alias
        // occurs once in that table, so this loop never overwrites one of its own entries.
        foreach (var (sid, (alias, _)) in WellKnown.Where(e => e.Value.Alias != ""))
            map[alias] = sid;
        // Domain aliases are added only when a domain SID is given, by appending the RID: DA maps
        // to the domain SID followed by '-512'. Without a domain SID, tokens such as DA stay as
        // written. Unlike SddlAlias, this adds every domain alias with letters, EA included, not
        // only those in AliasedInSddl. The indexer would let a domain alias replace a well-known
        // one with the same letters, but the two tables share none.
        if (domainSid is not null)
            foreach (var (rid, (alias, _)) in DomainRids.Where(e => e.Value.Alias != ""))
                map[alias] = $"{domainSid}-{rid}";
        // The lookbehind requires ':' or ';' just before the pair, and the lookahead requires ')',
        // whitespace or the end of the string just after it. That shape fits the trustee, which is
        // the last field of an ACE, and an owner or group token at the end. In '(A;;RPWP;;;DA)'
        // only DA is rewritten, and RPWP, followed by ';', is left alone. In 'O:DAG:DA' only the
        // final DA changes, because the first is followed by 'G'. Tokens missing from the map come
        // back unchanged.
        return System.Text.RegularExpressions.Regex.Replace(
            sddl, @"(?<=[:;])([A-Z]{2})(?=[)\s]|$)",
            m => map.TryGetValue(m.Value, out var s) ? s : m.Value);
    }

    /// <summary>SID → name from the well-known and domain-RID tables.</summary>
    public static SidName? WellKnownName(string sid)
    {
        // Well-known hits take precedence and are labelled 'WellKnown', including those with no
        // SDDL alias. For example, 'S-1-5-15' returns This Organization even though SddlAlias
        // gives null for it.
        if (WellKnown.TryGetValue(sid, out var e))
            return new SidName(sid, e.Name, "WellKnown");
        // Unlike SddlAlias, this ignores aliases and AliasedInSddl, so every DomainRids entry
        // resolves: RID 502 gives krbtgt and 519 gives Enterprise Admins. As in SddlAlias, only
        // the RID is checked. The kind is 'User' only for RIDs 500, 501 and 502; every other RID
        // in the table, 498 included, is labelled 'Group'.
        if (Sid.RidOf(sid) is { } rid && DomainRids.TryGetValue(rid, out var d))
            return new SidName(sid, d.Name, rid is 500 or 501 or 502 ? "User" : "Group");
        // Null is returned for SIDs in neither table and for SIDs from which Sid.RidOf yields no
        // RID.
        return null;
    }

    /// <summary>Rights, classes and attributes as one list for GUID resolution.</summary>
    public static IReadOnlyList<RightInfo> BuiltInCatalogue() =>
    [
        .. BuiltInRights,
        .. BuiltInClasses.Select(c => new RightInfo(c.Key, c.Value, RightKind.Class, Array.Empty<Guid>())),
        .. BuiltInAttributes.Select(a => new RightInfo(a.Key, a.Value, RightKind.Property, Array.Empty<Guid>())),
    ];

    // ---- well-known tables -------------------------------------------------

    private static readonly (uint Bit, string Abbrev)[] SddlRights =
    [
        (CreateChild, "CC"), (DeleteChild, "DC"), (ListChildren, "LC"), (Self, "SW"),
        (ReadProp, "RP"), (WriteProp, "WP"), (DeleteTree, "DT"), (ListObject, "LO"),
        (ControlAccess, "CR"), (Delete, "SD"), (ReadControl, "RC"), (WriteDac, "WD"),
        (WriteOwner, "WO"), (GenericAll, "GA"), (GenericExecute, "GX"), (GenericWrite, "GW"),
        (GenericRead, "GR")
    ];

    /// <summary>SID → (SDDL alias, name); '' for no alias.</summary>
    private static readonly Dictionary<string, (string Alias, string Name)> WellKnown = new(StringComparer.Ordinal)
    {
        ["S-1-0-0"] = ("", "NULL SID"),
        ["S-1-1-0"] = ("WD", "Everyone"),
        ["S-1-3-0"] = ("CO", "CREATOR OWNER"),
        ["S-1-3-1"] = ("CG", "CREATOR GROUP"),
        ["S-1-5-1"] = ("", "DIALUP"),
        ["S-1-5-2"] = ("NU", "NETWORK"),
        ["S-1-5-3"] = ("", "BATCH"),
        ["S-1-5-4"] = ("IU", "INTERACTIVE"),
        ["S-1-5-6"] = ("SU", "SERVICE"),
        ["S-1-5-7"] = ("AN", "ANONYMOUS LOGON"),
        ["S-1-5-8"] = ("", "PROXY"),
        ["S-1-5-9"] = ("ED", "ENTERPRISE DOMAIN CONTROLLERS"),
        ["S-1-5-10"] = ("PS", "SELF"),
        ["S-1-5-11"] = ("AU", "Authenticated Users"),
        ["S-1-5-12"] = ("RC", "RESTRICTED"),
        ["S-1-5-13"] = ("", "TERMINAL SERVER USER"),
        ["S-1-5-14"] = ("", "REMOTE INTERACTIVE LOGON"),
        ["S-1-5-15"] = ("", "This Organization"),
        ["S-1-5-17"] = ("", "IUSR"),
        ["S-1-5-18"] = ("SY", "SYSTEM"),
        ["S-1-5-19"] = ("LS", "LOCAL SERVICE"),
        ["S-1-5-20"] = ("NS", "NETWORK SERVICE"),
        ["S-1-5-32-544"] = ("BA", "Administrators"),
        ["S-1-5-32-545"] = ("BU", "Users"),
        ["S-1-5-32-546"] = ("BG", "Guests"),
        ["S-1-5-32-547"] = ("PU", "Power Users"),
        ["S-1-5-32-548"] = ("AO", "Account Operators"),
        ["S-1-5-32-549"] = ("SO", "Server Operators"),
        ["S-1-5-32-550"] = ("PO", "Print Operators"),
        ["S-1-5-32-551"] = ("BO", "Backup Operators"),
        ["S-1-5-32-552"] = ("RE", "Replicator"),
        ["S-1-5-32-554"] = ("RU", "Pre-Windows 2000 Compatible Access"),
        ["S-1-5-32-555"] = ("RD", "Remote Desktop Users"),
        ["S-1-5-32-556"] = ("NO", "Network Configuration Operators"),
        ["S-1-5-32-557"] = ("", "Incoming Forest Trust Builders"),
        ["S-1-5-32-558"] = ("MU", "Performance Monitor Users"),
        ["S-1-5-32-559"] = ("LU", "Performance Log Users"),
        ["S-1-5-32-560"] = ("", "Windows Authorization Access Group"),
        ["S-1-5-32-561"] = ("", "Terminal Server License Servers"),
        ["S-1-5-32-562"] = ("", "Distributed COM Users"),
        ["S-1-5-32-568"] = ("IS", "IIS_IUSRS"),
        ["S-1-5-32-569"] = ("CY", "Cryptographic Operators"),
        ["S-1-5-32-573"] = ("ER", "Event Log Readers"),
        ["S-1-5-32-574"] = ("CD", "Certificate Service DCOM Access"),
        ["S-1-5-32-575"] = ("RA", "RDS Remote Access Servers"),
        ["S-1-5-32-576"] = ("ES", "RDS Endpoint Servers"),
        ["S-1-5-32-577"] = ("MS", "RDS Management Servers"),
        ["S-1-5-32-578"] = ("HA", "Hyper-V Administrators"),
        ["S-1-5-32-579"] = ("AA", "Access Control Assistance Operators"),
        ["S-1-5-32-580"] = ("RM", "Remote Management Users"),
        ["S-1-5-32-582"] = ("", "Storage Replica Administrators"),
        ["S-1-5-64-10"] = ("", "NTLM Authentication"),
        ["S-1-5-64-14"] = ("", "SChannel Authentication"),
        ["S-1-5-64-21"] = ("", "Digest Authentication"),
        ["S-1-5-80-0"] = ("", "ALL SERVICES"),
        ["S-1-5-83-0"] = ("", "NT VIRTUAL MACHINE\\Virtual Machines"),
        ["S-1-5-90-0"] = ("", "Window Manager\\Window Manager Group"),
        ["S-1-5-113"] = ("", "Local account"),
        ["S-1-5-114"] = ("", "Local account and member of Administrators group"),
        ["S-1-5-1000"] = ("", "Other Organization"),
        ["S-1-18-1"] = ("", "Authentication authority asserted identity"),
        ["S-1-18-2"] = ("", "Service asserted identity"),
    };

    /// <summary>Domain-relative RIDs → (SDDL alias, name); '' for no alias.</summary>
    private static readonly Dictionary<uint, (string Alias, string Name)> DomainRids = new()
    {
        [498] = ("RO", "Enterprise Read-only Domain Controllers"),
        [500] = ("LA", "Administrator"),
        [501] = ("LG", "Guest"),
        [502] = ("", "krbtgt"),
        [512] = ("DA", "Domain Admins"),
        [513] = ("DU", "Domain Users"),
        [514] = ("DG", "Domain Guests"),
        [515] = ("DC", "Domain Computers"),
        [516] = ("DD", "Domain Controllers"),
        [517] = ("CA", "Cert Publishers"),
        [518] = ("SA", "Schema Admins"),
        [519] = ("EA", "Enterprise Admins"),
        [520] = ("PA", "Group Policy Creator Owners"),
        [521] = ("", "Read-only Domain Controllers"),
        [522] = ("CN", "Cloneable Domain Controllers"),
        [525] = ("AP", "Protected Users"),
        [526] = ("KA", "Key Admins"),
        [527] = ("EK", "Enterprise Key Admins"),
        [553] = ("RS", "RAS and IAS Servers"),
        [571] = ("", "Allowed RODC Password Replication Group"),
        [572] = ("", "Denied RODC Password Replication Group"),
    };

    /// <summary>Domain-relative aliases that <see cref="SddlAlias"/> reports.</summary>
    private static readonly HashSet<string> AliasedInSddl =
        ["DA", "DU", "DG", "DC", "DD", "CA", "SA", "PA", "RS", "LA", "LG", "RO", "CN", "AP", "KA", "EK"];

    // ---- right and class GUID catalogue -----------------------------------

    /// <summary>The validated writes, property sets and extended rights of the
    /// catalogue, each with the object classes it applies to.</summary>
    public static readonly IReadOnlyList<RightInfo> BuiltInRights = new RightInfo[]
    {
        new(new Guid("bf9679c0-0de6-11d0-a285-00aa003049e2"), "Add/Remove self as member", RightKind.ValidatedWrite,
            new[] { new Guid("bf967a9c-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("9b026da6-0d3c-465c-8bee-5199d7165cba"), "Validated write to computer attributes", RightKind.ValidatedWrite,
            new[] { new Guid("bf967a86-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("72e39547-7b18-11d1-adef-00c04fd8d5cd"), "Validated write to DNS host name", RightKind.ValidatedWrite,
            new[] { new Guid("0feb936f-47b3-49f2-9386-1dedc2c23765"), new Guid("7b8b558a-93a5-4af7-adca-c017e67f1057"), new Guid("ce206244-5827-4a86-ba1c-1c0c386c1b64"), new Guid("bf967a86-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("80863791-dbe9-4eb8-837e-7f0ab55d9ac7"), "Validated write to MS DS Additional DNS Host Name", RightKind.ValidatedWrite,
            new[] { new Guid("bf967a86-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("d31a8757-2447-4545-8081-3bb610cacbf2"), "Validated write to MS DS behavior version", RightKind.ValidatedWrite,
            new[] { new Guid("f0f8ffab-1191-11d0-a060-00aa006c33ed") }),
        new(new Guid("da823a60-41f0-4c89-942b-2b70a6c003d4"), "Validated write to MS DS Jet Database Page Size", RightKind.ValidatedWrite,
            new[] { new Guid("f0f8ffab-1191-11d0-a060-00aa006c33ed") }),
        new(new Guid("f3a64788-5306-11d1-a9c5-0000f80367c1"), "Validated write to service principal name", RightKind.ValidatedWrite,
            new[] { new Guid("0feb936f-47b3-49f2-9386-1dedc2c23765"), new Guid("7b8b558a-93a5-4af7-adca-c017e67f1057"), new Guid("ce206244-5827-4a86-ba1c-1c0c386c1b64"), new Guid("bf967a86-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("4c164200-20c0-11d0-a768-00aa006e0529"), "Account Restrictions", RightKind.PropertySet,
            new[] { new Guid("0feb936f-47b3-49f2-9386-1dedc2c23765"), new Guid("7b8b558a-93a5-4af7-adca-c017e67f1057"), new Guid("4828cc14-1437-45bc-9b07-ad6f015e5f28"), new Guid("ce206244-5827-4a86-ba1c-1c0c386c1b64"), new Guid("bf967a86-0de6-11d0-a285-00aa003049e2"), new Guid("bf967aba-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("72e39547-7b18-11d1-adef-00c04fd8d5cd"), "DNS Host Name Attributes", RightKind.PropertySet,
            new[] { new Guid("0feb936f-47b3-49f2-9386-1dedc2c23765"), new Guid("7b8b558a-93a5-4af7-adca-c017e67f1057"), new Guid("ce206244-5827-4a86-ba1c-1c0c386c1b64"), new Guid("bf967a86-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("c7407360-20bf-11d0-a768-00aa006e0529"), "Domain Password & Lockout Policies", RightKind.PropertySet,
            new[] { new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9"), new Guid("19195a5a-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("59ba2f42-79a2-11d0-9020-00c04fc2d3cf"), "General Information", RightKind.PropertySet,
            new[] { new Guid("4828cc14-1437-45bc-9b07-ad6f015e5f28"), new Guid("bf967aba-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("bc0ac240-79a9-11d0-9020-00c04fc2d4cf"), "Group Membership", RightKind.PropertySet,
            new[] { new Guid("4828cc14-1437-45bc-9b07-ad6f015e5f28"), new Guid("bf967aba-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("5f202010-79a5-11d0-9020-00c04fc2d4cf"), "Logon Information", RightKind.PropertySet,
            new[] { new Guid("4828cc14-1437-45bc-9b07-ad6f015e5f28"), new Guid("bf967aba-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("ffa6f046-ca4b-4feb-b40d-04dfee722543"), "MS-TS-GatewayAccess", RightKind.PropertySet,
            new[] { new Guid("0feb936f-47b3-49f2-9386-1dedc2c23765"), new Guid("7b8b558a-93a5-4af7-adca-c017e67f1057"), new Guid("ce206244-5827-4a86-ba1c-1c0c386c1b64"), new Guid("bf967a86-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("b8119fd0-04f6-4762-ab7a-4986c76b3f9a"), "Other Domain Parameters (for use by SAM)", RightKind.PropertySet,
            new[] { new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("77b5b886-944a-11d1-aebd-0000f80367c1"), "Personal Information", RightKind.PropertySet,
            new[] { new Guid("0feb936f-47b3-49f2-9386-1dedc2c23765"), new Guid("7b8b558a-93a5-4af7-adca-c017e67f1057"), new Guid("641e87a4-8326-4771-ba2d-c706df35e35a"), new Guid("4828cc14-1437-45bc-9b07-ad6f015e5f28"), new Guid("ce206244-5827-4a86-ba1c-1c0c386c1b64"), new Guid("bf967a86-0de6-11d0-a285-00aa003049e2"), new Guid("5cb41ed0-0e4c-11d0-a286-00aa003049e2"), new Guid("bf967aba-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("e45795b2-9455-11d1-aebd-0000f80367c1"), "Phone and Mail Options", RightKind.PropertySet,
            new[] { new Guid("4828cc14-1437-45bc-9b07-ad6f015e5f28"), new Guid("bf967a9c-0de6-11d0-a285-00aa003049e2"), new Guid("bf967aba-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("91e647de-d96f-4b70-9557-d63ff4f3ccd8"), "Private Information", RightKind.PropertySet,
            new[] { new Guid("bf967aba-0de6-11d0-a285-00aa003049e2"), new Guid("4828cc14-1437-45bc-9b07-ad6f015e5f28") }),
        new(new Guid("e48d0154-bcf8-11d1-8702-00c04fb96050"), "Public Information", RightKind.PropertySet,
            new[] { new Guid("0feb936f-47b3-49f2-9386-1dedc2c23765"), new Guid("7b8b558a-93a5-4af7-adca-c017e67f1057"), new Guid("4828cc14-1437-45bc-9b07-ad6f015e5f28"), new Guid("ce206244-5827-4a86-ba1c-1c0c386c1b64"), new Guid("bf967a86-0de6-11d0-a285-00aa003049e2"), new Guid("bf967aba-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("037088f8-0ae1-11d2-b422-00a0c968f939"), "Remote Access Information", RightKind.PropertySet,
            new[] { new Guid("4828cc14-1437-45bc-9b07-ad6f015e5f28"), new Guid("bf967aba-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("5805bc62-bdc9-4428-a5e2-856a0f4c185e"), "Terminal Server License Server", RightKind.PropertySet,
            new[] { new Guid("bf967aba-0de6-11d0-a285-00aa003049e2"), new Guid("4828cc14-1437-45bc-9b07-ad6f015e5f28") }),
        new(new Guid("e45795b3-9455-11d1-aebd-0000f80367c1"), "Web Information", RightKind.PropertySet,
            new[] { new Guid("4828cc14-1437-45bc-9b07-ad6f015e5f28"), new Guid("5cb41ed0-0e4c-11d0-a286-00aa003049e2"), new Guid("bf967aba-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("440820ad-65b4-11d1-a3da-0000f875ae0d"), "Add GUID", RightKind.ExtendedRight,
            new[] { new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("9923a32a-3607-11d2-b9be-0000f87a36b2"), "Add/Remove Replica In Domain", RightKind.ExtendedRight,
            new[] { new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("1abd7cf8-0a99-11d1-adbb-00c04fd8d5cd"), "Allocate Rids", RightKind.ExtendedRight,
            new[] { new Guid("f0f8ffab-1191-11d0-a060-00aa006c33ed") }),
        new(new Guid("3e0f7e18-2c7a-4c10-ba82-4d926db99a3e"), "Allow a DC to create a clone of itself", RightKind.ExtendedRight,
            new[] { new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("68b1d179-0d15-4d4f-ab71-46152e79a7bc"), "Allowed to Authenticate", RightKind.ExtendedRight,
            new[] { new Guid("0feb936f-47b3-49f2-9386-1dedc2c23765"), new Guid("7b8b558a-93a5-4af7-adca-c017e67f1057"), new Guid("4828cc14-1437-45bc-9b07-ad6f015e5f28"), new Guid("bf967aba-0de6-11d0-a285-00aa003049e2"), new Guid("ce206244-5827-4a86-ba1c-1c0c386c1b64"), new Guid("bf967a86-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("edacfd8f-ffb3-11d1-b41d-00a0c968f939"), "Apply Group Policy", RightKind.ExtendedRight,
            new[] { new Guid("f30e3bc2-9ff0-11d1-b603-0000f80367c1") }),
        new(new Guid("a05b8cc2-17bc-4802-a710-e7c15ab866a2"), "AutoEnrollment", RightKind.ExtendedRight,
            new[] { new Guid("e5209ca2-3bba-11d2-90cc-00c04fd91ab1") }),
        new(new Guid("88a9933e-e5c8-4f2a-9dd7-2527416b8092"), "Bypass the quota restrictions during creation", RightKind.ExtendedRight,
            new[] { new Guid("26f11b08-a29d-4869-99bb-ef0b99fd883e") }),
        new(new Guid("014bf69c-7b3b-11d1-85f6-08002be74fab"), "Change Domain Master", RightKind.ExtendedRight,
            new[] { new Guid("ef9e60e0-56f7-11d1-a9c6-0000f80367c1") }),
        new(new Guid("cc17b1fb-33d9-11d2-97d4-00c04fd8d5cd"), "Change Infrastructure Master", RightKind.ExtendedRight,
            new[] { new Guid("2df90d89-009f-11d2-aa4c-00c04fd7d83a") }),
        new(new Guid("ab721a53-1e2f-11d0-9819-00aa0040529b"), "Change Password", RightKind.ExtendedRight,
            new[] { new Guid("4828cc14-1437-45bc-9b07-ad6f015e5f28"), new Guid("ce206244-5827-4a86-ba1c-1c0c386c1b64"), new Guid("bf967a86-0de6-11d0-a285-00aa003049e2"), new Guid("bf967aba-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("bae50096-4752-11d1-9052-00c04fc2d4cf"), "Change PDC", RightKind.ExtendedRight,
            new[] { new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("d58d5f36-0a98-11d1-adbb-00c04fd8d5cd"), "Change Rid Master", RightKind.ExtendedRight,
            new[] { new Guid("6617188d-8f3c-11d0-afda-00c04fd930c9") }),
        new(new Guid("e12b56b6-0a95-11d1-adbb-00c04fd8d5cd"), "Change Schema Master", RightKind.ExtendedRight,
            new[] { new Guid("bf967a8f-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("69ae6200-7f46-11d2-b9ad-00c04f79f805"), "Check Stale Phantoms", RightKind.ExtendedRight,
            new[] { new Guid("f0f8ffab-1191-11d0-a060-00aa006c33ed") }),
        new(new Guid("e2a36dc9-ae17-47c3-b58b-be34c55ba633"), "Create Inbound Forest Trust", RightKind.ExtendedRight,
            new[] { new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("fec364e0-0a98-11d1-adbb-00c04fd8d5cd"), "Do Garbage Collection", RightKind.ExtendedRight,
            new[] { new Guid("f0f8ffab-1191-11d0-a060-00aa006c33ed") }),
        new(new Guid("ab721a52-1e2f-11d0-9819-00aa0040529b"), "Domain Administer Server", RightKind.ExtendedRight,
            new[] { new Guid("bf967aad-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("05c74c5e-4deb-43b4-bd9f-86664c2a7fd5"), "Enable Per User Reversibly Encrypted Password", RightKind.ExtendedRight,
            new[] { new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("0e10c968-78fb-11d2-90d4-00c04f79dc55"), "Enroll", RightKind.ExtendedRight,
            new[] { new Guid("e5209ca2-3bba-11d2-90cc-00c04fd91ab1") }),
        new(new Guid("91d67418-0135-4acc-8d79-c08e857cfbec"), "Enumerate Entire SAM Domain", RightKind.ExtendedRight,
            new[] { new Guid("bf967aad-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("2f16c4a5-b98e-432c-952a-cb388ba33f2e"), "Execute Forest Update Script", RightKind.ExtendedRight,
            new[] { new Guid("ef9e60e0-56f7-11d1-a9c6-0000f80367c1") }),
        new(new Guid("b7b1b3de-ab09-4242-9e30-9980e5d322f7"), "Generate Resultant Set of Policy (Logging)", RightKind.ExtendedRight,
            new[] { new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9"), new Guid("bf967aa5-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("b7b1b3dd-ab09-4242-9e30-9980e5d322f7"), "Generate Resultant Set of Policy (Planning)", RightKind.ExtendedRight,
            new[] { new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9"), new Guid("bf967aa5-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("7c0e2a7c-a419-48e4-a995-10180aad54dd"), "Manage Optional Features for Active Directory", RightKind.ExtendedRight,
            new[] { new Guid("ef9e60e0-56f7-11d1-a9c6-0000f80367c1") }),
        new(new Guid("1131f6ac-9c07-11d1-f79f-00c04fc2dcd2"), "Manage Replication Topology", RightKind.ExtendedRight,
            new[] { new Guid("bf967a8f-0de6-11d0-a285-00aa003049e2"), new Guid("bf967a87-0de6-11d0-a285-00aa003049e2"), new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("ba33815a-4f93-4c76-87f3-57574bff8109"), "Migrate SID History", RightKind.ExtendedRight,
            new[] { new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("f98340fb-7c5b-4cdb-a00b-2ebdfa115a96"), "Monitor Active Directory Replication", RightKind.ExtendedRight,
            new[] { new Guid("bf967a8f-0de6-11d0-a285-00aa003049e2"), new Guid("bf967a87-0de6-11d0-a285-00aa003049e2"), new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("a1990816-4298-11d1-ade2-00c04fd8d5cd"), "Open Address List", RightKind.ExtendedRight,
            new[] { new Guid("3e74f60f-3e73-11d1-a9c0-0000f80367c1") }),
        new(new Guid("b4e60130-df3f-11d1-9c86-006008764d0e"), "Open Connector Queue", RightKind.ExtendedRight,
            new[] { new Guid("bf967ab3-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("4b6e08c3-df3c-11d1-9c86-006008764d0e"), "Peek Computer Journal", RightKind.ExtendedRight,
            new[] { new Guid("9a0dc344-c100-11d1-bbc5-0080c76670c0") }),
        new(new Guid("4b6e08c1-df3c-11d1-9c86-006008764d0e"), "Peek Dead Letter", RightKind.ExtendedRight,
            new[] { new Guid("9a0dc344-c100-11d1-bbc5-0080c76670c0") }),
        new(new Guid("06bd3201-df3e-11d1-9c86-006008764d0e"), "Peek Message", RightKind.ExtendedRight,
            new[] { new Guid("9a0dc343-c100-11d1-bbc5-0080c76670c0") }),
        new(new Guid("4ecc03fe-ffc0-4947-b630-eb672a8a9dbc"), "Query Self Quota", RightKind.ExtendedRight,
            new[] { new Guid("da83fc4f-076f-4aea-b4dc-8f4dab9b5993") }),
        new(new Guid("1131f6ae-9c07-11d1-f79f-00c04fc2dcd2"), "Read Only Replication Secret Synchronization", RightKind.ExtendedRight,
            new[] { new Guid("bf967a8f-0de6-11d0-a285-00aa003049e2"), new Guid("bf967a87-0de6-11d0-a285-00aa003049e2"), new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("084c93a2-620d-4879-a836-f0ae47de0e89"), "Read secret attributes of objects in a Partition", RightKind.ExtendedRight,
            new[] { new Guid("26f11b08-a29d-4869-99bb-ef0b99fd883e") }),
        new(new Guid("45ec5156-db7e-47bb-b53f-dbeb2d03c40f"), "Reanimate Tombstones", RightKind.ExtendedRight,
            new[] { new Guid("bf967a8f-0de6-11d0-a285-00aa003049e2"), new Guid("bf967a87-0de6-11d0-a285-00aa003049e2"), new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("0bc1554e-0a99-11d1-adbb-00c04fd8d5cd"), "Recalculate Hierarchy", RightKind.ExtendedRight,
            new[] { new Guid("f0f8ffab-1191-11d0-a060-00aa006c33ed") }),
        new(new Guid("62dd28a8-7f46-11d2-b9ad-00c04f79f805"), "Recalculate Security Inheritance", RightKind.ExtendedRight,
            new[] { new Guid("f0f8ffab-1191-11d0-a060-00aa006c33ed") }),
        new(new Guid("ab721a56-1e2f-11d0-9819-00aa0040529b"), "Receive As", RightKind.ExtendedRight,
            new[] { new Guid("0feb936f-47b3-49f2-9386-1dedc2c23765"), new Guid("7b8b558a-93a5-4af7-adca-c017e67f1057"), new Guid("4828cc14-1437-45bc-9b07-ad6f015e5f28"), new Guid("ce206244-5827-4a86-ba1c-1c0c386c1b64"), new Guid("bf967a86-0de6-11d0-a285-00aa003049e2"), new Guid("bf967aba-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("4b6e08c2-df3c-11d1-9c86-006008764d0e"), "Receive Computer Journal", RightKind.ExtendedRight,
            new[] { new Guid("9a0dc344-c100-11d1-bbc5-0080c76670c0") }),
        new(new Guid("4b6e08c0-df3c-11d1-9c86-006008764d0e"), "Receive Dead Letter", RightKind.ExtendedRight,
            new[] { new Guid("9a0dc344-c100-11d1-bbc5-0080c76670c0") }),
        new(new Guid("06bd3203-df3e-11d1-9c86-006008764d0e"), "Receive Journal", RightKind.ExtendedRight,
            new[] { new Guid("9a0dc343-c100-11d1-bbc5-0080c76670c0") }),
        new(new Guid("06bd3200-df3e-11d1-9c86-006008764d0e"), "Receive Message", RightKind.ExtendedRight,
            new[] { new Guid("9a0dc343-c100-11d1-bbc5-0080c76670c0") }),
        new(new Guid("9432c620-033c-4db7-8b58-14ef6d0bf477"), "Refresh Group Cache for Logons", RightKind.ExtendedRight,
            new[] { new Guid("f0f8ffab-1191-11d0-a060-00aa006c33ed") }),
        new(new Guid("1a60ea8d-58a6-4b20-bcdc-fb71eb8a9ff8"), "Reload SSL/TLS Certificate", RightKind.ExtendedRight,
            new[] { new Guid("f0f8ffab-1191-11d0-a060-00aa006c33ed") }),
        new(new Guid("1131f6aa-9c07-11d1-f79f-00c04fc2dcd2"), "Replicating Directory Changes", RightKind.ExtendedRight,
            new[] { new Guid("bf967a8f-0de6-11d0-a285-00aa003049e2"), new Guid("bf967a87-0de6-11d0-a285-00aa003049e2"), new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("1131f6ad-9c07-11d1-f79f-00c04fc2dcd2"), "Replicating Directory Changes All", RightKind.ExtendedRight,
            new[] { new Guid("bf967a8f-0de6-11d0-a285-00aa003049e2"), new Guid("bf967a87-0de6-11d0-a285-00aa003049e2"), new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("89e95b76-444d-4c62-991a-0facbeda640c"), "Replicating Directory Changes In Filtered Set", RightKind.ExtendedRight,
            new[] { new Guid("bf967a8f-0de6-11d0-a285-00aa003049e2"), new Guid("bf967a87-0de6-11d0-a285-00aa003049e2"), new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("1131f6ab-9c07-11d1-f79f-00c04fc2dcd2"), "Replication Synchronization", RightKind.ExtendedRight,
            new[] { new Guid("bf967a8f-0de6-11d0-a285-00aa003049e2"), new Guid("bf967a87-0de6-11d0-a285-00aa003049e2"), new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("00299570-246d-11d0-a768-00aa006e0529"), "Reset Password", RightKind.ExtendedRight,
            new[] { new Guid("4828cc14-1437-45bc-9b07-ad6f015e5f28"), new Guid("ce206244-5827-4a86-ba1c-1c0c386c1b64"), new Guid("bf967a86-0de6-11d0-a285-00aa003049e2"), new Guid("bf967aba-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("7726b9d5-a4b4-4288-a6b2-dce952e80a7f"), "Run Protect Admin Groups Task", RightKind.ExtendedRight,
            new[] { new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("ab721a54-1e2f-11d0-9819-00aa0040529b"), "Send As", RightKind.ExtendedRight,
            new[] { new Guid("0feb936f-47b3-49f2-9386-1dedc2c23765"), new Guid("7b8b558a-93a5-4af7-adca-c017e67f1057"), new Guid("4828cc14-1437-45bc-9b07-ad6f015e5f28"), new Guid("ce206244-5827-4a86-ba1c-1c0c386c1b64"), new Guid("bf967a86-0de6-11d0-a285-00aa003049e2"), new Guid("bf967aba-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("06bd3202-df3e-11d1-9c86-006008764d0e"), "Send Message", RightKind.ExtendedRight,
            new[] { new Guid("46b27aac-aafa-4ffb-b773-e5bf621ee87b"), new Guid("9a0dc343-c100-11d1-bbc5-0080c76670c0") }),
        new(new Guid("ab721a55-1e2f-11d0-9819-00aa0040529b"), "Send To", RightKind.ExtendedRight,
            new[] { new Guid("bf967a9c-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("4125c71f-7fac-4ff0-bcb7-f09a41325286"), "Set Owner of an object during creation", RightKind.ExtendedRight,
            new[] { new Guid("26f11b08-a29d-4869-99bb-ef0b99fd883e") }),
        new(new Guid("ccc2dc7d-a6ad-4a7a-8846-c04e3cc53501"), "Unexpire Password", RightKind.ExtendedRight,
            new[] { new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("280f369c-67c7-438e-ae98-1d46f3c6f541"), "Update Password Not Required Bit", RightKind.ExtendedRight,
            new[] { new Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9") }),
        new(new Guid("be2bb760-7f46-11d2-b9ad-00c04f79f805"), "Update Schema Cache", RightKind.ExtendedRight,
            new[] { new Guid("bf967a8f-0de6-11d0-a285-00aa003049e2") }),
        new(new Guid("94825a8d-b171-4116-8146-1e34d8f54401"), "Write secret attributes of objects in a Partition", RightKind.ExtendedRight,
            new[] { new Guid("26f11b08-a29d-4869-99bb-ef0b99fd883e") }),
    };

    /// <summary>Object classes keyed by their schemaIDGUID.</summary>
    public static readonly IReadOnlyDictionary<Guid, string> BuiltInClasses =
        new Dictionary<Guid, string>
        {
            [new("bf967aba-0de6-11d0-a285-00aa003049e2")] = "user",
            [new("bf967a86-0de6-11d0-a285-00aa003049e2")] = "computer",
            [new("bf967a9c-0de6-11d0-a285-00aa003049e2")] = "group",
            [new("bf967aa5-0de6-11d0-a285-00aa003049e2")] = "organizationalUnit",
            [new("5cb41ed0-0e4c-11d0-a286-00aa003049e2")] = "contact",
            [new("4828cc14-1437-45bc-9b07-ad6f015e5f28")] = "inetOrgPerson",
            [new("7b8b558a-93a5-4af7-adca-c017e67f1057")] = "msDS-GroupManagedServiceAccount",
            [new("ce206244-5827-4a86-ba1c-1c0c386c1b64")] = "msDS-ManagedServiceAccount",
            [new("0feb936f-47b3-49f2-9386-1dedc2c23765")] = "msDS-DelegatedManagedServiceAccount",
            [new("19195a5b-6da0-11d0-afd3-00c04fd930c9")] = "domainDNS",
            [new("19195a5a-6da0-11d0-afd3-00c04fd930c9")] = "domain",
            [new("bf967a8b-0de6-11d0-a285-00aa003049e2")] = "container",
            [new("bf967aa8-0de6-11d0-a285-00aa003049e2")] = "printQueue",
            [new("f30e3bc2-9ff0-11d1-b603-0000f80367c1")] = "groupPolicyContainer",
            [new("f0f8ffab-1191-11d0-a060-00aa006c33ed")] = "nTDSDSA",
            [new("bf967a8f-0de6-11d0-a285-00aa003049e2")] = "dMD",
            [new("bf967a87-0de6-11d0-a285-00aa003049e2")] = "configuration",
            [new("ef9e60e0-56f7-11d1-a9c6-0000f80367c1")] = "crossRefContainer",
            [new("2df90d89-009f-11d2-aa4c-00c04fd7d83a")] = "infrastructureUpdate",
            [new("6617188d-8f3c-11d0-afda-00c04fd930c9")] = "rIDManager",
            [new("e5209ca2-3bba-11d2-90cc-00c04fd91ab1")] = "pKICertificateTemplate",
            [new("bf967aad-0de6-11d0-a285-00aa003049e2")] = "samServer",
            [new("3e74f60f-3e73-11d1-a9c0-0000f80367c1")] = "addressBookContainer",
            [new("da83fc4f-076f-4aea-b4dc-8f4dab9b5993")] = "msDS-QuotaContainer",
            [new("bf967a83-0de6-11d0-a285-00aa003049e2")] = "nTDSService",
            [new("bf967ab3-0de6-11d0-a285-00aa003049e2")] = "mSMQEnterpriseSettings",
            // message queuing
            [new("9a0dc343-c100-11d1-bbc5-0080c76670c0")] = "mSMQQueue",
            [new("9a0dc344-c100-11d1-bbc5-0080c76670c0")] = "mSMQConfiguration",
            // sites and subnets
            [new("bf967ab1-0de6-11d0-a285-00aa003049e2")] = "site",
            [new("b7b13124-b82e-11d0-afee-0000f80367c1")] = "subnet",
            [new("d50c2cde-8951-11d1-aebc-0000f80367c1")] = "siteLink",
            [new("bf967a92-0de6-11d0-a285-00aa003049e2")] = "server",
            [new("f780acc0-56f0-11d1-a9c6-0000f80367c1")] = "nTDSSiteSettings",
            // DNS zones and nodes
            [new("e0fa1e8c-9b45-11d0-afdd-00c04fd930c9")] = "dnsNode",
            [new("e0fa1e8b-9b45-11d0-afdd-00c04fd930c9")] = "dnsZone",
            // Exchange servers
            [new("bf967a81-0de6-11d0-a285-00aa003049e2")] = "msExchExchangeServer",
            [new("89e31c12-8530-11d0-afda-00c04fd930c9")] = "foreignSecurityPrincipal",
            [new("bf967a9d-0de6-11d0-a285-00aa003049e2")] = "groupOfNames",
        };

    /// <summary>Attributes keyed by their schemaIDGUID.</summary>
    public static readonly IReadOnlyDictionary<Guid, string> BuiltInAttributes =
        new Dictionary<Guid, string>
        {
            [new("bf967a68-0de6-11d0-a285-00aa003049e2")] = "userAccountControl",
            [new("bf9679c0-0de6-11d0-a285-00aa003049e2")] = "member",
            [new("bf967950-0de6-11d0-a285-00aa003049e2")] = "description",
            [new("bf967953-0de6-11d0-a285-00aa003049e2")] = "displayName",
            [new("bf967a0a-0de6-11d0-a285-00aa003049e2")] = "pwdLastSet",
            [new("28630ebf-41d5-11d1-a9c1-0000f80367c1")] = "lockoutTime",
            [new("3e0abfd0-126a-11d0-a060-00aa006c33ed")] = "sAMAccountName",
            [new("28630ebb-41d5-11d1-a9c1-0000f80367c1")] = "userPrincipalName",
            // group policy attributes
            [new("f30e3bbe-9ff0-11d1-b603-0000f80367c1")] = "gPLink",
            [new("f30e3bbf-9ff0-11d1-b603-0000f80367c1")] = "gPOptions",
            [new("0296c120-40da-11d1-a9c0-0000f80367c1")] = "managedBy",
            [new("3f78c3e5-f79a-46bd-a0b8-9d18116ddc79")] = "msDS-AllowedToActOnBehalfOfOtherIdentity",
            [new("5b47d60f-6090-40b2-9f37-2a4de88f3063")] = "msDS-KeyCredentialLink",
            [new("f3a64788-5306-11d1-a9c5-0000f80367c1")] = "servicePrincipalName",
            [new("72e39547-7b18-11d1-adef-00c04fd8d5cd")] = "dNSHostName",
            // user object attributes
            [new("bf967961-0de6-11d0-a285-00aa003049e2")] = "mail",
            [new("bf967a49-0de6-11d0-a285-00aa003049e2")] = "telephoneNumber",
            // password/secret attributes
            [new("bf9679e1-0de6-11d0-a285-00aa003049e2")] = "unicodePwd",
            [new("23773dc2-b63a-11d2-90e1-00c04fd91ab1")] = "mS-DS-ConsistencyGuid", // cloud sync source anchor
            [new("bf967915-0de6-11d0-a285-00aa003049e2")] = "accountExpires",       // FILETIME
            [new("800d94d7-b7a1-42a1-b14d-7cae1423d07f")] = "msDS-AllowedToDelegateTo", // Constrained Delegation: the services this account may delegate to
            // membership/token surface
            [new("bf9679e8-0de6-11d0-a285-00aa003049e2")] = "objectSid",
            [new("17eb4278-d167-11d0-b002-0000f80367c1")] = "sIDHistory",
            [new("bf967a55-0de6-11d0-a285-00aa003049e2")] = "title",
            [new("bf96794f-0de6-11d0-a285-00aa003049e2")] = "department",
            [new("bf9679b5-0de6-11d0-a285-00aa003049e2")] = "manager",
            [new("f0f8ff8e-1191-11d0-a060-00aa006c33ed")] = "givenName",
            [new("bf967a41-0de6-11d0-a285-00aa003049e2")] = "sn",
            [new("bf967985-0de6-11d0-a285-00aa003049e2")] = "homeDirectory",
            [new("bf967a05-0de6-11d0-a285-00aa003049e2")] = "profilePath",
            [new("bf9679a8-0de6-11d0-a285-00aa003049e2")] = "scriptPath",
            [new("bf96793f-0de6-11d0-a285-00aa003049e2")] = "cn",
            [new("bf967a0e-0de6-11d0-a285-00aa003049e2")] = "name",
            // group object write target
            [new("9a9a021e-4a5b-11d1-a9c3-0000f80367c1")] = "groupType",
            [new("bf967a7f-0de6-11d0-a285-00aa003049e2")] = "userCertificate",
            [new("bf9679e3-0de6-11d0-a285-00aa003049e2")] = "nTSecurityDescriptor",
            [new("20119867-1d04-4ab7-9371-cfc3d5df0afd")] = "msDS-SupportedEncryptionTypes",
            [new("3e978925-8c01-11d0-afda-00c04fd930c9")] = "operatingSystem",
            [new("09dcb79f-165f-11d0-a064-00aa006c33ed")] = "location",
            [new("8d3bca50-1d7e-11d0-a081-00aa006c33ed")] = "thumbnailPhoto",
            [new("bf967a00-0de6-11d0-a285-00aa003049e2")] = "primaryGroupID",
            [new("b7c69e6d-2cc7-11d2-854e-00a0c983f608")] = "tokenGroups",
            [new("00fbf30c-91fe-11d1-aebc-0000f80367c1")] = "altSecurityIdentities",
        };
}
