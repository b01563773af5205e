namespace HybridAd.Core.Write;

/// <summary>One pending change to an attribute (attribute editor): the bounded operation set the shipped editor surfaces.</summary>
public enum ChangeOp { Replace, Add, Remove, Clear }
