/*
 * Declares immutable records for licence, sign-in option, product and session data, plus an
 * exception that only passes its message to the base exception.
 */
namespace HybridAd.Web.Auth;

public sealed record LicenseSummaryDto(string Status, string Edition, bool WritesAllowed, string Message,
    int Seats, IReadOnlyList<string> Tools, bool IsFree, int ListCap, DateTimeOffset? ExpiresAt);

public sealed class SeatsExhaustedException(string message) : Exception(message);

public sealed record SignInOptionsDto(bool Local, bool ActiveDirectory, bool Entra, string? DomainName, string? TenantName);

/// <summary>
/// The three support fields default to empty strings, so callers may omit them.
/// </summary>
public sealed record ProductDto(string Name, string Company, string Version,
    string SupportEmail = "", string SupportNote = "", string OrderUrl = "");

/// <summary>
/// Being a record, two sessions with equal field values compare equal.
/// </summary>
public sealed record SessionDto(string Sid, bool Current, string User, string Method, DateTimeOffset SignedIn,
    DateTimeOffset LastSeen, DateTimeOffset Expires, string Ip, bool CountsTowardSeats);
