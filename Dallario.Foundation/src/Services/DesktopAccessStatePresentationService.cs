/*
 * Maps the desktop app's access situation to a DesktopAccessStateSnapshot, which holds a kind,
 * title, message, a startup-blocking flag and one primary action with its label, tooltip and
 * enabled flag. Snapshots come from three places: the public factories for each state, a persisted
 * or passed-in status token via CreateFromLaunchStatus, or live auth and licence snapshots via
 * CreateForCurrentState. CreateStatusToken and ParseStatusToken form a matched pair, so a kind
 * written as a token reads back as the same kind. Caller-supplied messages are cleaned before
 * display by shared helpers that supply fallbacks, hide generic auth text and strip a licence
 * prefix. The class holds no state, so calls may come in any order.
 */
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Turns auth and licence state, or a status token, into the title, message and primary action
/// shown on the access screen.
/// </summary>
public sealed class DesktopAccessStatePresentationService
{
    /// <summary>
    /// Blocks startup with an empty, disabled action. Both entry points use it as their fallback:
    /// CreateFromLaunchStatus for unrecognised tokens, and CreateForCurrentState only when auth and
    /// licence are both Unknown.
    /// </summary>
    public DesktopAccessStateSnapshot CreateUnknown()
    {
        return new DesktopAccessStateSnapshot(
            DesktopAccessStateKind.Unknown,
            "Checking your Dallario access",
            "Please wait a moment.",
            BlocksStartup: true,
            PrimaryActionKind: DesktopAccessPrimaryActionKind.None,
            PrimaryActionLabel: string.Empty,
            PrimaryActionToolTip: string.Empty,
            IsPrimaryActionEnabled: false);
    }

    /// <summary>
    /// Of all the snapshots built here, Ready is the only one with BlocksStartup false. It takes no
    /// message, so any message passed alongside a "ready" token is dropped.
    /// </summary>
    public DesktopAccessStateSnapshot CreateReady()
    {
        return new DesktopAccessStateSnapshot(
            DesktopAccessStateKind.Ready,
            "Dallario is ready",
            "Dallario access is available for this Windows profile.",
            BlocksStartup: false,
            PrimaryActionKind: DesktopAccessPrimaryActionKind.None,
            PrimaryActionLabel: string.Empty,
            PrimaryActionToolTip: string.Empty,
            IsPrimaryActionEnabled: false);
    }

    /// <summary>
    /// Unlike the failure states, this only swaps a null or blank message for the default and never
    /// strips a licence prefix. The label is filled in but the action kind is None and disabled, so
    /// the button reads as a status rather than a control.
    /// </summary>
    public DesktopAccessStateSnapshot CreateOpeningBrowser(string? message = null)
    {
        return new DesktopAccessStateSnapshot(
            DesktopAccessStateKind.OpeningBrowser,
            "Sign in to use Dallario",
            string.IsNullOrWhiteSpace(message) ? "Opening your default browser" : message,
            BlocksStartup: true,
            PrimaryActionKind: DesktopAccessPrimaryActionKind.None,
            PrimaryActionLabel: "Opening browser",
            PrimaryActionToolTip: "Dallario is opening the sign-in page in the default browser.",
            IsPrimaryActionEnabled: false);
    }

    /// <summary>
    /// This is the one waiting state with an enabled SignIn action, so the user can relaunch the
    /// browser. CreateForCurrentState calls it with no message, so the default text always shows
    /// there.
    /// </summary>
    public DesktopAccessStateSnapshot CreateBrowserInProgress(string? message = null)
    {
        return new DesktopAccessStateSnapshot(
            DesktopAccessStateKind.BrowserInProgress,
            "Continue in your browser",
            string.IsNullOrWhiteSpace(message)
                ? "Finish sign-in in your default browser."
                : message,
            BlocksStartup: true,
            PrimaryActionKind: DesktopAccessPrimaryActionKind.SignIn,
            PrimaryActionLabel: "Open browser again",
            PrimaryActionToolTip: "Open the sign-in page in the default browser again.",
            IsPrimaryActionEnabled: true);
    }

    /// <summary>
    /// Only CreateFromLaunchStatus reaches this state within the class; CreateForCurrentState never
    /// produces FinishingSetup. The action stays disabled, with "Working..." as its label.
    /// </summary>
    public DesktopAccessStateSnapshot CreateFinishingSetup(string? message = null)
    {
        return new DesktopAccessStateSnapshot(
            DesktopAccessStateKind.FinishingSetup,
            "Finishing setup",
            string.IsNullOrWhiteSpace(message)
                ? "Setting up Dallario for this Windows profile..."
                : message,
            BlocksStartup: true,
            PrimaryActionKind: DesktopAccessPrimaryActionKind.None,
            PrimaryActionLabel: "Working...",
            PrimaryActionToolTip: "Dallario is finishing sign-in and local setup.",
            IsPrimaryActionEnabled: false);
    }

    public DesktopAccessStateSnapshot CreateTemporaryFailure(string? message = null)
    {
        // Delegates to the static core so that the static paths, such as CreateForCurrentState's
        // ValidationFailed branch and the token switch, can build the same snapshot without an
        // instance.
        return CreateTemporaryFailureCore(message);
    }

    /// <summary>
    /// Unrecognized or null tokens fall through to the Unknown state, which blocks the screen and
    /// shows no action.
    /// </summary>
    public DesktopAccessStateSnapshot CreateFromLaunchStatus(string? statusToken, string? message)
    {
        // The token is parsed first and then dispatched. For example, "Browser-In-Progress"
        // lowercases to "browser-in-progress" and yields CreateBrowserInProgress(message). Ready
        // and Unknown ignore the message entirely.
        return ParseStatusToken(statusToken) switch
        {
            DesktopAccessStateKind.Ready => CreateReady(),
            DesktopAccessStateKind.SignInRequired => CreateSignInRequired(message),
            DesktopAccessStateKind.OpeningBrowser => CreateOpeningBrowser(message),
            DesktopAccessStateKind.BrowserInProgress => CreateBrowserInProgress(message),
            DesktopAccessStateKind.FinishingSetup => CreateFinishingSetup(message),
            DesktopAccessStateKind.ActivationFailed => CreateActivationFailed(message),
            DesktopAccessStateKind.DeviceLimitReached => CreateDeviceLimitReached(message),
            DesktopAccessStateKind.VersionNotCovered => CreateVersionNotCovered(message),
            DesktopAccessStateKind.OfflineRefreshRequired => CreateOfflineRefreshRequired(message),
            DesktopAccessStateKind.AccessRevoked => CreateAccessRevoked(message),
            DesktopAccessStateKind.TemporaryFailure => CreateTemporaryFailureCore(message),
            _ => CreateUnknown(),
        };
    }

    /// <summary>
    /// The order of these checks matters. A licence that allows startup wins even while signing in;
    /// an in-progress sign-in wins over any licence failure; and the Unknown screen is shown only
    /// when both auth and licence are unknown.
    /// </summary>
    public DesktopAccessStateSnapshot CreateForCurrentState(
        DesktopAuthStateSnapshot authState,
        DesktopLicenseStateSnapshot licenseState)
    {
        // Both arguments are checked before any status is read, so a null snapshot throws instead
        // of falling through to a default screen.
        ArgumentNullException.ThrowIfNull(authState);
        ArgumentNullException.ThrowIfNull(licenseState);

        // Checked first so that a usable licence ends the access flow even if auth is Expired or
        // Failed at the same moment.
        if (licenseState.AllowsStartup)
        {
            return CreateReady();
        }

        // Reached only when the licence does not allow startup. The browser-in-progress screen is
        // shown with its default message, and authState.Message is not used.
        if (authState.Status == DesktopAuthStatus.Authenticating)
        {
            return CreateBrowserInProgress();
        }

        // Requires both to be Unknown. If only auth is Unknown, the switch below sends the user to
        // sign-in instead.
        if (authState.Status == DesktopAuthStatus.Unknown
            && licenseState.Status == DesktopLicenseStatus.Unknown)
        {
            // This Unknown screen blocks startup with no action, so the caller must supply fresh
            // snapshots later to move off it.
            return CreateUnknown();
        }

        // Any auth status that is not signed in asks for sign-in first. Licence reasons are shown
        // only once auth has moved past these states.
        return authState.Status switch
        {
            DesktopAuthStatus.Unknown or
            DesktopAuthStatus.Unauthenticated or
            DesktopAuthStatus.Expired or
            DesktopAuthStatus.Failed
                => CreateSignInRequired(authState.Message),
            _ => licenseState.Status switch
            {
                DesktopLicenseStatus.VersionNotLicensed or DesktopLicenseStatus.UpgradeDenied
                    => CreateVersionNotCovered(licenseState.Message),
                DesktopLicenseStatus.Revoked
                    => CreateAccessRevoked(licenseState.Message),
                DesktopLicenseStatus.Expired or DesktopLicenseStatus.RefreshDenied
                    => CreateOfflineRefreshRequired(licenseState.Message),
                DesktopLicenseStatus.ActivationDenied
                    => ContainsDeviceLimitHint(licenseState.Message)
                        ? CreateDeviceLimitReached(licenseState.Message)
                        : CreateActivationFailed(licenseState.Message),
                DesktopLicenseStatus.ValidationFailed
                    => CreateTemporaryFailureCore(licenseState.Message),
                _ => CreateActivationFailed(licenseState.Message),
            },
        };
    }

    /// <summary>
    /// The tokens must match ParseStatusToken exactly, so that a state turned into a token converts
    /// back to the same kind.
    /// </summary>
    public string CreateStatusToken(DesktopAccessStateKind kind)
    {
        // Unknown, and any enum value not listed, maps to "unknown". ParseStatusToken has no arm
        // for that token, so its default returns Unknown and the round trip still holds.
        return kind switch
        {
            DesktopAccessStateKind.Ready => "ready",
            DesktopAccessStateKind.SignInRequired => "sign-in-required",
            DesktopAccessStateKind.OpeningBrowser => "opening-browser",
            DesktopAccessStateKind.BrowserInProgress => "browser-in-progress",
            DesktopAccessStateKind.FinishingSetup => "finishing-setup",
            DesktopAccessStateKind.ActivationFailed => "activation-failed",
            DesktopAccessStateKind.DeviceLimitReached => "device-limit-reached",
            DesktopAccessStateKind.VersionNotCovered => "version-not-covered",
            DesktopAccessStateKind.OfflineRefreshRequired => "offline-refresh-required",
            DesktopAccessStateKind.AccessRevoked => "access-revoked",
            DesktopAccessStateKind.TemporaryFailure => "temporary-failure",
            _ => "unknown",
        };
    }

    /// <summary>
    /// A null token gives null from the conditional access, and null matches only the discard arm,
    /// so it becomes Unknown. Whitespace is not trimmed: " ready" also becomes Unknown.
    /// </summary>
    private static DesktopAccessStateKind ParseStatusToken(string? statusToken)
    {
        // Token matching ignores case, but spelling and hyphenation must match exactly.
        return statusToken?.ToLowerInvariant() switch
        {
            "ready" => DesktopAccessStateKind.Ready,
            "sign-in-required" => DesktopAccessStateKind.SignInRequired,
            "opening-browser" => DesktopAccessStateKind.OpeningBrowser,
            "browser-in-progress" => DesktopAccessStateKind.BrowserInProgress,
            "finishing-setup" => DesktopAccessStateKind.FinishingSetup,
            "activation-failed" => DesktopAccessStateKind.ActivationFailed,
            "device-limit-reached" => DesktopAccessStateKind.DeviceLimitReached,
            "version-not-covered" => DesktopAccessStateKind.VersionNotCovered,
            "offline-refresh-required" => DesktopAccessStateKind.OfflineRefreshRequired,
            "access-revoked" => DesktopAccessStateKind.AccessRevoked,
            "temporary-failure" => DesktopAccessStateKind.TemporaryFailure,
            _ => DesktopAccessStateKind.Unknown,
        };
    }

    /// <summary>
    /// Generic or expiry messages are replaced with the standard prompt; only specific auth
    /// messages are shown to the user.
    /// </summary>
    private static DesktopAccessStateSnapshot CreateSignInRequired(string? message)
    {
        // The standard prompt replaces a null, blank or generic message. For example, "Session
        // expired" contains "expired" and is replaced, while "Account disabled by administrator"
        // is shown as given.
        return new DesktopAccessStateSnapshot(
            DesktopAccessStateKind.SignInRequired,
            "Sign in to use Dallario",
            string.IsNullOrWhiteSpace(message) || IsGenericAuthMessage(message)
                ? "Use your Dallario account on this Windows profile."
                : message,
            BlocksStartup: true,
            PrimaryActionKind: DesktopAccessPrimaryActionKind.SignIn,
            PrimaryActionLabel: "Sign in",
            PrimaryActionToolTip: "Open the system browser and sign in.",
            IsPrimaryActionEnabled: true);
    }

    private static DesktopAccessStateSnapshot CreateActivationFailed(string? message)
    {
        // Besides ActivationDenied without a device-limit hint, CreateForCurrentState also lands
        // here for any licence status it does not match, so it doubles as the catch-all licence
        // failure.
        return new DesktopAccessStateSnapshot(
            DesktopAccessStateKind.ActivationFailed,
            "Dallario could not finish setup",
            NormalizeBlockedMessage(message, "Dallario could not finish setup for this Windows profile."),
            BlocksStartup: true,
            PrimaryActionKind: DesktopAccessPrimaryActionKind.Retry,
            PrimaryActionLabel: "Try again",
            PrimaryActionToolTip: "Retry local setup for this Windows profile.",
            IsPrimaryActionEnabled: true);
    }

    private static DesktopAccessStateSnapshot CreateDeviceLimitReached(string? message)
    {
        // Chosen only for ActivationDenied when the message has a hint. For example, "License
        // blocked: Too many devices" matches "too many device", and after the prefix is stripped
        // the user sees "Too many devices".
        return new DesktopAccessStateSnapshot(
            DesktopAccessStateKind.DeviceLimitReached,
            "Your device limit has been reached",
            NormalizeBlockedMessage(
                message,
                "Your Dallario account cannot activate another Windows profile right now."),
            BlocksStartup: true,
            PrimaryActionKind: DesktopAccessPrimaryActionKind.SwitchAccount,
            PrimaryActionLabel: "Use another account",
            PrimaryActionToolTip: "Sign out and continue with another Dallario account.",
            IsPrimaryActionEnabled: true);
    }

    private static DesktopAccessStateSnapshot CreateVersionNotCovered(string? message)
    {
        // CreateForCurrentState sends both VersionNotLicensed and UpgradeDenied here. The action
        // offers switching account rather than retrying, the same as device-limit and revoked.
        return new DesktopAccessStateSnapshot(
            DesktopAccessStateKind.VersionNotCovered,
            "This Dallario version is not covered",
            NormalizeBlockedMessage(
                message,
                "This installation is outside the version range allowed by your Dallario access."),
            BlocksStartup: true,
            PrimaryActionKind: DesktopAccessPrimaryActionKind.SwitchAccount,
            PrimaryActionLabel: "Use another account",
            PrimaryActionToolTip: "Sign out and continue with another Dallario account.",
            IsPrimaryActionEnabled: true);
    }

    private static DesktopAccessStateSnapshot CreateOfflineRefreshRequired(string? message)
    {
        // Reached from licence Expired or RefreshDenied. Note the difference from auth Expired,
        // which the earlier auth switch routes to sign-in before licence status is considered.
        return new DesktopAccessStateSnapshot(
            DesktopAccessStateKind.OfflineRefreshRequired,
            "Connect once to refresh access",
            NormalizeBlockedMessage(
                message,
                "Dallario needs to refresh access for this Windows profile before it can continue."),
            BlocksStartup: true,
            PrimaryActionKind: DesktopAccessPrimaryActionKind.Retry,
            PrimaryActionLabel: "Try again",
            PrimaryActionToolTip: "Retry access refresh for this Windows profile.",
            IsPrimaryActionEnabled: true);
    }

    private static DesktopAccessStateSnapshot CreateAccessRevoked(string? message)
    {
        // Uses the SwitchAccount action, so the UI path is sign-out followed by a different
        // account, not a retry on this profile.
        return new DesktopAccessStateSnapshot(
            DesktopAccessStateKind.AccessRevoked,
            "This Windows profile no longer has access",
            NormalizeBlockedMessage(message, "Dallario access for this Windows profile is no longer valid."),
            BlocksStartup: true,
            PrimaryActionKind: DesktopAccessPrimaryActionKind.SwitchAccount,
            PrimaryActionLabel: "Use another account",
            PrimaryActionToolTip: "Sign out and continue with another Dallario account.",
            IsPrimaryActionEnabled: true);
    }

    private static DesktopAccessStateSnapshot CreateTemporaryFailureCore(string? message)
    {
        // Used for ValidationFailed licences and the "temporary-failure" token. Like the other
        // blocked states, its message passes through NormalizeBlockedMessage, so a "License
        // blocked:" prefix is removed here too.
        return new DesktopAccessStateSnapshot(
            DesktopAccessStateKind.TemporaryFailure,
            "Dallario could not verify access",
            NormalizeBlockedMessage(message, "Try again in a moment."),
            BlocksStartup: true,
            PrimaryActionKind: DesktopAccessPrimaryActionKind.Retry,
            PrimaryActionLabel: "Try again",
            PrimaryActionToolTip: "Retry Dallario access verification.",
            IsPrimaryActionEnabled: true);
    }

    /// <summary>
    /// A case-insensitive substring check on the licence message; a null or blank message never
    /// counts as a device-limit hint.
    /// </summary>
    private static bool ContainsDeviceLimitHint(string? message)
    {
        // The whitespace check short-circuits, so Contains is never called on null. The matches
        // are substrings: "too many device" also matches "too many devices", and "active device"
        // matches "maximum active devices reached".
        return !string.IsNullOrWhiteSpace(message)
            && (message.Contains("device limit", StringComparison.OrdinalIgnoreCase)
                || message.Contains("active device", StringComparison.OrdinalIgnoreCase)
                || message.Contains("too many device", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An exact "Not signed in." or any text mentioning expiry or signing in again counts as
    /// generic.
    /// </summary>
    private static bool IsGenericAuthMessage(string message)
    {
        // The caller has already ruled out null or blank text. The exact match is ordinal and
        // case-sensitive, so "not signed in." counts as generic only if it also contains one of
        // the two phrases below.
        return message.Equals("Not signed in.", StringComparison.Ordinal)
            || message.Contains("expired", StringComparison.OrdinalIgnoreCase)
            || message.Contains("sign in again", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank messages use the fallback, and a "License blocked:" prefix is removed. For example,
    /// "License blocked: Seat removed" becomes "Seat removed".
    /// </summary>
    private static string NormalizeBlockedMessage(string? message, string fallback)
    {
        // A null, empty or whitespace-only message returns the caller's fallback unchanged.
        if (string.IsNullOrWhiteSpace(message))
        {
            return fallback;
        }

        // The prefix match ignores case, so "LICENSE BLOCKED: x" is stripped too. Trim applies
        // only to the remainder after stripping; messages without the prefix are returned exactly
        // as given, including any surrounding spaces.
        return message.StartsWith("License blocked:", StringComparison.OrdinalIgnoreCase)
            ? message["License blocked:".Length..].Trim()
            : message;
    }
}
