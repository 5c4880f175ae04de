/*
 * Coordinates sign-in, logout, license gating and status reporting for the resident host by
 * reading auth and license snapshots from the host port and pushing auth, license and access
 * status back through it. Access state is never stored; each time it is derived from the current
 * auth and license pair by the access presentation service. A capture operation blocked by the
 * license records its intent in _pendingAccessIntent, and a later sign-in or license activation
 * that allows startup replays it once and clears it. A normal logout discards the intent, while
 * the switch-account path inside sign-in keeps it for the new account.
 */
#nullable enable

using System;
using System.Threading.Tasks;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

internal sealed class ResidentDesktopAccessWorkflowService
{
    private readonly DesktopAuthStatePresentationService _authStatePresentationService;
    private readonly DesktopAccessStatePresentationService _accessStatePresentationService;
    private readonly IResidentDesktopAccessWorkflowHost _host;
    private readonly Action<string> _logInfo;
    private readonly Action<string, Exception> _logError;
    /// <summary>
    /// Holds the most recently blocked operation; written only by
    /// EnsureLicensedForCaptureOperationsAsync and read once by ReplayPendingAccessIntentAsync.
    /// </summary>
    private PendingAccessIntent? _pendingAccessIntent;

    public ResidentDesktopAccessWorkflowService(
        DesktopAuthStatePresentationService authStatePresentationService,
        DesktopAccessStatePresentationService accessStatePresentationService,
        IResidentDesktopAccessWorkflowHost host,
        Action<string> logInfo,
        Action<string, Exception> logError)
    {
        _authStatePresentationService = authStatePresentationService;
        _accessStatePresentationService = accessStatePresentationService;
        _host = host;
        _logInfo = logInfo;
        _logError = logError;
    }

    /// <summary>
    /// Chooses one of three routes: already signed in and licensed only re-reports status, signed
    /// in but blocked without a switch-account action activates the license with the existing
    /// session and no browser, and every other case runs browser sign-in.
    /// </summary>
    public async Task StartSignInAsync()
    {
        var currentState = _host.ResolveCurrentAuthState();
        var currentLicenseState = _host.ResolveCurrentLicenseState();
        var currentAccessState = ResolveAccessState(currentState, currentLicenseState);
        if (currentState.Status == DesktopAuthStatus.Authenticated)
        {
            if (currentLicenseState.BlocksStartup)
            {
                if (currentAccessState.PrimaryActionKind == DesktopAccessPrimaryActionKind.SwitchAccount)
                {
                    // Logs out while keeping the pending intent, then re-reads both states so the
                    // checks below run against the signed-out values.
                    await LogoutAsync(clearPendingAccessIntent: false);
                    currentState = _host.ResolveCurrentAuthState();
                    currentLicenseState = _host.ResolveCurrentLicenseState();
                }
                else
                {
                    // Shows the finishing-setup access state before activation so the UI reflects
                    // work in progress while the host call is awaited.
                    await _host.DispatchAccessStatusAsync(_accessStatePresentationService.CreateFinishingSetup());
                    currentLicenseState = await ActivateLocalLicenseAsync();
                    currentState = _host.ResolveCurrentAuthState();
                    await _host.DispatchAuthStatusAsync(currentState);
                    await _host.DispatchLicenseStatusAsync(currentLicenseState);
                    await _host.DispatchAccessStatusAsync(ResolveAccessState(currentState, currentLicenseState));
                    // The stored intent is replayed only if activation actually unblocked startup;
                    // otherwise it stays pending for a later attempt.
                    if (currentLicenseState.AllowsStartup)
                    {
                        await ReplayPendingAccessIntentAsync();
                    }

                    // Reports the license message here, since the outcome of this route is the
                    // activation result rather than a sign-in.
                    _host.ShowInfo("Dallario Capture", currentLicenseState.Message);
                    return;
                }
            }

            // Reached when already signed in and not blocked, or after the switch-account logout
            // when the re-read license no longer blocks; in both cases no browser is opened.
            if (!currentLicenseState.BlocksStartup)
            {
                await _host.DispatchAuthStatusAsync(currentState);
                await _host.DispatchLicenseStatusAsync(currentLicenseState);
                await _host.DispatchAccessStatusAsync(ResolveAccessState(currentState, currentLicenseState));
                _host.ShowInfo("Dallario Capture", currentState.Message);
                return;
            }
        }

        // Interim authenticating and browser-in-progress statuses are sent before awaiting the
        // browser round trip, which can take minutes.
        await _host.DispatchAuthStatusAsync(_authStatePresentationService.CreateAuthenticating());
        await _host.DispatchAccessStatusAsync(_accessStatePresentationService.CreateBrowserInProgress());
        _host.ShowInfo("Dallario Capture", "Opening the system browser for sign-in.");

        DesktopAuthStateSnapshot state;
        try
        {
            // Passes CancellationToken.None, so this flow cannot be cancelled from here and ends
            // only when the host call completes or throws.
            state = await _host.RequestSignInAsync(System.Threading.CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logError("Browser sign-in failed unexpectedly.", ex);
            // Any exception becomes a failed snapshot so the status dispatches and message below
            // still run.
            state = _authStatePresentationService.CreateFailed("Sign-in failed: " + ex.Message);
        }

        DesktopLicenseStateSnapshot licenseState;
        // License activation needs a signed-in account; on failure the existing license state is
        // reported unchanged.
        if (state.Status == DesktopAuthStatus.Authenticated)
        {
            await _host.DispatchAccessStatusAsync(_accessStatePresentationService.CreateFinishingSetup());
            licenseState = await ActivateLocalLicenseAsync();
        }
        else
        {
            licenseState = _host.ResolveCurrentLicenseState();
        }

        await _host.DispatchAuthStatusAsync(state);
        await _host.DispatchLicenseStatusAsync(licenseState);
        await _host.DispatchAccessStatusAsync(ResolveAccessState(state, licenseState));
        if (state.Status == DesktopAuthStatus.Authenticated && licenseState.AllowsStartup)
        {
            await ReplayPendingAccessIntentAsync();
        }

        // After a successful sign-in the license message is shown, since it says whether capture
        // is usable; otherwise the auth failure message is shown.
        _host.ShowInfo("Dallario Capture", state.Status == DesktopAuthStatus.Authenticated ? licenseState.Message : state.Message);
    }

    /// <summary>
    /// The switch-account path in StartSignInAsync passes false so a blocked operation survives the
    /// account change.
    /// </summary>
    public async Task LogoutAsync(bool clearPendingAccessIntent = true)
    {
        if (clearPendingAccessIntent)
        {
            _pendingAccessIntent = null;
        }

        DesktopAuthStateSnapshot state;
        try
        {
            state = await _host.RequestLogoutAsync(System.Threading.CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logError("Desktop logout failed unexpectedly.", ex);
            // Failure is reported as a failed auth snapshot rather than thrown, so the status
            // dispatches still happen.
            state = _authStatePresentationService.CreateFailed("Logout failed: " + ex.Message);
        }

        // The license state is only re-read after logout, not re-activated.
        var licenseState = _host.ResolveCurrentLicenseState();
        await _host.DispatchAuthStatusAsync(state);
        await _host.DispatchLicenseStatusAsync(licenseState);
        await _host.DispatchAccessStatusAsync(ResolveAccessState(state, licenseState));
        _host.ShowInfo("Dallario Capture", state.Message);
    }

    public async Task ReportAuthStatusAsync()
    {
        await _host.DispatchAuthStatusAsync(_host.ResolveCurrentAuthState());
    }

    public async Task ReportLicenseStatusAsync()
    {
        await _host.DispatchLicenseStatusAsync(_host.ResolveCurrentLicenseState());
    }

    public async Task ReportAccessStatusAsync()
    {
        var authState = _host.ResolveCurrentAuthState();
        var licenseState = _host.ResolveCurrentLicenseState();
        await _host.DispatchAccessStatusAsync(ResolveAccessState(authState, licenseState));
    }

    /// <summary>
    /// Returns true at once when the license does not block; otherwise records the intent, reports
    /// status, tries to open the control app and returns false so the caller stops.
    /// </summary>
    public async Task<bool> EnsureLicensedForCaptureOperationsAsync(string operationLabel, PendingAccessIntent intent)
    {
        var authState = _host.ResolveCurrentAuthState();
        var licenseState = _host.ResolveCurrentLicenseState();
        if (!licenseState.BlocksStartup)
        {
            return true;
        }

        // Overwrites any earlier pending intent, so only the latest blocked operation is replayed.
        _pendingAccessIntent = intent;
        _logInfo(operationLabel + $" was blocked because the local license state is '{licenseState.Status}'.");
        await _host.DispatchAuthStatusAsync(authState);
        await _host.DispatchLicenseStatusAsync(licenseState);
        await _host.DispatchAccessStatusAsync(ResolveAccessState(authState, licenseState));

        try
        {
            await _host.OpenControlAsync();
        }
        catch (Exception ex)
        {
            // A failure to open the control app is only logged; the method still shows the license
            // message and returns false.
            _logError("Opening Dallario.Control for blocked access remediation failed.", ex);
        }

        _host.ShowInfo("Dallario Capture", licenseState.Message);
        return false;
    }

    private DesktopAccessStateSnapshot ResolveAccessState(DesktopAuthStateSnapshot authState, DesktopLicenseStateSnapshot licenseState)
    {
        return _accessStatePresentationService.CreateForCurrentState(authState, licenseState);
    }

    private async Task<DesktopLicenseStateSnapshot> ActivateLocalLicenseAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        var state = await _host.RequestLicenseActivationAsync(cancellationToken);
        _logInfo($"Local license activation resolved to '{state.Status}': {state.Message}");
        return state;
    }

    private async Task ReplayPendingAccessIntentAsync()
    {
        var intent = _pendingAccessIntent;
        // Cleared before the host call so the intent is replayed at most once, even if the replay
        // throws.
        _pendingAccessIntent = null;
        if (intent is null)
        {
            return;
        }

        await _host.ReplayPendingAccessIntentAsync(intent.Value);
    }
}
