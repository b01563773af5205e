namespace HybridAd.Core.Write;

/// <summary>
/// A refused directory write. Code is a short reason ("exists", "notfound", "nonleaf",
/// "password", "constraint", "format", ...) that the API turns into an HTTP status.
/// </summary>
public sealed class DirectoryWriteException(string message, string code, Exception? inner = null)
    : Exception(message, inner)
{
    public string Code { get; } = code;
}
