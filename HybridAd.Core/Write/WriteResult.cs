namespace HybridAd.Core.Write;

/// <summary>
/// Outcome of one directory write: the object written, its new DN after a move or rename (or the
/// created object's DN), and the attributes that changed, which the audit trail records.
/// </summary>
public sealed record WriteResult(string Dn, string? NewDn, IReadOnlyList<string> ChangedAttributes);
