/*
 * Request and response shapes for local sign-in and for the current user's session, setup, license
 * and product state.
 */
using HybridAd.Web.Settings;

namespace HybridAd.Web.Auth;

public sealed record LocalSignInRequest(string Username, string Password);

public sealed record MeDto(bool Authenticated, string? User, string? Method, IReadOnlyList<string> Roles,
                           bool NeedsSetup, SignInOptionsDto SignIn,
                           LicenseSummaryDto License, string Credentials, ProductDto Product);
