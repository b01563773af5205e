namespace HybridAd.Core.Security;

/// <summary>One entry of the rights catalogue: a right, property or class GUID, its name, its kind,
/// and the object classes it applies to (empty when it is not restricted).</summary>
public sealed record RightInfo(Guid Id, string Name, RightKind Kind, IReadOnlyList<Guid> AppliesTo);
