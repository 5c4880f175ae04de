/*
 * Auth status and message, with account label and expiry optional and null by default.
 */
namespace Dallario.Models;

public sealed record DesktopAuthStateSnapshot(
    DesktopAuthStatus Status,
    string Message,
    string? AccountLabel = null,
    DateTimeOffset? ExpiresAtUtc = null);
