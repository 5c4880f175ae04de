/*
 * Turns launch commands and startup status requests into editor shell state. Arguments are parsed
 * by the launch-argument service and each command kind is routed either to the host window or to a
 * local handler. Three snapshots (auth, license, access) feed the view model's shell presentation
 * and the editor interaction lock. Auth and license changes usually rebuild the access snapshot
 * from both, but a running browser sign-in flow keeps its access state. Sign-in actions first show
 * an "opening browser" state, which a cancellable delay later advances.
 */
using Dallario.Models;
using Dallario.Services;
using Dallario.ViewModels;

namespace Dallario;

internal sealed class EditorLaunchWorkflowController
{
    /// <summary>
    /// How long the opening-browser access state stays up before
    /// AdvanceOpeningBrowserGraceStateAsync replaces it, unless a newer access state cancels the
    /// wait first.
    /// </summary>
    private static readonly TimeSpan OpeningBrowserGracePeriod = TimeSpan.FromSeconds(3);

    private readonly MainViewModel _viewModel;
    private readonly IEditorLaunchWorkflowControllerHost _host;
    private readonly EditorLaunchArgumentService _launchArgumentService;
    private readonly WorkflowStatusService _workflowStatusService;
    private readonly DesktopAuthStatePresentationService _desktopAuthStatePresentationService;
    private readonly DesktopLicenseStatePresentationService _desktopLicenseStatePresentationService;
    private readonly DesktopAccessStatePresentationService _desktopAccessStatePresentationService;
    /// <summary>
    /// Delay used for the grace period. It can be passed to the constructor and otherwise falls
    /// back to DelayAsync, which wraps Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;
    /// <summary>
    /// Has a count of one, so only one ProcessLaunchArgumentsAsync body runs at a time and later
    /// launch commands wait for the current one to finish.
    /// </summary>
    private readonly SemaphoreSlim _launchArgumentsGate = new(1, 1);
    /// <summary>
    /// Unknown until the host reports an auth status.
    /// </summary>
    private DesktopAuthStateSnapshot _authState = new(
        DesktopAuthStatus.Unknown,
        "Auth: checking the desktop session.",
        null);
    /// <summary>
    /// Starts Unknown and not allowing startup. IsEditorInteractionLocked ignores the license's
    /// BlocksStartup while the status is Unknown.
    /// </summary>
    private DesktopLicenseStateSnapshot _licenseState = new(
        DesktopLicenseStatus.Unknown,
        "License: checking local license.",
        AllowsStartup: false,
        IsRefreshDue: false);
    /// <summary>
    /// Starts as a blocking Unknown state with no primary action, so the auth button is disabled
    /// with an empty label until a real access state arrives.
    /// </summary>
    private DesktopAccessStateSnapshot _accessState = new(
        DesktopAccessStateKind.Unknown,
        "Checking your Dallario access",
        "Please wait a moment.",
        BlocksStartup: true,
        PrimaryActionKind: DesktopAccessPrimaryActionKind.None,
        PrimaryActionLabel: string.Empty,
        PrimaryActionToolTip: string.Empty,
        IsPrimaryActionEnabled: false);
    /// <summary>
    /// Source for the pending grace-period wait, or null when none is pending. It is only replaced
    /// or cleared through CancelOpeningBrowserGraceState and BeginOpeningBrowserGraceState.
    /// </summary>
    private CancellationTokenSource? _openingBrowserTransitionCts;

    internal EditorLaunchWorkflowController(
        MainViewModel viewModel,
        IEditorLaunchWorkflowControllerHost host,
        EditorLaunchArgumentService launchArgumentService,
        WorkflowStatusService workflowStatusService,
        DesktopAuthStatePresentationService desktopAuthStatePresentationService,
        DesktopLicenseStatePresentationService desktopLicenseStatePresentationService,
        DesktopAccessStatePresentationService desktopAccessStatePresentationService,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _launchArgumentService = launchArgumentService ?? throw new ArgumentNullException(nameof(launchArgumentService));
        _workflowStatusService = workflowStatusService ?? throw new ArgumentNullException(nameof(workflowStatusService));
        _desktopAuthStatePresentationService = desktopAuthStatePresentationService ?? throw new ArgumentNullException(nameof(desktopAuthStatePresentationService));
        _desktopLicenseStatePresentationService = desktopLicenseStatePresentationService ?? throw new ArgumentNullException(nameof(desktopLicenseStatePresentationService));
        _desktopAccessStatePresentationService = desktopAccessStatePresentationService ?? throw new ArgumentNullException(nameof(desktopAccessStatePresentationService));
        _delayAsync = delayAsync ?? DelayAsync;
    }

    /// <summary>
    /// Locked when the access overlay is shown, or when the license status is known and blocks
    /// startup. An Unknown license never locks the editor on its own.
    /// </summary>
    internal bool IsEditorInteractionLocked =>
        _accessState.ShowOverlay ||
        (_licenseState.Status != DesktopLicenseStatus.Unknown &&
        _licenseState.BlocksStartup);

    /// <summary>
    /// Copies the current snapshots into the shell presentation, then refreshes the dismiss action,
    /// the auth button and the lock UI. These are the same steps ApplyAccessState runs, but no
    /// snapshot is replaced.
    /// </summary>
    internal void ApplyInitialShellState()
    {
        _viewModel.ShellPresentation.IsAuthenticated = _authState.Status == DesktopAuthStatus.Authenticated;
        _viewModel.ShellPresentation.AuthStatusMessage = _authState.Message;
        _viewModel.ShellPresentation.LicenseStatusMessage = _licenseState.Message;
        _viewModel.ShellPresentation.AccessTitle = _accessState.Title;
        _viewModel.ShellPresentation.AccessStatusMessage = _accessState.Message;
        ApplyAccessDismissActionState();
        UpdateAuthActionState();
        _host.ApplyInteractionLockUi(IsEditorInteractionLocked, _accessState.ShowOverlay);
    }

    /// <summary>
    /// Returns true when the editor is unlocked. Otherwise it re-shows the access message so the
    /// reason is visible, and returns false so the caller skips the interaction.
    /// </summary>
    internal bool TryBeginEditorInteraction()
    {
        if (!IsEditorInteractionLocked)
        {
            return true;
        }

        _viewModel.ShellPresentation.AccessStatusMessage = _accessState.Message;
        return false;
    }

    internal async Task ProcessLaunchArgumentsAsync(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);

        // The wait sits outside the try, so Release only runs after the gate was actually
        // acquired.
        await _launchArgumentsGate.WaitAsync();
        try
        {
            // Any command kind without a case below falls through the switch and has no effect.
            var command = _launchArgumentService.Parse(args);
            switch (command.Kind)
            {
                case EditorLaunchCommandKind.RestoreAndActivate:
                    _host.RestoreFromCaptureBridge();
                    _host.ActivateEditorWindow();
                    break;
                case EditorLaunchCommandKind.MotionHandoff:
                    // Relies on Parse setting MotionDescriptor for this kind. The call is awaited
                    // while the gate is held, so queued launch commands wait until the motion
                    // session has been handled.
                    await _host.HandleIncomingMotionSessionAsync(command.MotionDescriptor!);
                    break;
                case EditorLaunchCommandKind.CaptureHandoff:
                    _host.HandleIncomingCapture(command.CaptureDescriptor!);
                    break;
                case EditorLaunchCommandKind.OpenStillImageFile:
                    _host.OpenStillImageFromPath(command.FilePath!);
                    break;
                case EditorLaunchCommandKind.HideForCapture:
                    _host.HideForCaptureBridge();
                    break;
                // The window is restored before the status is posted, so the canceled message
                // appears in a visible editor.
                case EditorLaunchCommandKind.CaptureCanceled:
                    _host.RestoreFromCaptureBridge();
                    _host.ApplyWorkflowStatus(_workflowStatusService.CreateCaptureCanceledStatus());
                    break;
                case EditorLaunchCommandKind.CaptureFailed:
                    _host.RestoreFromCaptureBridge();
                    // CreateFailureStatus fills in defaults when the label or message is blank.
                    _host.ApplyWorkflowStatus(CreateFailureStatus(command.OperationLabel, command.Message));
                    break;
                case EditorLaunchCommandKind.HotkeyStatus:
                    HandleHotkeyStatus(command.StatusToken, command.Message);
                    break;
                case EditorLaunchCommandKind.AuthStatus:
                    HandleAuthStatus(command.StatusToken, command.AccountLabel, command.Message);
                    break;
                case EditorLaunchCommandKind.LicenseStatus:
                    HandleLicenseStatus(command.StatusToken, command.Message);
                    break;
                case EditorLaunchCommandKind.AccessStatus:
                    HandleAccessStatus(command.StatusToken, command.Message);
                    break;
                case EditorLaunchCommandKind.Shutdown:
                    _host.RequestClose();
                    break;
            }
        }
        finally
        {
            _launchArgumentsGate.Release();
        }
    }

    /// <summary>
    /// The four requests run in sequence, each in its own try so one failure does not skip the
    /// rest. Hotkey and auth failures are only logged. License and access failures also apply
    /// failure snapshots, so the shell does not stay in its checking state.
    /// </summary>
    internal async Task RequestStartupStatusesAsync()
    {
        try
        {
            await _host.RequestHotkeyStatusAsync();
        }
        catch (Exception exception)
        {
            RunLog.Error(nameof(EditorLaunchWorkflowController), "Requesting capture-host hotkey status failed.", exception);
        }

        try
        {
            await _host.RequestAuthStatusAsync();
        }
        catch (Exception exception)
        {
            RunLog.Error(nameof(EditorLaunchWorkflowController), "Requesting capture-host auth status failed.", exception);
        }

        try
        {
            await _host.RequestLicenseStatusAsync();
        }
        catch (Exception exception)
        {
            RunLog.Error(nameof(EditorLaunchWorkflowController), "Requesting capture-host license status failed.", exception);
            ApplyLicenseState(_desktopLicenseStatePresentationService.CreateFailed("License status could not be refreshed: " + exception.Message));
        }

        try
        {
            await _host.RequestAccessStatusAsync();
        }
        catch (Exception exception)
        {
            RunLog.Error(nameof(EditorLaunchWorkflowController), "Requesting capture-host access status failed.", exception);
            // A failed access request replaces whatever access snapshot was current with a
            // temporary failure that carries the exception message.
            ApplyAccessState(_desktopAccessStatePresentationService.CreateTemporaryFailure("Dallario could not verify access right now: " + exception.Message));
        }
    }

    /// <summary>
    /// The button is disabled and labelled "Working..." right away. Nothing here re-enables it:
    /// that happens when a later auth, license or access change runs UpdateAuthActionState.
    /// </summary>
    internal async Task ExecuteAuthActionAsync()
    {
        _viewModel.ShellPresentation.IsAuthActionEnabled = false;
        _viewModel.ShellPresentation.AuthActionLabel = "Working...";

        try
        {
            // A blocking access state with an action takes priority over plain sign-in or
            // sign-out, so the button follows the overlay's action.
            if (_accessState.PrimaryActionKind != DesktopAccessPrimaryActionKind.None &&
                _accessState.BlocksStartup)
            {
                _viewModel.ShellPresentation.AccessStatusMessage = _accessState.Message;
                await ExecuteAccessPrimaryActionAsync();
                return;
            }

            if (_authState.Status == DesktopAuthStatus.Authenticated)
            {
                _viewModel.ShellPresentation.AuthStatusMessage = "Signing out...";
                await _host.LogoutAsync();
                return;
            }

            _viewModel.ShellPresentation.AuthStatusMessage = "Opening the system browser for sign-in...";
            await _host.StartSignInAsync();
        }
        catch (Exception exception)
        {
            // The prefix is taken from the state at the moment the exception is caught. It reads
            // "Logout failed: " only for an authenticated session with no access action, and
            // "Sign-in failed: " in every other case.
            var prefix = _authState.Status == DesktopAuthStatus.Authenticated &&
                _accessState.PrimaryActionKind == DesktopAccessPrimaryActionKind.None
                ? "Logout failed: "
                : "Sign-in failed: ";
            var authSnapshot = _desktopAuthStatePresentationService.CreateFailed(prefix + exception.Message);
            ApplyAuthState(authSnapshot);
            // Applied after the auth failure, so it overrides any access snapshot that
            // ApplyAuthState just rebuilt or kept.
            ApplyAccessState(_desktopAccessStatePresentationService.CreateTemporaryFailure(
                "Dallario could not verify access right now: " + exception.Message));
        }
    }

    /// <summary>
    /// Only the token "ok", in any letter case, counts as registered. Any other token, including
    /// null, is handled as an unavailable hotkey.
    /// </summary>
    private void HandleHotkeyStatus(string? statusToken, string? message)
    {
        if (string.Equals(statusToken, "ok", StringComparison.OrdinalIgnoreCase))
        {
            _viewModel.ShellPresentation.IsHotkeyRegistered = true;
            _viewModel.ShellPresentation.HotkeyStatusMessage = string.Empty;
            _viewModel.ShellPresentation.HasResolvedHotkeyStatus = true;
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateReadyStatus(
                isHotkeyRegistered: true,
                _viewModel.ShellPresentation.HotkeyLabel));
            return;
        }

        _viewModel.ShellPresentation.IsHotkeyRegistered = false;
        // Falls back to a default text so CreateHotkeyUnavailableStatus, which rejects a null
        // or blank message, always gets text.
        _viewModel.ShellPresentation.HotkeyStatusMessage = string.IsNullOrWhiteSpace(message)
            ? "The capture host reported that the configured hotkey is unavailable."
            : message;
        _viewModel.ShellPresentation.HasResolvedHotkeyStatus = true;
        // Reads the message back from the view model, which was just set to a non-blank value, so
        // the whitespace check in CreateHotkeyUnavailableStatus passes.
        _host.ApplyWorkflowStatus(CreateHotkeyUnavailableStatus(_viewModel.ShellPresentation.HotkeyStatusMessage));
    }

    private void HandleAuthStatus(string? statusToken, string? accountLabel, string? message)
    {
        // Tokens are lower-cased, so "Authenticated" and "AUTHENTICATED" match. A null or
        // unrecognised token gives the Unknown snapshot. For example, "authenticated" with a blank
        // message and account label "team" gives "Signed in as team."
        var state = statusToken?.ToLowerInvariant() switch
        {
            "authenticated" => new DesktopAuthStateSnapshot(
                DesktopAuthStatus.Authenticated,
                string.IsNullOrWhiteSpace(message)
                    ? (string.IsNullOrWhiteSpace(accountLabel) ? "Signed in." : "Signed in as " + accountLabel + ".")
                    : message,
                accountLabel),
            "authenticating" => _desktopAuthStatePresentationService.CreateAuthenticating(),
            "expired" => _desktopAuthStatePresentationService.CreateExpired(accountLabel),
            "failed" => _desktopAuthStatePresentationService.CreateFailed(
                string.IsNullOrWhiteSpace(message) ? "Browser sign-in failed." : message,
                accountLabel),
            "unauthenticated" => _desktopAuthStatePresentationService.CreateUnauthenticated(message),
            _ => _desktopAuthStatePresentationService.CreateUnknown()
        };

        ApplyAuthState(state);
    }

    /// <summary>
    /// Stores the snapshot and shows its message. Unless a browser flow is being preserved, it also
    /// rebuilds access from both the auth and license snapshots.
    /// </summary>
    private void ApplyAuthState(DesktopAuthStateSnapshot state)
    {
        ArgumentNullException.ThrowIfNull(state);

        _authState = state;
        _viewModel.ShellPresentation.IsAuthenticated = state.Status == DesktopAuthStatus.Authenticated;
        _viewModel.ShellPresentation.AuthStatusMessage = state.Message;

        if (!ShouldPreserveBrokeredAccessState())
        {
            // ApplyAccessState already refreshes the auth button and the lock UI, so the method
            // returns here to avoid doing it twice.
            ApplyAccessState(_desktopAccessStatePresentationService.CreateForCurrentState(_authState, _licenseState));
            return;
        }

        // When the access state is preserved, the button and lock are still refreshed because both
        // depend on the auth status and the license.
        UpdateAuthActionState();
        _host.ApplyInteractionLockUi(IsEditorInteractionLocked, _accessState.ShowOverlay);
    }

    private void HandleLicenseStatus(string? statusToken, string? message)
    {
        ApplyLicenseState(_desktopLicenseStatePresentationService.CreateFromLaunchStatus(statusToken, message));
    }

    private void ApplyLicenseState(DesktopLicenseStateSnapshot state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Kept before the access rebuild, because CreateForCurrentState and
        // ShouldPreserveBrokeredAccessState read this field.
        _licenseState = state;
        _viewModel.ShellPresentation.LicenseStatusMessage = state.Message;

        if (!ShouldPreserveBrokeredAccessState())
        {
            ApplyAccessState(_desktopAccessStatePresentationService.CreateForCurrentState(_authState, _licenseState));
        }
        else
        {
            UpdateAuthActionState();
            _host.ApplyInteractionLockUi(IsEditorInteractionLocked, _accessState.ShowOverlay);
        }

        // Runs for every license snapshot that allows startup, including repeated reports and ones
        // applied while access is preserved.
        if (state.AllowsStartup)
        {
            _host.SchedulePersistedStillSessionRestore();
        }
    }

    private void HandleAccessStatus(string? statusToken, string? message)
    {
        ApplyAccessState(_desktopAccessStatePresentationService.CreateFromLaunchStatus(statusToken, message));
    }

    /// <summary>
    /// Any access state other than OpeningBrowser cancels a pending grace wait, so the delayed
    /// advance cannot overwrite a newer state.
    /// </summary>
    private void ApplyAccessState(DesktopAccessStateSnapshot state)
    {
        ArgumentNullException.ThrowIfNull(state);

        if (state.Kind != DesktopAccessStateKind.OpeningBrowser)
        {
            CancelOpeningBrowserGraceState();
        }

        _accessState = state;
        _viewModel.ShellPresentation.AccessTitle = state.Title;
        _viewModel.ShellPresentation.AccessStatusMessage = state.Message;
        ApplyAccessDismissActionState();
        UpdateAuthActionState();
        _host.ApplyInteractionLockUi(IsEditorInteractionLocked, _accessState.ShowOverlay);
    }

    /// <summary>
    /// Kinds other than SignIn, Retry and SwitchAccount do nothing here. The only caller excludes
    /// None.
    /// </summary>
    private async Task ExecuteAccessPrimaryActionAsync()
    {
        _viewModel.ShellPresentation.AuthStatusMessage = _accessState.Message;

        switch (_accessState.PrimaryActionKind)
        {
            case DesktopAccessPrimaryActionKind.SignIn:
            case DesktopAccessPrimaryActionKind.Retry:
                // The grace state is shown before StartSignInAsync is awaited, so the overlay
                // reads "opening browser" while the browser starts.
                BeginOpeningBrowserGraceState();
                await _host.StartSignInAsync();
                break;
            case DesktopAccessPrimaryActionKind.SwitchAccount:
                _viewModel.ShellPresentation.AuthStatusMessage = "Signing out before opening browser sign-in...";
                // The sign-out finishes before the grace state and a fresh sign-in begin. If the
                // logout throws, neither of them runs.
                await _host.LogoutAsync();
                BeginOpeningBrowserGraceState();
                await _host.StartSignInAsync();
                break;
        }
    }

    /// <summary>
    /// While access blocks startup or a browser flow is running, the button mirrors the access
    /// snapshot's primary action. Otherwise its label and tooltip come from the auth snapshot, and
    /// it is disabled only while authenticating.
    /// </summary>
    private void UpdateAuthActionState()
    {
        if (_accessState.BlocksStartup ||
            _accessState.Kind is DesktopAccessStateKind.OpeningBrowser or DesktopAccessStateKind.BrowserInProgress or DesktopAccessStateKind.FinishingSetup)
        {
            _viewModel.ShellPresentation.AuthActionLabel = _accessState.PrimaryActionLabel;
            _viewModel.ShellPresentation.AuthActionToolTip = _accessState.PrimaryActionToolTip;
            _viewModel.ShellPresentation.IsAuthActionEnabled = _accessState.IsPrimaryActionEnabled;
            return;
        }

        _viewModel.ShellPresentation.AuthActionLabel = _desktopAuthStatePresentationService.CreateActionLabel(_authState);
        _viewModel.ShellPresentation.AuthActionToolTip = _desktopAuthStatePresentationService.CreateActionToolTip(_authState);
        _viewModel.ShellPresentation.IsAuthActionEnabled = _authState.Status != DesktopAuthStatus.Authenticating;
    }

    private void ApplyAccessDismissActionState()
    {
        _viewModel.ShellPresentation.AccessDismissActionLabel = "Close";
        _viewModel.ShellPresentation.AccessDismissActionToolTip = "Close Dallario Editor while access remains blocked.";
        // The close action is offered whenever the overlay is visible, except during
        // FinishingSetup.
        _viewModel.ShellPresentation.HasAccessDismissAction =
            _accessState.ShowOverlay && _accessState.Kind != DesktopAccessStateKind.FinishingSetup;
    }

    /// <summary>
    /// Cancelling first keeps at most one grace wait pending. ApplyAccessState does not cancel for
    /// the OpeningBrowser kind, so the new source created afterwards survives that call.
    /// </summary>
    private void BeginOpeningBrowserGraceState()
    {
        CancelOpeningBrowserGraceState();

        ApplyAccessState(_desktopAccessStatePresentationService.CreateOpeningBrowser());

        var cancellationTokenSource = new CancellationTokenSource();
        _openingBrowserTransitionCts = cancellationTokenSource;
        // Runs without being awaited, so the sign-in call that follows is not held up by the grace
        // period.
        _ = AdvanceOpeningBrowserGraceStateAsync(cancellationTokenSource.Token);
    }

    private async Task AdvanceOpeningBrowserGraceStateAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _delayAsync(OpeningBrowserGracePeriod, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Checked again because the injected delay may finish without throwing even though
        // cancellation was requested.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Leaves things alone if another access state replaced OpeningBrowser during the wait.
        if (_accessState.Kind != DesktopAccessStateKind.OpeningBrowser)
        {
            return;
        }

        // A license that allows startup goes to Ready. Otherwise an authenticated session goes to
        // FinishingSetup and anything else to BrowserInProgress. For example, Authenticated with a
        // license that does not allow startup gives FinishingSetup.
        var nextState = _licenseState.AllowsStartup
            ? _desktopAccessStatePresentationService.CreateReady()
            : _authState.Status == DesktopAuthStatus.Authenticated
                ? _desktopAccessStatePresentationService.CreateFinishingSetup()
                : _desktopAccessStatePresentationService.CreateBrowserInProgress();

        ApplyAccessState(nextState);
    }

    private void CancelOpeningBrowserGraceState()
    {
        // The exchange takes and clears the field in one step, so each source is cancelled and
        // disposed only once, even if two calls overlap.
        var cancellationTokenSource = Interlocked.Exchange(ref _openingBrowserTransitionCts, null);
        if (cancellationTokenSource is null)
        {
            return;
        }

        cancellationTokenSource.Cancel();
        cancellationTokenSource.Dispose();
    }

    private static Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        return Task.Delay(delay, cancellationToken);
    }

    /// <summary>
    /// BrowserInProgress and FinishingSetup are always preserved. OpeningBrowser is preserved only
    /// while ShouldKeepOpeningBrowserState holds.
    /// </summary>
    private bool ShouldPreserveBrokeredAccessState()
    {
        return _accessState.Kind is DesktopAccessStateKind.BrowserInProgress or DesktopAccessStateKind.FinishingSetup
            ? true
            : _accessState.Kind == DesktopAccessStateKind.OpeningBrowser && ShouldKeepOpeningBrowserState();
    }

    /// <summary>
    /// Returns false, meaning the access state is rebuilt, when the license allows startup, when
    /// auth is Expired or Failed, or when the license is in one of the six listed failure statuses.
    /// For example, Authenticated with an Unknown license keeps OpeningBrowser, while a Revoked
    /// license ends it.
    /// </summary>
    private bool ShouldKeepOpeningBrowserState()
    {
        if (_licenseState.AllowsStartup)
        {
            return false;
        }

        return _authState.Status switch
        {
            DesktopAuthStatus.Expired or
            DesktopAuthStatus.Failed => false,
            _ => _licenseState.Status is not (
                DesktopLicenseStatus.ValidationFailed or
                DesktopLicenseStatus.LicenseMissing or
                DesktopLicenseStatus.ActivationDenied or
                DesktopLicenseStatus.Revoked or
                DesktopLicenseStatus.Expired or
                DesktopLicenseStatus.VersionNotLicensed),
        };
    }

    /// <summary>
    /// Throws on a null or blank message. HandleHotkeyStatus always passes text, having substituted
    /// a default for a blank message.
    /// </summary>
    private static WorkflowStatus CreateHotkeyUnavailableStatus(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return new WorkflowStatus(
            "Attention",
            message);
    }

    /// <summary>
    /// Blank inputs get defaults and other inputs are trimmed. For example, a null label and "
    /// timeout " become "Capture" and "timeout" before the service builds the status.
    /// </summary>
    private WorkflowStatus CreateFailureStatus(string? operationLabel, string? errorMessage)
    {
        var normalizedOperationLabel = string.IsNullOrWhiteSpace(operationLabel)
            ? "Capture"
            : operationLabel.Trim();
        var normalizedErrorMessage = string.IsNullOrWhiteSpace(errorMessage)
            ? "Unknown capture failure."
            : errorMessage.Trim();

        // Scrolling capture failures skip the service and become a plain "Attention" status
        // carrying only the trimmed message.
        if (string.Equals(normalizedOperationLabel, "Scrolling capture", StringComparison.OrdinalIgnoreCase))
        {
            return new WorkflowStatus(
                "Attention",
                normalizedErrorMessage);
        }

        return _workflowStatusService.CreateFailureStatus(normalizedOperationLabel, normalizedErrorMessage);
    }
}
