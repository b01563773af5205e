namespace HybridAd.Core.Write;

/// <summary>
/// Input for <see cref="Abstractions.IOnPremDirectoryWriter.CreateGpoAsync"/>.
/// </summary>
public sealed record NewGpo(
    string Name);
