using System;
using System.Collections.Generic;

namespace HybridAd.Core.Model
{
    /// <summary>
    /// A directory group together with its members and the groups it belongs to.
    /// </summary>
    public sealed record GroupDetail
    {
        /// <summary>
        /// Both lists default to empty arrays, never null, so callers can enumerate without checks.
        /// </summary>
        public required DirectoryObject Group { get; init; }

        public GroupScope Scope { get; init; }

        public bool IsSecurity { get; init; }

        /// <summary>Optional mail (on-prem group <c>mail</c>).</summary>
        public string? Mail { get; init; }

        /// <summary>
        /// Objects that are members of this group.
        /// </summary>
        public IReadOnlyList<DirectoryObject> Members { get; init; }
            = Array.Empty<DirectoryObject>();

        /// <summary>
        /// Groups this group is a member of.
        /// </summary>
        public IReadOnlyList<DirectoryObject> MemberOf { get; init; }
            = Array.Empty<DirectoryObject>();
    }
}
