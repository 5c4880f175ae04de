/*
 * Holds the latest auth, license and brokered-access snapshots and turns them into UI state and a
 * plan for the auth button. Callers push status tokens in through the Apply methods. Auth and
 * license updates rebuild the access snapshot from both, except while a browser sign-in flow is
 * running; access updates and failures replace it directly. CreateUiState and CreateAuthActionPlan
 * read the same three snapshots, and both defer to the access snapshot whenever it blocks startup
 * or a browser step is active. ApplyOpeningBrowserState starts a grace period, and
 * AdvanceOpeningBrowserStateAfterGracePeriod later moves the access snapshot out of it.
 */
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Tracks the desktop account, license, and brokered-access state that gates live capture.
/// </summary>
internal sealed class ControlDesktopAccessWorkflowService
{
    private readonly DesktopAuthStatePresentationService _desktopAuthStatePresentationService;
    private readonly DesktopAccessStatePresentationService _desktopAccessStatePresentationService;
    private readonly DesktopLicenseStatePresentationService _desktopLicenseStatePresentationService;

    /// <summary>
    /// These snapshots start from each service's CreateUnknown result and are replaced wholesale by
    /// the methods below.
    /// </summary>
    private DesktopAuthStateSnapshot _authState;
    private DesktopLicenseStateSnapshot _licenseState;
    private DesktopAccessStateSnapshot _accessState;

    /// <summary>
    /// Any service left null gets a default instance, so the class can be built with no arguments.
    /// </summary>
    public ControlDesktopAccessWorkflowService(
        DesktopAuthStatePresentationService? desktopAuthStatePresentationService = null,
        DesktopAccessStatePresentationService? desktopAccessStatePresentationService = null,
        DesktopLicenseStatePresentationService? desktopLicenseStatePresentationService = null)
    {
        _desktopAuthStatePresentationService = desktopAuthStatePresentationService ?? new DesktopAuthStatePresentationService();
        _desktopAccessStatePresentationService = desktopAccessStatePresentationService ?? new DesktopAccessStatePresentationService();
        _desktopLicenseStatePresentationService = desktopLicenseStatePresentationService ?? new DesktopLicenseStatePresentationService();
        _authState = _desktopAuthStatePresentationService.CreateUnknown();
        _licenseState = _desktopLicenseStatePresentationService.CreateUnknown();
        _accessState = _desktopAccessStatePresentationService.CreateUnknown();
    }

    /// <summary>
    /// Capture is blocked by a visible access overlay, or by a license that blocks startup once its
    /// status is known; a license in the Unknown status never blocks here.
    /// </summary>
    public bool BlocksCaptureActions =>
        _accessState.ShowOverlay || IsLicenseCaptureBlocked();

    public bool IsOpeningBrowserGraceStateActive =>
        _accessState.Kind == DesktopAccessStateKind.OpeningBrowser;

    /// <summary>
    /// The overlay message wins over the license message. With the overlay hidden and a license
    /// blocking startup, the license message is returned; with nothing blocking, it is an empty
    /// string.
    /// </summary>
    public string CaptureBlockingMessage =>
        !BlocksCaptureActions
            ? string.Empty
            : !_accessState.ShowOverlay
                ? _licenseState.Message
                : _accessState.Message;

    public ControlDesktopAccessUiState CreateUiState()
    {
        // The access snapshot drives the auth button when it blocks startup or a browser sign-in
        // step is active; otherwise the labels come from the auth snapshot. CreateAuthActionPlan
        // repeats this same test, so the two must change together.
        var usesAccessState =
            _accessState.BlocksStartup ||
            _accessState.Kind is DesktopAccessStateKind.OpeningBrowser or
                DesktopAccessStateKind.BrowserInProgress or
                DesktopAccessStateKind.FinishingSetup;

        // Outside the access flow, the button is disabled only while authenticating, so a second
        // sign-in cannot start. The overlay close action is hidden during FinishingSetup.
        return new ControlDesktopAccessUiState(
            AuthActionLabel:
            usesAccessState
                ? _accessState.PrimaryActionLabel
                : _desktopAuthStatePresentationService.CreateActionLabel(_authState),
            AuthActionToolTip:
            usesAccessState
                ? _accessState.PrimaryActionToolTip
                : _desktopAuthStatePresentationService.CreateActionToolTip(_authState),
            IsAuthActionEnabled: usesAccessState
                ? _accessState.IsPrimaryActionEnabled
                : _authState.Status != DesktopAuthStatus.Authenticating,
            AuthStatusMessage: _authState.Message,
            LicenseStatusMessage: _licenseState.Message,
            ShowAccessOverlay: _accessState.ShowOverlay,
            AccessOverlayTitle: _accessState.Title,
            AccessOverlayMessage: _accessState.Message,
            AccessOverlayActionLabel: _accessState.PrimaryActionLabel,
            AccessOverlayActionToolTip: _accessState.PrimaryActionToolTip,
            IsAccessOverlayActionEnabled: _accessState.IsPrimaryActionEnabled,
            ShowAccessOverlayCloseAction: _accessState.ShowOverlay && _accessState.Kind != DesktopAccessStateKind.FinishingSetup,
            AccessOverlayCloseActionLabel: "Close",
            AccessOverlayCloseActionToolTip: "Close Dallario Control while access remains blocked.",
            BlocksCaptureActions: BlocksCaptureActions,
            CaptureBlockingMessage: CaptureBlockingMessage);
    }

    /// <summary>
    /// Starts the grace period with the opening-browser access state;
    /// AdvanceOpeningBrowserStateAfterGracePeriod is what moves it on.
    /// </summary>
    public void ApplyOpeningBrowserState()
    {
        _accessState = _desktopAccessStatePresentationService.CreateOpeningBrowser(null);
    }

    public void AdvanceOpeningBrowserStateAfterGracePeriod()
    {
        // Does nothing if another update already replaced the opening-browser state during the
        // grace period.
        if (_accessState.Kind != DesktopAccessStateKind.OpeningBrowser)
        {
            return;
        }

        // A license that already allows startup ends the flow as Ready, whatever the auth status.
        if (_licenseState.AllowsStartup)
        {
            _accessState = _desktopAccessStatePresentationService.CreateReady();
            return;
        }

        // Signed in but not yet licensed means finishing setup; any other auth status means the
        // browser sign-in is still pending.
        _accessState = _authState.Status == DesktopAuthStatus.Authenticated
            ? _desktopAccessStatePresentationService.CreateFinishingSetup(null)
            : _desktopAccessStatePresentationService.CreateBrowserInProgress(null);
    }

    public ControlDesktopAccessActionPlan CreateAuthActionPlan()
    {
        var usesAccessState =
            _accessState.BlocksStartup ||
            _accessState.Kind is DesktopAccessStateKind.OpeningBrowser or
                DesktopAccessStateKind.BrowserInProgress or
                DesktopAccessStateKind.FinishingSetup;

        // A None primary action falls through to the auth-based plan below instead of producing a
        // None plan. Retry and SignIn both start sign-in, while SwitchAccount logs out first.
        if (usesAccessState && _accessState.PrimaryActionKind != DesktopAccessPrimaryActionKind.None)
        {
            return _accessState.PrimaryActionKind switch
            {
                DesktopAccessPrimaryActionKind.Retry =>
                    new ControlDesktopAccessActionPlan(ControlDesktopAccessActionKind.StartSignIn, _accessState.Message),
                DesktopAccessPrimaryActionKind.SignIn =>
                    new ControlDesktopAccessActionPlan(ControlDesktopAccessActionKind.StartSignIn, _accessState.Message),
                DesktopAccessPrimaryActionKind.SwitchAccount =>
                    new ControlDesktopAccessActionPlan(ControlDesktopAccessActionKind.LogoutThenStartSignIn, "Signing out before opening browser sign-in..."),
                _ => new ControlDesktopAccessActionPlan(ControlDesktopAccessActionKind.None, _accessState.Message)
            };
        }

        // Any status other than Authenticated, including Authenticating, starts sign-in;
        // Authenticated logs out.
        return _authState.Status != DesktopAuthStatus.Authenticated
            ? new ControlDesktopAccessActionPlan(ControlDesktopAccessActionKind.StartSignIn, "Opening browser sign-in...")
            : new ControlDesktopAccessActionPlan(ControlDesktopAccessActionKind.Logout, "Signing out...");
    }

    public void ApplyAuthStatus(string? statusToken, string? accountLabel, string? message)
    {
        // Token matching is case-insensitive, and a null or unrecognized token gives the unknown
        // state. For "authenticated", a blank message becomes "Signed in as <label>.", or "Signed
        // in." when the label is blank too.
        _authState = statusToken?.ToLowerInvariant() switch
        {
            "authenticated" => new DesktopAuthStateSnapshot(
                DesktopAuthStatus.Authenticated,
                string.IsNullOrWhiteSpace(message) ? (string.IsNullOrWhiteSpace(accountLabel) ? "Signed in." : $"Signed in as {accountLabel}.") : message,
                accountLabel),
            "authenticating" => _desktopAuthStatePresentationService.CreateAuthenticating(),
            "expired" => _desktopAuthStatePresentationService.CreateExpired(accountLabel),
            "failed" => _desktopAuthStatePresentationService.CreateFailed(string.IsNullOrWhiteSpace(message) ? "Browser sign-in failed." : message, accountLabel),
            "unauthenticated" => _desktopAuthStatePresentationService.CreateUnauthenticated(message),
            _ => _desktopAuthStatePresentationService.CreateUnknown()
        };

        // While a brokered browser flow is running, auth updates leave the access snapshot alone
        // so the flow is not reset. Otherwise access is recomputed from both auth and license.
        if (!ShouldPreserveBrokeredAccessState())
        {
            _accessState = _desktopAccessStatePresentationService.CreateForCurrentState(_authState, _licenseState);
        }
    }

    public void ApplyLicenseStatus(string? statusToken, string? message)
    {
        _licenseState = _desktopLicenseStatePresentationService.CreateFromLaunchStatus(statusToken, message);

        // Uses the same preservation rule as auth updates, evaluated against the new license
        // snapshot.
        if (!ShouldPreserveBrokeredAccessState())
        {
            _accessState = _desktopAccessStatePresentationService.CreateForCurrentState(_authState, _licenseState);
        }
    }

    public void ApplyAccessStatus(string? statusToken, string? message)
    {
        // Access tokens replace the access snapshot directly, even mid-flow, without consulting
        // auth or license.
        _accessState = _desktopAccessStatePresentationService.CreateFromLaunchStatus(statusToken, message);
    }

    /// <summary>
    /// Refresh failures replace only their own snapshot and do not recompute access.
    /// </summary>
    public void ApplyAuthStatusRefreshFailure(string message)
    {
        _authState = _desktopAuthStatePresentationService.CreateFailed($"Auth status could not be refreshed: {message}", null);
    }

    public void ApplyLicenseStatusRefreshFailure(string message)
    {
        _licenseState = _desktopLicenseStatePresentationService.CreateFailed($"License status could not be refreshed: {message}");
    }

    public void ApplyAccessStatusRefreshFailure(string message)
    {
        // A failed access check shows as a temporary failure instead of keeping the last access
        // state.
        _accessState = _desktopAccessStatePresentationService.CreateTemporaryFailure($"Dallario could not verify access right now: {message}");
    }

    public void ApplyAuthActionFailure(ControlDesktopAccessActionKind actionKind, string message)
    {
        // Any action other than Logout, including LogoutThenStartSignIn, is reported as a sign-in
        // failure. The account label is kept, and access drops to a temporary failure, which ends
        // any browser flow.
        var authMessage = actionKind == ControlDesktopAccessActionKind.Logout
            ? $"Logout failed: {message}"
            : $"Sign-in failed: {message}";

        _authState = _desktopAuthStatePresentationService.CreateFailed(authMessage, _authState.AccountLabel);
        _accessState = _desktopAccessStatePresentationService.CreateTemporaryFailure($"Dallario could not verify access right now: {message}");
    }

    private bool IsLicenseCaptureBlocked()
    {
        return _licenseState.Status != DesktopLicenseStatus.Unknown && _licenseState.BlocksStartup;
    }

    private bool ShouldPreserveBrokeredAccessState()
    {
        // BrowserInProgress and FinishingSetup are always preserved, and OpeningBrowser only while
        // ShouldKeepOpeningBrowserState holds; every other kind gets recomputed.
        if (_accessState.Kind is DesktopAccessStateKind.BrowserInProgress or DesktopAccessStateKind.FinishingSetup)
        {
            return true;
        }

        return _accessState.Kind == DesktopAccessStateKind.OpeningBrowser &&
               ShouldKeepOpeningBrowserState();
    }

    private bool ShouldKeepOpeningBrowserState()
    {
        // The opening-browser state is dropped once the license allows startup, auth fails or
        // expires, or the license reaches one of these denial statuses, so that the recomputed
        // access state can report the outcome.
        return !_licenseState.AllowsStartup &&
               _authState.Status is not (DesktopAuthStatus.Failed or DesktopAuthStatus.Expired) &&
               _licenseState.Status is not (
                   DesktopLicenseStatus.Expired or
                   DesktopLicenseStatus.RefreshDenied or
                   DesktopLicenseStatus.Revoked or
                   DesktopLicenseStatus.ActivationDenied or
                   DesktopLicenseStatus.ValidationFailed);
    }
}

/// <summary>
/// A flat view of the workflow built by CreateUiState; the close action label and tool tip are
/// fixed strings.
/// </summary>
internal sealed record ControlDesktopAccessUiState(
    string AuthActionLabel,
    string AuthActionToolTip,
    bool IsAuthActionEnabled,
    string AuthStatusMessage,
    string LicenseStatusMessage,
    bool ShowAccessOverlay,
    string AccessOverlayTitle,
    string AccessOverlayMessage,
    string AccessOverlayActionLabel,
    string AccessOverlayActionToolTip,
    bool IsAccessOverlayActionEnabled,
    bool ShowAccessOverlayCloseAction,
    string AccessOverlayCloseActionLabel,
    string AccessOverlayCloseActionToolTip,
    bool BlocksCaptureActions,
    string CaptureBlockingMessage);
