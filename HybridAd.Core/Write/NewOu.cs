namespace HybridAd.Core.Write;

/// <summary>
/// Input for <see cref="IAdWriter.CreateOuAsync"/>.
/// </summary>
public sealed record NewOu(
    string ParentDn,
    string Name,
    string? Description,
    bool ProtectFromAccidentalDeletion = true);
