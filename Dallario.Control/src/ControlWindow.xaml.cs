/*
 * A WPF window that lets the user choose image or video capture and sends capture, sign-in and
 * status requests to a separate capture host through _captureHostClient. It applies replies that
 * arrive as argument lists in ProcessLaunchArgumentsAsync. Decisions are made by services that
 * return plan or UI-state objects, and the window copies those values onto its named controls.
 * Three helpers receive the window itself through host interfaces: the still-capture profile
 * controller, the shell lifecycle service and the motion recording controller. They read and write
 * its private flags through explicit interface members. Startup has two stages: Loaded places the
 * window once, and Loaded or Activated starts one shared background load of preferences and the
 * hotkey configuration.
 */
using System.Collections;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dallario.Models;
using Dallario.Services;
using CaptureMode = Dallario.Models.CaptureMode;

namespace Dallario;

public partial class ControlWindow : Window
    , IWarmStartWindowHost
    , IControlStillCaptureProfileControllerHost
    , IControlWindowShellLifecycleHost
    , IControlMotionRecordingControllerHost
{
    /// <summary>
    /// Passed only to the default ControlWindowPositioningService built in the constructor; an
    /// injected positioning service ignores it.
    /// </summary>
    private const double WorkAreaMargin = 16;
    private readonly CaptureHostClientService _captureHostClient;
    private readonly HostProcessClientService _editorHostClient;
    /// <summary>
    /// Always created here and never injected; it supplies the DelayComboBox items and the fallback
    /// delay list for the profile dialog.
    /// </summary>
    private readonly CaptureDelayService _captureDelayService = new();
    private readonly MotionCaptureProfileService _motionCaptureProfileService = new();
    private readonly CaptureReviewCheckpointPreferenceService _captureReviewCheckpointPreferenceService;
    private readonly DesktopBoundsService _desktopBoundsService;
    private readonly ControlFixedSizeRegionPresetService _fixedSizeRegionPresetService;
    private readonly HotkeyConfigurationService _hotkeyConfigurationService;
    private readonly RegionSizePresetConfigurationService _regionSizePresetConfigurationService;
    private readonly RepeatableStillCaptureStateService _repeatableStillCaptureStateService;
    private readonly StillCaptureProfileService _stillCaptureProfileService;
    private readonly ControlMotionProfilePickerService _motionProfilePickerService;
    private readonly ControlWindowPreferencesService _preferencesService;
    private readonly ControlWindowLaunchArgumentService _launchArgumentService;
    /// <summary>
    /// Always created here; it is shared only with the default workflow service, so an injected
    /// workflow service does not receive it.
    /// </summary>
    private readonly RepeatableStillCaptureRequestService _repeatableStillCaptureRequestService = new();
    private readonly ControlWindowWorkflowService _workflowService;
    private readonly ControlStillCaptureProfileWorkflowService _stillCaptureProfileWorkflowService;
    private readonly ControlStillCaptureProfileController _stillCaptureProfileController;
    private readonly ControlDesktopAccessWorkflowService _desktopAccessWorkflowService;
    private readonly ControlCaptureSurfacePresentationService _captureSurfacePresentationService;
    private readonly ControlWindowShellLifecycleService _shellLifecycleService;
    private readonly ControlWindowPositioningService _positioningService;
    private readonly ControlMotionRecordingController _motionRecordingController;
    private readonly WindowScreenPlacementService _windowScreenPlacementService;
    /// <summary>
    /// Waits out the opening-browser grace period and is used nowhere else; it defaults to
    /// Task.Delay, and a replacement lets the grace transition run without real waiting.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;
    /// <summary>
    /// Passed unchanged to every hotkey configuration load, both the background startup load and
    /// the synchronous refresh on activation.
    /// </summary>
    private readonly string? _hotkeySettingsDirectoryOverride;
    /// <summary>
    /// The three dialog hooks default to the matching private Core methods, so all UI prompting can
    /// be replaced through the internal constructor.
    /// </summary>
    private readonly Func<Window, ControlStillCaptureProfileDialogSeed, ControlStillCaptureProfileDialogResult?> _showStillCaptureProfileDialog;
    private readonly Func<Window, bool?> _showDesktopSettingsDialog;
    private readonly Func<Window, StillCaptureProfile, bool> _confirmDeleteStillCaptureProfile;
    /// <summary>
    /// Gate for RequestCaptureAsync and RequestMotionCaptureAsync; it is true from just before a
    /// request is built until its send finishes or fails. The still-capture profile controller can
    /// also set it through the host interface.
    /// </summary>
    private bool _captureRequestInProgress;
    /// <summary>
    /// Set once the settings dialog has been accepted. The deferred startup load then skips
    /// applying its older copy of the preferences, so it cannot undo the Topmost value the dialog
    /// just applied.
    /// </summary>
    private bool _hasPendingStayOnTopPreferenceOverride;
    /// <summary>
    /// This field and _isWarmStartPrepared are read and written only by the shell lifecycle service
    /// through IControlWindowShellLifecycleHost.
    /// </summary>
    private bool _isHiddenForCapture;
    private bool _isInitialPositionApplied;
    /// <summary>
    /// Written by the motion recording controller through its host interface. While true, new still
    /// and motion requests are ignored and the mode cannot leave Video.
    /// </summary>
    private bool _isMotionRecording;
    private bool _isWarmStartPrepared;
    /// <summary>
    /// Source for the pending grace-period advance, or null when none is pending;
    /// CancelOpeningBrowserGraceState swaps it out atomically before cancelling it.
    /// </summary>
    private CancellationTokenSource? _openingBrowserTransitionCts;
    private ControlCaptureMode _selectedCaptureMode;
    /// <summary>
    /// Label shown in the recording summary until the motion recording controller writes the
    /// profile label of an actual recording.
    /// </summary>
    private string _motionRecordingProfileLabel = "Balanced";
    private TimeSpan _motionRecordingElapsed;
    private int _motionRecordingFrameCount;
    /// <summary>
    /// Assigned by the first RunDeferredStartupLoadAsync call and never reset, so the preference
    /// and hotkey load runs at most once per window.
    /// </summary>
    private Task? _deferredStartupLoadTask;
    private static readonly TimeSpan OpeningBrowserGracePeriod = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Forwards null for every dependency, so the internal constructor builds each default service
    /// and dialog hook itself.
    /// </summary>
    public ControlWindow()
        : this(
            captureHostClient: null,
            editorHostClient: null,
            repeatableStillCaptureStateService: null,
            stillCaptureProfileService: null,
            preferencesService: null,
            captureReviewCheckpointPreferenceService: null,
            hotkeyConfigurationService: null,
            hotkeySettingsDirectoryOverride: null,
            desktopBoundsService: null,
            regionSizePresetConfigurationService: null,
            workflowService: null,
            stillCaptureProfileWorkflowService: null,
            desktopAccessWorkflowService: null,
            captureSurfacePresentationService: null,
            positioningService: null,
            windowScreenPlacementService: null,
            delayAsync: null,
            showStillCaptureProfileDialog: null,
            showDesktopSettingsDialog: null,
            confirmDeleteStillCaptureProfile: null)
    {
    }

    /// <summary>
    /// Each null argument is replaced with a default. Order matters: services that wrap others are
    /// built after the ones they wrap, so an injected dependency flows into the defaults built from
    /// it. Controls are touched only after InitializeComponent has created them. The helpers that
    /// take `this` are created after _workflowService is assigned, because they receive it.
    /// </summary>
    internal ControlWindow(
        CaptureHostClientService? captureHostClient,
        HostProcessClientService? editorHostClient,
        RepeatableStillCaptureStateService? repeatableStillCaptureStateService = null,
        StillCaptureProfileService? stillCaptureProfileService = null,
        ControlWindowPreferencesService? preferencesService = null,
        CaptureReviewCheckpointPreferenceService? captureReviewCheckpointPreferenceService = null,
        HotkeyConfigurationService? hotkeyConfigurationService = null,
        string? hotkeySettingsDirectoryOverride = null,
        DesktopBoundsService? desktopBoundsService = null,
        RegionSizePresetConfigurationService? regionSizePresetConfigurationService = null,
        ControlWindowWorkflowService? workflowService = null,
        ControlStillCaptureProfileWorkflowService? stillCaptureProfileWorkflowService = null,
        ControlDesktopAccessWorkflowService? desktopAccessWorkflowService = null,
        ControlCaptureSurfacePresentationService? captureSurfacePresentationService = null,
        ControlWindowPositioningService? positioningService = null,
        WindowScreenPlacementService? windowScreenPlacementService = null,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null,
        Func<Window, ControlStillCaptureProfileDialogSeed, ControlStillCaptureProfileDialogResult?>? showStillCaptureProfileDialog = null,
        Func<Window, bool?>? showDesktopSettingsDialog = null,
        Func<Window, StillCaptureProfile, bool>? confirmDeleteStillCaptureProfile = null)
    {
        _captureHostClient = captureHostClient ?? new CaptureHostClientService();
        // The default editor client is created with a fixed pipe name and executable name;
        // OpenEditorButton_Click dispatches to it with no arguments.
        _editorHostClient = editorHostClient ?? new HostProcessClientService("Dallario.Editor.Pipe", "Dallario.Editor.exe");
        _repeatableStillCaptureStateService = repeatableStillCaptureStateService ?? new RepeatableStillCaptureStateService();
        _stillCaptureProfileService = stillCaptureProfileService ?? new StillCaptureProfileService();
        _preferencesService = preferencesService ?? new ControlWindowPreferencesService();
        _captureReviewCheckpointPreferenceService = captureReviewCheckpointPreferenceService ?? new CaptureReviewCheckpointPreferenceService();
        _hotkeyConfigurationService = hotkeyConfigurationService ?? new HotkeyConfigurationService();
        _hotkeySettingsDirectoryOverride = hotkeySettingsDirectoryOverride;
        _desktopBoundsService = desktopBoundsService ?? new DesktopBoundsService();
        _regionSizePresetConfigurationService = regionSizePresetConfigurationService ?? new RegionSizePresetConfigurationService();
        // Always built here around whichever region preset configuration service was chosen, so
        // presets edited in the settings dialog are seen on the next reload.
        _fixedSizeRegionPresetService = new ControlFixedSizeRegionPresetService(_regionSizePresetConfigurationService);
        // The default profile workflow wraps the same profile and repeatable-state services the
        // window uses, so both see the same saved state.
        _stillCaptureProfileWorkflowService = stillCaptureProfileWorkflowService ?? new ControlStillCaptureProfileWorkflowService(
            _stillCaptureProfileService,
            _repeatableStillCaptureStateService);
        _positioningService = positioningService ?? new ControlWindowPositioningService(WorkAreaMargin);
        _showStillCaptureProfileDialog = showStillCaptureProfileDialog ?? ShowStillCaptureProfileDialogCore;
        _showDesktopSettingsDialog = showDesktopSettingsDialog ?? ShowDesktopSettingsDialogCore;
        _confirmDeleteStillCaptureProfile = confirmDeleteStillCaptureProfile ?? ConfirmDeleteStillCaptureProfileCore;
        // One presentation instance is handed to both the default workflow service and the default
        // capture surface presentation service; an injected replacement for either one breaks that
        // sharing.
        var motionRecordingPresentationService = new MotionRecordingPresentationService();
        // Creates the named controls; every line below that touches a ComboBox or text block needs
        // this call to have run first.
        InitializeComponent();
        _motionProfilePickerService = new ControlMotionProfilePickerService(_motionCaptureProfileService);
        // The launch argument parser is given the default motion profile's label.
        _launchArgumentService = new ControlWindowLaunchArgumentService(_motionCaptureProfileService.GetDefault().Label);
        _workflowService = workflowService ?? new ControlWindowWorkflowService(_motionCaptureProfileService, motionRecordingPresentationService, _repeatableStillCaptureRequestService);
        _stillCaptureProfileController = new ControlStillCaptureProfileController(
            _captureHostClient,
            _workflowService,
            _stillCaptureProfileWorkflowService,
            this);
        _desktopAccessWorkflowService = desktopAccessWorkflowService ?? new ControlDesktopAccessWorkflowService();
        _captureSurfacePresentationService = captureSurfacePresentationService ?? new ControlCaptureSurfacePresentationService(motionRecordingPresentationService);
        _shellLifecycleService = new ControlWindowShellLifecycleService(this);
        _windowScreenPlacementService = windowScreenPlacementService ?? new WindowScreenPlacementService();
        _delayAsync = delayAsync ?? DelayAsync;
        _motionRecordingController = new ControlMotionRecordingController(_workflowService, _launchArgumentService, this);
        // An empty delay list leaves nothing selected; every delay read then falls back to 0
        // seconds through the `?? 0` pattern.
        DelayComboBox.ItemsSource = _captureDelayService.GetSupportedDelays();
        if (DelayComboBox.Items.Count > 0)
        {
            DelayComboBox.SelectedIndex = 0;
        }

        // No preferred key is passed here, so the preset service's default option is selected.
        ReloadRegionPresetOptions();

        var motionProfileOptions = _motionProfilePickerService.CreateOptions();
        MotionProfileComboBox.ItemsSource = motionProfileOptions;
        MotionProfileComboBox.SelectedItem = _motionProfilePickerService.SelectDefaultOption(motionProfileOptions);
        // Any motion profile change redraws the capture surface, which shows or hides the custom
        // frames-per-second picker depending on whether the custom option is selected.
        MotionProfileComboBox.SelectionChanged += (_, _) => ApplyCaptureSurfaceUi();
        var customFramesPerSecondOptions = _motionProfilePickerService.GetCustomFramesPerSecondOptions();
        CustomFramesPerSecondComboBox.ItemsSource = customFramesPerSecondOptions;
        CustomFramesPerSecondComboBox.SelectedItem = _motionProfilePickerService.SelectDefaultCustomFramesPerSecondOption(customFramesPerSecondOptions);
        // Set before ApplyDesktopAccessUi, which replaces this text with the blocking message if
        // the access service's starting state blocks capture.
        StatusText.Text = "Choose an image or video capture mode, or use the configured hotkey.";
        ApplyDesktopAccessUi();

        // Activated and Loaded both start the deferred startup load and the three status requests;
        // whichever fires first starts the load.
        Activated += OnActivated;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Parses the arguments into one command and applies it synchronously, then returns an already
    /// completed task. Unknown kinds are ignored. The branches touch controls directly, so the call
    /// must run on the window's dispatcher thread. Each status kind updates the access service
    /// first and then redraws the access UI. That redraw also cancels a pending grace-period
    /// transition if the new state ends the opening-browser phase.
    /// </summary>
    public Task ProcessLaunchArgumentsAsync(IReadOnlyList<string> args)
    {
        var command = _launchArgumentService.Parse(args);

        switch (command.Kind)
        {
            case ControlWindowLaunchCommandKind.RestoreAndActivate:
                // Restore comes before activation so the window is visible again before it is
                // brought to the foreground.
                _shellLifecycleService.RestoreFromCapture();
                _shellLifecycleService.ActivateControlWindow();
                break;
            case ControlWindowLaunchCommandKind.HideForCapture:
                _shellLifecycleService.HideForCapture();
                break;
            case ControlWindowLaunchCommandKind.RestoreAfterCapture:
                _shellLifecycleService.RestoreFromCapture();
                break;
            // The three motion kinds are forwarded to the motion recording controller, which
            // writes the recording flags back through the host interface and redraws the capture
            // surface.
            case ControlWindowLaunchCommandKind.MotionStarted:
                ApplyMotionStarted(command);
                break;
            case ControlWindowLaunchCommandKind.MotionProgress:
                ApplyMotionProgress(command);
                break;
            case ControlWindowLaunchCommandKind.MotionStopped:
                ApplyMotionStopped(command);
                break;
            case ControlWindowLaunchCommandKind.AuthStatus:
                _desktopAccessWorkflowService.ApplyAuthStatus(command.State, command.AccountLabel, command.Message);
                ApplyDesktopAccessUi();
                break;
            case ControlWindowLaunchCommandKind.LicenseStatus:
                _desktopAccessWorkflowService.ApplyLicenseStatus(command.State, command.Message);
                ApplyDesktopAccessUi();
                break;
            case ControlWindowLaunchCommandKind.AccessStatus:
                _desktopAccessWorkflowService.ApplyAccessStatus(command.State, command.Message);
                ApplyDesktopAccessUi();
                break;
            // A shutdown command closes this window the same way the close buttons do.
            case ControlWindowLaunchCommandKind.Shutdown:
                Close();
                break;
            default:
                break;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// On the first activation the deferred load is started if Loaded has not already started it.
    /// Later activations re-read the hotkey configuration synchronously, but only after that load
    /// has succeeded. A failed load is never retried and also stops these refreshes. Every
    /// activation refreshes the repeatable-capture buttons from saved state and sends the three
    /// status requests without awaiting them; each request handles its own failure.
    /// </summary>
    private void OnActivated(object? sender, EventArgs e)
    {
        if (_deferredStartupLoadTask is null)
        {
            // The returned task is discarded because RunDeferredStartupLoadAsync caches it in
            // _deferredStartupLoadTask.
            _ = RunDeferredStartupLoadAsync();
        }
        else if (_deferredStartupLoadTask.IsCompletedSuccessfully)
        {
            UpdateHotkeyText();
        }

        UpdateRepeatableCaptureUi();
        _ = RequestAuthStatusAsync();
        _ = RequestLicenseStatusAsync();
        _ = RequestAccessStatusAsync();
    }

    /// <summary>
    /// Runs its placement only once even if Loaded fires again. UpdateLayout forces a layout pass,
    /// so the fallback size in ResolveCurrentWindowScreenBounds can use ActualWidth and
    /// ActualHeight. If no bounds can be resolved, the window keeps the position it already has.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_isInitialPositionApplied)
        {
            return;
        }

        _isInitialPositionApplied = true;
        UpdateLayout();
        if (ResolveCurrentWindowScreenBounds() is { } currentWindowBounds)
        {
            var position = _positioningService.ResolveInitialPosition(
                _desktopBoundsService.GetPrimaryWorkArea(),
                new Size(currentWindowBounds.Width, currentWindowBounds.Height));

            ApplyWindowPosition(position);
        }

        // If Activated already started the load, this call just returns the cached task. The
        // status requests are not deduplicated, so at startup they can be sent from both handlers.
        _ = RunDeferredStartupLoadAsync();
        _ = RequestAuthStatusAsync();
        _ = RequestLicenseStatusAsync();
        _ = RequestAccessStatusAsync();
    }

    /// <summary>
    /// The ??= runs on the UI thread, so at most one LoadDeferredStartupStateAsync is started. This
    /// method is internal, so callers in the assembly can await that same task.
    /// </summary>
    internal Task RunDeferredStartupLoadAsync()
    {
        _deferredStartupLoadTask ??= LoadDeferredStartupStateAsync();
        return _deferredStartupLoadTask;
    }

    /// <summary>
    /// Async void handlers are safe here only because RequestCaptureAsync catches every exception
    /// itself; nothing can escape to the dispatcher.
    /// </summary>
    private async void StartRegionCaptureButton_Click(object sender, RoutedEventArgs e)
    {
        await RequestCaptureAsync(CaptureMode.Region);
    }

    private async void CaptureActiveWindowButton_Click(object sender, RoutedEventArgs e)
    {
        await RequestCaptureAsync(CaptureMode.ActiveWindow);
    }

    private async void StartMotionCaptureButton_Click(object sender, RoutedEventArgs e)
    {
        await RequestMotionCaptureAsync();
    }

    /// <summary>
    /// Does nothing unless a recording is active. It does not clear _isMotionRecording; that
    /// happens only when a MotionStopped command reaches the motion recording controller.
    /// </summary>
    private async void StopMotionCaptureButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isMotionRecording)
        {
            return;
        }

        StatusText.Text = "Stopping motion capture...";

        try
        {
            await _captureHostClient.StopMotionCaptureAsync();
        }
        catch (Exception exception)
        {
            StatusText.Text = $"Could not stop motion capture: {exception.Message}";
        }
    }

    private async void CaptureFullscreenButton_Click(object sender, RoutedEventArgs e)
    {
        await RequestCaptureAsync(CaptureMode.Fullscreen);
    }

    /// <summary>
    /// Saved state is loaded again on each click, and the workflow plan decides whether to send.
    /// When it declines, the buttons are refreshed from that same state so they match what the plan
    /// saw. The delay is the selected option's seconds, or 0 when nothing is selected.
    /// </summary>
    private async void CapturePreviousRegionButton_Click(object sender, RoutedEventArgs e)
    {
        var savedState = _repeatableStillCaptureStateService.Load();
        var delaySeconds = (DelayComboBox.SelectedItem as CaptureDelayOption)?.Seconds ?? 0;
        var dispatchPlan = _workflowService.CreatePreviousRegionPlan(savedState, delaySeconds);
        if (!dispatchPlan.ShouldDispatch)
        {
            StatusText.Text = dispatchPlan.StatusText;
            UpdateRepeatableCaptureUi(savedState);
            return;
        }

        StatusText.Text = dispatchPlan.StatusText;

        try
        {
            await _captureHostClient.RequestPreviousRegionCaptureAsync(delaySeconds);
        }
        catch (Exception exception)
        {
            StatusText.Text = $"Could not contact Dallario.Capture: {exception.Message}";
        }
    }

    /// <summary>
    /// Unlike the previous-region action, no delay is read from the UI; the capture host receives
    /// only the request to repeat.
    /// </summary>
    private async void RepeatLastStillCaptureButton_Click(object sender, RoutedEventArgs e)
    {
        var savedState = _repeatableStillCaptureStateService.Load();
        var dispatchPlan = _workflowService.CreateRepeatLastPlan(savedState);
        if (!dispatchPlan.ShouldDispatch)
        {
            StatusText.Text = dispatchPlan.StatusText;
            UpdateRepeatableCaptureUi(savedState);
            return;
        }

        StatusText.Text = dispatchPlan.StatusText;

        try
        {
            await _captureHostClient.RequestRepeatLastStillCaptureAsync();
        }
        catch (Exception exception)
        {
            StatusText.Text = $"Could not contact Dallario.Capture: {exception.Message}";
        }
    }

    /// <summary>
    /// The controller builds the menu and calls back into OpenCaptureProfilesMenu to attach it to
    /// CaptureProfilesButton and open it.
    /// </summary>
    private void CaptureProfilesButton_Click(object sender, RoutedEventArgs e)
    {
        _stillCaptureProfileController.OpenProfilesMenu();
    }

    /// <summary>
    /// The success message is set only after the dispatch completes without throwing; any exception
    /// replaces it with the error text.
    /// </summary>
    private async void OpenEditorButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _editorHostClient.DispatchAsync(Array.Empty<string>());
            StatusText.Text = "Dallario.Editor was restored in front of the current desktop.";
        }
        catch (Exception exception)
        {
            StatusText.Text = $"Could not open Dallario.Editor: {exception.Message}";
        }
    }

    /// <summary>
    /// The button is disabled at once, so a second click cannot start another action while one is
    /// awaited. It is enabled again only when ApplyDesktopAccessUi applies a UI state that allows
    /// it. That happens in the default branch, on failure, after the grace period, or when a later
    /// status command arrives. The interim message from the plan is shown until then.
    /// </summary>
    private async void AuthActionButton_Click(object sender, RoutedEventArgs e)
    {
        AuthActionButton.IsEnabled = false;
        var actionPlan = _desktopAccessWorkflowService.CreateAuthActionPlan();
        AuthStatusText.Text = actionPlan.InterimAuthStatusMessage;

        try
        {
            switch (actionPlan.Kind)
            {
                case ControlDesktopAccessActionKind.StartSignIn:
                    // The grace state starts before sign-in is awaited, so the opening-browser
                    // message shows while the call is in flight. In the combined case it starts
                    // only after logout succeeds.
                    BeginOpeningBrowserGraceState();
                    await _captureHostClient.StartSignInAsync();
                    break;
                case ControlDesktopAccessActionKind.Logout:
                    await _captureHostClient.LogoutAsync();
                    break;
                case ControlDesktopAccessActionKind.LogoutThenStartSignIn:
                    await _captureHostClient.LogoutAsync();
                    BeginOpeningBrowserGraceState();
                    await _captureHostClient.StartSignInAsync();
                    break;
                default:
                    ApplyDesktopAccessUi();
                    break;
            }
        }
        catch (Exception exception)
        {
            // The pending grace transition is cancelled first, so a delayed advance cannot later
            // overwrite the failure state recorded next.
            CancelOpeningBrowserGraceState();
            _desktopAccessWorkflowService.ApplyAuthActionFailure(actionPlan.Kind, exception.Message);
            ApplyDesktopAccessUi();
        }
    }

    private void CloseControlButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void CloseBlockedAccessButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ImageCaptureModeToggle_Click(object sender, RoutedEventArgs e)
    {
        SetCaptureMode(ControlCaptureMode.Image, updateStatus: true);
    }

    private void VideoCaptureModeToggle_Click(object sender, RoutedEventArgs e)
    {
        SetCaptureMode(ControlCaptureMode.Video, updateStatus: true);
    }

    /// <summary>
    /// The selected preset key is captured before the dialog opens because the dialog can edit the
    /// presets, and the reload rebuilds the option objects. The same preset is then reselected by
    /// key, or the default if it no longer exists. Nothing changes unless the dialog returns true.
    /// </summary>
    private void OpenSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var selectedPresetKey = ResolveSelectedRegionPresetKey();
        if (_showDesktopSettingsDialog(this) != true)
        {
            return;
        }

        // Set before the preferences are applied, so a deferred startup load that finishes later
        // keeps the values loaded here.
        _hasPendingStayOnTopPreferenceOverride = true;
        ApplyPreferences(_preferencesService.Load());
        ReloadRegionPresetOptions(selectedPresetKey);
        StatusText.Text = "Updated desktop settings for Dallario Control.";
    }

    /// <summary>
    /// Ignored while another request or a recording is active. The flag is cleared in finally, so a
    /// failed send does not block later requests. ActiveWindow always uses a 0-second delay. Region
    /// mode sends a fixed-size request, with the preset's status label, only when the preset
    /// service resolves a size. For example, Region with no resolved size sends
    /// RequestCaptureAsync(Region, delay) with no label, and Fullscreen with a 3-second option
    /// sends RequestCaptureAsync(Fullscreen, 3).
    /// </summary>
    private async Task RequestCaptureAsync(CaptureMode mode)
    {
        if (_captureRequestInProgress || _isMotionRecording)
        {
            return;
        }

        // Set before the first await on the UI thread, so a second click during the send sees true
        // and returns at once.
        _captureRequestInProgress = true;

        try
        {
            var delaySeconds = mode == CaptureMode.ActiveWindow
                ? 0
                : (DelayComboBox.SelectedItem as CaptureDelayOption)?.Seconds ?? 0;
            var selectedPreset = RegionPresetComboBox.SelectedItem as ControlFixedSizeRegionPresetOption;
            var fixedRegionSize = mode == CaptureMode.Region
                ? _fixedSizeRegionPresetService.ResolveSelectedPreset(selectedPreset)
                : null;
            var dispatchPlan = _workflowService.CreateStillCapturePlan(
                mode,
                delaySeconds,
                mode == CaptureMode.Region && fixedRegionSize is not null
                    ? _fixedSizeRegionPresetService.CreateStatusLabel(selectedPreset)
                    : null);
            StatusText.Text = dispatchPlan.StatusText;

            if (mode == CaptureMode.Region && fixedRegionSize is { } resolvedFixedRegionSize)
            {
                await _captureHostClient.RequestFixedRegionCaptureAsync(resolvedFixedRegionSize, delaySeconds);
            }
            else
            {
                await _captureHostClient.RequestCaptureAsync(mode, delaySeconds);
            }
        }
        catch (Exception exception)
        {
            StatusText.Text = $"Could not contact Dallario.Capture: {exception.Message}";
        }
        finally
        {
            _captureRequestInProgress = false;
        }
    }

    /// <summary>
    /// Shares the gate with still capture. The picked profile and the custom frames-per-second
    /// option together resolve the profile whose key is sent, and a separate display label goes
    /// into the status text. _isMotionRecording is not set here; it changes only when a
    /// MotionStarted command is processed.
    /// </summary>
    private async Task RequestMotionCaptureAsync()
    {
        if (_captureRequestInProgress || _isMotionRecording)
        {
            return;
        }

        _captureRequestInProgress = true;

        try
        {
            var delaySeconds = (DelayComboBox.SelectedItem as CaptureDelayOption)?.Seconds ?? 0;
            var selectedMotionProfileOption = MotionProfileComboBox.SelectedItem as ControlMotionProfileOption;
            var selectedCustomFramesPerSecondOption = CustomFramesPerSecondComboBox.SelectedItem as ControlCustomFramesPerSecondOption;
            var motionProfile = _motionProfilePickerService.ResolveCaptureProfile(
                selectedMotionProfileOption,
                selectedCustomFramesPerSecondOption);
            var selectedProfileLabel = _motionProfilePickerService.GetSelectedDisplayLabel(
                selectedMotionProfileOption,
                selectedCustomFramesPerSecondOption);
            var dispatchPlan = _workflowService.CreateMotionCapturePlan(delaySeconds, selectedProfileLabel);
            StatusText.Text = dispatchPlan.StatusText;
            await _captureHostClient.RequestMotionCaptureAsync(delaySeconds, motionProfile.Key);
        }
        catch (Exception exception)
        {
            StatusText.Text = $"Could not contact Dallario.Capture: {exception.Message}";
        }
        finally
        {
            _captureRequestInProgress = false;
        }
    }

    /// <summary>
    /// Both warm-start entry points only forward to the shell lifecycle service, which drives this
    /// window through IControlWindowShellLifecycleHost.
    /// </summary>
    public void PrepareWarmStartLaunch()
    {
        _shellLifecycleService.PrepareWarmStartLaunch();
    }

    public void FinalizeWarmStartLaunch()
    {
        _shellLifecycleService.FinalizeWarmStartLaunch();
    }

    /// <summary>
    /// Loads the configuration synchronously on the UI thread, unlike the startup load, which runs
    /// on the thread pool.
    /// </summary>
    private void UpdateHotkeyText()
    {
        var configuration = _hotkeyConfigurationService.Load(_hotkeySettingsDirectoryOverride);
        ApplyHotkeyText(configuration);
    }

    /// <summary>
    /// Both files are read on a thread-pool thread as one tuple. The await then resumes in the
    /// caller's WPF context, so the controls below are set on the UI thread. The shutdown check
    /// stops the update if the dispatcher is already closing. Preferences are skipped if the
    /// settings dialog has already applied newer ones, but the hotkey text is always set.
    /// </summary>
    private async Task LoadDeferredStartupStateAsync()
    {
        var (preferences, configuration) = await Task.Run(() =>
            (_preferencesService.Load(), _hotkeyConfigurationService.Load(_hotkeySettingsDirectoryOverride)));

        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        if (!_hasPendingStayOnTopPreferenceOverride)
        {
            ApplyPreferences(preferences);
        }

        ApplyHotkeyText(configuration);
    }

    /// <summary>
    /// The label text comes from the configuration service's formatter; this method only adds the
    /// "Hotkey: " prefix.
    /// </summary>
    private void ApplyHotkeyText(HotkeyConfiguration configuration)
    {
        HotkeyText.Text = $"Hotkey: {_hotkeyConfigurationService.FormatLabel(configuration)}";
    }

    /// <summary>
    /// Only a failure to send is handled here: the access service records the failure message and
    /// the access UI is redrawn. A successful call changes nothing in this window by itself. The
    /// license and access variants below follow the same pattern.
    /// </summary>
    private async Task RequestAuthStatusAsync()
    {
        try
        {
            await _captureHostClient.RequestAuthStatusAsync();
        }
        catch (Exception exception)
        {
            _desktopAccessWorkflowService.ApplyAuthStatusRefreshFailure(exception.Message);
            ApplyDesktopAccessUi();
        }
    }

    private async Task RequestLicenseStatusAsync()
    {
        try
        {
            await _captureHostClient.RequestLicenseStatusAsync();
        }
        catch (Exception exception)
        {
            _desktopAccessWorkflowService.ApplyLicenseStatusRefreshFailure(exception.Message);
            ApplyDesktopAccessUi();
        }
    }

    private async Task RequestAccessStatusAsync()
    {
        try
        {
            await _captureHostClient.RequestAccessStatusAsync();
        }
        catch (Exception exception)
        {
            _desktopAccessWorkflowService.ApplyAccessStatusRefreshFailure(exception.Message);
            ApplyDesktopAccessUi();
        }
    }
    /// <summary>
    /// The three motion handlers forward the parsed command unchanged to the motion recording
    /// controller.
    /// </summary>
    private void ApplyMotionStarted(ControlWindowLaunchCommand command)
    {
        _motionRecordingController.ApplyStarted(command);
    }

    private void ApplyMotionProgress(ControlWindowLaunchCommand command)
    {
        _motionRecordingController.ApplyProgress(command);
    }

    private void ApplyMotionStopped(ControlWindowLaunchCommand command)
    {
        _motionRecordingController.ApplyStopped(command);
    }

    /// <summary>
    /// While recording, only Video is accepted. Any other request just redraws, so the toggle the
    /// user clicked goes back to showing the unchanged mode. A mode change redraws the capture
    /// surface before the status text is written. The status text reflects whether desktop access
    /// currently blocks capture.
    /// </summary>
    private void SetCaptureMode(ControlCaptureMode mode, bool updateStatus)
    {
        if (_isMotionRecording && mode != ControlCaptureMode.Video)
        {
            ApplyCaptureSurfaceUi();
            return;
        }

        _selectedCaptureMode = mode;
        ApplyCaptureSurfaceUi();

        if (!updateStatus)
        {
            return;
        }

        StatusText.Text = _captureSurfacePresentationService.CreateModeChangedStatusText(
            mode,
            _desktopAccessWorkflowService.BlocksCaptureActions,
            _desktopAccessWorkflowService.CaptureBlockingMessage);
    }

    /// <summary>
    /// Called by the motion recording controller with a capture region. After a layout pass, the
    /// positioning service searches the preferred work areas for that region for a spot that does
    /// not overlap it. If the bounds are unknown or no spot is found, the window stays where it is.
    /// </summary>
    private void MoveAwayFromRegion(Int32Rect region)
    {
        UpdateLayout();
        if (ResolveCurrentWindowScreenBounds() is not { } windowRect)
        {
            return;
        }

        if (_positioningService.TryResolveNonIntersectingPosition(
            windowRect,
            region,
            _desktopBoundsService.GetPreferredWorkAreas(region),
            new Size(windowRect.Width, windowRect.Height)) is not { } position)
        {
            return;
        }

        ApplyWindowPosition(position);
    }

    /// <summary>
    /// Builds the whole capture-surface state from the current mode, recording flags, access
    /// blocking and recording progress, then copies each value onto its control. It ends by
    /// refreshing the repeatable-capture buttons, which loads the saved repeatable state again.
    /// </summary>
    private void ApplyCaptureSurfaceUi()
    {
        var presentationState = _captureSurfacePresentationService.CreateUiState(
            _selectedCaptureMode,
            _isMotionRecording,
            _desktopAccessWorkflowService.BlocksCaptureActions,
            _desktopAccessWorkflowService.CaptureBlockingMessage,
            _motionProfilePickerService.IsCustomSelection(MotionProfileComboBox.SelectedItem as ControlMotionProfileOption),
            _motionRecordingProfileLabel,
            _motionRecordingElapsed,
            _motionRecordingFrameCount);

        ImageCaptureModeToggle.IsChecked = presentationState.IsImageModeSelected;
        VideoCaptureModeToggle.IsChecked = presentationState.IsVideoModeSelected;
        ImageCaptureModeToggle.IsEnabled = presentationState.IsImageModeEnabled;
        VideoCaptureModeToggle.IsEnabled = presentationState.IsVideoModeEnabled;

        ImageCaptureActionPanel.Visibility = presentationState.ImageCaptureActionVisibility;
        ImageCaptureSettingsPanel.Visibility = presentationState.ImageCaptureSettingsVisibility;
        VideoCaptureActionPanel.Visibility = presentationState.VideoCaptureActionVisibility;
        VideoCaptureSettingsPanel.Visibility = presentationState.VideoCaptureSettingsVisibility;

        CaptureProfilesButton.IsEnabled = presentationState.IsCaptureProfilesEnabled;
        CaptureProfilesButton.ToolTip = presentationState.CaptureProfilesToolTip;
        StartMotionCaptureButton.Visibility = presentationState.StartMotionCaptureVisibility;
        StopMotionCaptureButton.Visibility = presentationState.StopMotionCaptureVisibility;
        StartRegionCaptureButton.IsEnabled = presentationState.IsStartRegionCaptureEnabled;
        CaptureActiveWindowButton.IsEnabled = presentationState.IsCaptureActiveWindowEnabled;
        CaptureFullscreenButton.IsEnabled = presentationState.IsCaptureFullscreenEnabled;
        RegionPresetComboBox.IsEnabled = presentationState.IsRegionPresetEnabled;
        RegionPresetComboBox.ToolTip = presentationState.RegionPresetToolTip;
        DelayComboBox.IsEnabled = presentationState.IsDelayEnabled;
        DelayComboBox.ToolTip = presentationState.DelayToolTip;

        MotionProfileComboBox.IsEnabled = presentationState.IsMotionProfileEnabled;
        MotionProfileComboBox.ToolTip = presentationState.MotionProfileToolTip;
        CustomFramesPerSecondComboBox.Visibility = presentationState.CustomFramesPerSecondVisibility;
        CustomFramesPerSecondComboBox.IsEnabled = presentationState.IsCustomFramesPerSecondEnabled;
        CustomFramesPerSecondComboBox.ToolTip = presentationState.CustomFramesPerSecondToolTip;

        MotionRecordingSummaryChip.Visibility = presentationState.MotionRecordingSummaryVisibility;
        MotionRecordingSummaryText.Text = presentationState.MotionRecordingSummaryText;
        MotionRecordingBadge.Visibility = presentationState.MotionRecordingBadgeVisibility;
        MotionRecordingBadgeText.Text = presentationState.MotionRecordingBadgeText;
        UpdateRepeatableCaptureUi();
    }

    /// <summary>
    /// Only StayOnTop is applied from the preferences; it maps directly to Topmost.
    /// </summary>
    private void ApplyPreferences(ControlWindowPreferences preferences)
    {
        Topmost = preferences.StayOnTop;
    }

    private string? ResolveSelectedRegionPresetKey()
    {
        return (RegionPresetComboBox.SelectedItem as ControlFixedSizeRegionPresetOption)?.Key;
    }

    /// <summary>
    /// The options are rebuilt every time. A non-blank preferred key is matched by exact ordinal
    /// comparison against the new options. A blank key, or a key with no match, falls back to the
    /// preset service's default option.
    /// </summary>
    private void ReloadRegionPresetOptions(string? preferredKey = null)
    {
        var options = _fixedSizeRegionPresetService.CreateOptions();
        RegionPresetComboBox.ItemsSource = options;
        var matchingOption = string.IsNullOrWhiteSpace(preferredKey)
            ? null
            : options.FirstOrDefault(option => string.Equals(option.Key, preferredKey, StringComparison.Ordinal));
        RegionPresetComboBox.SelectedItem = matchingOption ?? _fixedSizeRegionPresetService.SelectDefaultOption(options);
    }

    private void UpdateRepeatableCaptureUi()
    {
        UpdateRepeatableCaptureUi(_repeatableStillCaptureStateService.Load());
    }

    /// <summary>
    /// Blocked desktop access takes priority over the workflow state: both repeat buttons are
    /// disabled with the blocking message as their tooltip, and the saved state is not consulted.
    /// </summary>
    private void UpdateRepeatableCaptureUi(RepeatableStillCaptureState state)
    {
        if (_desktopAccessWorkflowService.BlocksCaptureActions)
        {
            CapturePreviousRegionButton.IsEnabled = false;
            CapturePreviousRegionButton.ToolTip = _desktopAccessWorkflowService.CaptureBlockingMessage;
            RepeatLastStillCaptureButton.IsEnabled = false;
            RepeatLastStillCaptureButton.ToolTip = _desktopAccessWorkflowService.CaptureBlockingMessage;
            return;
        }

        var uiState = _workflowService.CreateRepeatableCaptureUiState(state, _isMotionRecording);

        CapturePreviousRegionButton.IsEnabled = uiState.CanCapturePreviousRegion;
        CapturePreviousRegionButton.ToolTip = uiState.PreviousRegionToolTip;

        RepeatLastStillCaptureButton.IsEnabled = uiState.CanRepeatLastStillCapture;
        RepeatLastStillCaptureButton.ToolTip = uiState.RepeatLastStillCaptureToolTip;
    }

    /// <summary>
    /// Redraws the sign-in, license and access overlay controls from the access service's state.
    /// Any pending grace transition is cancelled as soon as the service has left the
    /// opening-browser phase. StatusText is overwritten only while capture is blocked. The final
    /// capture-surface redraw is what enables or disables the capture buttons for the new access
    /// state.
    /// </summary>
    private void ApplyDesktopAccessUi()
    {
        var uiState = _desktopAccessWorkflowService.CreateUiState();
        if (!_desktopAccessWorkflowService.IsOpeningBrowserGraceStateActive)
        {
            CancelOpeningBrowserGraceState();
        }

        AuthActionButton.Content = uiState.AuthActionLabel;
        AuthActionButton.ToolTip = uiState.AuthActionToolTip;
        AuthActionButton.IsEnabled = uiState.IsAuthActionEnabled;
        AuthStatusText.Text = uiState.AuthStatusMessage;
        LicenseStatusText.Text = uiState.LicenseStatusMessage;
        LicenseStatusText.ToolTip = uiState.LicenseStatusMessage;

        AccessOverlay.Visibility = uiState.ShowAccessOverlay ? Visibility.Visible : Visibility.Collapsed;
        AccessOverlayTitleText.Text = uiState.AccessOverlayTitle;
        AccessOverlayMessageText.Text = uiState.AccessOverlayMessage;
        AccessOverlayActionButton.Content = uiState.AccessOverlayActionLabel;
        AccessOverlayActionButton.ToolTip = uiState.AccessOverlayActionToolTip;
        AccessOverlayActionButton.IsEnabled = uiState.IsAccessOverlayActionEnabled;
        AccessOverlayCloseButton.Visibility = uiState.ShowAccessOverlayCloseAction ? Visibility.Visible : Visibility.Collapsed;
        AccessOverlayCloseButton.Content = uiState.AccessOverlayCloseActionLabel;
        AccessOverlayCloseButton.ToolTip = uiState.AccessOverlayCloseActionToolTip;

        if (uiState.BlocksCaptureActions)
        {
            StatusText.Text = uiState.CaptureBlockingMessage;
        }

        ApplyCaptureSurfaceUi();
    }

    /// <summary>
    /// The earlier transition is cancelled first, so only one advance can be pending. The new
    /// source is created after ApplyDesktopAccessUi has run. This ordering matters: that call
    /// cancels _openingBrowserTransitionCts when the grace state is not active, so a source stored
    /// earlier could be cancelled by it.
    /// </summary>
    private void BeginOpeningBrowserGraceState()
    {
        CancelOpeningBrowserGraceState();
        _desktopAccessWorkflowService.ApplyOpeningBrowserState();
        ApplyDesktopAccessUi();

        var transitionCts = new CancellationTokenSource();
        _openingBrowserTransitionCts = transitionCts;
        _ = AdvanceOpeningBrowserGraceStateAsync(transitionCts.Token);
    }

    /// <summary>
    /// Waits the three-second grace period, returning quietly if cancelled during the wait. It
    /// checks again afterwards because a replacement delay may finish without honouring the token.
    /// It also checks whether the dispatcher is shutting down. InvokeAsync then runs the advance
    /// and the redraw on the window's dispatcher, whichever thread the delay finished on.
    /// </summary>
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

        if (cancellationToken.IsCancellationRequested || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        await Dispatcher.InvokeAsync(() =>
        {
            _desktopAccessWorkflowService.AdvanceOpeningBrowserStateAfterGracePeriod();
            ApplyDesktopAccessUi();
        });
    }

    private void CancelOpeningBrowserGraceState()
    {
        // The exchange takes sole ownership of the pending source, so repeated or overlapping
        // calls cancel and dispose it exactly once; later calls find null and return.
        var cts = Interlocked.Exchange(ref _openingBrowserTransitionCts, null);
        if (cts is null)
        {
            return;
        }

        cts.Cancel();
        cts.Dispose();
    }

    private static Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        return Task.Delay(delay, cancellationToken);
    }

    /// <summary>
    /// Shows the settings dialog modally, owned by the given window, and returns ShowDialog's
    /// result unchanged; the caller acts only on true.
    /// </summary>
    private bool? ShowDesktopSettingsDialogCore(Window owner)
    {
        var settingsWindow = new DesktopSettingsWindow(_captureReviewCheckpointPreferenceService, _preferencesService, _regionSizePresetConfigurationService)
        {
            Owner = owner,
        };
        return settingsWindow.ShowDialog();
    }

    /// <summary>
    /// These explicit members give the still-capture profile controller access to the window's
    /// private state. Because it can set IsCaptureRequestInProgress, its sends share the gate used
    /// by the main capture buttons.
    /// </summary>
    bool IControlStillCaptureProfileControllerHost.IsMotionRecording => _isMotionRecording;

    bool IControlStillCaptureProfileControllerHost.IsCaptureRequestInProgress
    {
        get => _captureRequestInProgress;
        set => _captureRequestInProgress = value;
    }

    /// <summary>
    /// Uses the same rule as the buttons: the selected option's seconds, or 0 when nothing is
    /// selected.
    /// </summary>
    int IControlStillCaptureProfileControllerHost.SelectedDelaySeconds =>
        (DelayComboBox.SelectedItem as CaptureDelayOption)?.Seconds ?? 0;

    /// <summary>
    /// The menu becomes the button's ContextMenu with the button as placement target, so it opens
    /// anchored to that button.
    /// </summary>
    void IControlStillCaptureProfileControllerHost.OpenCaptureProfilesMenu(ContextMenu menu)
    {
        ArgumentNullException.ThrowIfNull(menu);
        menu.PlacementTarget = CaptureProfilesButton;
        CaptureProfilesButton.ContextMenu = menu;
        menu.IsOpen = true;
    }

    ControlStillCaptureProfileDialogResult? IControlStillCaptureProfileControllerHost.ShowStillCaptureProfileDialog(
        ControlStillCaptureProfileDialogSeed dialogSeed)
    {
        return _showStillCaptureProfileDialog(this, dialogSeed);
    }

    bool IControlStillCaptureProfileControllerHost.ConfirmDeleteStillCaptureProfile(StillCaptureProfile profile)
    {
        return _confirmDeleteStillCaptureProfile(this, profile);
    }

    void IControlStillCaptureProfileControllerHost.SetStatusText(string statusText)
    {
        StatusText.Text = statusText;
    }

    /// <summary>
    /// The motion recording controller is the writer of all four recording fields. The window only
    /// reads them when building capture-surface state and gating requests.
    /// </summary>
    bool IControlMotionRecordingControllerHost.IsMotionRecording
    {
        get => _isMotionRecording;
        set => _isMotionRecording = value;
    }

    string IControlMotionRecordingControllerHost.MotionRecordingProfileLabel
    {
        get => _motionRecordingProfileLabel;
        set => _motionRecordingProfileLabel = value;
    }

    TimeSpan IControlMotionRecordingControllerHost.MotionRecordingElapsed
    {
        get => _motionRecordingElapsed;
        set => _motionRecordingElapsed = value;
    }

    int IControlMotionRecordingControllerHost.MotionRecordingFrameCount
    {
        get => _motionRecordingFrameCount;
        set => _motionRecordingFrameCount = value;
    }

    void IControlMotionRecordingControllerHost.RestoreFromCapture()
    {
        _shellLifecycleService.RestoreFromCapture();
    }

    void IControlMotionRecordingControllerHost.ApplyCaptureSurfaceUi()
    {
        ApplyCaptureSurfaceUi();
    }

    void IControlMotionRecordingControllerHost.MoveAwayFromRegion(Int32Rect region)
    {
        MoveAwayFromRegion(region);
    }

    void IControlMotionRecordingControllerHost.SetStatusText(string statusText)
    {
        StatusText.Text = statusText;
    }

    /// <summary>
    /// The shell lifecycle service owns these two flags and the window operations below. The window
    /// supplies only the WPF calls for them.
    /// </summary>
    bool IControlWindowShellLifecycleHost.IsWarmStartPrepared
    {
        get => _isWarmStartPrepared;
        set => _isWarmStartPrepared = value;
    }

    bool IControlWindowShellLifecycleHost.IsHiddenForCapture
    {
        get => _isHiddenForCapture;
        set => _isHiddenForCapture = value;
    }

    bool IControlWindowShellLifecycleHost.IsWindowVisible => IsVisible;

    void IControlWindowShellLifecycleHost.HideWindow() => Hide();

    /// <summary>
    /// Show is called only when the window is hidden. Setting Normal then restores a minimized or
    /// maximized window to its normal size.
    /// </summary>
    void IControlWindowShellLifecycleHost.ShowNormalWindow()
    {
        if (!IsVisible)
        {
            Show();
        }

        WindowState = WindowState.Normal;
    }

    void IControlWindowShellLifecycleHost.EnsureVisiblePlacement()
    {
        EnsureVisiblePlacement();
    }

    /// <summary>
    /// The window is shown and restored first, because activation has no effect on a hidden or
    /// minimized window. Setting Topmost briefly raises the window above the others, and clearing
    /// it again keeps the non-topmost preference. A window that is already topmost skips this step.
    /// </summary>
    void IControlWindowShellLifecycleHost.EnsureForegroundActivation()
    {
        if (!IsVisible)
        {
            Show();
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        if (!Topmost)
        {
            Topmost = true;
            Topmost = false;
        }

        Activate();
        Focus();
    }

    /// <summary>
    /// The prepared state keeps the window fully transparent, out of the taskbar and not activated
    /// on show. That lets the shell lifecycle service show it in the background; the visible state
    /// reverses all three settings.
    /// </summary>
    void IControlWindowShellLifecycleHost.ApplyWarmStartPreparedPresentation()
    {
        ShowActivated = false;
        ShowInTaskbar = false;
        Opacity = 0;
    }

    void IControlWindowShellLifecycleHost.ApplyWarmStartVisiblePresentation()
    {
        ShowActivated = true;
        ShowInTaskbar = true;
        Opacity = 1;
    }

    void IControlWindowShellLifecycleHost.RefreshRepeatableCaptureUi()
    {
        UpdateRepeatableCaptureUi();
    }

    void IControlWindowShellLifecycleHost.LogWarmStartPreparationCompleted()
    {
        RunLog.Info(nameof(ControlWindow), "Control warm-start preparation completed in the background.");
    }

    void IControlWindowShellLifecycleHost.LogWarmStartActivationReused()
    {
        RunLog.Info(nameof(ControlWindow), "Control warm-start preparation was reused for a visible activation.");
    }

    /// <summary>
    /// The bounds are rounded to an integer rectangle to pick work areas, with width and height
    /// kept at least 1. For example, bounds (10.4, 20.6, 0.3, 300) become (10, 21, 1, 300). The
    /// positioning service then decides whether a move is needed, and a null result leaves the
    /// window in place.
    /// </summary>
    private void EnsureVisiblePlacement()
    {
        if (ResolveCurrentWindowScreenBounds() is not { } currentWindowBounds)
        {
            return;
        }

        var intersectionRegion = new Int32Rect(
            (int)Math.Round(currentWindowBounds.Left),
            (int)Math.Round(currentWindowBounds.Top),
            Math.Max(1, (int)Math.Round(currentWindowBounds.Width)),
            Math.Max(1, (int)Math.Round(currentWindowBounds.Height)));
        var workAreas = _desktopBoundsService.GetPreferredWorkAreas(intersectionRegion);
        var visiblePosition = _positioningService.TryResolveVisiblePosition(currentWindowBounds, workAreas);

        if (visiblePosition is null)
        {
            return;
        }

        ApplyWindowPosition(visiblePosition.Value);
    }

    /// <summary>
    /// Bounds from the screen placement service are preferred when both sides are positive.
    /// Otherwise the size falls back from ActualWidth to Width to MinWidth, and the same for
    /// height. For example, ActualWidth 0 with Width NaN (Auto) and MinWidth 320 gives 320. If the
    /// minimum is also 0 the method returns null, and callers then skip positioning.
    /// </summary>
    private Rect? ResolveCurrentWindowScreenBounds()
    {
        if (_windowScreenPlacementService.TryGetWindowBounds(this) is { } actualBounds &&
            actualBounds.Width > 0 &&
            actualBounds.Height > 0)
        {
            return actualBounds;
        }

        var measuredWidth = ActualWidth > 0 ? ActualWidth : Width;
        if (double.IsNaN(measuredWidth) || measuredWidth <= 0)
        {
            measuredWidth = MinWidth;
        }

        var measuredHeight = ActualHeight > 0 ? ActualHeight : Height;
        if (double.IsNaN(measuredHeight) || measuredHeight <= 0)
        {
            measuredHeight = MinHeight;
        }

        if (measuredWidth <= 0 || measuredHeight <= 0)
        {
            return null;
        }

        return new Rect(Left, Top, measuredWidth, measuredHeight);
    }

    /// <summary>
    /// A move through the screen placement service comes first; only when it reports failure are
    /// the WPF Left and Top properties set directly.
    /// </summary>
    private void ApplyWindowPosition(Point position)
    {
        if (_windowScreenPlacementService.TryMoveWindowTopLeft(this, position))
        {
            return;
        }

        Left = position.X;
        Top = position.Y;
    }

    /// <summary>
    /// The dialog reuses the delay options bound to DelayComboBox, falling back to a fresh list
    /// from the delay service if that source is not a CaptureDelayOption sequence. A dialog closed
    /// without a true result yields null, which the profile controller receives through the host
    /// interface.
    /// </summary>
    private ControlStillCaptureProfileDialogResult? ShowStillCaptureProfileDialogCore(
        Window owner,
        ControlStillCaptureProfileDialogSeed dialogSeed)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(dialogSeed);

        var supportedDelays = (DelayComboBox.ItemsSource as IEnumerable<CaptureDelayOption>)?.ToArray()
            ?? _captureDelayService.GetSupportedDelays().ToArray();
        var dialog = new StillCaptureProfileWindow(
            _stillCaptureProfileService,
            supportedDelays,
            dialogSeed.InitialMode,
            dialogSeed.InitialDelaySeconds,
            dialogSeed.InitialName)
        {
            Owner = owner,
        };
        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        return new ControlStillCaptureProfileDialogResult(
            dialog.ProfileName,
            dialog.SelectedMode,
            dialog.SelectedDelaySeconds);
    }

    /// <summary>
    /// The default button is No, and only an explicit Yes returns true.
    /// </summary>
    private static bool ConfirmDeleteStillCaptureProfileCore(Window owner, StillCaptureProfile profile)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(profile);

        return MessageBox.Show(
            owner,
            $"Delete the still-capture profile '{profile.Name}'?",
            "Delete Capture Profile",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No) == MessageBoxResult.Yes;
    }
}
