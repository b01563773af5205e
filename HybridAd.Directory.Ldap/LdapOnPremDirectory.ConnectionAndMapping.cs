using System.DirectoryServices.Protocols;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using HybridAd.Core.Abstractions;
using HybridAd.Core.Model;
using HybridAd.Core.Security;
using HybridAd.Core.Write;

namespace HybridAd.Directory.Ldap;

public sealed partial class LdapOnPremDirectory : IOnPremDirectory, IOnPremDirectoryWriter
{
    /// <summary>
    /// Renders a raw attribute's values as display text with an interpretation badge derived
    /// from the attribute name, or from the shape of the values for other attributes.
    /// </summary>
    private static (IReadOnlyList<string> Values, string Syntax, bool Binary) Render(string name, List<byte[]> raw)
    {
        // Lowercasing once makes every attribute-name match below case-insensitive, so
        // "objectGUID" and "objectguid" take the same branch.
        string lower = name.ToLowerInvariant();
        if (lower is "objectguid" or "ms-ds-consistencyguid" or "msds-consistencyguid")
            return (raw.Select(b => b.Length == 16 ? new Guid(b).ToString() : Convert.ToHexString(b)).ToList(), "GUID", true);
        if (lower is "objectsid" or "sidhistory" or "tokengroups")
            return (raw.Select(b => { try { return Sid.Read(b, out _); } catch { return Convert.ToHexString(b); } }).ToList(), "SID", true);
        if (lower is "ntsecuritydescriptor" or "dnsrecord" or "jpegphoto" or "userparameters" or "thumbnailphoto" or "usercertificate" or "logonhours")
            return (raw.Select(b => $"<{b.Length} bytes> {Convert.ToHexString(b.AsSpan(0, Math.Min(24, b.Length)))}{(b.Length > 24 ? "…" : "")}").ToList(), "Octet String", true);
        if (lower is "lastlogon" or "lastlogontimestamp" or "pwdlastset" or "lastlogoff" or "accountexpires" or "badpasswordtime" or "lockouttime")
            return (raw.Select(b =>
            {
                string s = System.Text.Encoding.UTF8.GetString(b);
                // The value arrives as decimal text of a Windows file time in 100-ns ticks. A
                // positive value below long.MaxValue is shown as a date followed by the raw number
                // in brackets. "0" becomes "(never)", and long.MaxValue or non-numeric text is
                // shown unchanged.
                return long.TryParse(s, out var ticks) && ticks > 0 && ticks != long.MaxValue ? $"{DateTimeOffset.FromFileTime(ticks):u} ({s})" : s == "0" ? "(never)" : s;
            }).ToList(), "Large Integer/Interval", false);
        var texts = raw.Select(b => IsText(b) ? System.Text.Encoding.UTF8.GetString(b) : Convert.ToHexString(b)).ToList();
        // The order of tests decides the badge. Names starting with "when" win first. "Integer"
        // needs every value to parse and at least one value, because All is true on an empty list.
        // Otherwise any value containing "DC=" gives "Distinguished Name", and everything else,
        // including an empty attribute, is "Unicode String".
        string syntax = lower.StartsWith("when") ? "Generalized Time" : texts.All(t => long.TryParse(t, out _)) && texts.Count > 0 ? "Integer"
            : texts.Any(t => t.Contains("DC=", StringComparison.OrdinalIgnoreCase) && t.Contains('=')) ? "Distinguished Name" : "Unicode String";
        return (texts, syntax, false);
    }

    /// <summary>True when the bytes decode as UTF-8 text with no control characters other than tab, CR and LF.</summary>
    private static bool IsText(byte[] b)
    {
        // An empty value counts as text, so Render shows it as an empty string rather than empty
        // hex.
        if (b.Length == 0) return true;
        try
        {
            string s = System.Text.Encoding.UTF8.GetString(b);
            // Invalid UTF-8 sequences decode to U+FFFD rather than throwing, so the
            // replacement-character check is what rejects most binary data.
            return s.All(c => c >= 32 || c is '\t' or '\n' or '\r') && !s.Contains('�');
        }
        catch { return false; }
    }

    /// <summary>
    /// True unless the part of <paramref name="dn"/> below <paramref name="baseDn"/> contains a
    /// DC= component, i.e. the object lies in a nested naming context rather than directly under the base.
    /// </summary>
    private static bool InSamePartition(string dn, string baseDn)
    {
        // A DN outside the base cannot be judged nested, so it is treated as same-partition.
        if (!dn.EndsWith(baseDn, StringComparison.OrdinalIgnoreCase)) return true;
        // Stripping the base leaves only the lower components. With base "DC=corp,DC=com",
        // "CN=x,DC=child,DC=corp,DC=com" leaves "CN=x,DC=child", which gives false, while
        // "CN=x,OU=a,DC=corp,DC=com" leaves "CN=x,OU=a", which gives true. The base itself leaves
        // an empty string and gives true.
        string? outer = dn[..^baseDn.Length].TrimEnd(',', ' ');
        return !outer.Split(',').Any(p => p.TrimStart().StartsWith("DC=", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the generic tree-node view of an entry. Enabled is only filled for users and
    /// computers that carry a parsable userAccountControl, and is null otherwise.
    /// </summary>
    private static DirectoryObject MapObject(SearchResultEntry e)
    {
        var kind = ClassifyObject(Strs(e, "objectClass"));
        // A missing or non-numeric userAccountControl yields null here, so Enabled stays unknown
        // instead of defaulting to enabled.
        int? uac = int.TryParse(Str(e, "userAccountControl"), out var n) ? n : null;
        byte[]? guid = Bytes(e, "objectGUID");
        // Entries returned without a name attribute fall back to the RDN value of their DN, which
        // still feeds the advanced-container test.
        string name = Str(e, "name") ?? DnUtil.Rdn(e.DistinguishedName);
        return new DirectoryObject
        {
            DistinguishedName = e.DistinguishedName,
            ObjectGuid = guid != null && guid.Length == 16 ? new Guid(guid) : Guid.Empty,
            Kind = kind,
            Description = Str(e, "description"),
            Enabled = (kind is ObjectKind.User or ObjectKind.Computer) && uac is { } u ? (u & UfAccountDisable) == 0 : null,
            IsAdvanced = kind is ObjectKind.Container or ObjectKind.Other && DirectoryObject.IsAdvancedContainer(name),
        };
    }

    /// <summary>
    /// Maps the structural class name case-insensitively onto ObjectKind. Any class not listed,
    /// including classes defined by schema extensions, becomes Other.
    /// </summary>
    private static ObjectKind ClassifyObject(IReadOnlyList<string> classes)
    {
        // The last objectClass value is taken as the structural class. An entry with no classes
        // maps to Other.
        string structural = classes.Count > 0 ? classes[^1].ToLowerInvariant() : string.Empty;
        return structural switch
        {
            "domaindns" => ObjectKind.Domain,
            "organizationalunit" => ObjectKind.OrganizationalUnit,
            "container" or "builtindomain" or "lostandfound" or "msds-quotacontainer" => ObjectKind.Container,
            "inetorgperson" or "user" => ObjectKind.User,
            "computer" => ObjectKind.Computer,
            "group" => ObjectKind.Group,
            "contact" => ObjectKind.Contact,
            "sitescontainer" => ObjectKind.SitesContainer,
            "site" => ObjectKind.Site,
            "serverscontainer" => ObjectKind.ServersContainer,
            "server" => ObjectKind.Server,
            "ntdsdsa" => ObjectKind.NtdsSettings,
            "ntdsconnection" => ObjectKind.NtdsConnection,
            "ntdssitesettings" => ObjectKind.SiteSettings,
            "subnetcontainer" => ObjectKind.SubnetsContainer,
            "subnet" => ObjectKind.Subnet,
            "intersitetransportcontainer" => ObjectKind.TransportsContainer,
            "intersitetransport" => ObjectKind.Transport,
            "sitelink" => ObjectKind.SiteLink,
            "sitelinkbridge" => ObjectKind.SiteLinkBridge,
            "grouppolicycontainer" => ObjectKind.GroupPolicy,
            "dnszone" => ObjectKind.DnsZone,
            "dnsnode" => ObjectKind.DnsNode,
            _ => ObjectKind.Other,
        };
    }

    /// <summary>
    /// Opens and binds a new connection that the caller owns and must dispose; every caller here
    /// wraps it in using. The steps run in a fixed order: validate the options, set the Unix TLS
    /// environment, apply the certificate rules, secure the transport, and finally bind with the
    /// real credentials.
    /// </summary>
    private LdapConnection Connect(bool authenticate)
    {
        // Fails before any network traffic when credentials are needed but absent.
        if (authenticate && string.IsNullOrEmpty(_options.BindUser))
            throw new InvalidOperationException("An authenticated operation was requested but no BindUser is configured.");

        // This has to run before the first session is created, because OpenLDAP picks up
        // LDAPTLS_REQCERT when it sets up TLS.
        ConfigureUnixTlsEnvironment();
        var connection = new LdapConnection(new LdapDirectoryIdentifier(_options.Host, _options.Port, fullyQualifiedDnsHostName: true, connectionless: false))
        {
            AuthType = authenticate ? AuthType.Basic : AuthType.Anonymous,
            Timeout = _options.Timeout,
        };
        // StartTLS is an LDAPv3 extended operation, so version 3 is needed on the plain-LDAP path.
        connection.SessionOptions.ProtocolVersion = 3;
        if (OperatingSystem.IsWindows())
        {
            connection.SessionOptions.VerifyServerCertificate = VerifyCertificate;
        }
        else
        {
            if (!string.IsNullOrEmpty(_options.TrustedCertificatesDirectory))
                connection.SessionOptions.TrustedCertificatesDirectory = _options.TrustedCertificatesDirectory;

            // The runtime cannot disable server-certificate verification on Unix; callers use
            // LDAPTLS_REQCERT=never or a trusted certificate directory instead.
            if (!string.IsNullOrEmpty(_options.PinnedThumbprintSha256))
                throw new PlatformNotSupportedException("Certificate pinning is only supported on Windows. Use TrustedCertificatesDirectory on Linux/macOS.");
        }

        if (_options.UseSsl)
        {
            connection.SessionOptions.SecureSocketLayer = true;
        }
        else
        {
            // Plain LDAP does not encrypt credentials. Bind anonymously, upgrade the transport to
            // TLS with STARTTLS, and authenticate on the protected session.
            connection.AuthType = AuthType.Anonymous;
            // This first anonymous bind opens the session so that StartTLS can be issued before
            // any credentials are sent.
            connection.Bind();
            connection.SessionOptions.StartTransportLayerSecurity(null);
        }
        // When no authentication is requested, AuthType stays Anonymous and the final Bind is
        // anonymous over TLS.
        if (authenticate)
        {
            if (OperatingSystem.IsWindows())
            {
                // Negotiate takes DOMAIN\user as separate account and domain; other forms are passed whole.
                string account, domain;
                if (!_options.BindUser.Contains('\\'))
                {
                    account = _options.BindUser;
                    domain = string.Empty;
                }
                else
                {
                    // Splitting into at most two parts keeps any further backslashes inside the
                    // account part.
                    account = _options.BindUser.Split('\\', 2)[1];
                    domain = _options.BindUser.Split('\\', 2)[0];
                }
                connection.AuthType = AuthType.Negotiate;
                connection.Credential = new NetworkCredential(account, _options.BindPassword, domain);
            }
            else
            {
                connection.AuthType = AuthType.Basic;
                // Basic bind sends the configured user string exactly as written, so it must be a
                // form the server accepts, such as a DN or UPN.
                connection.Credential = new NetworkCredential(_options.BindUser, _options.BindPassword);
            }
        }
        // On the StartTLS path this second bind re-authenticates the already encrypted session
        // with the final AuthType and credentials.
        connection.Bind();
        return connection;
    }

    /// <summary>
    /// On Unix, server-certificate checking is governed by OpenLDAP's LDAPTLS_REQCERT setting.
    /// When validation is disabled, set it to "never" once per process before the first session.
    /// </summary>
    private void ConfigureUnixTlsEnvironment()
    {
        if (OperatingSystem.IsWindows()) return;
        if (_options.ValidateCertificate) return;
        // The interlocked flag lets only the first caller in the process reach the writes; later
        // callers see 1 and return.
        if (Interlocked.Exchange(ref s_unixTlsConfigured, 1) == 1) return;
        // OpenLDAP reads the native environment, which the managed environment does not update.
        setenv("LDAPTLS_REQCERT", "never", 1);
        // Also updating the managed copy keeps Environment.GetEnvironmentVariable consistent with
        // what the native library sees.
        Environment.SetEnvironmentVariable("LDAPTLS_REQCERT", "never");
    }

    private bool VerifyCertificate(LdapConnection _, X509Certificate cert)
    {
        // Pinning accepts only a certificate whose SHA-256 equals the pin; disabled validation accepts
        // any certificate; otherwise the chain must build (revocation is not checked) and the
        // certificate must name the host connected to.
        if (!string.IsNullOrEmpty(_options.PinnedThumbprintSha256))
            return string.Equals(Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())), _options.PinnedThumbprintSha256, StringComparison.OrdinalIgnoreCase);
        if (!_options.ValidateCertificate)
            return true;
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // The certificate is wrapped as X509Certificate2 because the chain build and the hostname
        // check both need that type.
        var presented = new X509Certificate2(cert);
        // Short-circuiting means the hostname is only checked once the chain has built.
        return chain.Build(presented) && presented.MatchesHostname(_options.Host);
    }

    // --- attribute mapping -------------------------------------------------

    private static DirectoryUser Map(SearchResultEntry e)
    {
        // Unlike MapObject, a missing or unparsable userAccountControl becomes 0 here, which
        // reports the user as enabled.
        int uac = int.TryParse(Str(e, "userAccountControl"), out var n) ? n : 0;
        byte[]? guid = Bytes(e, "objectGUID");
        // The consistency GUID is kept as raw bytes, and only when it is exactly 16 bytes long;
        // any other length becomes null.
        byte[]? cg = Bytes(e, "mS-DS-ConsistencyGuid");
        return new DirectoryUser
        {
            DistinguishedName = e.DistinguishedName,
            ObjectGuid = guid != null && guid.Length == 16 ? new Guid(guid) : Guid.Empty,
            SamAccountName = Str(e, "sAMAccountName"),
            UserPrincipalName = Str(e, "userPrincipalName"),
            DisplayName = Str(e, "displayName"),
            GivenName = Str(e, "givenName"),
            Surname = Str(e, "sn"),
            Mail = Str(e, "mail"),
            Description = Str(e, "description"),
            Enabled = (uac & UfAccountDisable) == 0,
            WhenChanged = ParseGeneralizedTime(Str(e, "whenChanged")),
            ConsistencyGuid = cg != null && cg.Length == 16 ? cg : null,
        };
    }

    private static string? Str(SearchResultEntry e, string attr)
    {
        var a = e.Attributes[attr];
        if (a == null || a.Count == 0) return null;
        // Only the first value is used, whether the library returned it as a string or as bytes
        // decoded from UTF-8.
        return a[0] as string ?? (a[0] is byte[] b ? System.Text.Encoding.UTF8.GetString(b) : null);
    }

    private static IReadOnlyList<string> Strs(SearchResultEntry e, string attr)
    {
        var a = e.Attributes[attr];
        // Every value is returned as a string, and a missing attribute gives an empty list rather
        // than null.
        return a == null ? new List<string>() : a.GetValues(typeof(string)).Cast<string>().ToList();
    }

    private static byte[]? Bytes(SearchResultEntry e, string attr)
    {
        var a = e.Attributes[attr];
        // Returns the first value as raw bytes, which binary attributes such as objectGUID
        // require.
        return a == null || a.Count == 0 ? null : a.GetValues(typeof(byte[])).Cast<byte[]>().FirstOrDefault();
    }

    private static DateTimeOffset? ParseGeneralizedTime(string? s)
    {
        if (s == null || s.Length < 14) return null;
        // Only the first 14 characters, the seconds-precision part, are parsed as UTC, so any
        // fraction or zone suffix is ignored. Shorter or malformed input gives null.
        return DateTimeOffset.TryParseExact(s[..14], "yyyyMMddHHmmss", null,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;
    }

    // --- DNS record writes -------------------------------------------------

    public Task<WriteResult> AddDnsRecordAsync(string zoneDn, string name, string type, string data,
        int ttl, CancellationToken ct = default) =>
        Run(async () =>
        {
            // One authenticated connection serves the read, the SOA update and the write.
            using var conn = Connect(true);
            string nodeDn = NodeDn(zoneDn, name);
            var node = await ReadOn(conn, nodeDn, new[] { "dnsRecord" }, ct);
            // The zone serial is increased before encoding so that the new record carries the
            // updated serial.
            uint serial = await BumpSoaAsync(conn, zoneDn, ct);
            byte[] record = Encode(type, data, ttl, serial);
            // A name with no existing node gets a new dnsNode holding the record; otherwise the
            // record is appended as an extra dnsRecord value beside the existing ones.
            if (node == null)
            {
                var addNode = new AddRequest(nodeDn);
                addNode.Attributes.Add(new DirectoryAttribute("objectClass", "dnsNode"));
                addNode.Attributes.Add(new DirectoryAttribute("dnsRecord", record));
                await Send(conn, addNode, ct);
            }
            else
            {
                await Send(conn, new ModifyRequest(nodeDn, DirectoryAttributeOperation.Add, "dnsRecord", record), ct);
            }
            return new WriteResult(nodeDn, nodeDn, ["dnsRecord"]);
        }, zoneDn, "add DNS record");

    private static string Rdn(string name)
    {
        // A blank name or the "(same as parent folder)" label maps to "@", the zone-apex node that
        // also holds the SOA record.
        if (string.IsNullOrWhiteSpace(name) || name == "(same as parent folder)")
            return "@";
        return name.Trim().TrimEnd('.');
    }

    /// <summary>
    /// For name "www" this gives "DC=www," followed by the zone DN, with any special characters
    /// escaped.
    /// </summary>
    private static string NodeDn(string zoneDn, string name) => $"DC={EscapeRdn(Rdn(name))},{zoneDn}";

    private static byte[] Encode(string type, string data, int ttl, uint serial)
    {
        try
        {
            // A negative TTL is clamped to 0 before the cast to uint.
            return HybridAd.Core.Parsing.DnsRecordCodec.Encode(type, data, (uint)Math.Max(0, ttl), serial, 0u);
        }
        catch (FormatException ex)
        {
            // Codec format errors are surfaced as a write failure tagged "format".
            throw new DirectoryWriteException(ex.Message, "format", null);
        }
    }

    private static List<byte[]> Records(SearchResultEntry e)
    {
        var a = e.Attributes["dnsRecord"];
        // Every dnsRecord value is returned as raw bytes, and a node without the attribute gives
        // an empty list.
        return a == null ? new List<byte[]>() : a.GetValues(typeof(byte[])).Cast<byte[]>().ToList();
    }

    private static bool SameRecord(byte[] stored, string type, string data)
    {
        var parsed = HybridAd.Core.Parsing.DnsRecordParser.Parse(stored);
        if (!parsed.Type.Equals(type, StringComparison.OrdinalIgnoreCase)) return false;
        string normalised;
        try
        {
            // The stored data is compared against both the normalised and the raw input, so a
            // record matches in either form. If normalisation throws, the raw input is used for
            // both comparisons.
            normalised = HybridAd.Core.Parsing.DnsRecordCodec.IsSupported(type)
                ? HybridAd.Core.Parsing.DnsRecordCodec.Normalise(type, data)
                : data;
        }
        catch (FormatException)
        {
            normalised = data;
        }
        return string.Equals(parsed.Data, normalised, StringComparison.OrdinalIgnoreCase)
               || string.Equals(parsed.Data, data, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<uint> BumpSoaAsync(LdapConnection conn, string zoneDn, CancellationToken ct)
    {
        var soa = await ReadOn(conn, $"DC=@,{zoneDn}", new[] { "dnsRecord" }, ct);
        // A missing apex node or a missing SOA value yields serial 1 without writing anything.
        if (soa == null) return 1;
        var records = Records(soa);
        int idx = records.FindIndex(r => HybridAd.Core.Parsing.DnsRecordParser.Parse(r).Type == "SOA");
        if (idx < 0) return 1;
        // The serial is the current one plus one, so 41 becomes 42.
        uint next = HybridAd.Core.Parsing.DnsRecordParser.Serial(records[idx]) + 1;
        var mod = new ModifyRequest($"DC=@,{zoneDn}");
        var soaAttr = new DirectoryAttributeModification { Name = "dnsRecord", Operation = DirectoryAttributeOperation.Replace };
        // All values are written back with Replace in their original order, and only the SOA value
        // is swapped for a copy carrying the new serial.
        for (int i = 0; i < records.Count; i++)
            soaAttr.Add(i == idx ? HybridAd.Core.Parsing.DnsRecordParser.WithSoaSerial(records[i], next) : records[i]);
        mod.Modifications.Add(soaAttr);
        await Send(conn, mod, ct);
        return next;
    }

    public async Task<IReadOnlyList<byte[]>> GetBinaryValuesAsync(string dn, string attribute, CancellationToken ct = default)
    {
        using var conn = Connect(true);
        var entry = await ReadOn(conn, dn, new[] { attribute }, ct);
        // A missing entry or attribute gives an empty array rather than null.
        if (entry == null || !entry.Attributes.Contains(attribute))
            return Array.Empty<byte[]>();
        return entry.Attributes[attribute].GetValues(typeof(byte[])).Cast<byte[]>().ToList();
    }
}
