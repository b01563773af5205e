/*
 * Declares two immutable, value-compared records: a password entry and a write result listing
 * changed attributes.
 */
using System.Collections.Generic;

namespace HybridAd.Web.Api;

public sealed record CloudPasswordDto(string Id, string Password, bool ForceChange);

public sealed record WriteResponseDto(
	string Dn,
	string? NewDn,
	IReadOnlyList<string> ChangedAttributes,
	string RanAs,
	string Hint);
