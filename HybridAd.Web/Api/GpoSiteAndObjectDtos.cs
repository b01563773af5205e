/*
 * Immutable request and response records for creating computers, group policy objects, sites and
 * generic directory objects, replacing a scope's policy links and options, and switching an item's
 * cloud-enabled flag.
 */
using System;
using System.Collections.Generic;

namespace HybridAd.Web.Api
{
    public sealed record NewComputerDto(string ParentDn, string Name, string? Description);

    public sealed record GpLinkInDto(Guid GpoId, string GpoDn, int Order, bool Enforced, bool Disabled);
    public sealed record GpLinksDto(string ScopeDn, List<GpLinkInDto> Links);
    public sealed record GpOptionsDto(string ScopeDn, bool BlockInheritance);
    public sealed record NewGpoDto(string Name);
    public sealed record GpoDto(string Dn, string? SysvolPath);

    public sealed record NewSiteDto(string ParentDn, string Name, string? SiteLinkDn);

    /// <summary>
    /// Each attribute name maps to a list of values, so one entry can carry several values.
    /// </summary>
    public sealed record NewObjectDto(string ParentDn, string Rdn, List<string> ObjectClasses, Dictionary<string, List<string>> Attributes);

    public sealed record CloudEnabledDto(string Id, bool Enabled);
}
