namespace HybridAd.Core.Model;

using System;

/// <summary>One GPO link on an OU.</summary>
/// <param name="GpoId">The GPO's GUID.</param>
/// <param name="GpoDn">The DN of the <c>groupPolicyContainer</c> object.</param>
/// <param name="Order">Link processing order.</param>
/// <param name="Enforced">"No Override" (AD <c>linkOptions</c> bit 1).</param>
/// <param name="Disabled">Link-disabled (AD <c>linkOptions</c> bit 0).</param>
public sealed record GpLink(Guid GpoId, string GpoDn, int Order, bool Enforced, bool Disabled);

/// <summary>One link target on an OU.</summary>
/// <param name="Dn">The DN of the object the link references.</param>
/// <param name="Name">The target's name.</param>
/// <param name="Kind">The kind of object the link resolved to.</param>
/// <param name="Enforced">Whether the link is enforced.</param>
/// <param name="Disabled">Whether the link is disabled.</param>
/// <param name="Order">Link processing order.</param>
public sealed record GpLinkTarget(
    string    Dn,
    string    Name,
    ObjectKind Kind,
    bool      Enforced,
    bool      Disabled,
    int       Order);
