/*
 * Runs as an invisible, off-screen window that stays resident. It turns global hotkey presses and
 * forwarded command-line arguments into still or motion captures, sign-in and logout, status
 * reports to the editor and control hosts, or shutdown. The constructor builds every collaborator
 * service and wires each one with delegates that point back into this window. The window also
 * implements the workflow-host interfaces, so those services call back into it for editor and
 * control dispatch, tray notifications and its own window handle. Capture entry points first pass
 * an access check that carries a pending intent, which the access workflow can later hand back
 * through ReplayPendingAccessIntentAsync. When TestHooks is set, its members replace individual
 * OS, backend or timing calls one at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Dallario.Models;
using Dallario.Services;
//
// Purpose:
//   Hosts the long-lived tray process and owns the global hotkey, auth/license reporting, and capture-launch coordination.
//
// Responsibilities:
//   - Own the global hotkey registration, tray menu, and resident shutdown lifecycle.
//   - Launch editor, control, and still/motion capture flows through the bundled service layer.
//
// Exports / key dependencies:
//   - Depends on `Dallario.Services` for tray, IPC, hotkey, licensing, and capture workflow services.

namespace Dallario;

/// <summary>
/// Acts as the composition root and callback target for the resident services. Most private and
/// interface members only forward to a workflow service, so the behaviour lives in those services
/// while this class holds the wiring and the few OS-facing calls.
/// </summary>
internal sealed class ResidentCaptureWindow : Window, IResidentDesktopAccessWorkflowHost, IResidentStillCaptureWorkflowHost, IResidentMotionCaptureWorkflowHost, IResidentTrayShellHost, IResidentShutdownLifecycleHost
{
    /// <summary>
    /// PrepareUtilityHostsAsync waits this long before it asks the control and editor hosts to
    /// prepare. If the token is cancelled during the wait, the run ends as a logged cancellation.
    /// </summary>
    private static readonly TimeSpan WarmStartPreparationDelay = TimeSpan.FromMilliseconds(900);
    /// <summary>
    /// Static, so every instance of this window shares one region overlay selector through the
    /// static ShowRegionOverlay overloads.
    /// </summary>
    private static readonly ResidentRegionOverlaySelectionService RegionOverlaySelectionService = new ResidentRegionOverlaySelectionService();

    private readonly ScreenCaptureService _screenCaptureService;
    private readonly ClipboardService _clipboardService;
    private readonly HotkeyService _hotkeyService;
    private readonly HotkeyConfigurationService _hotkeyConfigurationService;
    private readonly HotkeyPresentationService _hotkeyPresentationService;
    private readonly DesktopAuthStatePresentationService _desktopAuthStatePresentationService;
    private readonly DesktopAccessStatePresentationService _desktopAccessStatePresentationService;
    private readonly DesktopLicenseStatePresentationService _desktopLicenseStatePresentationService;
    private readonly CaptureDelayService _captureDelayService;
    private readonly CaptureWorkflowService _captureWorkflowService;
    private readonly CaptureHandoffService _captureHandoffService;
    private readonly DisplaySelectionService _displaySelectionService;
    private readonly NotificationAreaService _notificationAreaService;
    private readonly ScrollingCaptureService _scrollingCaptureService;
    private readonly MotionCaptureProfileService _motionCaptureProfileService;
    private readonly MotionCaptureValidationService _motionCaptureValidationService;
    private readonly LiveMotionCaptureService _liveMotionCaptureService;
    /// <summary>
    /// Sends status and command arguments to the editor, for example the hotkey status and the
    /// auth, license and access reports.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, Task> _sendEditorArgsAsync;
    /// <summary>
    /// Carries capture handoff arguments to the editor. The capture handoff dispatch service and
    /// the motion host interface use it, and it may resolve to a different path than
    /// _sendEditorArgsAsync.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, Task> _dispatchEditorCaptureArgsAsync;
    private readonly RepeatableStillCaptureRequestService _repeatableStillCaptureRequestService;
    private readonly RepeatableStillCaptureStateService _repeatableStillCaptureStateService;
    private readonly ResidentRepeatableCaptureStateTrackerService _repeatableStillCaptureStateTrackerService;
    private readonly ResidentStillCaptureRequestFactoryService _stillCaptureRequestFactoryService;
    private readonly ResidentCaptureHandoffDispatchService _captureHandoffDispatchService;
    private readonly ResidentCaptureLaunchArgumentService _launchArgumentService;
    private readonly ResidentMotionBridgeService _motionBridgeService;
    private readonly ResidentMotionRegionSelectionService _motionRegionSelectionService;
    private readonly ResidentStillCaptureEntryWorkflowService _stillCaptureEntryWorkflowService;
    private readonly ResidentStillCaptureHostWorkflowService _stillCaptureHostWorkflowService;
    private readonly ResidentMotionCaptureHostWorkflowService _motionCaptureHostWorkflowService;
    private readonly HostProcessClientService _editorHostClient;
    private readonly HostProcessClientService _controlHostClient;
    private readonly WarmStartHostPreparationService _warmStartPreparationService;
    private readonly ResidentHostExitCoordinator _exitCoordinator;
    private readonly ResidentTrayActionCoordinator _trayActionCoordinator;
    private readonly ResidentCaptureGateService _captureGate;
    private readonly ResidentPeerHostOrchestrationService _peerHostOrchestrationService;
    private readonly ResidentWarmStartLifecycleService _warmStartLifecycleService;
    private readonly ResidentClosingCleanupService _closingCleanupService;
    private readonly ResidentTrayWorkflowService _trayWorkflowService;
    private readonly ResidentTrayShellService _trayShellService;
    private readonly ResidentShutdownLifecycleService _shutdownLifecycleService;
    private readonly ResidentControlBridgeDispatchService _controlBridgeDispatchService;
    private readonly ResidentStillCaptureExecutionWorkflowService _stillCaptureExecutionWorkflowService;
    private readonly ResidentMotionCaptureExecutionWorkflowService _motionCaptureExecutionWorkflowService;
    private readonly ResidentDesktopAuthWorkflowService _desktopAuthWorkflowService;
    private readonly ResidentDesktopLicenseWorkflowService _desktopLicenseWorkflowService;
    private readonly ResidentDesktopLicenseActivationService _desktopLicenseActivationService;
    private readonly ResidentDesktopAccessWorkflowService _desktopAccessWorkflowService;
    private readonly ResidentDesktopStatusDispatchService _desktopStatusDispatchService;
    /// <summary>
    /// Filled by LoadConfiguredHotkey. TryRegisterHotkey and ReportHotkeyStatusAsync read its
    /// modifiers, key and label.
    /// </summary>
    private HotkeyConfiguration _currentHotkeyConfiguration;
    /// <summary>
    /// Written only by TryRegisterHotkey. ReportHotkeyStatusAsync reads its Succeeded flag, so
    /// registration has to run before a status report, which is the order ReloadHotkeyAsync uses.
    /// </summary>
    private HotkeyRegistrationResult _lastHotkeyRegistrationResult;
    /// <summary>
    /// Guards EnsureHotkeyAttachment so the hotkey service attaches to this window at most once per
    /// successful attach.
    /// </summary>
    private bool _hotkeyAttached;
    /// <summary>
    /// Set by MarkPeerShutdownRequested and passed to the shutdown lifecycle when the window
    /// closes, so a close that a peer host started can be handled differently from a local one.
    /// </summary>
    private bool _peerShutdownRequested;

    /// <summary>
    /// Each hook is checked on its own with a null-conditional test, so a partly filled hooks
    /// object overrides only the members it sets. Every other call falls back to the real service.
    /// </summary>
    internal ResidentCaptureWindowTestHooks TestHooks { get; set; }

    /// <summary>
    /// Passes null for both editor delegates, so the editor send path and the capture dispatch path
    /// both take their default fallbacks in the main constructor.
    /// </summary>
    public ResidentCaptureWindow()
        : this(null, null)
    {
    }

    /// <summary>
    /// Builds services leaves first, because later services take earlier ones as arguments. Where a
    /// dependency is created later or may be swapped, such as TestHooks or the handoff dispatcher,
    /// the constructor passes a lambda that reads the field when it is called instead of passing
    /// the instance.
    /// </summary>
    internal ResidentCaptureWindow(Func<IReadOnlyList<string>, Task> sendEditorArgsAsync, Func<IReadOnlyList<string>, Task> dispatchEditorCaptureArgsAsync = null)
    {
        Action<string> logInfo = message => RunLog.Info(nameof(ResidentCaptureWindow), message);
        Action<string, Exception> logError = (message, ex) => RunLog.Error(nameof(ResidentCaptureWindow), message, ex);

        _screenCaptureService = new ScreenCaptureService(null);
        _clipboardService = new ClipboardService();
        _hotkeyService = new HotkeyService();
        _hotkeyConfigurationService = new HotkeyConfigurationService();
        _hotkeyPresentationService = new HotkeyPresentationService();
        _desktopAuthStatePresentationService = new DesktopAuthStatePresentationService();
        _desktopAccessStatePresentationService = new DesktopAccessStatePresentationService();
        _desktopLicenseStatePresentationService = new DesktopLicenseStatePresentationService();
        _captureDelayService = new CaptureDelayService();
        _captureWorkflowService = new CaptureWorkflowService(null);
        _captureHandoffService = new CaptureHandoffService(null, null);
        _displaySelectionService = new DisplaySelectionService();
        _notificationAreaService = new NotificationAreaService();
        _scrollingCaptureService = new ScrollingCaptureService();
        _motionCaptureProfileService = new MotionCaptureProfileService();
        _motionCaptureValidationService = new MotionCaptureValidationService();
        _liveMotionCaptureService = new LiveMotionCaptureService();
        _repeatableStillCaptureRequestService = new RepeatableStillCaptureRequestService();
        _repeatableStillCaptureStateService = new RepeatableStillCaptureStateService(null);
        _repeatableStillCaptureStateTrackerService = new ResidentRepeatableCaptureStateTrackerService();
        _launchArgumentService = new ResidentCaptureLaunchArgumentService();
        _motionBridgeService = new ResidentMotionBridgeService();
        _editorHostClient = new HostProcessClientService("Dallario.Editor.Pipe", "Dallario.Editor.exe", null, null);
        _controlHostClient = new HostProcessClientService("Dallario.Control.Pipe", "Dallario.Control.exe", null, null);

        // Without an injected delegate, status messages go straight over the editor's
        // single-instance pipe through SingleInstanceIpcService rather than through
        // _editorHostClient.
        _sendEditorArgsAsync = sendEditorArgsAsync
            ?? (async args => await SingleInstanceIpcService.SendArgumentsAsync("Dallario.Editor.Pipe", args, CancellationToken.None));
        // Resolves in three steps: an explicit capture delegate first, then the injected send
        // delegate, and only then the editor host client's DispatchAsync. So a caller that injects
        // only sendEditorArgsAsync routes capture handoffs through that same delegate.
        _dispatchEditorCaptureArgsAsync = dispatchEditorCaptureArgsAsync
            ?? sendEditorArgsAsync
            ?? (args => _editorHostClient.DispatchAsync(args, CancellationToken.None));

        // Together these settings make a 1x1, fully transparent, never-activated window placed at
        // -10000,-10000 and kept off the taskbar. It still gets a real HWND for hotkey attachment
        // and for window exclusion during captures. WPF requires WindowStyle.None whenever
        // AllowsTransparency is true.
        Width = 1;
        Height = 1;
        Left = -10000;
        Top = -10000;
        WindowStyle = WindowStyle.None;
        ShowInTaskbar = false;
        ShowActivated = false;
        AllowsTransparency = true;
        Opacity = 0;
        ResizeMode = ResizeMode.NoResize;
        // SourceInitialized fires once the HWND exists, which is the earliest point the tray shell
        // can use the native window.
        SourceInitialized += OnSourceInitialized;
        Closing += OnClosing;
        // Subscribed once here. The handler runs only after EnsureHotkeyAttachment and a
        // successful TryRegisterHotkey have hooked the key.
        _hotkeyService.Pressed += OnHotkeyPressed;
        _notificationAreaService.RestoreRequested += OnRestoreControlRequested;

        // Gives the tray action coordinator the menu dismiss and enable/disable callbacks, so it
        // can control the tray menu while an action runs.
        _trayActionCoordinator = new ResidentTrayActionCoordinator(
            _notificationAreaService.DismissMenu,
            _notificationAreaService.SetMenuActionsEnabled,
            logInfo,
            logError);
        // This single gate instance is passed to both the still and the motion host workflows, so
        // both capture kinds consult the same gate.
        _captureGate = new ResidentCaptureGateService(logInfo);

        // Receives two ways to reach each peer: a plain pipe send and a host-client dispatch, plus
        // shutdown requests for each host. The two trailing nulls leave those parameters to the
        // service's own handling.
        _peerHostOrchestrationService = new ResidentPeerHostOrchestrationService(
            args => SingleInstanceIpcService.SendArgumentsAsync("Dallario.Editor.Pipe", args, CancellationToken.None),
            args => SingleInstanceIpcService.SendArgumentsAsync("Dallario.Control.Pipe", args, CancellationToken.None),
            args => _editorHostClient.DispatchAsync(args, CancellationToken.None),
            args => _controlHostClient.DispatchAsync(args, CancellationToken.None),
            async cancellationToken => await _editorHostClient.RequestShutdownAsync(cancellationToken),
            async cancellationToken => await _controlHostClient.RequestShutdownAsync(cancellationToken),
            null,
            null,
            logInfo,
            logError);
        // Control messages go through TrySendAsync. The orchestration service's reset and report
        // callbacks let a successful or failed send clear or raise the control-unavailable
        // warning.
        _controlBridgeDispatchService = new ResidentControlBridgeDispatchService(
            args => _controlHostClient.TrySendAsync(args, CancellationToken.None),
            _peerHostOrchestrationService.ResetControlBridgeAvailabilityWarning,
            _peerHostOrchestrationService.ReportControlBridgeUnavailable,
            logError);
        _stillCaptureExecutionWorkflowService = new ResidentStillCaptureExecutionWorkflowService(
            _repeatableStillCaptureRequestService,
            _repeatableStillCaptureStateTrackerService,
            logError);
        // The handle lambda builds a WindowInteropHelper on each call, so it returns the current
        // HWND rather than a value captured during construction, when the window is not yet shown.
        _stillCaptureRequestFactoryService = new ResidentStillCaptureRequestFactoryService(
            _captureDelayService,
            _repeatableStillCaptureStateService,
            _repeatableStillCaptureStateTrackerService,
            logInfo,
            ShowRegionOverlay,
            () => new WindowInteropHelper(this).Handle,
            region => _screenCaptureService.CaptureRegionSnapshot(region),
            bounds => _screenCaptureService.CaptureDisplaySnapshot(bounds),
            excludedHandle => _screenCaptureService.CaptureActiveWindowSnapshot(excludedHandle));
        // Handoff steps in dependency order: copy to clipboard, persist the snapshot, build launch
        // arguments, then send them to the editor through the resolved capture dispatch delegate.
        _captureHandoffDispatchService = new ResidentCaptureHandoffDispatchService(
            _clipboardService.CopyImage,
            snapshot => _captureHandoffService.PersistSnapshot(snapshot, null),
            _captureHandoffService.CreateLaunchArguments,
            _captureHandoffService.CreateLaunchArguments,
            _dispatchEditorCaptureArgsAsync);
        _motionCaptureExecutionWorkflowService = new ResidentMotionCaptureExecutionWorkflowService(
            _motionCaptureProfileService,
            _motionCaptureValidationService,
            _motionBridgeService,
            logError);
        // Motion region selection shares the still-capture countdown formatter and the same
        // overlay selector used for still regions.
        _motionRegionSelectionService = new ResidentMotionRegionSelectionService(
            _captureDelayService.FormatCountdownStatus,
            logInfo,
            ShowRegionOverlay,
            null);
        // Passes this window as the motion workflow host. The region selector and TestHooks are
        // passed as lambdas, so they are read each time the workflow needs them.
        _motionCaptureHostWorkflowService = new ResidentMotionCaptureHostWorkflowService(
            this,
            _captureGate,
            _motionCaptureExecutionWorkflowService,
            () => _motionRegionSelectionService,
            _motionBridgeService,
            _liveMotionCaptureService,
            () => TestHooks,
            logInfo,
            logError);

        // Channel, backend address, trust bundle and product version are all resolved from this
        // assembly. They are logged once here so the pinned values show up in the run log.
        Assembly assembly = typeof(ResidentCaptureWindow).Assembly;
        var channelService = new DallarioChannelService(null, assembly, null);
        var authorityService = new DesktopAuthBackendAuthorityService(channelService, null);
        var backendClientService = new DesktopAuthBackendClientService(null, authorityService.ResolveBaseUri().AbsoluteUri, null, null);
        var trustBundleService = new LocalLicenseTrustBundleService(channelService, null);
        var productVersionService = new DallarioProductVersionService(null, assembly);
        // Only the key set of the trusted signing-key map is joined into the log line, not its
        // values.
        RunLog.Info(
            nameof(ResidentCaptureWindow),
            $"Desktop auth/licensing pinned to channel '{channelService.ResolveCurrentChannel()}', backend '{authorityService.ResolveBaseUri()}', product version '{productVersionService.ResolveCurrentVersion()}', signing keys '{string.Join(", ", trustBundleService.ResolveTrustedSigningKeys().Keys)}'.");

        _desktopAuthWorkflowService = new ResidentDesktopAuthWorkflowService(null, null, null, backendClientService, null, null, "Dallario.Capture", null, null, null);
        // Signing keys and product version are passed as method groups, so the license workflow
        // resolves them on each use.
        _desktopLicenseWorkflowService = new ResidentDesktopLicenseWorkflowService(
            null,
            null,
            _desktopLicenseStatePresentationService,
            trustBundleService.ResolveTrustedSigningKeys,
            productVersionService.ResolveCurrentVersionAsSystemVersion,
            null);
        // Activation first obtains a proof from the auth workflow, then sends it to the backend
        // device-activation call, and records the result through the license workflow and
        // presenter.
        _desktopLicenseActivationService = new ResidentDesktopLicenseActivationService(
            _desktopAuthWorkflowService.RequestActivationProofAsync,
            backendClientService.ActivateDeviceLicenseAsync,
            null,
            null,
            _desktopLicenseWorkflowService,
            _desktopLicenseStatePresentationService,
            productVersionService.ResolveCurrentVersion);

        // The display picker lambda returns null when the dialog closes without a true result,
        // whether by cancel or close. That is how the entry workflow learns that no display was
        // chosen.
        _stillCaptureEntryWorkflowService = new ResidentStillCaptureEntryWorkflowService(
            excludedWindowHandle => _scrollingCaptureService.CaptureActiveWindowAsync(excludedWindowHandle),
            _displaySelectionService.GetDisplays,
            displays =>
            {
                var selectionWindow = new DisplaySelectionWindow(displays);
                if (selectionWindow.ShowDialog() != true)
                {
                    return null;
                }

                return selectionWindow.SelectedDisplay;
            },
            bounds => _screenCaptureService.CaptureDisplaySnapshot(bounds),
            _captureDelayService.FormatCountdownStatus,
            null,
            logInfo,
            logError);
        // Mirrors the motion host wiring: this window as host, the shared capture gate, and lazy
        // accessors for the repeatable state, handoff dispatcher and TestHooks.
        _stillCaptureHostWorkflowService = new ResidentStillCaptureHostWorkflowService(
            this,
            _captureGate,
            _stillCaptureExecutionWorkflowService,
            () => _repeatableStillCaptureStateService,
            _stillCaptureRequestFactoryService,
            _captureWorkflowService,
            _stillCaptureEntryWorkflowService,
            () => _captureHandoffDispatchService,
            () => TestHooks,
            logInfo);

        _warmStartLifecycleService = new ResidentWarmStartLifecycleService();
        // Warm-start preparation uses DispatchWithOutcomeAsync on each host client, so each host's
        // result can be reported separately instead of failing as a whole.
        _warmStartPreparationService = new WarmStartHostPreparationService(
            (args, cancellationToken) => _controlHostClient.DispatchWithOutcomeAsync(args, cancellationToken),
            (args, cancellationToken) => _editorHostClient.DispatchWithOutcomeAsync(args, cancellationToken));

        // The closing cleanup receives its steps in this order: cancel warm start, cancel active
        // motion, notify peer hosts, dispose the tray icon, then dispose the hotkey service.
        _closingCleanupService = new ResidentClosingCleanupService(
            CancelWarmStartPreparation,
            CancelActiveMotionCapture,
            () => _peerHostOrchestrationService.NotifyPeerHostsOfShutdownAsync(CancellationToken.None),
            () => _notificationAreaService.Dispose(),
            () => _hotkeyService.Dispose(),
            logError);
        _shutdownLifecycleService = new ResidentShutdownLifecycleService(
            () => _closingCleanupService,
            () => _peerHostOrchestrationService,
            this);
        // An explicit exit first waits for any active motion capture to stop, then notifies the
        // peer hosts, and only then requests application shutdown.
        _exitCoordinator = new ResidentHostExitCoordinator(
            WaitForActiveMotionCaptureStopAsync,
            _shutdownLifecycleService.NotifyPeerHostsForExplicitExitAsync,
            _shutdownLifecycleService.RequestApplicationShutdown,
            logInfo,
            logError);
        // Tray callbacks are marshalled to the UI dispatcher. InvokeAsync on an async callback
        // yields a task of a task, and Unwrap gives a task that completes only when the callback's
        // own work finishes.
        _trayWorkflowService = new ResidentTrayWorkflowService(
            _trayActionCoordinator,
            _exitCoordinator,
            callback => Dispatcher.InvokeAsync(callback).Task.Unwrap(),
            _notificationAreaService.ShowInfo,
            logError);
        _trayShellService = new ResidentTrayShellService(
            () => _notificationAreaService,
            () => _trayWorkflowService,
            this,
            logError);
        _desktopAccessWorkflowService = new ResidentDesktopAccessWorkflowService(
            _desktopAuthStatePresentationService,
            _desktopAccessStatePresentationService,
            this,
            logInfo,
            logError);
        // Status reports go to the editor through the send delegate and to the control host
        // through the bridge dispatcher, which is read lazily.
        _desktopStatusDispatchService = new ResidentDesktopStatusDispatchService(
            _desktopLicenseStatePresentationService,
            _desktopAccessStatePresentationService,
            _sendEditorArgsAsync,
            () => _controlBridgeDispatchService,
            logError);
    }

    /// <summary>
    /// Dispatches one parsed command. Every capture-starting command must pass
    /// EnsureLicensedForCaptureOperationsAsync before it runs. Stop-motion, hotkey, auth, status
    /// and shutdown commands run without that check.
    /// </summary>
    public async Task ProcessCommandLineArgsAsync(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);

        ResidentCaptureLaunchCommand command = _launchArgumentService.Parse(args);
        switch (command.Kind)
        {
            case ResidentCaptureLaunchCommandKind.Capture:
            {
                string operationLabel = _stillCaptureRequestFactoryService.GetOperationLabel(command.CaptureMode);
                // The intent records what was asked for, so it can be replayed if access is
                // granted later. A capture mode outside Region, ActiveWindow and Fullscreen maps
                // to a None intent with a zero delay, which ReplayPendingAccessIntentAsync
                // ignores.
                PendingAccessIntent intent = command.CaptureMode switch
                {
                    CaptureMode.Region => new PendingAccessIntent(PendingAccessIntentKind.RegionCapture, command.DelaySeconds, null, command.FixedRegionSize),
                    CaptureMode.ActiveWindow => new PendingAccessIntent(PendingAccessIntentKind.ActiveWindowCapture, command.DelaySeconds, null, null),
                    CaptureMode.Fullscreen => new PendingAccessIntent(PendingAccessIntentKind.FullscreenCapture, command.DelaySeconds, null, null),
                    _ => new PendingAccessIntent(PendingAccessIntentKind.None, 0, null, null),
                };
                // The capture runs only when the check returns true. A false result ends the
                // command with nothing further done here.
                if (await EnsureLicensedForCaptureOperationsAsync(operationLabel, intent))
                {
                    await ExecuteCaptureAsync(command.CaptureMode, command.DelaySeconds, command.FixedRegionSize);
                }

                break;
            }
            case ResidentCaptureLaunchCommandKind.CapturePreviousRegion:
                if (await EnsureLicensedForCaptureOperationsAsync("Last-region capture", new PendingAccessIntent(PendingAccessIntentKind.PreviousRegionCapture, command.DelaySeconds, null, null)))
                {
                    await ExecutePreviousRegionCaptureAsync(command.DelaySeconds);
                }

                break;
            case ResidentCaptureLaunchCommandKind.RepeatLastStillCapture:
                // The intent stores a zero delay because repeat-last replays the stored request
                // rather than taking a delay from the command.
                if (await EnsureLicensedForCaptureOperationsAsync("Repeat-last still capture", new PendingAccessIntent(PendingAccessIntentKind.RepeatLastStillCapture, 0, null, null)))
                {
                    await ExecuteRepeatLastStillCaptureAsync();
                }

                break;
            case ResidentCaptureLaunchCommandKind.StartMotion:
                if (await EnsureLicensedForCaptureOperationsAsync("Motion capture", new PendingAccessIntent(PendingAccessIntentKind.MotionCapture, command.DelaySeconds, command.ProfileKey, null)))
                {
                    await StartMotionCaptureAsync(command.DelaySeconds, command.ProfileKey);
                }

                break;
            case ResidentCaptureLaunchCommandKind.StopMotion:
                // Stopping motion is not gated by the license check, so a stop request is always
                // forwarded to the motion workflow.
                await StopMotionCaptureAsync();
                break;
            case ResidentCaptureLaunchCommandKind.ReloadHotkey:
                await ReloadHotkeyAsync();
                break;
            case ResidentCaptureLaunchCommandKind.ReportHotkeyStatus:
                await ReportHotkeyStatusAsync();
                break;
            case ResidentCaptureLaunchCommandKind.StartSignIn:
                await StartSignInAsync();
                break;
            case ResidentCaptureLaunchCommandKind.Logout:
                await LogoutAsync();
                break;
            case ResidentCaptureLaunchCommandKind.ReportAuthStatus:
                await ReportAuthStatusAsync();
                break;
            case ResidentCaptureLaunchCommandKind.ReportLicenseStatus:
                await ReportLicenseStatusAsync();
                break;
            case ResidentCaptureLaunchCommandKind.ReportAccessStatus:
                await ReportAccessStatusAsync();
                break;
            case ResidentCaptureLaunchCommandKind.Shutdown:
                // Goes through the lifecycle service rather than calling
                // RequestApplicationShutdownCore directly.
                _shutdownLifecycleService.RequestApplicationShutdown();
                break;
        }
    }

    private void OnSourceInitialized(object sender, EventArgs e)
    {
        _trayShellService.HandleSourceInitialized();
    }

    private void OnClosing(object sender, CancelEventArgs e)
    {
        // The event args are not touched, so the close is never cancelled here. The peer flag
        // tells the lifecycle whether a peer host started this shutdown.
        _shutdownLifecycleService.HandleClosing(_peerShutdownRequested);
    }

    /// <summary>
    /// An async void event handler cannot pass exceptions to a caller, so every failure is caught
    /// here, logged and shown in the tray. Each press requests a region capture with no delay.
    /// </summary>
    private async void OnHotkeyPressed(object sender, EventArgs e)
    {
        try
        {
            if (!await EnsureLicensedForCaptureOperationsAsync("Region capture", new PendingAccessIntent(PendingAccessIntentKind.RegionCapture, 0, null, null)))
            {
                return;
            }

            await ExecuteCaptureAsync(CaptureMode.Region, 0);
        }
        catch (Exception ex)
        {
            RunLog.Error(nameof(ResidentCaptureWindow), "Hotkey-triggered capture failed outside the normal capture flow.", ex);
            _notificationAreaService.ShowInfo("Dallario Capture", "Hotkey-triggered capture failed: " + ex.Message);
        }
    }

    private void OnRestoreControlRequested(object sender, EventArgs e)
    {
        _trayShellService.HandleRestoreControlRequested();
    }

    /// <summary>
    /// This block of private wrappers forwards to the still, motion and peer-host services, so
    /// callers inside this class use one short name per action.
    /// </summary>
    private async Task ExecuteCaptureAsync(CaptureMode mode, int delaySeconds, PixelSize? fixedRegionSize = null)
    {
        await _stillCaptureHostWorkflowService.ExecuteCaptureAsync(mode, delaySeconds, fixedRegionSize);
    }

    private async Task ExecutePreviousRegionCaptureAsync(int delaySeconds)
    {
        await _stillCaptureHostWorkflowService.ExecutePreviousRegionCaptureAsync(delaySeconds);
    }

    private async Task ExecuteRepeatLastStillCaptureAsync()
    {
        await _stillCaptureHostWorkflowService.ExecuteRepeatLastStillCaptureAsync();
    }

    private async Task ExecuteRepeatableStillCaptureAsync(RepeatableStillCaptureRequest request, string operationLabel)
    {
        await _stillCaptureHostWorkflowService.ExecuteRepeatableStillCaptureAsync(request, operationLabel);
    }

    private async Task HandleCaptureSuccessAsync(CaptureSnapshot snapshot)
    {
        await _stillCaptureHostWorkflowService.HandleCaptureSuccessAsync(snapshot);
    }

    private async Task StartMotionCaptureAsync(int delaySeconds, string profileKey)
    {
        await _motionCaptureHostWorkflowService.StartAsync(delaySeconds, profileKey);
    }

    public async Task StopMotionCaptureAsync()
    {
        await _motionCaptureHostWorkflowService.StopAsync();
    }

    private async Task<RegionSelectionResult> AcquireMotionRegionAsync(int delaySeconds)
    {
        return await _motionCaptureHostWorkflowService.AcquireRegionAsync(delaySeconds);
    }

    private async Task RunMotionCaptureAsync(Int32Rect region, MotionCaptureProfile profile, CancellationToken cancellationToken)
    {
        await _motionCaptureHostWorkflowService.RunCaptureAsync(region, profile, cancellationToken);
    }

    private async Task HandleMotionCaptureSuccessAsync(LiveMotionCaptureResult result)
    {
        await _motionCaptureHostWorkflowService.HandleCaptureSuccessAsync(result);
    }

    private Task<CaptureWorkflowResult> ExecuteStillCaptureModeAsync(CaptureMode mode, int delaySeconds)
    {
        // Passes a null fixed region size, so a region capture started through this path is freely
        // sized.
        return _stillCaptureHostWorkflowService.ExecuteStillCaptureModeAsync(mode, delaySeconds, null);
    }

    private Task<CaptureWorkflowResult> ExecuteRepeatableStillCaptureModeAsync(RepeatableStillCaptureRequest request, string operationLabel)
    {
        return _stillCaptureHostWorkflowService.ExecuteRepeatableStillCaptureModeAsync(request, operationLabel);
    }

    private async Task NotifyMotionStoppedAsync(string state, string message)
    {
        await _motionCaptureHostWorkflowService.DispatchMotionStoppedAsync(state, message);
    }

    private void ShowMotionFailureNotification(string message, bool isOversizedRegion = false)
    {
        _motionCaptureHostWorkflowService.ShowMotionFailureNotification(message, isOversizedRegion);
    }

    private void OnMotionCaptureProgress(LiveMotionCaptureProgress progress)
    {
        _motionCaptureHostWorkflowService.OnProgress(progress);
    }

    private void CancelActiveMotionCapture()
    {
        _motionCaptureHostWorkflowService.CancelActive();
    }

    private async Task DispatchMotionProgressAsync(int frameCount, long elapsedMilliseconds)
    {
        // The cast is needed because this private method has the same name and signature. Calling
        // DispatchMotionProgressAsync unqualified would recurse into itself instead of reaching
        // the interface implementation.
        await ((IResidentMotionCaptureWorkflowHost)this).DispatchMotionProgressAsync(frameCount, elapsedMilliseconds);
    }

    private async Task ResetMotionCaptureStateAsync()
    {
        await _motionCaptureHostWorkflowService.ResetStateAsync();
    }

    private async Task HideEditorIfRunningAsync()
    {
        await _peerHostOrchestrationService.HideEditorIfRunningAsync(CancellationToken.None);
    }

    private async Task HideControlIfRunningAsync()
    {
        await _peerHostOrchestrationService.HideControlIfRunningAsync(CancellationToken.None);
    }

    private async Task RestoreControlIfRunningAsync()
    {
        await _peerHostOrchestrationService.RestoreControlIfRunningAsync();
    }

    public async Task OpenEditorAsync()
    {
        await _peerHostOrchestrationService.OpenEditorAsync();
    }

    public async Task OpenControlAsync()
    {
        await _peerHostOrchestrationService.OpenControlAsync();
    }

    private async Task RequestExitAsync()
    {
        await _trayShellService.RequestExitAsync();
    }

    private async Task RequestExitFromTrayMenuAsync()
    {
        await _trayShellService.RequestExitFromTrayMenuAsync();
    }

    public void ScheduleWarmStartPreparation()
    {
        // The lifecycle service receives the preparation routine and decides whether to start it.
        // CancelWarmStartPreparation stops it through the same service.
        _warmStartLifecycleService.TrySchedule(PrepareUtilityHostsAsync);
    }

    private void CancelWarmStartPreparation()
    {
        _warmStartLifecycleService.Cancel();
    }

    /// <summary>
    /// Waits, asks both hosts to prepare, then logs a combined outcome line. A failure in one host
    /// is logged separately and leaves cold launch available. A cancellation is logged as a
    /// shutdown only when this token was cancelled; any other exception, including an unrelated
    /// cancellation, falls to the general catch.
    /// </summary>
    private async Task PrepareUtilityHostsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Test hooks can replace both the delay and the preparation call, so tests can skip
            // the wait or feed fixed results.
            Func<TimeSpan, CancellationToken, Task> delayAsync = TestHooks?.DelayAsync ?? Task.Delay;
            await delayAsync(WarmStartPreparationDelay, cancellationToken);

            Func<CancellationToken, Task<WarmStartHostPreparationResult>> prepareHostsAsync =
                TestHooks?.PrepareWarmStartHostsAsync ?? _warmStartPreparationService.PreparePublishedUtilityHostsAsync;
            WarmStartHostPreparationResult result = await prepareHostsAsync(cancellationToken);

            RunLog.Info(
                nameof(ResidentCaptureWindow),
                $"Warm-start preparation completed. Control={FormatWarmStartOutcome(result.Control)}, Editor={FormatWarmStartOutcome(result.Editor)}.");
            if (result.Control.Exception != null)
            {
                RunLog.Error(nameof(ResidentCaptureWindow), "Warm-start preparation for Dallario.Control failed. Falling back to normal cold launch.", result.Control.Exception);
            }

            if (result.Editor.Exception != null)
            {
                RunLog.Error(nameof(ResidentCaptureWindow), "Warm-start preparation for Dallario.Editor failed. Falling back to normal cold launch.", result.Editor.Exception);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            RunLog.Info(nameof(ResidentCaptureWindow), "Warm-start preparation canceled during resident-host shutdown.");
        }
        catch (Exception ex)
        {
            RunLog.Error(nameof(ResidentCaptureWindow), "Warm-start preparation failed unexpectedly. Cold launch remains available.", ex);
        }
    }

    /// <summary>
    /// Builds the label used in the completion log. An attempt with an exception reports Failed
    /// even if it has an outcome. Otherwise the outcome's text is used, and a null outcome reports
    /// Unknown. For example, an attempt with no exception and no outcome logs Control=Unknown.
    /// </summary>
    private static string FormatWarmStartOutcome(WarmStartHostPreparationAttempt attempt)
    {
        if (attempt.Exception != null)
        {
            return "Failed";
        }

        return attempt.Outcome?.ToString() ?? "Unknown";
    }

    public void CleanupStaleHandoffFiles()
    {
        // A hook that is missing or returns null falls back to the service, which removes handoff
        // items older than 24 hours. A count of zero logs nothing.
        int deletedCount = TestHooks?.CleanupStaleHandoffFiles?.Invoke()
            ?? _captureHandoffService.CleanupStaleHandoffFiles(TimeSpan.FromHours(24), null);
        if (deletedCount > 0)
        {
            RunLog.Info(nameof(ResidentCaptureWindow), $"Deleted {deletedCount} stale handoff item(s) on startup.");
        }
    }

    private async Task NotifyPeerHostsForExplicitExitAsync()
    {
        await _shutdownLifecycleService.NotifyPeerHostsForExplicitExitAsync();
    }

    private void RequestApplicationShutdown()
    {
        _shutdownLifecycleService.RequestApplicationShutdown();
    }

    /// <summary>
    /// Shutdown goes through a test hook if present. Otherwise it is queued on the application
    /// dispatcher at Background priority, so this call returns before shutdown runs. Without an
    /// Application instance it closes only this window.
    /// </summary>
    public void RequestApplicationShutdownCore()
    {
        if (TestHooks?.RequestApplicationShutdown != null)
        {
            TestHooks.RequestApplicationShutdown();
            return;
        }

        Application application = Application.Current;
        if (application != null)
        {
            application.Dispatcher.InvokeAsync(application.Shutdown, DispatcherPriority.Background);
            return;
        }

        Close();
    }

    /// <summary>
    /// Cancellation is requested before waiting, so the wait ends once the running capture reacts
    /// to cancellation rather than waiting for it to finish on its own.
    /// </summary>
    private async Task WaitForActiveMotionCaptureStopAsync()
    {
        _motionCaptureHostWorkflowService.CancelActive();
        await _motionCaptureHostWorkflowService.WaitForActiveStopAsync();
    }

    /// <summary>
    /// The order matters: loading sets the configuration, registration uses it and sets the result,
    /// and the report reads both.
    /// </summary>
    public async Task ReloadHotkeyAsync()
    {
        LoadConfiguredHotkey();
        TryRegisterHotkey();
        await ReportHotkeyStatusAsync();
    }

    private async Task ReportHotkeyStatusAsync()
    {
        string hotkeyLabel = _hotkeyConfigurationService.FormatLabel(_currentHotkeyConfiguration);
        string status = _hotkeyPresentationService.FormatSidebarStatus(_lastHotkeyRegistrationResult, hotkeyLabel);
        IReadOnlyList<string> args;
        // A failure sends the formatted status text as a third argument. Success sends only the ok
        // marker, for example ["--hotkey-status", "ok"].
        if (!_lastHotkeyRegistrationResult.Succeeded)
        {
            args = ["--hotkey-status", "failed", status];
        }
        else
        {
            args = ["--hotkey-status", "ok"];
        }

        await _sendEditorArgsAsync(args);
    }

    public Task StartSignInAsync()
    {
        return _desktopAccessWorkflowService.StartSignInAsync();
    }

    public Task LogoutAsync()
    {
        // The public logout clears any pending access intent. The private overload lets a caller
        // keep the intent.
        return LogoutAsync(true);
    }

    private Task LogoutAsync(bool clearPendingAccessIntent)
    {
        return _desktopAccessWorkflowService.LogoutAsync(clearPendingAccessIntent);
    }

    public Task ReportAuthStatusAsync()
    {
        return _desktopAccessWorkflowService.ReportAuthStatusAsync();
    }

    public Task ReportLicenseStatusAsync()
    {
        return _desktopAccessWorkflowService.ReportLicenseStatusAsync();
    }

    public Task ReportAccessStatusAsync()
    {
        return _desktopAccessWorkflowService.ReportAccessStatusAsync();
    }

    private Task<bool> EnsureLicensedForCaptureOperationsAsync(string operationLabel, PendingAccessIntent intent)
    {
        return _desktopAccessWorkflowService.EnsureLicensedForCaptureOperationsAsync(operationLabel, intent);
    }

    /// <summary>
    /// Replays a capture that an earlier access check held back. Only region replays carry a fixed
    /// region size. A None intent, or any kind not listed, does nothing.
    /// </summary>
    private async Task ReplayPendingAccessIntentAsync(PendingAccessIntent pendingIntent)
    {
        switch (pendingIntent.Kind)
        {
            case PendingAccessIntentKind.RegionCapture:
                await ExecuteCaptureAsync(CaptureMode.Region, pendingIntent.DelaySeconds, pendingIntent.FixedRegionSize);
                break;
            case PendingAccessIntentKind.ActiveWindowCapture:
                await ExecuteCaptureAsync(CaptureMode.ActiveWindow, pendingIntent.DelaySeconds);
                break;
            case PendingAccessIntentKind.FullscreenCapture:
                await ExecuteCaptureAsync(CaptureMode.Fullscreen, pendingIntent.DelaySeconds);
                break;
            case PendingAccessIntentKind.PreviousRegionCapture:
                await ExecutePreviousRegionCaptureAsync(pendingIntent.DelaySeconds);
                break;
            case PendingAccessIntentKind.RepeatLastStillCapture:
                await ExecuteRepeatLastStillCaptureAsync();
                break;
            case PendingAccessIntentKind.MotionCapture:
                await StartMotionCaptureAsync(pendingIntent.DelaySeconds, pendingIntent.ProfileKey);
                break;
        }
    }

    /// <summary>
    /// Unlike the command-line path, this entry never passes a fixed region size, so a region
    /// capture started here is freely sized.
    /// </summary>
    public async Task TryExecuteCaptureAsync(CaptureMode mode, int delaySeconds)
    {
        PendingAccessIntent intent = mode switch
        {
            CaptureMode.Region => new PendingAccessIntent(PendingAccessIntentKind.RegionCapture, delaySeconds, null, null),
            CaptureMode.ActiveWindow => new PendingAccessIntent(PendingAccessIntentKind.ActiveWindowCapture, delaySeconds, null, null),
            CaptureMode.Fullscreen => new PendingAccessIntent(PendingAccessIntentKind.FullscreenCapture, delaySeconds, null, null),
            _ => new PendingAccessIntent(PendingAccessIntentKind.None, 0, null, null),
        };
        if (!await EnsureLicensedForCaptureOperationsAsync(_stillCaptureRequestFactoryService.GetOperationLabel(mode), intent))
        {
            return;
        }

        await ExecuteCaptureAsync(mode, delaySeconds);
    }

    public async Task TryExecutePreviousRegionCaptureAsync(int delaySeconds)
    {
        if (!await EnsureLicensedForCaptureOperationsAsync("Last-region capture", new PendingAccessIntent(PendingAccessIntentKind.PreviousRegionCapture, delaySeconds, null, null)))
        {
            return;
        }

        await ExecutePreviousRegionCaptureAsync(delaySeconds);
    }

    public async Task TryExecuteRepeatLastStillCaptureAsync()
    {
        if (!await EnsureLicensedForCaptureOperationsAsync("Repeat-last still capture", new PendingAccessIntent(PendingAccessIntentKind.RepeatLastStillCapture, 0, null, null)))
        {
            return;
        }

        await ExecuteRepeatLastStillCaptureAsync();
    }

    public async Task TryStartMotionCaptureAsync(int delaySeconds, string profileKey)
    {
        if (!await EnsureLicensedForCaptureOperationsAsync("Motion capture", new PendingAccessIntent(PendingAccessIntentKind.MotionCapture, delaySeconds, profileKey, null)))
        {
            return;
        }

        await StartMotionCaptureAsync(delaySeconds, profileKey);
    }

    public void LoadConfiguredHotkey()
    {
        // A hook result takes precedence, and a hook that is missing or returns null falls back to
        // the stored configuration.
        _currentHotkeyConfiguration = TestHooks?.LoadConfiguredHotkey?.Invoke()
            ?? _hotkeyConfigurationService.Load(null);
    }

    /// <summary>
    /// The flag is set only after the attach call returns. If the attach throws, the flag stays
    /// false and the next call tries again.
    /// </summary>
    public void EnsureHotkeyAttachment()
    {
        if (_hotkeyAttached)
        {
            return;
        }

        if (TestHooks?.AttachHotkey != null)
        {
            TestHooks.AttachHotkey(this);
        }
        else
        {
            _hotkeyService.Attach(this);
        }

        _hotkeyAttached = true;
    }

    /// <summary>
    /// Registration failures take two paths: an unsuccessful result shows the formatted status in
    /// the tray, and an exception is logged and stored as a failed result with code 0. Either way
    /// ReportHotkeyStatusAsync later sees Succeeded as false.
    /// </summary>
    public void TryRegisterHotkey()
    {
        try
        {
            _lastHotkeyRegistrationResult = TestHooks?.RegisterHotkey?.Invoke(_currentHotkeyConfiguration.Modifiers, _currentHotkeyConfiguration.Key)
                ?? _hotkeyService.Register(_currentHotkeyConfiguration.Modifiers, _currentHotkeyConfiguration.Key);
            if (!_lastHotkeyRegistrationResult.Succeeded)
            {
                string hotkeyLabel = _hotkeyConfigurationService.FormatLabel(_currentHotkeyConfiguration);
                string status = _hotkeyPresentationService.FormatSidebarStatus(_lastHotkeyRegistrationResult, hotkeyLabel);
                _notificationAreaService.ShowInfo("Dallario Capture", status);
            }
        }
        catch (Exception ex)
        {
            RunLog.Error(nameof(ResidentCaptureWindow), "Hotkey registration failed.", ex);
            _lastHotkeyRegistrationResult = new HotkeyRegistrationResult(false, 0);
            _notificationAreaService.ShowInfo("Dallario Capture", "Hotkey setup failed: " + ex.Message);
        }
    }

    DesktopAuthStateSnapshot IResidentDesktopAccessWorkflowHost.ResolveCurrentAuthState()
    {
        // A hook result overrides the real auth state, and the workflow service is asked only when
        // the hook is missing or returns null.
        return TestHooks?.ResolveAuthState?.Invoke() ?? _desktopAuthWorkflowService.ResolveCurrentState();
    }

    DesktopLicenseStateSnapshot IResidentDesktopAccessWorkflowHost.ResolveCurrentLicenseState()
    {
        return TestHooks?.ResolveLicenseState?.Invoke() ?? _desktopLicenseWorkflowService.ResolveCurrentState();
    }

    /// <summary>
    /// The real sign-in is started with CancellationToken.None, so the caller's token reaches only
    /// the hook.
    /// </summary>
    Task<DesktopAuthStateSnapshot> IResidentDesktopAccessWorkflowHost.RequestSignInAsync(CancellationToken cancellationToken)
    {
        if (TestHooks?.StartSignInAsync == null)
        {
            return _desktopAuthWorkflowService.StartSignInAsync(CancellationToken.None);
        }

        return TestHooks.StartSignInAsync(cancellationToken);
    }

    /// <summary>
    /// As with sign-in, the real logout gets CancellationToken.None and only the hook receives the
    /// caller's token.
    /// </summary>
    Task<DesktopAuthStateSnapshot> IResidentDesktopAccessWorkflowHost.RequestLogoutAsync(CancellationToken cancellationToken)
    {
        if (TestHooks?.LogoutAsync == null)
        {
            return _desktopAuthWorkflowService.LogoutAsync(CancellationToken.None);
        }

        return TestHooks.LogoutAsync(cancellationToken);
    }

    /// <summary>
    /// Unlike sign-in and logout, the caller's token is passed through to the real activation
    /// service.
    /// </summary>
    Task<DesktopLicenseStateSnapshot> IResidentDesktopAccessWorkflowHost.RequestLicenseActivationAsync(CancellationToken cancellationToken)
    {
        if (TestHooks?.ActivateLicenseAsync == null)
        {
            return _desktopLicenseActivationService.ActivateCurrentDeviceAsync(cancellationToken);
        }

        return TestHooks.ActivateLicenseAsync(cancellationToken);
    }

    Task IResidentDesktopAccessWorkflowHost.DispatchAuthStatusAsync(DesktopAuthStateSnapshot state)
    {
        return DispatchAuthStatusAsync(state);
    }

    Task IResidentDesktopAccessWorkflowHost.DispatchLicenseStatusAsync(DesktopLicenseStateSnapshot state)
    {
        return DispatchLicenseStatusAsync(state);
    }

    Task IResidentDesktopAccessWorkflowHost.DispatchAccessStatusAsync(DesktopAccessStateSnapshot state)
    {
        return DispatchAccessStatusAsync(state);
    }

    Task IResidentDesktopAccessWorkflowHost.OpenControlAsync()
    {
        return OpenControlAsync();
    }

    Task IResidentDesktopAccessWorkflowHost.ReplayPendingAccessIntentAsync(PendingAccessIntent intent)
    {
        return ReplayPendingAccessIntentAsync(intent);
    }

    void IResidentDesktopAccessWorkflowHost.ShowInfo(string title, string message)
    {
        _notificationAreaService.ShowInfo(title, message);
    }

    Task IResidentStillCaptureWorkflowHost.SendEditorArgsAsync(IReadOnlyList<string> args)
    {
        return _sendEditorArgsAsync(args);
    }

    Task IResidentStillCaptureWorkflowHost.HideControlIfRunningAsync()
    {
        return HideControlIfRunningAsync();
    }

    Task IResidentStillCaptureWorkflowHost.HideEditorIfRunningAsync()
    {
        return HideEditorIfRunningAsync();
    }

    Task IResidentStillCaptureWorkflowHost.RestoreControlIfRunningAsync()
    {
        return RestoreControlIfRunningAsync();
    }

    void IResidentStillCaptureWorkflowHost.ShowInfo(string title, string message)
    {
        _notificationAreaService.ShowInfo(title, message);
    }

    /// <summary>
    /// Gives the still workflow this window's current HWND so captures can exclude it. It is read
    /// at call time, after the window exists.
    /// </summary>
    nint IResidentStillCaptureWorkflowHost.GetExcludedWindowHandle()
    {
        return new WindowInteropHelper(this).Handle;
    }

    Task IResidentMotionCaptureWorkflowHost.SendEditorArgsAsync(IReadOnlyList<string> args)
    {
        return _sendEditorArgsAsync(args);
    }

    Task IResidentMotionCaptureWorkflowHost.DispatchEditorCaptureArgsAsync(IReadOnlyList<string> args)
    {
        return _dispatchEditorCaptureArgsAsync(args);
    }

    Task IResidentMotionCaptureWorkflowHost.HideControlIfRunningAsync()
    {
        return HideControlIfRunningAsync();
    }

    Task IResidentMotionCaptureWorkflowHost.HideEditorIfRunningAsync()
    {
        return HideEditorIfRunningAsync();
    }

    Task IResidentMotionCaptureWorkflowHost.RestoreControlIfRunningAsync()
    {
        return RestoreControlIfRunningAsync();
    }

    /// <summary>
    /// Control dispatch can be replaced by a hook. The availability warning is reset only after the
    /// started message was sent; if the dispatch throws, the reset is skipped and the exception
    /// reaches the motion workflow.
    /// </summary>
    async Task IResidentMotionCaptureWorkflowHost.DispatchMotionStartedAsync(Int32Rect region, MotionCaptureProfile profile)
    {
        Func<IReadOnlyList<string>, Task> dispatchControlArgsAsync = TestHooks?.DispatchControlArgsAsync
            ?? (args => _controlHostClient.DispatchAsync(args, CancellationToken.None));
        await dispatchControlArgsAsync(_motionBridgeService.CreateStartedArguments(region, profile));
        _peerHostOrchestrationService.ResetControlBridgeAvailabilityWarning();
    }

    Task IResidentMotionCaptureWorkflowHost.DispatchMotionStoppedAsync(string state, string message)
    {
        // Sent through the bridge's TrySendAsync path with a label and an error message, so a
        // failed stop notice is handled by the bridge dispatcher.
        return _controlBridgeDispatchService.TryDispatchAsync(
            ["--motion-recording-stopped", state, message],
            "Motion stop state",
            "Dispatching the motion stop state to Dallario.Control failed.");
    }

    Task IResidentMotionCaptureWorkflowHost.DispatchMotionProgressAsync(int frameCount, long elapsedMilliseconds)
    {
        return _controlBridgeDispatchService.TryDispatchAsync(
            _motionBridgeService.CreateProgressArguments(frameCount, elapsedMilliseconds),
            "Motion progress",
            "Dispatching motion progress to Dallario.Control failed.");
    }

    Task IResidentMotionCaptureWorkflowHost.DispatchMotionCaptureAsync(LiveMotionCaptureResult result)
    {
        return _captureHandoffDispatchService.DispatchMotionCaptureAsync(result);
    }

    void IResidentMotionCaptureWorkflowHost.ShowInfo(string title, string message)
    {
        _notificationAreaService.ShowInfo(title, message);
    }

    void IResidentMotionCaptureWorkflowHost.ShowMotionFailureNotification(string message, bool isOversizedRegion)
    {
        // Only the oversized-region case shows the caller's message. Every other failure shows a
        // fixed generic text.
        _notificationAreaService.ShowInfo("Dallario Capture", isOversizedRegion ? message : "Motion capture failed.");
    }

    private static RegionSelectionResult ShowRegionOverlay()
    {
        return ShowRegionOverlay(null);
    }

    /// <summary>
    /// A null size lets the user draw any region, and a value asks the overlay for a region of that
    /// fixed size.
    /// </summary>
    private static RegionSelectionResult ShowRegionOverlay(PixelSize? fixedRegionSize)
    {
        return RegionOverlaySelectionService.SelectRegion(fixedRegionSize);
    }

    private async Task DispatchAuthStatusAsync(DesktopAuthStateSnapshot state)
    {
        // The tray menu is switched before dispatching, so the menu matches the authenticated
        // state even if the dispatch to the editor or control fails.
        _trayShellService.ApplyAuthenticationMenuState(state.Status == DesktopAuthStatus.Authenticated);
        await _desktopStatusDispatchService.DispatchAuthStatusAsync(state);
    }

    private async Task DispatchLicenseStatusAsync(DesktopLicenseStateSnapshot state)
    {
        await _desktopStatusDispatchService.DispatchLicenseStatusAsync(state);
    }

    private async Task DispatchAccessStatusAsync(DesktopAccessStateSnapshot state)
    {
        // The tray menu state follows whether the access state blocks startup, and it is applied
        // before the status is dispatched.
        _trayShellService.ApplyAccessMenuState(state.BlocksStartup);
        await _desktopStatusDispatchService.DispatchAccessStatusAsync(state);
    }

    public void MarkPeerShutdownRequested()
    {
        // Only ever set to true. OnClosing reads it to tell the shutdown lifecycle that a peer
        // host asked for this shutdown.
        _peerShutdownRequested = true;
    }
}
