namespace Dallario.Models;

/// <summary>
/// Defines LocalLicense validation result.
/// </summary>
public sealed record LocalLicenseValidationResult(LocalLicenseValidationStatus Status, string Message)
{
    /// <summary>
    /// Gets a value indicating offline startup can continue.
    /// </summary>
    public bool IsStartAllowed => Status is LocalLicenseValidationStatus.StartAllowed or LocalLicenseValidationStatus.RefreshDue;

    /// <summary>
    /// Gets a value indicating the local refresh window has opened.
    /// </summary>
    public bool IsRefreshDue => Status == LocalLicenseValidationStatus.RefreshDue;

    /// <summary>
    /// Gets a value indicating the startup path must block.
    /// </summary>
    public bool BlocksStartup => !IsStartAllowed;

    /// <summary>
    /// Creates an allowed result.
    /// </summary>
    public static LocalLicenseValidationResult Allowed() =>
        new(LocalLicenseValidationStatus.StartAllowed, "License is valid for offline startup.");

    /// <summary>
    /// Creates a refresh-due result.
    /// </summary>
    public static LocalLicenseValidationResult RefreshDue() =>
        new(LocalLicenseValidationStatus.RefreshDue, "License is valid for offline startup, but refresh is due.");

    /// <summary>
    /// Creates a blocking result.
    /// </summary>
    public static LocalLicenseValidationResult Blocked(LocalLicenseValidationStatus status, string message)
    {
        // Allowed and RefreshDue both permit startup, so passing either here would yield a
        // "blocked" result whose BlocksStartup is false; only the other statuses are accepted.
        if (status is LocalLicenseValidationStatus.StartAllowed or LocalLicenseValidationStatus.RefreshDue)
        {
            throw new ArgumentException("Use Allowed or RefreshDue for non-blocking validation results.", nameof(status));
        }

        // The message is kept as given; no default text is supplied for blocking statuses.
        return new LocalLicenseValidationResult(status, message);
    }
}
