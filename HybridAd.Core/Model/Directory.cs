namespace HybridAd.Core.Model;

/// <summary>A group's scope as the directory records it; <see cref="Unknown"/> where the type bits decode to none of the three.</summary>
public enum GroupScope
{
    /// <summary>
    /// Declaration order fixes the underlying values 0 to 3, so inserting a member renumbers the
    /// later ones; Unknown stays last as the fallback when the type bits match no scope.
    /// </summary>
    DomainLocal,
    Global,
    Universal,
    Unknown
}

/// <summary>The directory object class the snap-in's column formatter keys on — these map to the object-type glyph the tree, list, and properties drawer share. <see cref="Other"/> is the honest default for a class this build doesn't model (User when <c>userAccountControl</c> is present).</summary>
public enum ObjectKind
{
    /// <summary>The domain root (the <c>domainDNS</c> class AD composes it with top).</summary>
    Domain,
    /// <summary>
    /// Members are numbered by position, so the site, transport, policy and DNS kinds appended
    /// after Other depend on it keeping its place; new kinds belong at the end.
    /// </summary>
    OrganizationalUnit,
    /// <summary>Generic containers (CN=Users, CN=Computers).</summary>
    Container,
    User,
    Group,
    Computer,
    Contact,
    /// <summary>Anything this build doesn't model — still rendered with a safe glyph.</summary>
    Other,
    /// <summary>The AD-internal sites container.</summary>
    SitesContainer,
    Site,
    ServersContainer,
    Server,
    NtdsSettings,
    NtdsConnection,
    SiteSettings,
    SubnetsContainer,
    Subnet,
    /// <summary>The inter-site transports container.</summary>
    TransportsContainer,
    Transport,
    SiteLink,
    SiteLinkBridge,
    GroupPolicy,
    DnsZone,
    DnsNode,
    /// <summary>An Entra ID user with no on-premises object, shown among search results.</summary>
    CloudUser
}
