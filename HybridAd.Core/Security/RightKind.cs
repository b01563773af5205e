namespace HybridAd.Core.Security;

/// <summary>The kind of an extended right from <c>rightsGuid</c>; it drives the crib's Controls vs validated-write vs property-write columns.</summary>
public enum RightKind { ExtendedRight, PropertySet, ValidatedWrite, Property, Class }
