/*
 * Desktop session token with its user id, optional account label, and issue and expiry times.
 */
namespace Dallario.Models;

public sealed record DesktopAuthSession(
    string DesktopSessionToken,
    string ClerkUserId,
    string? AccountLabel,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc);
