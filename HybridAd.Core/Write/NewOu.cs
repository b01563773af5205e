namespace HybridAd.Core.Write;

/// <summary>
/// Input for <see cref="Abstractions.IOnPremDirectoryWriter.CreateOuAsync"/>.
/// </summary>
public sealed record NewOu(
    string ParentDn,
    string Name,
    string? Description,
    bool ProtectFromAccidentalDeletion = true);
