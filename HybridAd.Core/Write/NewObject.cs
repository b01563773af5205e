namespace HybridAd.Core.Write;

/// <summary>
/// Input for <see cref="Abstractions.IOnPremDirectoryWriter.CreateObjectAsync"/>: an object of any
/// class, created at "Rdn,ParentDn" with the given object classes and attributes.
/// </summary>
public sealed record NewObject(
    string ParentDn,
    string Rdn,
    IReadOnlyList<string> ObjectClasses,
    IReadOnlyDictionary<string, List<string>> Attributes);
