namespace HybridAd.Directory.Graph;

/// <summary>A Graph call that failed; the message carries the method, path, HTTP status and Graph's own message.</summary>
public sealed class GraphRequestException(string message) : Exception(message);

/// <summary>The app could not get a token: no usable certificate, or the sign-in service refused the assertion.</summary>
public sealed class GraphAuthException(string message) : Exception(message);
