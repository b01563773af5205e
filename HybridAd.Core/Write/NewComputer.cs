namespace HybridAd.Core.Write;

/// <summary>
/// Input for <see cref="Abstractions.IOnPremDirectoryWriter.CreateComputerAsync"/>.
/// </summary>
/// <param name="ParentDn">Distinguished name of the parent container (e.g. "OU=Servers,DC=contoso,DC=local").</param>
/// <param name="Name">Object "Name" (cn value).</param>
/// <param name="Description">Description attribute. Optional.</param>
public sealed record NewComputer(
    string ParentDn,
    string Name,
    string? Description);
