using HybridAd.Core.Model;

namespace HybridAd.Core.Write;

/// <summary>
/// Input for <see cref="Abstractions.IOnPremDirectoryWriter.CreateGroupAsync"/>.
/// </summary>
public sealed record NewGroup(
    string ParentDn,
    string Name,
    string SamAccountName,
    GroupScope Scope,
    bool IsSecurity,
    string? Description);
