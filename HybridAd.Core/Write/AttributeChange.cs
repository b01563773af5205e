namespace HybridAd.Core.Write;

/// <summary>One change from the attribute editor: the attribute, its values, and how they apply.</summary>
public sealed record AttributeChange(string Name, IReadOnlyList<string> Values, ChangeOp Op);
