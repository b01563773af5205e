namespace HybridAd.Core.Write;

/// <summary>
/// Input for <see cref="IAdWriter.CreateGpoAsync"/>.
/// </summary>
public sealed record NewGpo(
    string Name);
