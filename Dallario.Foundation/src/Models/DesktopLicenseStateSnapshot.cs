/*
 * License snapshot pairing status and message with startup and refresh-due flags; tier and expiry
 * are optional.
 */
namespace Dallario.Models;

public sealed record DesktopLicenseStateSnapshot(
    DesktopLicenseStatus Status,
    string Message,
    bool AllowsStartup,
    bool IsRefreshDue,
    string? LicenseTier = null,
    DateTimeOffset? ExpiresAtUtc = null)
{
    /// <summary>
    /// Always the negation of AllowsStartup, so the two never disagree.
    /// </summary>
    public bool BlocksStartup => !AllowsStartup;
}
