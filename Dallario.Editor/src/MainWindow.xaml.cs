/*
 * Hosts the screenshot and motion editor as a WPF window that builds its services and controllers
 * through one composition call, then acts as the callback host for every controller through
 * explicit interface members. Incoming still or motion handoffs, gallery picks and removals, OCR
 * runs and menu, key, drag and command-bar input all arrive here. They are routed to controllers
 * and to the shared capture session, annotation session and view model, and most paths end by
 * refreshing the history strip and posting a workflow status. Shared state lives in the capture
 * session service, the annotation session service and the view model, plus a few window flags for
 * warm start, capture hiding, bulk removal and persisted-session restore. Composition must finish
 * before any motion call, and the persisted-session restore runs at idle priority behind a
 * one-slot semaphore.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Dallario.Editor.Controls;
using Dallario.Models;
using Dallario.Services;
using Dallario.ViewModels;
using CaptureMode = Dallario.Models.CaptureMode;
using WpfBitmapSource = System.Windows.Media.Imaging.BitmapSource;
using WpfColor = System.Windows.Media.Color;
using WpfVector = System.Windows.Vector;
using WpfPoint = System.Windows.Point;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WinFormsColorDialog = System.Windows.Forms.ColorDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;

namespace Dallario;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window, IWarmStartWindowHost, IEditorAnnotationControllerHost, IEditorSurfaceSelectionControllerHost, IEditorStructureInteractionControllerHost, IEditorMotionControllerHost, IEditorShellStateControllerHost, IEditorLaunchWorkflowControllerHost, IEditorStillImageWorkflowControllerHost, IEditorStillProjectControllerHost, IEditorHotkeyControllerHost, IEditorGuideWorkflowControllerHost, IEditorTicketPackWorkflowControllerHost, IEditorDesktopSettingsControllerHost, IEditorStillStructureMetadataBackgroundEnrichmentHost
{
    /// <summary>
    /// Passed to the composition as the guide document title. This window uses it nowhere else.
    /// </summary>
    private const string DefaultGuideDocumentTitle = "Dallario Guide";
    private readonly EditorCaptureHistoryStripService _captureHistoryStripService;
    private readonly DesktopAuthStatePresentationService _desktopAuthStatePresentationService;
    private readonly DesktopAccessStatePresentationService _desktopAccessStatePresentationService;
    private readonly DesktopLicenseStatePresentationService _desktopLicenseStatePresentationService;
    /// <summary>
    /// Built here rather than taken from the composition. It holds the bulk-selection mode and the
    /// picked strip items, and RefreshCaptureHistoryStrip overlays it onto every freshly built
    /// strip state.
    /// </summary>
    private readonly EditorCaptureHistoryBulkSelectionService _captureHistoryBulkSelectionService = new();
    private readonly CaptureSessionService _captureSessionService;
    private readonly CaptureFileService _captureFileService;
    private readonly StillCaptureSessionPersistenceService _stillCaptureSessionPersistenceService;
    private readonly CapturePresentationService _capturePresentationService;
    private readonly ClipboardService _clipboardService;
    private readonly GuideAuthoringSessionService _guideAuthoringSessionService;
    private readonly GuideBuilderSelectionService _guideBuilderWindowSelectionService;
    private readonly AnimatedGifExportService _animatedGifExportService;
    private readonly MotionMp4ExportService _motionMp4ExportService;
    private readonly MotionGifExportPolicyService _motionGifExportPolicyService;
    private readonly MotionExportPresetService _motionExportPresetService;
    private readonly MotionPlaybackReviewService _motionPlaybackReviewService;
    private readonly MotionMarkupSessionService _motionMarkupSessionService;
    private readonly CaptureHandoffService _captureHandoffService;
    private readonly EditorLaunchArgumentService _launchArgumentService;
    private readonly EditorCaptureWorkflowStateService _captureWorkflowStateService;
    private readonly EditorMotionSessionHistoryService _motionSessionHistoryService;
    private readonly EditorMotionSessionHandoffService _motionSessionHandoffService;
    private readonly EditorMotionFrameMaterializationService _motionFrameMaterializationService;
    private readonly EditorMotionScrubDebounceService _motionScrubDebounceService;
    private readonly EditorAnnotationStyleSelectionService _annotationStyleSelectionService;
    private readonly EditorAnnotationInteractionService _annotationInteractionService;
    private readonly AnnotationStyleCatalogService _annotationStyleCatalogService;
    private readonly CustomAnnotationStyleService _customAnnotationStyleService;
    private readonly AnnotationSelectionService _annotationSelectionService;
    private readonly AnnotationSessionService _annotationSessionService;
    private readonly AnnotationRenderService _annotationRenderService;
    private readonly LocalOcrService _localOcrService;
    private readonly TextExtractionPresentationService _textExtractionPresentationService;
    private readonly WorkflowStatusService _workflowStatusService;
    /// <summary>
    /// Created at field initialisation, so it already exists when the constructor hands it to the
    /// composition and later sets it as DataContext.
    /// </summary>
    private readonly MainViewModel _viewModel = new();
    private readonly EditorWindowPlacementService _editorWindowPlacementService;
    private readonly CaptureReviewCheckpointPreferenceService _captureReviewCheckpointPreferenceService;
    private readonly ControlWindowPreferencesService _controlWindowPreferencesService;
    private readonly RegionSizePresetConfigurationService _regionSizePresetConfigurationService;
    private readonly CaptureHostClientService _captureHostClient;
    private readonly HostProcessClientService _controlHostClient;
    /// <summary>
    /// These delegates are read back from the composition result, or for the settings dialog and
    /// color picker from the caller with a local default. Callers of the internal constructor can
    /// replace dialogs, mouse lookup, OCR and exports without touching the window code.
    /// </summary>
    private readonly Func<SaveFileDialog, Window?, bool?> _showSaveFileDialog;
    private readonly Func<OpenFileDialog, Window?, bool?> _showOpenFileDialog;
    private readonly Func<Window?, string, string, WpfMessageBoxButton, WpfMessageBoxImage, WpfMessageBoxResult> _showMessageBox;
    private readonly Func<MouseEventArgs, IInputElement, WpfPoint> _resolveMousePosition;
    private readonly Func<WpfBitmapSource, Task<OcrExtractionResult>> _extractTextAsync;
    private readonly Func<IReadOnlyList<WpfBitmapSource>, string, int, int, IProgress<MotionExportProgress>?, CancellationToken, Task<AnimatedGifExportResult>> _exportGifAsync;
    private readonly Func<IReadOnlyList<WpfBitmapSource>, string, int, int, IProgress<MotionExportProgress>?, CancellationToken, Task<MotionMp4ExportResult>> _exportMp4FramesAsync;
    private readonly Func<MotionCaptureSession, string, int, IProgress<MotionExportProgress>?, CancellationToken, Task<MotionMp4ExportResult>> _exportActiveMp4Async;
    private readonly Func<Window, bool?> _showDesktopSettingsDialog;
    private readonly Func<Window?, string, string?> _showColorPicker;
    /// <summary>
    /// Directory overrides are passed through unchanged on each load, store, reset and clear call
    /// to the matching persistence service.
    /// </summary>
    private readonly string? _stillSessionDirectoryOverride;
    private readonly string? _customAnnotationStyleDirectoryOverride;
    private readonly string? _editorWindowPlacementDirectoryOverride;
    private readonly GuideBuilderWindowController _guideBuilderWindowController;
    private readonly PinnedStillReferenceWindowController _pinnedStillReferenceWindowController;
    private readonly RecentWorkspaceWindowController _recentWorkspaceWindowController;
    private readonly EditorSurfaceSelectionController _surfaceSelectionController;
    private readonly EditorPrecisionInspectorController _precisionInspectorController;
    private readonly EditorGuideWorkflowController _guideWorkflowController;
    private readonly EditorTicketPackWorkflowController _ticketPackWorkflowController;
    private readonly EditorLaunchWorkflowController _launchWorkflowController;
    private readonly EditorShellStateController _shellStateController;
    private readonly EditorAnnotationController _annotationController;
    private readonly EditorHotkeyController _hotkeyController;
    private readonly EditorMotionController? _motionController;
    private readonly EditorStillImageWorkflowController _stillImageWorkflowController;
    private readonly EditorStillProjectController _stillProjectController;
    private readonly EditorDesktopSettingsController _desktopSettingsController;
    private readonly EditorStillStructureMetadataBackgroundEnrichmentService _stillStructureMetadataBackgroundEnrichmentService;
    /// <summary>
    /// Set only by HideForCaptureBridge and cleared only by RestoreFromCaptureBridge. A restore
    /// therefore shows the window only if that method hid it, and repeated hide requests call Hide
    /// once.
    /// </summary>
    private bool _isHiddenForCapture;
    /// <summary>
    /// True from PrepareWarmStartLaunch until the first visible activation in
    /// RevealWarmStartWindowIfNeeded. While set, the window is transparent, not activated on show
    /// and absent from the taskbar.
    /// </summary>
    private bool _isWarmStartPrepared;
    /// <summary>
    /// Set in the finally block of the deferred restore whether or not a restore ran, so a skipped
    /// or failed restore is not attempted again.
    /// </summary>
    private bool _persistedStillSessionRestoreCompleted;
    /// <summary>
    /// Makes SchedulePersistedStillSessionRestore one-shot. Later calls return without queuing a
    /// second dispatcher operation.
    /// </summary>
    private bool _persistedStillSessionRestoreScheduled;
    /// <summary>
    /// While a bulk removal loops over items, HandleCaptureHistoryItemRemoval suppresses its
    /// per-item status so that only the one summary status is posted.
    /// </summary>
    private bool _isBulkCaptureHistoryRemovalActive;
    /// <summary>
    /// Set during bulk removal so that per-item unsaved prompts are skipped. The bulk path has
    /// already asked once for all selected unsaved stills.
    /// </summary>
    private bool _skipBulkCaptureHistoryUnsavedConfirmation;
    /// <summary>
    /// Stamps each OCR run. It is incremented when a run starts and on every ResetOcrState, and a
    /// run whose stamp no longer matches drops its result, its error and its progress reset.
    /// </summary>
    private int _ocrOperationVersion;
    /// <summary>
    /// Memoises the deferred startup load so that Loaded and any other caller await the same task
    /// instead of loading twice.
    /// </summary>
    private Task? _deferredStartupLoadTask;
    /// <summary>
    /// One-slot semaphore taken by the deferred persisted-session restore, so the restore never
    /// overlaps with any other holder of this gate.
    /// </summary>
    private readonly SemaphoreSlim _launchArgumentsGate = new(1, 1);

    /// <summary>
    /// Alias for the XAML-generated viewport control, used so call sites read the same as for the
    /// controllers below.
    /// </summary>
    private EditorViewportShellControl ViewportShell => ViewportShellControl;
    /// <summary>
    /// Read-only aliases over the controller fields. They add no logic and return the composed
    /// instances.
    /// </summary>
    private EditorLaunchWorkflowController LaunchWorkflowController => _launchWorkflowController;
    private EditorShellStateController ShellStateController => _shellStateController;
    private EditorAnnotationController AnnotationController => _annotationController;
    private EditorSurfaceSelectionController SurfaceSelectionController => _surfaceSelectionController;
    private RecentWorkspaceWindowController RecentWorkspaceWindowController => _recentWorkspaceWindowController;
    private EditorHotkeyController HotkeyController => _hotkeyController;
    private EditorStillImageWorkflowController StillImageWorkflowController => _stillImageWorkflowController;
    private EditorStillProjectController StillProjectController => _stillProjectController;
    private EditorTicketPackWorkflowController TicketPackWorkflowController => _ticketPackWorkflowController;
    /// <summary>
    /// Throws instead of returning null, so any motion call made before the composition assigns the
    /// controller fails loudly. The constructor reaches this property, so the composition must
    /// return a non-null motion controller.
    /// </summary>
    private EditorMotionController MotionController => _motionController ?? throw new InvalidOperationException("The editor motion controller is not available before shell composition finishes.");
    /// <summary>
    /// The getter tolerates a missing controller and returns null, so host callbacks can query it
    /// safely. The setter goes through MotionController and throws before composition.
    /// </summary>
    private MotionCaptureSession? ActiveMotionSession
    {
        get => _motionController?.ActiveSession;
        set => MotionController.ActiveSession = value;
    }

    /// <summary>
    /// Reads return frame 0 when no controller exists yet. Writes require the controller, exactly
    /// as for ActiveMotionSession.
    /// </summary>
    private int ActiveMotionFrameIndex
    {
        get => _motionController?.ActiveFrameIndex ?? 0;
        set => MotionController.ActiveFrameIndex = value;
    }

    /// <summary>
    /// Chains to the internal constructor with null host clients, leaving every optional argument
    /// at its default.
    /// </summary>
    public MainWindow()
        : this(null!, null!)
    {
    }

    /// <summary>
    /// Each optional parameter is a substitution point, and null selects the default built by the
    /// composition or by this constructor. The body runs in a fixed order: XAML load, composition,
    /// field copies, local controllers, bindings and event wiring, placement, initial refreshes,
    /// then the Loaded and Closed hooks.
    /// </summary>
    internal MainWindow(
        CaptureHostClientService captureHostClient,
        HostProcessClientService controlHostClient,
        string? hotkeySettingsDirectoryOverride = null,
        string? stillSessionDirectoryOverride = null,
        Func<SaveFileDialog, Window?, bool?>? showSaveFileDialog = null,
        Func<OpenFileDialog, Window?, bool?>? showOpenFileDialog = null,
        Func<Window?, string, string, WpfMessageBoxButton, WpfMessageBoxImage, WpfMessageBoxResult>? showMessageBox = null,
        Func<WpfBitmapSource, Task<OcrExtractionResult>>? extractTextAsync = null,
        Func<IReadOnlyList<WpfBitmapSource>, string, int, int, IProgress<MotionExportProgress>?, CancellationToken, Task<AnimatedGifExportResult>>? exportGifAsync = null,
        Func<IReadOnlyList<WpfBitmapSource>, string, int, int, IProgress<MotionExportProgress>?, CancellationToken, Task<MotionMp4ExportResult>>? exportMp4FramesAsync = null,
        Func<MotionCaptureSession, string, int, IProgress<MotionExportProgress>?, CancellationToken, Task<MotionMp4ExportResult>>? exportActiveMp4Async = null,
        Func<MouseEventArgs, IInputElement, WpfPoint>? resolveMousePosition = null,
        MotionMp4ExportService? motionMp4ExportService = null,
        string? customAnnotationStyleDirectoryOverride = null,
        string? editorWindowPlacementDirectoryOverride = null,
        EditorWindowPlacementService? editorWindowPlacementService = null,
        string? recentWorkspaceDirectoryOverride = null,
        string? captureReviewCheckpointPreferenceDirectoryOverride = null,
        CaptureReviewCheckpointPreferenceService? captureReviewCheckpointPreferenceService = null,
        ClipboardService? clipboardService = null,
        ControlWindowPreferencesService? controlWindowPreferencesService = null,
        RegionSizePresetConfigurationService? regionSizePresetConfigurationService = null,
        Func<Window, bool?>? showDesktopSettingsDialog = null,
        Func<Window?, string, string?>? showColorPicker = null)
    {
        // Defaults are filled in before composition so the options object always carries a
        // delegate. The MP4 lambda captures this and resolves MotionController only when it runs,
        // so it must not be called before the composition result assigns the controller.
        resolveMousePosition ??= ResolveMousePosition;
        exportActiveMp4Async ??= (session, path, maxOutputPixels, progress, cancellationToken) =>
            ExportActiveMotionSessionAsMp4Async(session, path, maxOutputPixels, progress, cancellationToken);

        // Must run before composition. CommandBarControl, ViewportShell and the other named
        // elements are generated fields that stay null until the XAML is loaded, and the
        // composition receives them.
        InitializeComponent();
        // Builds every service and controller at once, passing this window as the host for the
        // controllers that implement host interfaces below. Until this returns, the readonly
        // fields that follow are still unassigned.
        EditorWindowComposition composition = EditorWindowComposition.Create(
            this,
            _viewModel,
            CommandBarControl,
            ViewportShell,
            new EditorWindowCompositionOptions
            {
                CaptureHostClient = captureHostClient,
                ControlHostClient = controlHostClient,
                HotkeySettingsDirectoryOverride = hotkeySettingsDirectoryOverride,
                ClipboardService = clipboardService,
                StillSessionDirectoryOverride = stillSessionDirectoryOverride,
                ShowSaveFileDialog = showSaveFileDialog,
                ShowOpenFileDialog = showOpenFileDialog,
                ShowMessageBox = showMessageBox,
                ResolveMousePosition = resolveMousePosition,
                ExtractTextAsync = extractTextAsync,
                ExportGifAsync = exportGifAsync,
                ExportMp4FramesAsync = exportMp4FramesAsync,
                ExportActiveMp4Async = exportActiveMp4Async,
                MotionMp4ExportService = motionMp4ExportService,
                CustomAnnotationStyleDirectoryOverride = customAnnotationStyleDirectoryOverride,
                EditorWindowPlacementDirectoryOverride = editorWindowPlacementDirectoryOverride,
                EditorWindowPlacementService = editorWindowPlacementService,
                RecentWorkspaceDirectoryOverride = recentWorkspaceDirectoryOverride,
                GuideDocumentTitle = DefaultGuideDocumentTitle,
                ApplyWorkflowStatus = ApplyWorkflowStatus
            });
        // Copies the composed instances into readonly fields. Host callbacks made later by
        // controllers read these fields, not the composition object.
        _desktopAuthStatePresentationService = composition.DesktopAuthStatePresentationService;
        _desktopAccessStatePresentationService = composition.DesktopAccessStatePresentationService;
        _desktopLicenseStatePresentationService = composition.DesktopLicenseStatePresentationService;
        _captureSessionService = composition.CaptureSessionService;
        _captureFileService = composition.CaptureFileService;
        _stillCaptureSessionPersistenceService = composition.StillCaptureSessionPersistenceService;
        _capturePresentationService = composition.CapturePresentationService;
        _clipboardService = composition.ClipboardService;
        _guideAuthoringSessionService = composition.GuideAuthoringSessionService;
        _guideBuilderWindowSelectionService = composition.GuideBuilderSelectionService;
        _animatedGifExportService = composition.AnimatedGifExportService;
        _motionMp4ExportService = composition.MotionMp4ExportService;
        _motionGifExportPolicyService = composition.MotionGifExportPolicyService;
        _motionExportPresetService = composition.MotionExportPresetService;
        _motionPlaybackReviewService = composition.MotionPlaybackReviewService;
        _motionMarkupSessionService = composition.MotionMarkupSessionService;
        _captureHandoffService = composition.CaptureHandoffService;
        _launchArgumentService = composition.LaunchArgumentService;
        _captureWorkflowStateService = composition.CaptureWorkflowStateService;
        _captureHistoryStripService = composition.CaptureHistoryStripService;
        _motionSessionHistoryService = composition.MotionSessionHistoryService;
        _motionSessionHandoffService = composition.MotionSessionHandoffService;
        _motionFrameMaterializationService = composition.MotionFrameMaterializationService;
        _motionScrubDebounceService = composition.MotionScrubDebounceService;
        _annotationStyleSelectionService = composition.AnnotationStyleSelectionService;
        _annotationInteractionService = composition.AnnotationInteractionService;
        _annotationStyleCatalogService = composition.AnnotationStyleCatalogService;
        _customAnnotationStyleService = composition.CustomAnnotationStyleService;
        _annotationSelectionService = composition.AnnotationSelectionService;
        _annotationSessionService = composition.AnnotationSessionService;
        _annotationRenderService = composition.AnnotationRenderService;
        _localOcrService = composition.LocalOcrService;
        _textExtractionPresentationService = composition.TextExtractionPresentationService;
        _workflowStatusService = composition.WorkflowStatusService;
        _editorWindowPlacementService = composition.EditorWindowPlacementService;
        // These three services are not taken from the composition. They come from the caller or
        // are built here, and the desktop settings controller built below depends on the first one
        // already being assigned.
        _captureReviewCheckpointPreferenceService = captureReviewCheckpointPreferenceService ?? new CaptureReviewCheckpointPreferenceService(captureReviewCheckpointPreferenceDirectoryOverride);
        _controlWindowPreferencesService = controlWindowPreferencesService ?? new ControlWindowPreferencesService();
        _regionSizePresetConfigurationService = regionSizePresetConfigurationService ?? new RegionSizePresetConfigurationService();
        _captureHostClient = composition.CaptureHostClient;
        _controlHostClient = composition.ControlHostClient;
        _showSaveFileDialog = composition.ShowSaveFileDialog;
        _showOpenFileDialog = composition.ShowOpenFileDialog;
        _showMessageBox = composition.ShowMessageBox;
        _resolveMousePosition = composition.ResolveMousePosition;
        _extractTextAsync = composition.ExtractTextAsync;
        _exportGifAsync = composition.ExportGifAsync;
        _exportMp4FramesAsync = composition.ExportMp4FramesAsync;
        _exportActiveMp4Async = composition.ExportActiveMp4Async;
        // The settings dialog and color picker are not part of the composition. A caller-supplied
        // delegate wins, and otherwise the instance methods below are used.
        _showDesktopSettingsDialog = showDesktopSettingsDialog ?? ShowDesktopSettingsDialogCore;
        _showColorPicker = showColorPicker ?? ShowColorPickerCore;
        _stillSessionDirectoryOverride = composition.StillSessionDirectoryOverride;
        _customAnnotationStyleDirectoryOverride = composition.CustomAnnotationStyleDirectoryOverride;
        _editorWindowPlacementDirectoryOverride = composition.EditorWindowPlacementDirectoryOverride;
        _guideBuilderWindowController = composition.GuideBuilderWindowController;
        _pinnedStillReferenceWindowController = composition.PinnedStillReferenceWindowController;
        _recentWorkspaceWindowController = composition.RecentWorkspaceWindowController;
        _surfaceSelectionController = composition.SurfaceSelectionController;
        _precisionInspectorController = composition.PrecisionInspectorController;
        _guideWorkflowController = composition.GuideWorkflowController;
        _ticketPackWorkflowController = composition.TicketPackWorkflowController;
        _launchWorkflowController = composition.LaunchWorkflowController;
        _shellStateController = composition.ShellStateController;
        _annotationController = composition.AnnotationController;
        _hotkeyController = composition.HotkeyController;
        _motionController = composition.MotionController;
        _stillImageWorkflowController = composition.StillImageWorkflowController;
        _stillProjectController = composition.StillProjectController;
        // Receives this window as its host, so its callbacks land on the explicit
        // IEditorDesktopSettingsControllerHost members, and it shares the checkpoint preference
        // service assigned just above.
        _desktopSettingsController = new EditorDesktopSettingsController(_viewModel, this, _captureReviewCheckpointPreferenceService);
        // Built with this window as host. The enrichment work later calls back through
        // RunOnUiThreadAsync, TryReplaceStillCapture, RefreshCurrentStillCaptureState and
        // RefreshCaptureHistoryStrip.
        _stillStructureMetadataBackgroundEnrichmentService = new EditorStillStructureMetadataBackgroundEnrichmentService(
            this,
            _stillCaptureSessionPersistenceService,
            _stillSessionDirectoryOverride);
        RunLog.Info(nameof(MainWindow), "Editor main window initialized.");
        // Some bindings pass MotionController members as method groups, and evaluating them reads
        // the MotionController property. This call therefore has to follow the _motionController
        // assignment, or the constructor throws.
        RegisterCommandBarBindings();
        // Subscribes handlers to the child controls' custom events. This runs once, and OnClosed
        // does not unsubscribe these handlers.
        WireComponentizedShellControls();
        // Applies persisted bounds before the window is first shown, so it opens in place instead
        // of moving after display.
        ApplyInitialWindowPlacement();
        // Keeps motion frame markup and annotation UI state in step with every change to the
        // annotation collection.
        _annotationSessionService.AnnotationsChanged += AnnotationSession_CollectionChanged;
        // Primes annotation, guide, OCR and motion review presentation so the first render
        // reflects the empty or restored state.
        AnnotationController.RefreshState();
        ShellStateController.RefreshGuideState();
        ResetOcrState();
        MotionController.UpdateReviewState();
        // Starts the export picker with only an explanatory summary and no presets. The motion
        // controller supplies presets through its host callback once a session is active.
        CommandBarControl.SetMotionExportPresentation(
            "Choose MP4 for longer or higher-cadence motion, or GIF for compact lower-cadence loops.",
            Array.Empty<MotionExportPreset>());
        // Routes workspace property changes to the desktop settings controller. OnClosed removes
        // this subscription.
        _viewModel.Workspace.PropertyChanged += Workspace_PropertyChanged;
        // Set after the initial refreshes so that bindings first read state that has already been
        // primed.
        DataContext = _viewModel;
        RefreshCaptureHistoryStrip();
        ShellStateController.RefreshSessionContextPresentation();
        // Lets the launch workflow controller set the shell's starting lock and visibility state
        // before the window loads.
        LaunchWorkflowController.ApplyInitialShellState();
        // Startup statuses and deferred loading wait for Loaded. Cleanup runs once the window has
        // closed.
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    /// <summary>
    /// Routes events raised by the command bar, status bar, gallery and viewport controls to window
    /// handlers or straight to controllers. Lambdas are used where the target takes different
    /// arguments than the event supplies.
    /// </summary>
    private void WireComponentizedShellControls()
    {
        CommandBarControl.AnnotationStyleButtonChecked += OpenAnnotationStyleButton_Checked;
        CommandBarControl.AnnotationPropertiesPopupClosed += AnnotationPropertiesPopup_Closed;
        CommandBarControl.AnnotationStyleFamilySelectionChanged += AnnotationStyleFamilyComboBox_SelectionChanged;
        CommandBarControl.AnnotationVariantSelectionChanged += AnnotationVariantComboBox_SelectionChanged;
        CommandBarControl.AnnotationStylePresetSelectionChanged += AnnotationStylePresetList_SelectionChanged;
        CommandBarControl.AnnotationTextEditorTextChanged += AnnotationTextEditorTextBox_TextChanged;
        CommandBarControl.AnnotationTextEditorKeyDown += AnnotationTextEditorTextBox_KeyDown;
        CommandBarControl.ApplyAnnotationTextEditClicked += ApplyAnnotationTextButton_Click;
        CommandBarControl.CancelAnnotationTextEditClicked += CancelAnnotationTextButton_Click;
        CommandBarControl.RepairRectangleSelectionModeRequested += (_, _) => UseRepairRectangleSelectionMode();
        CommandBarControl.RepairBrushSelectionModeRequested += (_, _) => UseRepairBrushSelectionMode();
        CommandBarControl.MotionAnnotationDurationSelectionChanged += MotionAnnotationDurationComboBox_SelectionChanged;
        CommandBarControl.RedactionPixelBlockSizeChanged += RedactionPixelBlockSizeSlider_ValueChanged;
        CommandBarControl.MagnifyZoomChanged += MagnifyZoomSlider_ValueChanged;
        CommandBarControl.AnnotationAppearanceStrokeColorChanged += AnnotationAppearanceStrokeColorTextBox_TextChanged;
        CommandBarControl.AnnotationAppearanceStrokeColorPickerClicked += AnnotationAppearanceStrokeColorPickerButton_Click;
        CommandBarControl.AnnotationAppearanceStrokeThicknessChanged += AnnotationAppearanceStrokeThicknessSlider_ValueChanged;
        CommandBarControl.AnnotationAppearanceStrokeOpacityChanged += AnnotationAppearanceStrokeOpacitySlider_ValueChanged;
        CommandBarControl.AnnotationAppearanceFillToggleChanged += AnnotationAppearanceFillToggle_Changed;
        CommandBarControl.AnnotationAppearanceFillColorChanged += AnnotationAppearanceFillColorTextBox_TextChanged;
        CommandBarControl.AnnotationAppearanceFillColorPickerClicked += AnnotationAppearanceFillColorPickerButton_Click;
        CommandBarControl.AnnotationAppearanceFillOpacityChanged += AnnotationAppearanceFillOpacitySlider_ValueChanged;
        // Slider drags are bracketed by begin and end calls so the annotation controller can treat
        // one drag as a single gesture.
        CommandBarControl.AnnotationPropertySliderGestureStarted += (_, _) => AnnotationController.BeginAnnotationPropertySliderGesture();
        CommandBarControl.AnnotationPropertySliderGestureCompleted += (_, _) => AnnotationController.EndAnnotationPropertySliderGesture();
        CommandBarControl.UseSelectedStyleAsFamilyDefaultClicked += UseSelectedStyleAsFamilyDefaultButton_Click;
        CommandBarControl.ApplySavedFamilyDefaultToSelectionClicked += ApplySavedFamilyDefaultToSelectionButton_Click;
        CommandBarControl.CustomStyleStrokeColorChanged += CustomStyleStrokeColorTextBox_TextChanged;
        CommandBarControl.CustomStyleFillColorChanged += CustomStyleFillColorTextBox_TextChanged;
        CommandBarControl.CustomStyleStrokeColorPickerClicked += CustomStyleStrokeColorPickerButton_Click;
        CommandBarControl.CustomStyleFillColorPickerClicked += CustomStyleFillColorPickerButton_Click;
        CommandBarControl.CustomStyleFillToggleChanged += CustomStyleFillToggle_Changed;
        StatusBarControl.CopyPrecisionSummaryRequested += CopyPrecisionSummaryButton_Click;
        CommandBarControl.HotkeyEditorPopupClosed += (_, _) => HotkeyController.HandleHotkeyEditorPopupClosed();
        // Key down and key up both feed the same recorder method with the current modifiers. Its
        // return value becomes e.Handled, so the recorder decides which keys it consumes.
        CommandBarControl.HotkeyRecorderPreviewKeyDown += (_, e) => e.Handled = HotkeyController.HandleHotkeyRecordingKey(
            e.Key,
            e.SystemKey,
            e.ImeProcessedKey,
            e.DeadCharProcessedKey,
            Keyboard.Modifiers);
        CommandBarControl.HotkeyRecorderPreviewKeyUp += (_, e) => e.Handled = HotkeyController.HandleHotkeyRecordingKey(
            e.Key,
            e.SystemKey,
            e.ImeProcessedKey,
            e.DeadCharProcessedKey,
            Keyboard.Modifiers);
        CommandBarControl.HotkeyRecorderPreviewLostKeyboardFocus += (_, _) => HotkeyController.HandleHotkeyRecorderLostKeyboardFocus();
        CaptureGalleryControl.CaptureInvoked += CaptureGalleryControl_CaptureInvoked;
        CaptureGalleryControl.CaptureRemovalRequested += CaptureGalleryControl_CaptureRemovalRequested;
        CaptureGalleryControl.CaptureBulkSelectionToggleRequested += CaptureGalleryControl_CaptureBulkSelectionToggleRequested;
        CaptureGalleryControl.BulkSelectionStarted += CaptureGalleryControl_BulkSelectionStarted;
        CaptureGalleryControl.BulkSelectionCanceled += CaptureGalleryControl_BulkSelectionCanceled;
        CaptureGalleryControl.BulkSelectionSelectAllRequested += CaptureGalleryControl_BulkSelectionSelectAllRequested;
        CaptureGalleryControl.BulkSelectionClearRequested += CaptureGalleryControl_BulkSelectionClearRequested;
        CaptureGalleryControl.BulkSelectionRemoveRequested += CaptureGalleryControl_BulkSelectionRemoveRequested;
        ViewportShell.CopyOcrRequested += CopyExtractedTextButton_Click;
        ViewportShell.HideOcrRequested += CloseOcrReviewButton_Click;
        // The checkpoint dismiss request goes to the settings controller, which owns the capture
        // preview checkpoint state.
        ViewportShell.CapturePreviewCheckpointDismissRequested += (_, _) => _desktopSettingsController.DismissCapturePreviewCheckpoint();
        ViewportShell.ImageAreaSelectionCopyRequested += (_, _) => CopyCurrentImageAreaSelection();
        ViewportShell.ImageAreaSelectionCancelRequested += (_, _) => CancelCurrentImageAreaSelection();
        ViewportShell.RepairSourceRegionRequested += (_, _) => BeginRepairSourceSelection();
        ViewportShell.RepairClearSourceRequested += (_, _) => ClearRepairSourceSelection();
        // The close button on the blocked-access overlay closes the whole editor window, not just
        // the overlay.
        ViewportShell.LicenseBlockedOverlayCloseButton.Click += CloseBlockedAccessOverlayButton_Click;
    }

    /// <summary>
    /// Maps each command bar RoutedCommand to its action. Entry points that open documents, windows
    /// or projects first pass TryBeginEditorInteraction, which the launch workflow controller uses
    /// to refuse work while the editor is locked.
    /// </summary>
    private void RegisterCommandBarBindings()
    {
        RegisterAsyncCommandBarBinding(EditorCommandBarCommands.OpenControl, OpenControlAsync);
        // Forwards a region capture request to the capture host process, passing the second
        // argument as given.
        RegisterAsyncCommandBarBinding(EditorCommandBarCommands.QuickCapture, () => _captureHostClient.RequestCaptureAsync(CaptureMode.Region, 0));
        RegisterCommandBarBinding(EditorCommandBarCommands.OpenImage, OpenStillImageFromDialog);
        // Recent-workspace opening is gated by the interaction lock and closes the More surface
        // before the window is opened or activated.
        RegisterCommandBarBinding(EditorCommandBarCommands.OpenRecentWorkspace, () =>
        {
            if (!TryBeginEditorInteraction())
            {
                return;
            }

            CommandBarControl.CloseMoreSurface();
            RecentWorkspaceWindowController.OpenOrActivate();
        });
        RegisterAsyncCommandBarBinding(EditorCommandBarCommands.SaveCaptureAs, () => SaveCurrentCaptureAsync(alwaysPromptForTarget: true));
        RegisterCommandBarBinding(EditorCommandBarCommands.OpenProject, OpenStillProjectFromDialog);
        RegisterCommandBarBinding(EditorCommandBarCommands.SaveProject, () =>
        {
            if (!TryBeginEditorInteraction())
            {
                return;
            }

            StillProjectController.SaveStillProject();
        });
        RegisterCommandBarBinding(EditorCommandBarCommands.SaveProjectAs, () =>
        {
            if (!TryBeginEditorInteraction())
            {
                return;
            }

            StillProjectController.SaveStillProjectAs();
        });
        RegisterCommandBarBinding(EditorCommandBarCommands.SelectTool, () => SelectEditorTool(AnnotationTool.Select));
        RegisterCommandBarBinding(EditorCommandBarCommands.PenTool, () => SelectEditorTool(AnnotationTool.Pen));
        RegisterCommandBarBinding(EditorCommandBarCommands.RectangleTool, () => SelectEditorTool(AnnotationTool.Rectangle));
        RegisterCommandBarBinding(EditorCommandBarCommands.ArrowTool, () => SelectEditorTool(AnnotationTool.Arrow));
        RegisterCommandBarBinding(EditorCommandBarCommands.TextTool, () => SelectEditorTool(AnnotationTool.Text));
        RegisterCommandBarBinding(EditorCommandBarCommands.GlyphStampTool, () => SelectEditorTool(AnnotationTool.GlyphStamp));
        RegisterCommandBarBinding(EditorCommandBarCommands.CropTool, () => SelectEditorTool(AnnotationTool.Crop));
        RegisterCommandBarBinding(EditorCommandBarCommands.RepairTool, () => SelectEditorTool(AnnotationTool.Repair));
        RegisterCommandBarBinding(EditorCommandBarCommands.CopySelectionTool, () => SelectEditorTool(AnnotationTool.ImageAreaSelection));
        RegisterCommandBarBinding(EditorCommandBarCommands.CalloutTool, () => SelectEditorTool(AnnotationTool.Callout));
        RegisterCommandBarBinding(EditorCommandBarCommands.MagnifyTool, () => SelectEditorTool(AnnotationTool.Magnify));
        RegisterCommandBarBinding(EditorCommandBarCommands.NumberedStepTool, () => SelectEditorTool(AnnotationTool.NumberedStep));
        RegisterCommandBarBinding(EditorCommandBarCommands.RedactionTool, () => SelectEditorTool(AnnotationTool.Redaction));
        RegisterCommandBarBinding(EditorCommandBarCommands.SpotlightTool, () => SelectEditorTool(AnnotationTool.Spotlight));
        RegisterCommandBarBinding(EditorCommandBarCommands.FloodFillTool, () => SelectEditorTool(AnnotationTool.FloodFill));
        RegisterCommandBarBinding(EditorCommandBarCommands.EraserTool, () => SelectEditorTool(AnnotationTool.Eraser));
        RegisterCommandBarBinding(EditorCommandBarCommands.ApplyCrop, ApplyCurrentCrop);
        RegisterCommandBarBinding(EditorCommandBarCommands.CancelCrop, CancelCurrentCrop);
        RegisterCommandBarBinding(EditorCommandBarCommands.ApplyRepair, ApplyCurrentRepair);
        RegisterCommandBarBinding(EditorCommandBarCommands.CancelRepair, CancelCurrentRepair);
        RegisterCommandBarBinding(EditorCommandBarCommands.CancelImageAreaSelection, CancelCurrentImageAreaSelection);
        RegisterCommandBarBinding(EditorCommandBarCommands.OpenCustomAnnotationStyleEditor, AnnotationController.OpenCustomAnnotationStyleEditor);
        RegisterCommandBarBinding(EditorCommandBarCommands.CloseCustomAnnotationStyleEditor, () => AnnotationController.CloseCustomAnnotationStyleEditor(resetBaseStyle: true));
        RegisterCommandBarBinding(EditorCommandBarCommands.SaveCustomAnnotationStyle, AnnotationController.SaveCustomAnnotationStyle);
        RegisterCommandBarBinding(EditorCommandBarCommands.ClearAnnotations, AnnotationController.ClearAnnotations);
        RegisterCommandBarBinding(EditorCommandBarCommands.ToggleCompareMode, () =>
        {
            // Reads the command bar's own checked state, so the toggle follows what the user just
            // clicked. SetCompareMode may still force it off.
            SetCompareMode(CommandBarControl.IsCompareModeChecked);
            CommandBarControl.CloseMoreSurface();
        });
        RegisterAsyncCommandBarBinding(EditorCommandBarCommands.ExtractText, ExecuteExtractTextCommandAsync);
        // Registered as a method group, so MotionController is resolved here at registration time
        // rather than when the command runs.
        RegisterAsyncCommandBarBinding(EditorCommandBarCommands.ExportGif, MotionController.ExportGifAsync);
        RegisterCommandBarBinding(EditorCommandBarCommands.DownloadRawPng, StillImageWorkflowController.DownloadCurrentRawCaptureAsPng);
        RegisterCommandBarBinding(EditorCommandBarCommands.DownloadPng, StillImageWorkflowController.DownloadCurrentCaptureAsPng);
        RegisterCommandBarBinding(EditorCommandBarCommands.SavePng, StillImageWorkflowController.SaveCurrentCaptureAsPng);
        // Presentation and evidence-pair exports expect a StillImagePresentationPreset parameter.
        // Any other parameter leaves the command unhandled.
        RegisterCommandBarParameterizedBinding<StillImagePresentationPreset>(EditorCommandBarCommands.DownloadPresentationPng, StillImageWorkflowController.DownloadCurrentCaptureAsPresentationPng);
        RegisterCommandBarParameterizedBinding<StillImagePresentationPreset>(EditorCommandBarCommands.SaveEvidencePair, StillImageWorkflowController.SaveCurrentCaptureEvidencePair);
        RegisterCommandBarBinding(EditorCommandBarCommands.ExportTicketPack, () => TicketPackWorkflowController.ExportTicketPack(this));
        RegisterCommandBarBinding(EditorCommandBarCommands.ExportCaseFolder, () => TicketPackWorkflowController.ExportCaseFolder(this));
        RegisterCommandBarBinding(EditorCommandBarCommands.ExportMotion, MotionController.OpenMotionExportPicker);
        RegisterAsyncCommandBarParameterizedBinding<MotionExportPreset>(EditorCommandBarCommands.MotionExportPreset, ExecuteMotionExportPresetAsync);
        RegisterAsyncCommandBarBinding(EditorCommandBarCommands.RetryHotkey, HotkeyController.RetryHotkeyAsync);
        RegisterAsyncCommandBarBinding(EditorCommandBarCommands.AuthAction, ExecuteAuthActionAsync);
        RegisterCommandBarBinding(EditorCommandBarCommands.OpenSettings, _desktopSettingsController.OpenDesktopSettings);
        // Closes the More and transient surfaces, opens the pinned reference window, then queues
        // one more close at Background priority. That second close runs after higher-priority
        // dispatcher work from opening the window has been processed.
        RegisterCommandBarBinding(EditorCommandBarCommands.OpenPinnedStillReference, () =>
        {
            if (!TryBeginEditorInteraction())
            {
                return;
            }

            CommandBarControl.CloseMoreSurface();
            CommandBarControl.CloseTransientSurfaces();
            _pinnedStillReferenceWindowController.OpenOrActivate();
            _ = Dispatcher.BeginInvoke(new Action(CommandBarControl.CloseTransientSurfaces), System.Windows.Threading.DispatcherPriority.Background);
        });
        RegisterCommandBarBinding(EditorCommandBarCommands.OpenGuideBuilder, () =>
        {
            if (!TryBeginEditorInteraction())
            {
                return;
            }

            _guideBuilderWindowController.OpenOrActivate();
        });
        RegisterCommandBarBinding(EditorCommandBarCommands.OpenHotkeyEditor, HotkeyController.OpenHotkeyEditor);
        RegisterCommandBarBinding(EditorCommandBarCommands.StartHotkeyRecording, HotkeyController.StartHotkeyRecording);
        RegisterCommandBarBinding(EditorCommandBarCommands.ResetHotkey, HotkeyController.ResetHotkey);
        RegisterCommandBarBinding(EditorCommandBarCommands.CloseHotkeyEditor, HotkeyController.CloseHotkeyEditor);
        RegisterAsyncCommandBarBinding(EditorCommandBarCommands.ApplyHotkey, HotkeyController.ApplyHotkeyAsync);
    }

    /// <summary>
    /// Synchronous binding. Handled is set only after the handler returns, so an exception leaves
    /// the event unhandled and propagates out of the routed command.
    /// </summary>
    private void RegisterCommandBarBinding(ICommand command, Action handler)
    {
        CommandBindings.Add(new CommandBinding(command, (_, e) =>
        {
            handler();
            e.Handled = true;
        }));
    }

    /// <summary>
    /// Async binding. Handled is set before the first await, because the routed event has finished
    /// by the time the await resumes. Cancellation is ignored, and any other exception becomes a
    /// logged failure status instead of escaping the async void lambda.
    /// </summary>
    private void RegisterAsyncCommandBarBinding(ICommand command, Func<Task> handler)
    {
        CommandBindings.Add(new CommandBinding(command, async (_, e) =>
        {
            e.Handled = true;
            try
            {
                await handler();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                HandleAsyncCommandBarBindingFailure(command, exception);
            }
        }));
    }

    /// <summary>
    /// Runs only when the parameter has the expected type, and otherwise leaves the event unhandled
    /// so routing continues. For example, a null parameter never matches.
    /// </summary>
    private void RegisterCommandBarParameterizedBinding<TParameter>(ICommand command, Action<TParameter> handler)
    {
        CommandBindings.Add(new CommandBinding(command, (_, e) =>
        {
            if (e.Parameter is TParameter parameter)
            {
                handler(parameter);
                e.Handled = true;
            }
        }));
    }

    /// <summary>
    /// Unlike the synchronous form, this marks the event handled before the type check, so a
    /// mismatched parameter is consumed without running anything. Error handling matches
    /// RegisterAsyncCommandBarBinding.
    /// </summary>
    private void RegisterAsyncCommandBarParameterizedBinding<TParameter>(ICommand command, Func<TParameter, Task> handler)
    {
        CommandBindings.Add(new CommandBinding(command, async (_, e) =>
        {
            e.Handled = true;
            if (e.Parameter is not TParameter parameter)
            {
                return;
            }

            try
            {
                await handler(parameter);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                HandleAsyncCommandBarBindingFailure(command, exception);
            }
        }));
    }

    /// <summary>
    /// Logs the full exception and shows only its message in the status bar, labelled with the
    /// command name.
    /// </summary>
    private void HandleAsyncCommandBarBindingFailure(ICommand command, Exception exception)
    {
        var commandName = ResolveCommandBarCommandName(command);
        RunLog.Error(nameof(MainWindow), $"Editor command '{commandName}' failed.", exception);
        ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus(commandName, exception.Message));
    }

    /// <summary>
    /// Uses the RoutedCommand name when present. A routed command named "ExportGif" is reported as
    /// "ExportGif", while an unnamed or non-routed command is reported as "Command".
    /// </summary>
    private static string ResolveCommandBarCommandName(ICommand command)
        => command is RoutedCommand routedCommand && !string.IsNullOrWhiteSpace(routedCommand.Name)
            ? routedCommand.Name
            : "Command";

    /// <summary>
    /// Crop, repair and image-area selection first turn off compare mode and the precision
    /// inspector when they are on. The annotation controller then selects the tool, and the surface
    /// selection controller aligns its selection mode with it.
    /// </summary>
    private void SelectEditorTool(AnnotationTool tool)
    {
        // The type pattern binds before &&, so this reads as (tool is one of the three) && compare
        // mode is on.
        if (tool is AnnotationTool.Crop or AnnotationTool.Repair or AnnotationTool.ImageAreaSelection
            && _viewModel.Workspace.IsCompareMode)
        {
            SetCompareMode(false);
        }

        if (tool is AnnotationTool.Crop or AnnotationTool.Repair or AnnotationTool.ImageAreaSelection
            && _precisionInspectorController.IsEnabled)
        {
            _precisionInspectorController.SetEnabled(false);
        }

        AnnotationController.SelectAnnotationTool(tool);
        SurfaceSelectionController.SynchronizeWithSelectedTool();
    }

    /// <summary>
    /// Public entry for argument lists that arrive after startup. The launch workflow controller
    /// does the parsing and dispatch.
    /// </summary>
    public Task ProcessLaunchArgumentsAsync(IReadOnlyList<string> args)
        => LaunchWorkflowController.ProcessLaunchArgumentsAsync(args);

    /// <summary>
    /// Runs the memoised deferred load to completion before asking the capture host for startup
    /// statuses. Being an async void handler, any exception thrown here goes to the dispatcher.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await RunDeferredStartupLoadAsync();
        await LaunchWorkflowController.RequestStartupStatusesAsync();
    }

    /// <summary>
    /// Teardown order: stop workspace notifications, save placement, close auxiliary windows
    /// silently, release the active motion session with file deletion, then delete the handoff
    /// files of every archived motion session.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        _viewModel.Workspace.PropertyChanged -= Workspace_PropertyChanged;
        PersistWindowPlacement();
        _pinnedStillReferenceWindowController.Close(suppressStatus: true);
        _guideBuilderWindowController.Close(suppressStatus: true);
        _recentWorkspaceWindowController.Close(suppressStatus: true);
        MotionController.ReleaseActiveSession(deleteFiles: true);
        ClearMotionSessionHistory();
    }

    /// <summary>
    /// The first call starts the load and later calls return that same task, including one that has
    /// already finished or faulted.
    /// </summary>
    internal Task RunDeferredStartupLoadAsync()
        => _deferredStartupLoadTask ??= LoadDeferredStartupStateAsync();

    private void Workspace_PropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
        => _desktopSettingsController.HandleWorkspacePropertyChanged(eventArgs.PropertyName);

    /// <summary>
    /// Starts the preview-preference load without awaiting it, awaits the hotkey load, then awaits
    /// the preference task, so the two loads overlap.
    /// </summary>
    private async Task LoadDeferredStartupStateAsync()
    {
        var previewPreferenceTask = _desktopSettingsController.LoadDeferredPreviewCheckpointPreferenceAsync();
        await HotkeyController.LoadConfiguredHotkeyAsync();
        await previewPreferenceTask;
    }

    private void ScheduleCaptureViewportRefresh()
        => ViewportShell.ScheduleCaptureViewportRefresh();

    private void RefreshCaptureViewport(bool forceFit = false)
        => ViewportShell.RefreshCaptureViewport(forceFit);

    /// <summary>
    /// Asks the control host to dispatch with an empty argument list.
    /// </summary>
    private Task OpenControlAsync()
        => _controlHostClient.DispatchAsync(Array.Empty<string>());

    /// <summary>
    /// Default settings dialog, owned by the given window and sharing this window's preference
    /// services, shown modally. Its result is whatever ShowDialog returns.
    /// </summary>
    private bool? ShowDesktopSettingsDialogCore(Window owner)
    {
        var dialog = new DesktopSettingsWindow(_captureReviewCheckpointPreferenceService, _controlWindowPreferencesService, _regionSizePresetConfigurationService)
        {
            Owner = owner
        };
        return dialog.ShowDialog();
    }

    /// <summary>
    /// Goes through the stored delegate, so a caller-supplied dialog replaces the real one here as
    /// well.
    /// </summary>
    bool? IEditorDesktopSettingsControllerHost.ShowDesktopSettingsDialog()
        => _showDesktopSettingsDialog(this);

    void IEditorDesktopSettingsControllerHost.CloseMoreSurface()
    {
        CommandBarControl.CloseMoreSurface();
    }

    /// <summary>
    /// Clears compare mode in both the view model and the command bar, turns off precision mode and
    /// its transient state, and closes popups. It sets the flags directly rather than calling
    /// SetCompareMode, so no status is posted and no viewport refresh is scheduled.
    /// </summary>
    void IEditorDesktopSettingsControllerHost.PrepareForCapturePreviewCheckpointActivation()
    {
        _viewModel.Workspace.IsCompareMode = false;
        CommandBarControl.SetCompareMode(false);
        ShellStateController.RefreshCompareState();
        _viewModel.Precision.IsEnabled = false;
        _precisionInspectorController.ClearTransientState();
        CommandBarControl.CloseTransientSurfaces();
    }

    void IEditorDesktopSettingsControllerHost.ApplyWorkflowStatus(WorkflowStatus status)
        => ApplyWorkflowStatus(status);

    /// <summary>
    /// Launch-argument opens go straight to the still workflow controller, without the interaction
    /// gate and surface reset used by OpenStillImageFromDialog.
    /// </summary>
    void IEditorLaunchWorkflowControllerHost.OpenStillImageFromPath(string path)
        => StillImageWorkflowController.OpenStillImage(path);

    /// <summary>
    /// Seeds the picker with the box's current text. A null or blank result, such as a cancel,
    /// leaves the box untouched; otherwise assigning Text raises the box's TextChanged, the same
    /// path as typing a color, and a status names the dialog.
    /// </summary>
    private void TryApplyPickedColor(TextBox targetTextBox, string dialogTitle)
    {
        var selectedHex = _showColorPicker(this, targetTextBox.Text);
        if (string.IsNullOrWhiteSpace(selectedHex))
        {
            return;
        }

        targetTextBox.Text = selectedHex;
        ApplyWorkflowStatus(new WorkflowStatus("Markup", $"{dialogTitle} applied."));
    }

    /// <summary>
    /// Shows a WinForms color dialog and returns the chosen color as a hex string, or null when the
    /// dialog is not confirmed. If the initial text does not parse as hex, the dialog opens with
    /// its default color.
    /// </summary>
    private string? ShowColorPickerCore(Window? owner, string initialHex)
    {
        using var colorDialog = new WinFormsColorDialog
        {
            AnyColor = true,
            AllowFullOpen = true,
            FullOpen = true,
            SolidColorOnly = false
        };

        if (_customAnnotationStyleService.TryParseHexColor(initialHex, out var currentColor))
        {
            colorDialog.Color = System.Drawing.Color.FromArgb(currentColor.A, currentColor.R, currentColor.G, currentColor.B);
        }

        // The owner handle is used only once the WPF window is loaded. Otherwise the dialog is
        // shown without an owner.
        var dialogResult = owner is { IsLoaded: true }
            ? colorDialog.ShowDialog(new Win32WindowHandle(owner))
            : colorDialog.ShowDialog();
        if (dialogResult != WinFormsDialogResult.OK)
        {
            return null;
        }

        // Converts the WinForms color back to a WPF color component by component, and the custom
        // style service formats it in the same hex form that TryParseHexColor reads.
        var selectedColor = WpfColor.FromArgb(colorDialog.Color.A, colorDialog.Color.R, colorDialog.Color.G, colorDialog.Color.B);
        return _customAnnotationStyleService.FormatHexColor(selectedColor);
    }

    /// <summary>
    /// Gated by the interaction lock. The surface selection state is reset after the open call
    /// whether the user picked a file or cancelled.
    /// </summary>
    private void OpenStillImageFromDialog()
    {
        if (!TryBeginEditorInteraction())
        {
            return;
        }

        StillImageWorkflowController.OpenStillImage();
        SurfaceSelectionController.ResetAfterStillStateChange();
    }

    private void OpenStillProjectFromDialog()
    {
        if (!TryBeginEditorInteraction())
        {
            return;
        }

        StillProjectController.OpenStillProject();
        SurfaceSelectionController.ResetAfterStillStateChange();
    }

    /// <summary>
    /// Closes the More surface before the auth action, so the menu it was launched from does not
    /// stay open during sign-in or logout.
    /// </summary>
    private async Task ExecuteAuthActionAsync()
    {
        CommandBarControl.CloseMoreSurface();
        await LaunchWorkflowController.ExecuteAuthActionAsync();
    }

    /// <summary>
    /// Save is offered only while a capture exists and the editor is not locked.
    /// </summary>
    private void SaveCaptureCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = _viewModel.Workspace.HasCapture && !IsEditorInteractionLocked();
        e.Handled = true;
    }

    /// <summary>
    /// While a text box or password box has focus, this returns without setting CanExecute or
    /// Handled, so the window does not claim the copy gesture. Otherwise copy is available for
    /// selected annotations, an active surface selection, or a copyable capture.
    /// </summary>
    private void CopyCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        if (IsTextEntryFocused())
        {
            return;
        }

        e.CanExecute = !IsEditorInteractionLocked()
            && (_annotationController.CanCopySelectedAnnotations()
                || SurfaceSelectionController.HasActiveSelection
                || _stillImageWorkflowController.CanCopyCurrentCapture());
        e.Handled = true;
    }

    private void CopyAllCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        if (IsTextEntryFocused())
        {
            return;
        }

        e.CanExecute = !IsEditorInteractionLocked()
            && _stillImageWorkflowController.CanCopyCurrentCapture();
        e.Handled = true;
    }

    private void CopySelectionCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        if (IsTextEntryFocused())
        {
            return;
        }

        e.CanExecute = !IsEditorInteractionLocked()
            && _stillImageWorkflowController.CanCopyCurrentSelection(GetActiveSurfaceSelection());
        e.Handled = true;
    }

    private void PasteCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        if (IsTextEntryFocused())
        {
            return;
        }

        e.CanExecute = !IsEditorInteractionLocked()
            && _annotationController.CanPasteCopiedAnnotations();
        e.Handled = true;
    }

    private async void SaveCaptureCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        await SaveCurrentCaptureAsync(false);
        e.Handled = true;
    }

    /// <summary>
    /// Copy priority: an active image-area selection first, then selected annotations, then any
    /// other active surface selection, and finally the whole current capture.
    /// </summary>
    private void CopyCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (IsTextEntryFocused())
        {
            return;
        }

        if (SurfaceSelectionController.IsImageAreaSelectionActive && SurfaceSelectionController.HasActiveSelection)
        {
            _stillImageWorkflowController.CopyCurrentSelectionToClipboard(GetActiveSurfaceSelection());
        }
        else if (_annotationController.CanCopySelectedAnnotations())
        {
            _annotationController.CopySelectedAnnotations();
        }
        else if (SurfaceSelectionController.HasActiveSelection)
        {
            _stillImageWorkflowController.CopyCurrentSelectionToClipboard(GetActiveSurfaceSelection());
        }
        else
        {
            _stillImageWorkflowController.CopyCurrentCaptureToClipboard();
        }

        e.Handled = true;
    }

    private void CopyAllCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (IsTextEntryFocused())
        {
            return;
        }

        _stillImageWorkflowController.CopyCurrentCaptureToClipboard();
        e.Handled = true;
    }

    private void CopySelectionCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (IsTextEntryFocused())
        {
            return;
        }

        _stillImageWorkflowController.CopyCurrentSelectionToClipboard(GetActiveSurfaceSelection());
        e.Handled = true;
    }

    private void PasteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (IsTextEntryFocused())
        {
            return;
        }

        _annotationController.PasteCopiedAnnotations();
        e.Handled = true;
    }

    /// <summary>
    /// Gated by the interaction lock. An active motion session takes precedence, and its default
    /// export replaces the still save; alwaysPromptForTarget is passed to whichever path runs.
    /// </summary>
    private async Task SaveCurrentCaptureAsync(bool alwaysPromptForTarget)
    {
        if (!TryBeginEditorInteraction())
        {
            return;
        }

        if (_viewModel.Motion.HasActiveSession)
        {
            await MotionController.ExportDefaultMotionAsync(alwaysPromptForTarget);
            return;
        }

        StillImageWorkflowController.SaveCurrentCapture(alwaysPromptForTarget);
    }

    /// <summary>
    /// Undo covers both annotation history and derived still edits such as crop or repair results.
    /// Here only a plain TextBox blocks it, not every text entry control.
    /// </summary>
    private void UndoAnnotationCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = !IsEditorInteractionLocked()
            && (_viewModel.Annotation.CanUndoAnnotations || StillImageWorkflowController.CanUndoDerivedStillEdit)
            && !(Keyboard.FocusedElement is TextBox);
        e.Handled = true;
    }

    /// <summary>
    /// Annotation undo wins when both are possible. A derived still undo resets the surface
    /// selection only when it reports success, and requery makes the command bar re-check its
    /// buttons after the history changes.
    /// </summary>
    private void UndoAnnotationCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (_viewModel.Annotation.CanUndoAnnotations)
        {
            AnnotationController.UndoLastAnnotation();
        }
        else if (StillImageWorkflowController.UndoLastDerivedStillEdit())
        {
            SurfaceSelectionController.ResetAfterStillStateChange();
        }

        CommandManager.InvalidateRequerySuggested();
        e.Handled = true;
    }

    private void RedoAnnotationCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = !IsEditorInteractionLocked()
            && (_viewModel.Annotation.CanRedoAnnotations || StillImageWorkflowController.CanRedoDerivedStillEdit)
            && !(Keyboard.FocusedElement is TextBox);
        e.Handled = true;
    }

    /// <summary>
    /// Mirrors undo: annotation redo first, then derived still redo with a surface reset on
    /// success.
    /// </summary>
    private void RedoAnnotationCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (_viewModel.Annotation.CanRedoAnnotations)
        {
            AnnotationController.RedoLastAnnotation();
        }
        else if (StillImageWorkflowController.RedoLastDerivedStillEdit())
        {
            SurfaceSelectionController.ResetAfterStillStateChange();
        }

        CommandManager.InvalidateRequerySuggested();
        e.Handled = true;
    }

    private void DeleteSelectedAnnotationCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = !IsEditorInteractionLocked()
            && _viewModel.CanDeleteSelectedAnnotation
            && !(Keyboard.FocusedElement is TextBox);
        e.Handled = true;
    }

    private void DuplicateSelectedAnnotationCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = !IsEditorInteractionLocked()
            && _viewModel.CanDuplicateSelectedAnnotation
            && !(Keyboard.FocusedElement is TextBox);
        e.Handled = true;
    }

    private void BringSelectedAnnotationsForwardCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = !IsEditorInteractionLocked()
            && AnnotationController.CanBringSelectedAnnotationsForward()
            && !(Keyboard.FocusedElement is TextBox);
        e.Handled = true;
    }

    private void SendSelectedAnnotationsBackwardCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = !IsEditorInteractionLocked()
            && AnnotationController.CanSendSelectedAnnotationsBackward()
            && !(Keyboard.FocusedElement is TextBox);
        e.Handled = true;
    }

    private void CopySelectedAnnotationStyleCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = !IsEditorInteractionLocked()
            && AnnotationController.CanCopySelectedAnnotationStyle()
            && !(Keyboard.FocusedElement is TextBox);
        e.Handled = true;
    }

    private void ApplyCopiedAnnotationStyleCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = !IsEditorInteractionLocked()
            && AnnotationController.CanApplyCopiedAnnotationStyle()
            && !(Keyboard.FocusedElement is TextBox);
        e.Handled = true;
    }

    private void ApplySelectedAnnotationStyleCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = !IsEditorInteractionLocked()
            && AnnotationController.CanApplySelectedAnnotationStyle(e.Parameter as AnnotationStyle)
            && !(Keyboard.FocusedElement is TextBox);
        e.Handled = true;
    }

    /// <summary>
    /// The parameter must be a string that names an arrange operation. Anything else disables the
    /// command and marks the event handled, even when the editor is unlocked.
    /// </summary>
    private void ArrangeSelectedAnnotationsCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        if (!TryResolveArrangeOperation(e.Parameter, out var operation))
        {
            e.CanExecute = false;
            e.Handled = true;
            return;
        }

        e.CanExecute = !IsEditorInteractionLocked()
            && AnnotationController.CanArrangeSelectedAnnotations(operation)
            && !(Keyboard.FocusedElement is TextBox);
        e.Handled = true;
    }

    private void SelectAllAnnotationsCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = !IsEditorInteractionLocked()
            && _viewModel.Annotation.HasAnnotations
            && !(Keyboard.FocusedElement is TextBox);
        e.Handled = true;
    }

    private void DuplicateSelectedAnnotationCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        AnnotationController.DuplicateSelectedAnnotation();
        e.Handled = true;
    }

    private void BringSelectedAnnotationsForwardCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        AnnotationController.BringSelectedAnnotationsForward();
        e.Handled = true;
    }

    private void SendSelectedAnnotationsBackwardCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        AnnotationController.SendSelectedAnnotationsBackward();
        e.Handled = true;
    }

    private void CopySelectedAnnotationStyleCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        AnnotationController.CopySelectedAnnotationStyle();
        e.Handled = true;
    }

    private void ApplyCopiedAnnotationStyleCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        AnnotationController.ApplyCopiedAnnotationStyle();
        e.Handled = true;
    }

    private void ApplySelectedAnnotationStyleCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        AnnotationController.ApplySelectedAnnotationStyle(e.Parameter as AnnotationStyle);
        e.Handled = true;
    }

    /// <summary>
    /// An unparsable parameter does nothing but still marks the event handled.
    /// </summary>
    private void ArrangeSelectedAnnotationsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (TryResolveArrangeOperation(e.Parameter, out var operation))
        {
            AnnotationController.ArrangeSelectedAnnotations(operation);
        }

        e.Handled = true;
    }

    private void SelectAllAnnotationsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        AnnotationController.SelectAllAnnotations();
        e.Handled = true;
    }

    private void DeleteSelectedAnnotationCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        AnnotationController.DeleteSelectedAnnotation();
        e.Handled = true;
    }

    /// <summary>
    /// Parses case-sensitively because ignoreCase is false, so a lowercase version of a member name
    /// is rejected. Enum.TryParse also accepts numeric strings, so a digit string that maps to a
    /// member value resolves as well.
    /// </summary>
    private static bool TryResolveArrangeOperation(object? parameter, out EditorSelectionArrangeOperation operation)
    {
        if (parameter is string operationName
            && Enum.TryParse(operationName, ignoreCase: false, out operation))
        {
            return true;
        }

        operation = default;
        return false;
    }

    /// <summary>
    /// Closes the preset popup before the export starts. The motion controller is asked to reopen
    /// the picker once the export ends.
    /// </summary>
    private async Task ExecuteMotionExportPresetAsync(MotionExportPreset preset)
    {
        CommandBarControl.SetMotionExportPopupOpen(false);
        await MotionController.ExportMotionAsync(preset, openPickerAfterExport: true);
    }

    private async void SetMotionTrimStartButton_Click(object sender, RoutedEventArgs e)
        => await MotionController.SetTrimStartAsync();

    private async void SetMotionTrimEndButton_Click(object sender, RoutedEventArgs e)
        => await MotionController.SetTrimEndAsync();

    private async void ResetMotionTrimButton_Click(object sender, RoutedEventArgs e)
        => await MotionController.ResetTrimAsync();

    /// <summary>
    /// Ignored when the sender has no marker context or no motion session is active. Playback stops
    /// before the jump so a timer tick cannot move the frame afterwards.
    /// </summary>
    private async void MotionTimelineMarkerButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: MotionTimelineMarker marker }
            || ActiveMotionSession is null)
        {
            return;
        }

        MotionController.StopPlayback();
        await MotionController.RequestMotionFrameAsync(marker.StartFrameIndex).ConfigureAwait(true);
        // Marker indices are zero-based and the message is one-based: a marker from index 0 to 4
        // reads "frame 1 to 5".
        ApplyWorkflowStatus(new WorkflowStatus(
            "Review",
            $"Jumped to annotated motion range covering frame {marker.StartFrameIndex + 1} to {marker.EndFrameIndex + 1}."));
    }

    /// <summary>
    /// Does nothing unless an export is running, so the button cannot post a canceling status while
    /// idle.
    /// </summary>
    private void CancelMotionExportButton_Click(object sender, RoutedEventArgs e)
    {
        if (!MotionController.IsMotionExportInProgress)
        {
            return;
        }

        MotionController.CancelActiveExport();
        ApplyWorkflowStatus(new WorkflowStatus("Pending", "Canceling the active motion export."));
    }

    /// <summary>
    /// Acts as a three-way toggle: ignored while OCR runs, shows or hides the review pane when a
    /// result exists, and otherwise starts an extraction.
    /// </summary>
    private async Task ExecuteExtractTextCommandAsync()
    {
        if (_viewModel.Ocr.IsInProgress)
        {
            return;
        }

        if (_viewModel.Ocr.HasResult)
        {
            ToggleOcrReviewVisibility();
            return;
        }

        await ExtractTextAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// A crop that applies clears the tool and resynchronises the selection mode. A crop that does
    /// not apply leaves the tool active so the user can adjust it.
    /// </summary>
    private void ApplyCurrentCrop()
    {
        if (!TryBeginEditorInteraction())
        {
            return;
        }

        if (!SurfaceSelectionController.ApplyCurrentCrop())
        {
            return;
        }

        AnnotationController.ClearSelectedTool(reportStatus: false);
        SurfaceSelectionController.SynchronizeWithSelectedTool();
        CommandManager.InvalidateRequerySuggested();
    }

    private void CancelCurrentCrop()
    {
        SurfaceSelectionController.CancelCurrentCrop();
        AnnotationController.ClearSelectedTool(reportStatus: false);
        SurfaceSelectionController.SynchronizeWithSelectedTool();
    }

    /// <summary>
    /// Unlike crop, a successful repair keeps the repair tool selected, so further repairs can
    /// follow without reselecting it.
    /// </summary>
    private void ApplyCurrentRepair()
    {
        if (!TryBeginEditorInteraction())
        {
            return;
        }

        if (!SurfaceSelectionController.ApplyCurrentRepair())
        {
            return;
        }

        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Cancel is not gated by the interaction lock and always returns to no tool.
    /// </summary>
    private void CancelCurrentRepair()
    {
        SurfaceSelectionController.CancelCurrentRepair();
        AnnotationController.ClearSelectedTool(reportStatus: false);
        SurfaceSelectionController.SynchronizeWithSelectedTool();
    }

    private void BeginRepairSourceSelection()
    {
        if (!TryBeginEditorInteraction())
        {
            return;
        }

        SurfaceSelectionController.BeginRepairSourceSelection();
    }

    private void ClearRepairSourceSelection()
    {
        if (!TryBeginEditorInteraction())
        {
            return;
        }

        SurfaceSelectionController.ClearRepairSourceSelection();
    }

    private void UseRepairRectangleSelectionMode()
    {
        if (!TryBeginEditorInteraction())
        {
            return;
        }

        SurfaceSelectionController.UseRepairRectangleSelectionMode();
    }

    private void UseRepairBrushSelectionMode()
    {
        if (!TryBeginEditorInteraction())
        {
            return;
        }

        SurfaceSelectionController.UseRepairBrushSelectionMode();
    }

    /// <summary>
    /// Cancelling an image-area selection also clears the tool and resynchronises the selection
    /// mode, like crop and repair cancels.
    /// </summary>
    private void CancelCurrentImageAreaSelection()
    {
        SurfaceSelectionController.CancelCurrentImageAreaSelection();
        AnnotationController.ClearSelectedTool(reportStatus: false);
        SurfaceSelectionController.SynchronizeWithSelectedTool();
    }

    /// <summary>
    /// Skipped while text entry has focus, so the viewport copy request cannot overwrite a
    /// clipboard copy made from a text field.
    /// </summary>
    private void CopyCurrentImageAreaSelection()
    {
        if (IsTextEntryFocused())
        {
            return;
        }

        _stillImageWorkflowController.CopyCurrentSelectionToClipboard(GetActiveSurfaceSelection());
    }

    private void CopyExtractedTextButton_Click(object sender, RoutedEventArgs e)
        => CopyExtractedText();

    private void CloseOcrReviewButton_Click(object sender, RoutedEventArgs e)
        => SetOcrReviewVisible(false);

    private void CloseBlockedAccessOverlayButton_Click(object sender, RoutedEventArgs e)
        => Close();

    private void CopyOcrTextMenuItem_Click(object sender, RoutedEventArgs e)
        => CopyExtractedText();

    private void ZoomInMenuItem_Click(object sender, RoutedEventArgs e)
        => ViewportShell.ZoomIn();

    private void ZoomOutMenuItem_Click(object sender, RoutedEventArgs e)
        => ViewportShell.ZoomOut();

    private void FitToWindowMenuItem_Click(object sender, RoutedEventArgs e)
        => ViewportShell.FitToWindow();

    private void ActualSizeMenuItem_Click(object sender, RoutedEventArgs e)
        => ViewportShell.ShowActualSize();

    /// <summary>
    /// Follows the menu item's new checked state. SetCompareMode may still refuse to enable compare
    /// mode.
    /// </summary>
    private void CompareMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem)
        {
            SetCompareMode(menuItem.IsChecked);
        }
    }

    /// <summary>
    /// Ignored when there is no OCR result, so the pane cannot be opened empty from the menu.
    /// </summary>
    private void OcrPanelMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem || !_viewModel.Ocr.HasResult)
        {
            return;
        }

        SetOcrReviewVisible(menuItem.IsChecked);
    }

    private void CaptureGalleryMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem)
        {
            return;
        }

        SetCaptureGalleryVisible(menuItem.IsChecked);
    }

    private void PrecisionInspectorMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem)
        {
            return;
        }

        _precisionInspectorController.SetEnabled(menuItem.IsChecked);
    }

    private void CopyPrecisionSummaryButton_Click(object? sender, EventArgs e)
        => _precisionInspectorController.CopyFrozenMeasurementSummary();

    /// <summary>
    /// Handles keys in this order: skip events already handled; Escape cancels a running motion
    /// export even while locked; the lock stops everything else; Escape cancels text edit, draft or
    /// selection; arrow keys nudge selected annotations.
    /// </summary>
    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled)
        {
            return;
        }

        if (e.Key == Key.Escape && CancelActiveMotionExportFromKeyboard())
        {
            e.Handled = true;
            return;
        }

        if (IsEditorInteractionLocked())
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            // The text edit cancel is tried regardless of focus, since the annotation text editor
            // itself has focus during an edit. Draft and selection cancels are skipped while any
            // text entry is focused.
            if (AnnotationController.CancelPendingAnnotationTextEdit()
                || (!IsTextEntryFocused()
                    && (AnnotationController.CancelActiveDraftAnnotation()
                        || SurfaceSelectionController.CancelActiveSelection())))
            {
                e.Handled = true;
                return;
            }
        }

        // Nudging needs at least one selected annotation, no focused TextBox, focus on the window
        // or viewport, and an arrow key.
        if (_viewModel.Annotation.SelectedAnnotationCount == 0
            || Keyboard.FocusedElement is TextBox
            || !CanNudgeSelectedAnnotationsFromFocusedElement()
            || !TryResolveSelectionNudgeDelta(e, out var delta))
        {
            return;
        }

        AnnotationController.NudgeSelectedAnnotations(delta);
        e.Handled = true;
    }

    /// <summary>
    /// Returns true only when an export was actually running, which lets Escape fall through to
    /// other uses otherwise.
    /// </summary>
    private bool CancelActiveMotionExportFromKeyboard()
    {
        if (!MotionController.IsMotionExportInProgress)
        {
            return false;
        }

        MotionController.CancelActiveExport();
        ApplyWorkflowStatus(new WorkflowStatus("Pending", "Canceling the active motion export."));
        return true;
    }

    /// <summary>
    /// Allows nudging when nothing has focus, the window itself has focus, or focus is inside the
    /// viewport. Arrow keys in the command bar or gallery keep their normal navigation.
    /// </summary>
    private bool CanNudgeSelectedAnnotationsFromFocusedElement()
    {
        var focusedElement = Keyboard.FocusedElement;
        return focusedElement is null
            || ReferenceEquals(focusedElement, this)
            || ViewportShell.IsKeyboardFocusWithin;
    }

    /// <summary>
    /// Covers TextBoxBase, which includes TextBox and RichTextBox, and PasswordBox. Several command
    /// checks test only TextBox instead.
    /// </summary>
    private bool IsTextEntryFocused()
    {
        var focusedElement = Keyboard.FocusedElement;
        return focusedElement is System.Windows.Controls.Primitives.TextBoxBase
            || focusedElement is System.Windows.Controls.PasswordBox;
    }

    /// <summary>
    /// The rectangle comes from the surface selection controller and is passed unchanged to the
    /// copy methods.
    /// </summary>
    private Rect GetActiveSurfaceSelection()
    {
        return SurfaceSelectionController.ActiveSelection;
    }

    /// <summary>
    /// The step is 1, or 10 with Shift held: Shift+Left gives (-10, 0) and Down gives (0, 1). Up is
    /// negative because WPF y grows downward, and any other key yields the zero vector and returns
    /// false.
    /// </summary>
    private static bool TryResolveSelectionNudgeDelta(KeyEventArgs e, out WpfVector delta)
    {
        var step = (Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == System.Windows.Input.ModifierKeys.Shift
            ? 10d
            : 1d;

        delta = e.Key switch
        {
            Key.Left => new WpfVector(-step, 0),
            Key.Right => new WpfVector(step, 0),
            Key.Up => new WpfVector(0, -step),
            Key.Down => new WpfVector(0, step),
            _ => default
        };

        return delta != default;
    }

    /// <summary>
    /// While locked, drops are refused. Otherwise the drop cursor shows Copy only when the data
    /// resolves to an openable still image path.
    /// </summary>
    private void MainWindow_PreviewDragOver(object sender, DragEventArgs e)
    {
        if (IsEditorInteractionLocked())
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        e.Effects = _stillImageWorkflowController.TryResolveDroppedStillImagePath(e.Data, out _)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Uses the same interaction gate as the open commands. Unresolvable data or a blank path posts
    /// the supported-format message and refuses the drop, while a valid path opens without the
    /// surface reset used by the dialog path.
    /// </summary>
    private void MainWindow_PreviewDrop(object sender, DragEventArgs e)
    {
        if (!TryBeginEditorInteraction())
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        if (!_stillImageWorkflowController.TryResolveDroppedStillImagePath(e.Data, out var droppedFilePath) || string.IsNullOrWhiteSpace(droppedFilePath))
        {
            ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus(
                "Image open",
                "Only PNG, JPEG, BMP, and single-page TIFF still images can be opened here."));
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        _stillImageWorkflowController.OpenStillImage(droppedFilePath);
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    /// <summary>
    /// Async void button handlers hand straight off to the motion controller, and any exception
    /// goes to the dispatcher.
    /// </summary>
    private async void MotionPlayPauseButton_Click(object sender, RoutedEventArgs e)
        => await MotionController.TogglePlaybackAsync();

    /// <summary>
    /// Playback stops before stepping, so the next timer tick cannot override the manual frame
    /// change.
    /// </summary>
    private async void PreviousMotionFrameButton_Click(object sender, RoutedEventArgs e)
    {
        MotionController.StopPlayback();
        await MotionController.StepFrameAsync(-1);
    }

    private async void NextMotionFrameButton_Click(object sender, RoutedEventArgs e)
    {
        MotionController.StopPlayback();
        await MotionController.StepFrameAsync(1);
    }

    /// <summary>
    /// A null IsChecked, the indeterminate state, counts as not looping.
    /// </summary>
    private void LoopMotionPlaybackButton_Click(object sender, RoutedEventArgs e)
        => _viewModel.Motion.IsPlaybackLoopEnabled = LoopMotionPlaybackButton.IsChecked == true;

    private async void MotionScrubSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        => await MotionController.HandleScrubValueChangedAsync(e.NewValue);

    private void UndoAnnotationButton_Click(object sender, RoutedEventArgs e)
        => AnnotationController.UndoLastAnnotation();

    private void RedoAnnotationButton_Click(object sender, RoutedEventArgs e)
        => AnnotationController.RedoLastAnnotation();

    private void DeleteSelectedAnnotationButton_Click(object sender, RoutedEventArgs e)
        => AnnotationController.DeleteSelectedAnnotation();

    private void ApplyAnnotationTextButton_Click(object sender, RoutedEventArgs e)
        => AnnotationController.ApplyAnnotationTextEdit();

    private void CancelAnnotationTextButton_Click(object sender, RoutedEventArgs e)
        => AnnotationController.CancelPendingAnnotationTextEdit();

    /// <summary>
    /// Plain Enter applies the edit; Enter with any modifier is left to the text box. Escape is
    /// consumed only when a pending edit was actually cancelled.
    /// </summary>
    private void AnnotationTextEditorTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            AnnotationController.ApplyAnnotationTextEdit();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && AnnotationController.CancelPendingAnnotationTextEdit())
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// TextChanged is a routed event, so the source check limits preview updates to changes raised
    /// by this text box itself.
    /// </summary>
    private void AnnotationTextEditorTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (ReferenceEquals(e.OriginalSource, sender))
        {
            AnnotationController.UpdateAnnotationTextPreview();
        }
    }

    private void MotionAnnotationDurationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => AnnotationController.HandleMotionAnnotationDurationSelectionChanged();

    private void RedactionPixelBlockSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        => AnnotationController.HandleRedactionPixelBlockSizeChanged();

    private void MagnifyZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        => AnnotationController.HandleMagnifyZoomChanged(e.NewValue);

    private void AnnotationAppearanceStrokeColorTextBox_TextChanged(object sender, TextChangedEventArgs e)
        => AnnotationController.HandleAnnotationAppearanceStrokeColorChanged();

    private void AnnotationAppearanceStrokeColorPickerButton_Click(object sender, RoutedEventArgs e)
        => TryApplyPickedColor(CommandBarControl.AnnotationAppearanceStrokeColorTextBoxElement, "Choose annotation stroke color");

    private void AnnotationAppearanceStrokeThicknessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        => AnnotationController.HandleAnnotationAppearanceStrokeThicknessChanged();

    private void AnnotationAppearanceStrokeOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        => AnnotationController.HandleAnnotationAppearanceStrokeOpacityChanged();

    private void AnnotationAppearanceFillToggle_Changed(object sender, RoutedEventArgs e)
        => AnnotationController.HandleAnnotationAppearanceFillToggleChanged();

    private void AnnotationAppearanceFillColorTextBox_TextChanged(object sender, TextChangedEventArgs e)
        => AnnotationController.HandleAnnotationAppearanceFillColorChanged();

    private void AnnotationAppearanceFillColorPickerButton_Click(object sender, RoutedEventArgs e)
        => TryApplyPickedColor(CommandBarControl.AnnotationAppearanceFillColorTextBoxElement, "Choose annotation fill color");

    private void AnnotationAppearanceFillOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        => AnnotationController.HandleAnnotationAppearanceFillOpacityChanged();

    private void OpenAnnotationStyleButton_Checked(object sender, RoutedEventArgs e)
        => AnnotationController.HandleAnnotationStyleButtonChecked();

    private void AnnotationPropertiesPopup_Closed(object? sender, EventArgs e)
        => AnnotationController.HandleAnnotationPropertiesPopupClosed();

    private void AnnotationStyleFamilyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => AnnotationController.HandleAnnotationStyleFamilySelectionChanged();

    /// <summary>
    /// Selection changes that only remove items, such as a list being cleared or refilled, are
    /// ignored. Only a real new pick reaches the controller.
    /// </summary>
    private void AnnotationVariantComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count == 0)
        {
            return;
        }

        AnnotationController.HandleAnnotationVariantSelectionChanged();
    }

    private void AnnotationStylePresetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count == 0)
        {
            return;
        }

        AnnotationController.HandleAnnotationStylePresetSelectionChanged();
    }

    private void UseSelectedStyleAsFamilyDefaultButton_Click(object sender, RoutedEventArgs e)
        => AnnotationController.HandleUseSelectedStyleAsFamilyDefaultRequested();

    private void ApplySavedFamilyDefaultToSelectionButton_Click(object sender, RoutedEventArgs e)
        => AnnotationController.HandleApplySavedFamilyDefaultToSelectionRequested();

    private void CustomStyleStrokeColorTextBox_TextChanged(object sender, TextChangedEventArgs e)
        => AnnotationController.HandleCustomStyleStrokeColorChanged();

    private void CustomStyleStrokeColorPickerButton_Click(object sender, RoutedEventArgs e)
        => TryApplyPickedColor(CommandBarControl.CustomStyleStrokeColorTextBoxElement, "Choose custom preset stroke color");

    private void CustomStyleFillColorTextBox_TextChanged(object sender, TextChangedEventArgs e)
        => AnnotationController.HandleCustomStyleFillColorChanged();

    private void CustomStyleFillColorPickerButton_Click(object sender, RoutedEventArgs e)
        => TryApplyPickedColor(CommandBarControl.CustomStyleFillColorTextBoxElement, "Choose custom preset fill color");

    private void CustomStyleFillToggle_Changed(object sender, RoutedEventArgs e)
        => AnnotationController.HandleCustomStyleFillToggleChanged();

    /// <summary>
    /// Forwards to the guide workflow controller with the given owner.
    /// </summary>
    private void ExportGuide(Window owner)
        => _guideWorkflowController.ExportGuide(owner);

    /// <summary>
    /// Target of the default MP4 delegate built in the constructor. It resolves MotionController
    /// when called, so it throws if invoked before composition assigns the controller.
    /// </summary>
    private Task<MotionMp4ExportResult> ExportActiveMotionSessionAsMp4Async(
        MotionCaptureSession session,
        string mp4Path,
        int maxOutputPixels,
        IProgress<MotionExportProgress>? progress,
        CancellationToken cancellationToken)
        => MotionController.ExportActiveMotionSessionAsMp4Async(session, mp4Path, maxOutputPixels, progress, cancellationToken);

    private void ResetGuide()
        => _guideWorkflowController.ResetGuide();

    /// <summary>
    /// Runs OCR on the last capture stored in the session, which is not necessarily the one
    /// currently selected. Results, errors and the progress reset are applied only while this run's
    /// stamp is still current.
    /// </summary>
    private async Task ExtractTextAsync()
    {
        if (_viewModel.Ocr.IsInProgress)
        {
            return;
        }

        var snapshot = _captureSessionService.LastCapture;
        if (snapshot is null)
        {
            ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("OCR", "No capture is available yet."));
            return;
        }

        // Claims a new stamp. Example: this run takes stamp 3; if a new capture calls
        // ResetOcrState and the stamp becomes 4, the result returning later fails the 3 == 4 check
        // and is dropped.
        var operationVersion = ++_ocrOperationVersion;
        _viewModel.Ocr.IsInProgress = true;
        // The review pane is hidden while the extraction runs, so a previous result is not shown
        // as if it belonged to the new run.
        _viewModel.Ocr.IsReviewVisible = false;
        ApplyWorkflowStatus(new WorkflowStatus("Working", "Extracting text from the current capture."));

        try
        {
            // Awaited without ConfigureAwait(false), so the continuation returns to the UI thread
            // before touching the view model.
            var result = await _extractTextAsync(snapshot.Image);
            if (operationVersion != _ocrOperationVersion)
            {
                return;
            }

            ShellStateController.ApplySuccessfulOcrResult(result);
            // An empty extraction still counts as success. The status text depends on whether any
            // copyable text came back.
            ApplyWorkflowStatus(_viewModel.Ocr.CanCopyExtractedText
                ? new WorkflowStatus("Review", "Text extracted from the current capture.")
                : new WorkflowStatus("Ready", "OCR did not detect any text in the current capture."));
        }
        catch (Exception exception)
        {
            if (operationVersion != _ocrOperationVersion)
            {
                return;
            }

            RunLog.Error(nameof(MainWindow), "Local OCR extraction failed.", exception);
            ShellStateController.ApplyFailedOcrResult();
            ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("OCR", exception.Message));
        }
        finally
        {
            // A superseded run leaves the progress flag alone, so it cannot clear the flag of a
            // newer run still in progress.
            if (operationVersion == _ocrOperationVersion)
            {
                _viewModel.Ocr.IsInProgress = false;
            }
        }
    }

    /// <summary>
    /// Requires both the copy flag and non-blank text. A clipboard failure is shown as a status
    /// instead of being thrown.
    /// </summary>
    private void CopyExtractedText()
    {
        if (!_viewModel.Ocr.CanCopyExtractedText || string.IsNullOrWhiteSpace(_viewModel.Ocr.ExtractedText))
        {
            ApplyWorkflowStatus(new WorkflowStatus("Ready", "There is no extracted text to copy yet."));
            return;
        }

        try
        {
            _clipboardService.CopyText(_viewModel.Ocr.ExtractedText);
            ApplyWorkflowStatus(new WorkflowStatus("Copied", "Extracted text copied to the clipboard."));
        }
        catch (Exception exception)
        {
            ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Copy text", exception.Message));
        }
    }

    /// <summary>
    /// A warm-start window that is not visible is left alone, since it is already out of sight.
    /// Otherwise the window hides once and records that it did, which arms
    /// RestoreFromCaptureBridge.
    /// </summary>
    private void HideForCaptureBridge()
    {
        if (_isWarmStartPrepared && !IsVisible)
        {
            return;
        }

        if (_isHiddenForCapture)
        {
            return;
        }

        _isHiddenForCapture = true;
        Hide();
    }

    /// <summary>
    /// Only undoes a hide made by HideForCaptureBridge. The warm-start reveal runs before Show so
    /// the window reappears opaque and in the taskbar, and the state is set to Normal in case it
    /// was minimised.
    /// </summary>
    private void RestoreFromCaptureBridge()
    {
        if (!_isHiddenForCapture)
        {
            return;
        }

        _isHiddenForCapture = false;
        RevealWarmStartWindowIfNeeded();
        Show();
        WindowState = WindowState.Normal;
    }

    /// <summary>
    /// Shows, un-minimises and activates the window. The Topmost true-then-false toggle brings it
    /// in front of other windows without leaving it topmost, and it is skipped when the window is
    /// already topmost.
    /// </summary>
    private void ActivateEditorWindow()
    {
        RevealWarmStartWindowIfNeeded();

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

        _ = Activate();
        _ = Focus();
    }

    /// <summary>
    /// One-shot. Makes the window transparent, inactive on show and hidden from the taskbar, so it
    /// can be shown in the background before the user needs it.
    /// </summary>
    public void PrepareWarmStartLaunch()
    {
        if (_isWarmStartPrepared)
        {
            return;
        }

        _isWarmStartPrepared = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        Opacity = 0;
    }

    /// <summary>
    /// Hides the prepared window but keeps the warm-start flag set. The next visible activation
    /// then restores opacity, activation and taskbar presence.
    /// </summary>
    public void FinalizeWarmStartLaunch()
    {
        if (!_isWarmStartPrepared)
        {
            return;
        }

        Hide();
        RunLog.Info(nameof(MainWindow), "Editor warm-start preparation completed in the background.");
    }

    /// <summary>
    /// Launch workflow host members forward to the private window methods, so the controller drives
    /// hiding, showing, closing, handoff loading and status without holding the window type.
    /// </summary>
    void IEditorLaunchWorkflowControllerHost.RestoreFromCaptureBridge()
        => RestoreFromCaptureBridge();

    void IEditorLaunchWorkflowControllerHost.ActivateEditorWindow()
        => ActivateEditorWindow();

    void IEditorLaunchWorkflowControllerHost.HideForCaptureBridge()
        => HideForCaptureBridge();

    void IEditorLaunchWorkflowControllerHost.RequestClose()
        => Close();

    void IEditorLaunchWorkflowControllerHost.HandleIncomingCapture(CaptureHandoffDescriptor descriptor)
        => HandleIncomingCapture(descriptor);

    Task IEditorLaunchWorkflowControllerHost.HandleIncomingMotionSessionAsync(MotionCaptureHandoffDescriptor descriptor)
        => HandleIncomingMotionSessionAsync(descriptor);

    void IEditorLaunchWorkflowControllerHost.ApplyWorkflowStatus(WorkflowStatus status)
        => ApplyWorkflowStatus(status);

    void IEditorLaunchWorkflowControllerHost.ApplyInteractionLockUi(bool isBlocked, bool showOverlay)
        => ApplyInteractionLockUi(isBlocked, showOverlay);

    void IEditorLaunchWorkflowControllerHost.SchedulePersistedStillSessionRestore()
        => SchedulePersistedStillSessionRestore();

    /// <summary>
    /// Status, sign-in and logout requests go straight to the capture host client, without any UI
    /// state change here.
    /// </summary>
    Task IEditorLaunchWorkflowControllerHost.RequestHotkeyStatusAsync()
        => _captureHostClient.RequestHotkeyStatusAsync();

    Task IEditorLaunchWorkflowControllerHost.RequestAuthStatusAsync()
        => _captureHostClient.RequestAuthStatusAsync();

    Task IEditorLaunchWorkflowControllerHost.RequestLicenseStatusAsync()
        => _captureHostClient.RequestLicenseStatusAsync();

    Task IEditorLaunchWorkflowControllerHost.RequestAccessStatusAsync()
        => _captureHostClient.RequestAccessStatusAsync();

    Task IEditorLaunchWorkflowControllerHost.StartSignInAsync()
        => _captureHostClient.StartSignInAsync();

    Task IEditorLaunchWorkflowControllerHost.LogoutAsync()
        => _captureHostClient.LogoutAsync();

    /// <summary>
    /// Still workflow host: motion members go through MotionController, and dialogs go through the
    /// substitutable delegates with this window as owner.
    /// </summary>
    bool IEditorStillImageWorkflowControllerHost.HasActiveMotionSession
        => ActiveMotionSession is not null;

    void IEditorStillImageWorkflowControllerHost.ReleaseActiveMotionSession(bool deleteFiles)
        => MotionController.ReleaseActiveSession(deleteFiles);

    void IEditorStillImageWorkflowControllerHost.UpdateMotionReviewState()
        => MotionController.UpdateReviewState();

    void IEditorStillImageWorkflowControllerHost.RefreshCaptureHistoryStrip()
        => RefreshCaptureHistoryStrip();

    void IEditorStillImageWorkflowControllerHost.ActivateEditorWindow()
        => ActivateEditorWindow();

    void IEditorStillImageWorkflowControllerHost.ApplyWorkflowStatus(WorkflowStatus status)
        => ApplyWorkflowStatus(status);

    void IEditorStillImageWorkflowControllerHost.ClearMotionSessionHistory()
        => ClearMotionSessionHistory();

    WpfBitmapSource IEditorStillImageWorkflowControllerHost.CreateExportImage(CaptureSnapshot snapshot)
        => CreateExportImage(snapshot);

    /// <summary>
    /// Rejects a null dialog before calling the delegate, so a substituted delegate never receives
    /// null.
    /// </summary>
    bool? IEditorStillImageWorkflowControllerHost.ShowSaveFileDialog(SaveFileDialog dialog)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        return _showSaveFileDialog(dialog, this);
    }

    bool? IEditorStillImageWorkflowControllerHost.ShowOpenFileDialog(OpenFileDialog dialog)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        return _showOpenFileDialog(dialog, this);
    }

    WpfMessageBoxResult IEditorStillImageWorkflowControllerHost.ShowMessageBox(
        string message,
        string title,
        WpfMessageBoxButton buttons,
        WpfMessageBoxImage icon)
        => _showMessageBox(this, message, title, buttons, icon);

    string IEditorStillImageWorkflowControllerHost.GetInitialSaveDirectory()
        => GetInitialSaveDirectory();

    string IEditorStillImageWorkflowControllerHost.GetInitialWorkspaceDirectory()
        => GetInitialWorkspaceDirectory();

    /// <summary>
    /// The downloads folder comes from the capture file service, not from the pictures-folder
    /// fallback used for other saves.
    /// </summary>
    string IEditorStillImageWorkflowControllerHost.GetDownloadsDirectory()
        => _captureFileService.GetDownloadsDirectory();

    void IEditorStillImageWorkflowControllerHost.ScheduleDeferredStillStructureMetadataEnrichment(CaptureSnapshot snapshot)
        => ScheduleDeferredStillStructureMetadataEnrichment(snapshot);

    bool IEditorStillProjectControllerHost.HasActiveMotionSession
        => ActiveMotionSession is not null;

    void IEditorStillProjectControllerHost.ReleaseActiveMotionSession(bool deleteFiles)
        => MotionController.ReleaseActiveSession(deleteFiles);

    void IEditorStillProjectControllerHost.RefreshCaptureHistoryStrip()
        => RefreshCaptureHistoryStrip();

    void IEditorStillProjectControllerHost.ClearMotionSessionHistory()
        => ClearMotionSessionHistory();

    void IEditorStillProjectControllerHost.ApplyWorkflowStatus(WorkflowStatus status)
        => ApplyWorkflowStatus(status);

    bool? IEditorStillProjectControllerHost.ShowSaveFileDialog(SaveFileDialog dialog)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        return _showSaveFileDialog(dialog, this);
    }

    bool? IEditorStillProjectControllerHost.ShowOpenFileDialog(OpenFileDialog dialog)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        return _showOpenFileDialog(dialog, this);
    }

    void IEditorStillProjectControllerHost.ScheduleDeferredStillStructureMetadataEnrichment(CaptureSnapshot snapshot)
        => ScheduleDeferredStillStructureMetadataEnrichment(snapshot);

    /// <summary>
    /// Guide and ticket-pack hosts accept an optional owner. A null owner falls back to this window
    /// for the save dialog.
    /// </summary>
    Window? IEditorGuideWorkflowControllerHost.OwnerWindow
        => this;

    bool? IEditorGuideWorkflowControllerHost.ShowSaveFileDialog(SaveFileDialog dialog, Window? owner)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        return _showSaveFileDialog(dialog, owner ?? this);
    }

    string IEditorGuideWorkflowControllerHost.GetInitialSaveDirectory()
        => GetInitialSaveDirectory();

    IReadOnlyList<GuideExportStep> IEditorGuideWorkflowControllerHost.BuildGuideExportSteps()
        => ShellStateController.BuildGuideExportSteps(CreateExportImage);

    void IEditorGuideWorkflowControllerHost.ResetPersistedStillCaptureSession()
        => ResetPersistedStillCaptureSession();

    void IEditorGuideWorkflowControllerHost.RefreshCaptureHistoryStrip()
        => RefreshCaptureHistoryStrip();

    void IEditorGuideWorkflowControllerHost.ApplyWorkflowStatus(WorkflowStatus status)
        => ApplyWorkflowStatus(status);

    Window? IEditorTicketPackWorkflowControllerHost.OwnerWindow
        => this;

    bool? IEditorTicketPackWorkflowControllerHost.ShowSaveFileDialog(SaveFileDialog dialog, Window? owner)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        return _showSaveFileDialog(dialog, owner ?? this);
    }

    /// <summary>
    /// The folder dialog is shown directly and does not pass through a substitutable delegate.
    /// </summary>
    bool? IEditorTicketPackWorkflowControllerHost.ShowOpenFolderDialog(OpenFolderDialog dialog, Window? owner)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        return dialog.ShowDialog(owner ?? this);
    }

    string IEditorTicketPackWorkflowControllerHost.GetInitialSaveDirectory()
        => GetInitialSaveDirectory();

    WpfBitmapSource IEditorTicketPackWorkflowControllerHost.CreateExportImage(CaptureSnapshot snapshot)
        => CreateExportImage(snapshot);

    IReadOnlyList<GuideExportStep> IEditorTicketPackWorkflowControllerHost.BuildGuideExportSteps()
        => ShellStateController.BuildGuideExportSteps(CreateExportImage);

    void IEditorTicketPackWorkflowControllerHost.ApplyWorkflowStatus(WorkflowStatus status)
        => ApplyWorkflowStatus(status);

    /// <summary>
    /// Hotkey host members forward to the command bar's hotkey editor and to the capture host's
    /// reload request.
    /// </summary>
    void IEditorHotkeyControllerHost.CloseMoreSurface()
        => CommandBarControl.CloseMoreSurface();

    void IEditorHotkeyControllerHost.OpenHotkeyEditor()
        => CommandBarControl.OpenHotkeyEditor();

    void IEditorHotkeyControllerHost.CloseHotkeyEditor()
        => CommandBarControl.CloseHotkeyEditor();

    void IEditorHotkeyControllerHost.FocusHotkeyRecorder()
        => CommandBarControl.FocusHotkeyRecorder();

    void IEditorHotkeyControllerHost.ApplyWorkflowStatus(WorkflowStatus status)
        => ApplyWorkflowStatus(status);

    Task IEditorHotkeyControllerHost.ReloadHotkeyAsync()
        => _captureHostClient.ReloadHotkeyAsync();

    /// <summary>
    /// One-shot: clears the warm-start flag and restores the normal window properties, so a later
    /// hide for capture is no longer treated as a warm-start case.
    /// </summary>
    private void RevealWarmStartWindowIfNeeded()
    {
        if (!_isWarmStartPrepared)
        {
            return;
        }

        _isWarmStartPrepared = false;
        ShowActivated = true;
        ShowInTaskbar = true;
        Opacity = 1;
        RunLog.Info(nameof(MainWindow), "Editor warm-start preparation was reused for a visible activation.");
    }

    /// <summary>
    /// Loads the persisted placement and resolves it against the window's minimum size. A failure
    /// is only logged, leaving the XAML-defined size and position.
    /// </summary>
    private void ApplyInitialWindowPlacement()
    {
        try
        {
            var persistedPlacement = _editorWindowPlacementService.Load(_editorWindowPlacementDirectoryOverride);
            var resolvedPlacement = _editorWindowPlacementService.ResolveStartupPlacement(
                persistedPlacement,
                MinWidth,
                MinHeight);

            Left = resolvedPlacement.Left;
            Top = resolvedPlacement.Top;
            Width = resolvedPlacement.Width;
            Height = resolvedPlacement.Height;

            // Normal bounds are assigned before maximising, so restoring from maximised returns to
            // the persisted size and position.
            if (resolvedPlacement.StartMaximized)
            {
                WindowState = WindowState.Maximized;
            }
        }
        catch (Exception exception)
        {
            RunLog.Error(nameof(MainWindow), "Applying persisted editor window placement failed.", exception);
        }
    }

    /// <summary>
    /// Captures the current placement and saves it, and logs any failure so that closing the window
    /// is never interrupted.
    /// </summary>
    private void PersistWindowPlacement()
    {
        try
        {
            var placement = _editorWindowPlacementService.Capture(this);
            _editorWindowPlacementService.Save(placement, _editorWindowPlacementDirectoryOverride);
        }
        catch (Exception exception)
        {
            RunLog.Error(nameof(MainWindow), "Persisting editor window placement failed.", exception);
        }
    }

    /// <summary>
    /// Loads a still capture handed over by the capture host, makes it current and persisted, and
    /// resets annotations, OCR, selection, guide and compare state around it. On any failure the
    /// window is still restored and activated, so the editor is not left hidden after a capture.
    /// </summary>
    private void HandleIncomingCapture(CaptureHandoffDescriptor descriptor)
    {
        try
        {
            // An active motion session is archived in the history before release, and its files
            // are kept so that the history entry can reopen it.
            if (ActiveMotionSession is not null)
            {
                TrackActiveMotionSessionInHistory();
            }

            MotionController.ReleaseActiveSession(deleteFiles: false);
            MotionController.UpdateReviewState();
            AnnotationController.UpdateAnnotationInputCursor();

            // Loading can throw. At that point the motion session has already been released, and
            // the catch only restores the window and reports.
            var snapshot = _captureHandoffService.LoadSnapshot(descriptor);

            // The snapshot is stored in the session before it is persisted, and the strip refresh
            // reads that updated history.
            _captureSessionService.Store(snapshot);
            PersistStillCaptureSession(snapshot);
            RefreshCaptureHistoryStrip();
            _motionMarkupSessionService.Clear();
            _annotationSessionService.ReplaceAll([]);
            AnnotationController.ClearSelection();
            _viewModel.Annotation.DraftAnnotation = null;
            ResetOcrState();
            ShellStateController.ApplyStillCaptureWorkflowState(_captureWorkflowStateService.CreateForStillCapture(snapshot));
            SurfaceSelectionController.ResetAfterStillStateChange();
            ShellStateController.RefreshGuideState();
            ShellStateController.RefreshCompareState();
            _desktopSettingsController.RefreshCapturePreviewCheckpointForCurrentState();
            // The handoff file is deleted only after the snapshot is loaded, stored and persisted.
            _captureHandoffService.TryDeleteHandoffFile(descriptor);
            // A new capture marks the still session dirty, so removing it later asks for
            // confirmation.
            ShellStateController.SetStillSessionDirty(isDirty: true);
            ScheduleDeferredStillStructureMetadataEnrichment(snapshot);

            // Restore runs first to undo any capture-time hide, then activation brings the window
            // forward.
            RestoreFromCaptureBridge();
            ActivateEditorWindow();
            AnnotationController.RefreshState();

            ApplyWorkflowStatus(CreateCaptureSuccessStatus(snapshot));
        }
        catch (Exception exception)
        {
            RestoreFromCaptureBridge();
            ActivateEditorWindow();
            RunLog.Error(nameof(MainWindow), $"Loading capture handoff '{descriptor.ImagePath}' failed.", exception);
            ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Capture handoff", exception.Message));
        }
    }

    /// <summary>
    /// Loads a motion session handed over by the capture host and makes it the active review,
    /// archiving any previous session first. On failure the window is restored and the handoff
    /// files are deleted.
    /// </summary>
    private async Task HandleIncomingMotionSessionAsync(MotionCaptureHandoffDescriptor descriptor)
    {
        try
        {
            // Archives the outgoing session. The second tracking call after the first frame
            // request records the incoming session with its loaded frame state.
            TrackActiveMotionSessionInHistory();
            MotionController.ReleaseActiveSession(deleteFiles: false);

            var handoffState = _motionSessionHandoffService.Load(descriptor);
            MotionController.ActivateSession(handoffState);
            RefreshCaptureHistoryStrip();

            _motionMarkupSessionService.Clear();
            _annotationSessionService.ReplaceAll([]);
            AnnotationController.ClearSelection();
            AnnotationController.ClearSelectedTool(reportStatus: false);
            _viewModel.Annotation.DraftAnnotation = null;
            ResetOcrState();
            AnnotationController.UpdateAnnotationInputCursor();
            SurfaceSelectionController.ResetAfterStillStateChange();
            MotionController.UpdateReviewState();
            _viewModel.Workspace.IsCapturePreviewCheckpointActive = false;
            ShellStateController.RefreshGuideState();
            ShellStateController.RefreshCompareState();
            // Loads frame 0 before the new session is tracked, so the history entry starts from
            // the first frame.
            await MotionController.RequestMotionFrameAsync(0).ConfigureAwait(true);
            TrackActiveMotionSessionInHistory();
            RefreshCaptureHistoryStrip();
            // When no still captures remain in memory, the persisted still session is cleared so
            // an old still set is not restored on the next launch.
            if (_captureSessionService.CaptureHistoryCount == 0)
            {
                ClearPersistedStillCaptureSession();
            }

            // The still session is marked clean, since the motion handoff adds nothing unsaved to
            // it.
            ShellStateController.SetStillSessionDirty(isDirty: false);
            RestoreFromCaptureBridge();
            ActivateEditorWindow();
            AnnotationController.RefreshState();

            ApplyWorkflowStatus(handoffState.WorkflowStatus);
        }
        catch (Exception exception)
        {
            RestoreFromCaptureBridge();
            ActivateEditorWindow();
            RunLog.Error(nameof(MainWindow), $"Loading motion handoff '{descriptor.ManifestPath}' failed.", exception);
            _captureHandoffService.TryDeleteHandoffFiles(descriptor);
            ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Motion handoff", exception.Message));
        }
    }

    /// <summary>
    /// isBlocked disables the menu, command groups, gallery and empty-state row. showOverlay
    /// separately shows the blocking overlay and, when shown, closes popups, the hotkey editor and
    /// the guide builder and stops playback.
    /// </summary>
    private void ApplyInteractionLockUi(bool isBlocked, bool showOverlay)
    {
        MenuBarHost.IsEnabled = !isBlocked;
        CommandBarControl.SetCommandGroupsEnabled(!isBlocked);
        CaptureGalleryControl.IsEnabled = !isBlocked;
        EmptyStateActionRow.IsEnabled = !isBlocked;
        ViewportShell.SetBlockedOverlayVisible(showOverlay);

        if (showOverlay)
        {
            CommandBarControl.CloseTransientSurfaces();
            HotkeyController.CloseHotkeyEditor();
            _guideBuilderWindowController.Close(suppressStatus: true);
            MotionController.StopPlayback();
        }

        // Forces every routed command to re-run its CanExecute check, since most of them consult
        // the interaction lock.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Lock state is owned by the launch workflow controller. TryBeginEditorInteraction is its gate
    /// for starting user work.
    /// </summary>
    private bool IsEditorInteractionLocked()
        => LaunchWorkflowController.IsEditorInteractionLocked;

    private bool TryBeginEditorInteraction()
        => LaunchWorkflowController.TryBeginEditorInteraction();

    /// <summary>
    /// Reloads the persisted still history and selects the last capture. An empty store does
    /// nothing, and failures are only logged.
    /// </summary>
    private void RestorePersistedStillCaptureSession()
    {
        try
        {
            var persistedSnapshots = _stillCaptureSessionPersistenceService.Load(_stillSessionDirectoryOverride);
            if (persistedSnapshots.Count == 0)
            {
                return;
            }

            _captureSessionService.ReplaceHistory(persistedSnapshots);
            var restoredSnapshot = _captureSessionService.LastCapture;
            if (restoredSnapshot is null)
            {
                return;
            }

            ShellStateController.ApplyStillCaptureWorkflowState(_captureWorkflowStateService.CreateForStillCapture(restoredSnapshot));
            _viewModel.Annotation.DraftAnnotation = null;
            ResetOcrState();
            RefreshCaptureHistoryStrip();
            MotionController.UpdateReviewState();
            AnnotationController.UpdateAnnotationInputCursor();
            SurfaceSelectionController.ResetAfterStillStateChange();
            ShellStateController.RefreshGuideState();
            ShellStateController.RefreshCompareState();
            AnnotationController.RefreshState();
            ScheduleDeferredStillStructureMetadataEnrichment(restoredSnapshot);

            // Singular and plural messages: one snapshot gives "Restored 1 still capture", three
            // give "Restored 3 still captures".
            ApplyWorkflowStatus(new WorkflowStatus(
                "Ready",
                persistedSnapshots.Count == 1
                    ? "Restored 1 still capture from the previous editor session."
                    : $"Restored {persistedSnapshots.Count} still captures from the previous editor session."));
        }
        catch (Exception exception)
        {
            RunLog.Error(nameof(MainWindow), "Restoring the persisted still-capture session failed.", exception);
        }
    }

    /// <summary>
    /// One-shot. The restore is queued at ContextIdle priority, so it runs after the dispatcher has
    /// worked through pending higher-priority work. The returned operation is not awaited.
    /// </summary>
    private void SchedulePersistedStillSessionRestore()
    {
        if (_persistedStillSessionRestoreScheduled)
        {
            return;
        }

        _persistedStillSessionRestoreScheduled = true;
        Dispatcher.InvokeAsync(
            RestorePersistedStillCaptureSessionDeferredAsync,
            System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Waits for the gate, then skips the restore when it already completed, when a capture is
    /// already present (for example a handoff that arrived first), or when a motion session is
    /// active.
    /// </summary>
    private async Task RestorePersistedStillCaptureSessionDeferredAsync()
    {
        await _launchArgumentsGate.WaitAsync();
        try
        {
            if (_persistedStillSessionRestoreCompleted
                || _captureSessionService.HasCapture
                || ActiveMotionSession is not null)
            {
                return;
            }

            RestorePersistedStillCaptureSession();
        }
        finally
        {
            // Marked complete even when skipped or when an exception occurs, and the gate is
            // released in the same finally block.
            _persistedStillSessionRestoreCompleted = true;
            _launchArgumentsGate.Release();
        }
    }

    /// <summary>
    /// Persistence failures are logged and swallowed, so a storage error never aborts a capture
    /// handoff.
    /// </summary>
    private void PersistStillCaptureSession(CaptureSnapshot snapshot)
    {
        try
        {
            _stillCaptureSessionPersistenceService.Store(snapshot, _stillSessionDirectoryOverride);
        }
        catch (Exception exception)
        {
            RunLog.Error(nameof(MainWindow), "Persisting the still-capture session failed.", exception);
        }
    }

    /// <summary>
    /// Rewrites the whole persisted still history with the given list. Failures are logged only.
    /// </summary>
    private void PersistStillCaptureHistory(IReadOnlyList<CaptureSnapshot> snapshots)
    {
        try
        {
            _stillCaptureSessionPersistenceService.ReplaceHistory(snapshots, _stillSessionDirectoryOverride);
        }
        catch (Exception exception)
        {
            RunLog.Error(nameof(MainWindow), "Persisting the still-capture history failed.", exception);
        }
    }

    private void ScheduleDeferredStillStructureMetadataEnrichment(CaptureSnapshot snapshot)
        => _stillStructureMetadataBackgroundEnrichmentService.Schedule(snapshot);

    /// <summary>
    /// Does nothing when the controller reports no review state for the active session.
    /// </summary>
    private void TrackActiveMotionSessionInHistory()
    {
        var reviewState = MotionController.CaptureActiveSessionReviewState();
        if (reviewState is null)
        {
            return;
        }

        _motionSessionHistoryService.Track(reviewState);
    }

    /// <summary>
    /// Copies the entries first, then deletes each entry's handoff files and clears the history.
    /// </summary>
    private void ClearMotionSessionHistory()
    {
        foreach (var entry in _motionSessionHistoryService.Entries.ToArray())
        {
            _captureHandoffService.TryDeleteHandoffFiles(entry.Session.Descriptor);
        }

        _motionSessionHistoryService.Clear();
    }

    /// <summary>
    /// Builds the gallery state from the non-motion still history plus the motion history entries,
    /// so motion-mode snapshots are left out of the still list. The bulk selection is applied on
    /// top, and the gallery shows only when there are items and the gallery toggle is on.
    /// </summary>
    private void RefreshCaptureHistoryStrip()
    {
        var stripState = _captureHistoryStripService.Create(
            _captureSessionService.CaptureHistory
                .Where(snapshot => snapshot.Mode != CaptureMode.Motion)
                .ToArray(),
            _motionSessionHistoryService.Entries,
            _captureSessionService.CurrentCapture,
            _captureSessionService.LatestCapture,
            ActiveMotionSession);
        stripState = _captureHistoryBulkSelectionService.Apply(stripState);
        CaptureGalleryControl.ItemsSource = stripState.Items;
        CaptureGalleryControl.Summary = stripState.Summary;
        CaptureGalleryControl.CanStartBulkSelection = stripState.CanStartBulkSelection;
        CaptureGalleryControl.IsBulkSelectionModeActive = stripState.IsBulkSelectionModeActive;
        CaptureGalleryControl.CanSelectAllBulkItems = stripState.CanSelectAllBulkItems;
        CaptureGalleryControl.CanClearBulkSelection = stripState.CanClearBulkSelection;
        CaptureGalleryControl.CanRemoveBulkSelection = stripState.CanRemoveBulkSelection;
        CaptureGalleryControl.BulkSelectionSummary = stripState.BulkSelectionSummary;
        // For example, with the gallery toggle on but no items, the gallery stays collapsed.
        CaptureGalleryControl.GalleryVisibility = stripState.Items.Count > 0 && _viewModel.Workspace.IsCaptureGalleryVisible
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async void CaptureGalleryControl_CaptureInvoked(object? sender, EditorCaptureHistoryStripItemEventArgs e)
        => await HandleCaptureHistoryItemSelectionAsync(e.Item);

    private void CaptureGalleryControl_CaptureRemovalRequested(object? sender, EditorCaptureHistoryStripItemEventArgs e)
        => HandleCaptureHistoryItemRemoval(e.Item);

    /// <summary>
    /// Each bulk-selection handler changes the selection service and then rebuilds the strip, so
    /// the gallery reflects the new selection at once.
    /// </summary>
    private void CaptureGalleryControl_CaptureBulkSelectionToggleRequested(object? sender, EditorCaptureHistoryStripItemEventArgs e)
    {
        _captureHistoryBulkSelectionService.Toggle(e.Item);
        RefreshCaptureHistoryStrip();
    }

    private void CaptureGalleryControl_BulkSelectionStarted(object? sender, EventArgs e)
    {
        _captureHistoryBulkSelectionService.Start();
        RefreshCaptureHistoryStrip();
    }

    private void CaptureGalleryControl_BulkSelectionCanceled(object? sender, EventArgs e)
    {
        _captureHistoryBulkSelectionService.Exit();
        RefreshCaptureHistoryStrip();
    }

    private void CaptureGalleryControl_BulkSelectionSelectAllRequested(object? sender, EventArgs e)
    {
        _captureHistoryBulkSelectionService.SelectAll(GetCurrentCaptureHistoryStripItems());
        RefreshCaptureHistoryStrip();
    }

    private void CaptureGalleryControl_BulkSelectionClearRequested(object? sender, EventArgs e)
    {
        _captureHistoryBulkSelectionService.ClearSelection();
        RefreshCaptureHistoryStrip();
    }

    private void CaptureGalleryControl_BulkSelectionRemoveRequested(object? sender, EventArgs e)
        => HandleCaptureHistoryBulkRemoval();

    /// <summary>
    /// Switches the current review to the picked gallery item. A motion item activates its stored
    /// session at its saved frame, and a still item becomes the current capture with annotations
    /// and OCR reset.
    /// </summary>
    private async Task HandleCaptureHistoryItemSelectionAsync(EditorCaptureHistoryStripItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Kind == EditorCaptureHistoryStripItemKind.Motion)
        {
            if (item.MotionEntry is null)
            {
                return;
            }

            // Picking the session that is already active does nothing. Manifest paths are compared
            // case-insensitively.
            if (ActiveMotionSession is not null
                && string.Equals(
                    ActiveMotionSession.Descriptor.ManifestPath,
                    item.MotionEntry.Session.Descriptor.ManifestPath,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Archives and releases the current session without deleting its files, so it can be
            // reopened from the history later.
            TrackActiveMotionSessionInHistory();
            MotionController.ReleaseActiveSession(deleteFiles: false);
            _annotationSessionService.ReplaceAll([]);
            AnnotationController.ClearSelection();
            _viewModel.Annotation.DraftAnnotation = null;
            ResetOcrState();
            MotionController.ActivateSession(item.MotionEntry.State);
            RefreshCaptureHistoryStrip();
            ShellStateController.RefreshGuideState();
            ShellStateController.RefreshCompareState();
            await MotionController.RequestMotionFrameAsync(item.MotionEntry.State.ActiveFrameIndex).ConfigureAwait(true);
            _viewModel.Workspace.IsCapturePreviewCheckpointActive = false;
            ActivateEditorWindow();
            AnnotationController.RefreshState();
            AnnotationController.UpdateAnnotationInputCursor();
            ApplyWorkflowStatus(new WorkflowStatus(
                "Ready",
                $"Switched the current review to {item.MotionEntry.Session.ProfileLabel.ToLowerInvariant()} motion captured at {item.MotionEntry.Session.StartedAt.ToLocalTime():HH:mm:ss}."));
            return;
        }

        // For still items, the active motion session is archived and released before the snapshot
        // checks that follow.
        TrackActiveMotionSessionInHistory();
        MotionController.ReleaseActiveSession(deleteFiles: false);
        if (item.Snapshot is null)
        {
            return;
        }

        // Returns without further changes when the session service does not accept the snapshot as
        // current.
        if (!_captureSessionService.TrySelectCapture(item.Snapshot))
        {
            return;
        }

        _annotationSessionService.ReplaceAll([]);
        AnnotationController.ClearSelection();
        _viewModel.Annotation.DraftAnnotation = null;
        ResetOcrState();
        ShellStateController.ApplyStillCaptureWorkflowState(_captureWorkflowStateService.CreateForStillCapture(item.Snapshot));
        SurfaceSelectionController.ResetAfterStillStateChange();
        RefreshCaptureHistoryStrip();
        ShellStateController.RefreshGuideState();
        ShellStateController.RefreshCompareState();
        AnnotationController.RefreshState();
        AnnotationController.UpdateAnnotationInputCursor();
        ScheduleDeferredStillStructureMetadataEnrichment(item.Snapshot);
        ActivateEditorWindow();
        ApplyWorkflowStatus(new WorkflowStatus(
            "Ready",
            $"Switched the current still capture to {_capturePresentationService.FormatSummary(item.Snapshot)}."));
    }

    /// <summary>
    /// Reads the items back from the gallery and copies them to an array, returning an empty list
    /// when the gallery has no item list set.
    /// </summary>
    private IReadOnlyList<EditorCaptureHistoryStripItem> GetCurrentCaptureHistoryStripItems()
        => CaptureGalleryControl.ItemsSource is IEnumerable<EditorCaptureHistoryStripItem> items
            ? items.ToArray()
            : Array.Empty<EditorCaptureHistoryStripItem>();

    /// <summary>
    /// Removes every selected gallery item with one combined confirmation for unsaved stills. A
    /// removal is counted by comparing history sizes before and after each item, and then one
    /// summary status is posted.
    /// </summary>
    private void HandleCaptureHistoryBulkRemoval()
    {
        var selectedItems = _captureHistoryBulkSelectionService.GetSelectedItems(GetCurrentCaptureHistoryStripItems());
        if (selectedItems.Count == 0)
        {
            ApplyWorkflowStatus(new WorkflowStatus("Ready", "Select at least one history item before removing it from the current editor session."));
            return;
        }

        // The unsaved set is fixed before any removal runs, because each still removal marks the
        // session dirty and would change later dispositions.
        var unsavedSelectedItems = selectedItems.Where(item =>
            item.Kind == EditorCaptureHistoryStripItemKind.Still
            && item.Snapshot is not null
            && GetCaptureHistoryRemovalDisposition(item.Snapshot).RequiresConfirmation).ToHashSet();
        var unsavedSelectionCount = unsavedSelectedItems.Count;
        if (unsavedSelectionCount > 0)
        {
            var confirmationMessage = unsavedSelectionCount == 1
                ? "One selected still capture has not been saved. Removing it from the history will discard it."
                : $"{unsavedSelectionCount} selected still captures have not been saved. Removing them from the history will discard them.";
            // Anything but Yes keeps the whole selection, including items that needed no
            // confirmation.
            if (_showMessageBox(this, confirmationMessage, "Discard selected unsaved captures?", WpfMessageBoxButton.YesNo, WpfMessageBoxImage.Warning) != WpfMessageBoxResult.Yes)
            {
                ApplyWorkflowStatus(new WorkflowStatus("Ready", "Kept the selected unsaved captures in the current history."));
                return;
            }
        }

        // Both flags are reset in finally, so an exception mid-loop cannot leave per-item prompts
        // or statuses suppressed.
        _isBulkCaptureHistoryRemovalActive = true;
        _skipBulkCaptureHistoryUnsavedConfirmation = true;
        var removedCount = 0;
        var removedStillCount = 0;
        var removedMotionCount = 0;
        var discardedUnsavedCount = 0;
        try
        {
            foreach (var item in selectedItems)
            {
                if (unsavedSelectedItems.Contains(item))
                {
                    discardedUnsavedCount++;
                }

                var stillCountBefore = _captureSessionService.CaptureHistoryCount;
                var motionCountBefore = _motionSessionHistoryService.Entries.Count;
                HandleCaptureHistoryItemRemoval(item);
                // A removal counts only if a history shrank, so items that
                // HandleCaptureHistoryItemRemoval ignored are not counted.
                if (_captureSessionService.CaptureHistoryCount < stillCountBefore
                    || _motionSessionHistoryService.Entries.Count < motionCountBefore)
                {
                    removedCount++;
                    if (item.Kind == EditorCaptureHistoryStripItemKind.Still)
                    {
                        removedStillCount++;
                    }
                    else if (item.Kind == EditorCaptureHistoryStripItemKind.Motion)
                    {
                        removedMotionCount++;
                    }
                }
            }
        }
        finally
        {
            _isBulkCaptureHistoryRemovalActive = false;
            _skipBulkCaptureHistoryUnsavedConfirmation = false;
        }

        // Bulk mode ends whether or not anything was removed.
        _captureHistoryBulkSelectionService.Exit();
        RefreshCaptureHistoryStrip();
        if (removedCount == 0)
        {
            return;
        }

        // Examples: two stills and one motion give "Removed 3 selected history items"; two motions
        // only give "Removed 2 selected motion reviews"; one unsaved still alone gives the
        // singular discard message.
        string statusMessage;
        if (removedStillCount > 0 && removedMotionCount > 0)
        {
            statusMessage = $"Removed {removedCount} selected history items from the current editor session.";
        }
        else if (removedMotionCount > 0)
        {
            statusMessage = removedMotionCount == 1
                ? "Removed the selected motion review from the current editor session."
                : $"Removed {removedMotionCount} selected motion reviews from the current editor session.";
        }
        else if (discardedUnsavedCount > 0)
        {
            statusMessage = discardedUnsavedCount == 1 && removedStillCount == 1
                ? "Discarded the selected unsaved still capture from the current session."
                : $"Discarded {discardedUnsavedCount} unsaved still captures from the current session.";
        }
        else
        {
            statusMessage = removedStillCount == 1
                ? "Removed the selected still capture from the current session."
                : $"Removed {removedStillCount} selected still captures from the current session.";
        }

        ApplyWorkflowStatus(new WorkflowStatus("Ready", statusMessage));
    }

    /// <summary>
    /// Removes one gallery item. Removing the active motion session deletes its files and falls
    /// back to the current still or an empty session; removing a current still picks the session's
    /// new current capture.
    /// </summary>
    private void HandleCaptureHistoryItemRemoval(EditorCaptureHistoryStripItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Kind == EditorCaptureHistoryStripItemKind.Motion)
        {
            if (item.MotionEntry is null)
            {
                return;
            }

            // Checked before the history removal, because afterwards the entry no longer
            // identifies which session was active.
            var isActiveMotion = ActiveMotionSession is not null
                && string.Equals(
                    ActiveMotionSession.Descriptor.ManifestPath,
                    item.MotionEntry.Session.Descriptor.ManifestPath,
                    StringComparison.OrdinalIgnoreCase);
            if (!_motionSessionHistoryService.Remove(item.MotionEntry))
            {
                return;
            }

            if (isActiveMotion)
            {
                MotionController.ReleaseActiveSession(deleteFiles: true);
                _annotationSessionService.ReplaceAll([]);
                AnnotationController.ClearSelection();
                _viewModel.Annotation.DraftAnnotation = null;
                ResetOcrState();
                var currentCapture = _captureSessionService.CurrentCapture;
                if (currentCapture is null)
                {
                    ShellStateController.SetCurrentStillProjectPath(null, false);
                    ShellStateController.ApplyStillCaptureWorkflowState(_captureWorkflowStateService.CreateForEmptyStillSession());
                }
                else
                {
                    ShellStateController.ApplyStillCaptureWorkflowState(_captureWorkflowStateService.CreateForStillCapture(currentCapture));
                }

                AnnotationController.RefreshState();
                AnnotationController.UpdateAnnotationInputCursor();
                SurfaceSelectionController.ResetAfterStillStateChange();
                ShellStateController.RefreshGuideState();
                ShellStateController.RefreshCompareState();
            }
            else
            {
                // Inactive archived sessions have only their handoff files deleted, since nothing
                // is loaded for them.
                _captureHandoffService.TryDeleteHandoffFiles(item.MotionEntry.Session.Descriptor);
            }

            RefreshCaptureHistoryStrip();
            if (!_isBulkCaptureHistoryRemovalActive)
            {
                ApplyWorkflowStatus(new WorkflowStatus("Ready", "Removed the motion review from the current editor session."));
            }

            return;
        }

        if (item.Snapshot is null)
        {
            return;
        }

        var disposition = GetCaptureHistoryRemovalDisposition(item.Snapshot);
        // The prompt appears only when confirmation is required and no bulk removal has already
        // confirmed. Declining keeps the capture and posts a status even during bulk removal.
        if (disposition.RequiresConfirmation
            && !_skipBulkCaptureHistoryUnsavedConfirmation
            && _showMessageBox(
                this,
                "This capture has not been saved. Removing it from the history will discard it.",
                "Discard unsaved capture?",
                WpfMessageBoxButton.YesNo,
                WpfMessageBoxImage.Warning) != WpfMessageBoxResult.Yes)
        {
            ApplyWorkflowStatus(new WorkflowStatus("Ready", "Kept the unsaved capture in the current history."));
            return;
        }

        // Identity comparison, so an equal but distinct snapshot is not treated as the current
        // capture.
        var wasCurrentCapture = ReferenceEquals(item.Snapshot, _captureSessionService.CurrentCapture);
        if (!_captureSessionService.Remove(item.Snapshot))
        {
            return;
        }

        // The persisted history is rewritten from what remains, again excluding motion-mode
        // snapshots.
        var persistedStillHistory = _captureSessionService.CaptureHistory
            .Where(snapshot => snapshot.Mode != CaptureMode.Motion)
            .ToArray();
        PersistStillCaptureHistory(persistedStillHistory);
        if (wasCurrentCapture)
        {
            _annotationSessionService.ReplaceAll([]);
            AnnotationController.ClearSelection();
            _viewModel.Annotation.DraftAnnotation = null;
            ResetOcrState();
            var currentCapture = _captureSessionService.CurrentCapture;
            // With no capture left, the project path is cleared and the empty-session state
            // applied, so a later save does not reuse a stale project path.
            if (currentCapture is null)
            {
                ShellStateController.SetCurrentStillProjectPath(null, false);
                ShellStateController.ApplyStillCaptureWorkflowState(_captureWorkflowStateService.CreateForEmptyStillSession());
            }
            else
            {
                ShellStateController.ApplyStillCaptureWorkflowState(_captureWorkflowStateService.CreateForStillCapture(currentCapture));
            }

            AnnotationController.RefreshState();
            AnnotationController.UpdateAnnotationInputCursor();
            SurfaceSelectionController.ResetAfterStillStateChange();
        }

        RefreshCaptureHistoryStrip();
        ShellStateController.RefreshGuideState();
        ShellStateController.RefreshCompareState();
        // Every still removal marks the session dirty, including removal of the last capture.
        ShellStateController.SetStillSessionDirty(isDirty: true);
        if (!_isBulkCaptureHistoryRemovalActive)
        {
            // Four messages: discarded or removed, crossed with whether any capture remains; the
            // remaining-capture forms name the removed snapshot via FormatSummary.
            ApplyWorkflowStatus(new WorkflowStatus(
                "Ready",
                _captureSessionService.CurrentCapture is null
                    ? disposition.RequiresConfirmation
                        ? "Discarded the last unsaved still capture from the current session."
                        : "Removed the last still capture from the current session."
                    : disposition.RequiresConfirmation
                        ? $"Discarded unsaved {_capturePresentationService.FormatSummary(item.Snapshot)} from the current still session."
                        : $"Removed {_capturePresentationService.FormatSummary(item.Snapshot)} from the current still session."));
        }
    }

    /// <summary>
    /// Confirmation is required when the session has unsaved changes. Otherwise it is not required
    /// once a project path exists, and without a project it is required for everything except
    /// imported stills.
    /// </summary>
    private CaptureHistoryRemovalDisposition GetCaptureHistoryRemovalDisposition(CaptureSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (ShellStateController.HasUnsavedStillSessionChanges)
        {
            return new CaptureHistoryRemovalDisposition(true);
        }

        if (!string.IsNullOrWhiteSpace(ShellStateController.CurrentStillProjectPath))
        {
            return new CaptureHistoryRemovalDisposition(false);
        }

        // Example: a fresh screen capture in a clean session with no project asks first, while an
        // opened image file does not.
        return new CaptureHistoryRemovalDisposition(snapshot.Mode != CaptureMode.ImportedStill);
    }

    /// <summary>
    /// Resets the persisted store to the last capture in memory, which may be null. Failures are
    /// logged only.
    /// </summary>
    private void ResetPersistedStillCaptureSession()
    {
        try
        {
            _stillCaptureSessionPersistenceService.ResetToCurrent(_captureSessionService.LastCapture, _stillSessionDirectoryOverride);
        }
        catch (Exception exception)
        {
            RunLog.Error(nameof(MainWindow), "Resetting the persisted still-capture session failed.", exception);
        }
    }

    /// <summary>
    /// Removes the persisted still session. Failures are logged only.
    /// </summary>
    private void ClearPersistedStillCaptureSession()
    {
        try
        {
            _stillCaptureSessionPersistenceService.Clear(_stillSessionDirectoryOverride);
        }
        catch (Exception exception)
        {
            RunLog.Error(nameof(MainWindow), "Clearing the persisted still-capture session failed.", exception);
        }
    }

    /// <summary>
    /// Uses the user's Pictures folder, or the application base directory when that folder path is
    /// empty.
    /// </summary>
    private static string GetInitialSaveDirectory()
    {
        var picturesDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        if (!string.IsNullOrWhiteSpace(picturesDirectory))
        {
            return picturesDirectory;
        }

        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Prefers the folder of the current project file, then falls back to the save directory.
    /// </summary>
    private string GetInitialWorkspaceDirectory()
    {
        if (!string.IsNullOrWhiteSpace(ShellStateController.CurrentStillProjectPath))
        {
            var projectDirectory = Path.GetDirectoryName(ShellStateController.CurrentStillProjectPath);
            if (!string.IsNullOrWhiteSpace(projectDirectory))
            {
                return projectDirectory;
            }
        }

        return GetInitialSaveDirectory();
    }

    /// <summary>
    /// Every status in this window funnels through here and only sets the two shell presentation
    /// properties on the view model.
    /// </summary>
    private void ApplyWorkflowStatus(WorkflowStatus status)
    {
        _viewModel.ShellPresentation.StatusKindLabel = status.KindLabel;
        _viewModel.ShellPresentation.StatusMessage = status.Message;
    }

    private void ToggleOcrReviewVisibility()
        => SetOcrReviewVisible(!_viewModel.Ocr.IsReviewVisible);

    /// <summary>
    /// Showing the pane requires a result, while hiding is always allowed. Each applied change
    /// posts a matching status.
    /// </summary>
    private void SetOcrReviewVisible(bool isVisible)
    {
        if (!_viewModel.Ocr.HasResult && isVisible)
        {
            return;
        }

        _viewModel.Ocr.IsReviewVisible = isVisible;
        ApplyWorkflowStatus(isVisible
            ? new WorkflowStatus("Review", "The extracted text pane is open for the current capture.")
            : new WorkflowStatus("Ready", "The extracted text pane was hidden."));
    }

    /// <summary>
    /// The gallery visibility also depends on having items, so the strip is rebuilt rather than
    /// toggling visibility directly.
    /// </summary>
    private void SetCaptureGalleryVisible(bool isVisible)
    {
        _viewModel.Workspace.IsCaptureGalleryVisible = isVisible;
        RefreshCaptureHistoryStrip();
    }

    /// <summary>
    /// While the preview checkpoint is active the status asks for Edit Capture. Whenever a
    /// comparison capture exists, with or without compare mode, a clipboard success is reported,
    /// and otherwise the service builds the default success status.
    /// </summary>
    private WorkflowStatus CreateCaptureSuccessStatus(CaptureSnapshot snapshot)
    {
        var modeLabel = _capturePresentationService.FormatMode(snapshot.Mode);
        if (_viewModel.Workspace.IsCapturePreviewCheckpointActive)
        {
            return new WorkflowStatus("Review", $"{modeLabel} copied to the clipboard. Preview checkpoint is active until you choose Edit Capture.");
        }

        if (_viewModel.Workspace.IsCompareMode && _viewModel.Workspace.HasComparisonCapture)
        {
            return new WorkflowStatus("Success", $"{modeLabel} copied to the clipboard.");
        }

        if (_viewModel.Workspace.HasComparisonCapture)
        {
            return new WorkflowStatus("Success", $"{modeLabel} copied to the clipboard.");
        }

        return _workflowStatusService.CreateCaptureSuccessStatus(modeLabel);
    }

    /// <summary>
    /// During motion review the markup is saved into the active frame before the annotation UI
    /// refreshes.
    /// </summary>
    private void AnnotationSession_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (ActiveMotionSession is not null)
        {
            MotionController.PersistActiveFrameMarkup();
        }

        AnnotationController.RefreshState();
    }

    /// <summary>
    /// A request to enable compare mode is downgraded to off when the view model disallows it. The
    /// status and viewport refresh always reflect the resulting state.
    /// </summary>
    private void SetCompareMode(bool enabled)
    {
        if (enabled && !_viewModel.CanUseCompareMode)
        {
            enabled = false;
        }

        _viewModel.Workspace.IsCompareMode = enabled;
        CommandBarControl.SetCompareMode(enabled);
        ShellStateController.RefreshCompareState();
        ScheduleCaptureViewportRefresh();
        ApplyWorkflowStatus(enabled
            ? new WorkflowStatus("Review", "Compare mode is showing the previous capture beside the current capture.")
            : new WorkflowStatus("Ready", "Compare mode is off."));
    }

    /// <summary>
    /// Returns the snapshot image as is when there are no annotations. Otherwise the current
    /// annotation session is flattened onto it, whatever snapshot is passed in.
    /// </summary>
    private WpfBitmapSource CreateExportImage(CaptureSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!_annotationSessionService.HasAnnotations)
        {
            return snapshot.Image;
        }

        return _annotationRenderService.Flatten(snapshot.Image, _annotationSessionService.Annotations);
    }

    /// <summary>
    /// The null-conditional returns null if a controller reads this before the constructor has
    /// assigned the capture session field.
    /// </summary>
    CaptureSnapshot? IEditorSurfaceSelectionControllerHost.CurrentStillCapture
        => _captureSessionService?.CurrentCapture;

    CaptureSnapshot? IEditorAnnotationControllerHost.CurrentStillCapture
        => _captureSessionService?.CurrentCapture;

    CaptureSnapshot? IEditorStructureInteractionControllerHost.CurrentStillCapture
        => _captureSessionService?.CurrentCapture;

    /// <summary>
    /// The surface selection controller sees the same flattened image used for export, so
    /// selections copy the annotated pixels.
    /// </summary>
    WpfBitmapSource IEditorSurfaceSelectionControllerHost.CreateVisibleStillImage(CaptureSnapshot snapshot)
        => CreateExportImage(snapshot);

    void IEditorSurfaceSelectionControllerHost.ApplyDerivedStillSnapshot(CaptureSnapshot snapshot)
        => StillImageWorkflowController.ApplyDerivedStillSnapshot(snapshot);

    void IEditorSurfaceSelectionControllerHost.ApplyWorkflowStatus(WorkflowStatus status)
        => ApplyWorkflowStatus(status);

    /// <summary>
    /// Motion host members forward to the window, the command bar and the viewport refresh.
    /// </summary>
    Window IEditorMotionControllerHost.OwnerWindow
        => this;

    string IEditorMotionControllerHost.GetInitialSaveDirectory()
        => GetInitialSaveDirectory();

    void IEditorMotionControllerHost.ScheduleCaptureViewportRefresh()
        => ScheduleCaptureViewportRefresh();

    void IEditorMotionControllerHost.SetMotionExportPresentation(string summary, IReadOnlyList<MotionExportPreset> presets)
        => CommandBarControl.SetMotionExportPresentation(summary, presets);

    void IEditorMotionControllerHost.SetMotionExportPopupOpen(bool isOpen)
        => CommandBarControl.SetMotionExportPopupOpen(isOpen);

    void IEditorMotionControllerHost.ApplyWorkflowStatus(WorkflowStatus status)
        => ApplyWorkflowStatus(status);

    void IEditorMotionControllerHost.RefreshCaptureHistoryStrip()
        => RefreshCaptureHistoryStrip();

    MotionCaptureSession? IEditorAnnotationControllerHost.ActiveMotionSession
        => ActiveMotionSession;

    MotionCaptureSession? IEditorStructureInteractionControllerHost.ActiveMotionSession
        => ActiveMotionSession;

    int IEditorAnnotationControllerHost.ActiveMotionFrameIndex
        => ActiveMotionFrameIndex;

    /// <summary>
    /// Goes through the stored delegate, so a substituted mouse resolver is used for all annotation
    /// hit positions.
    /// </summary>
    WpfPoint IEditorAnnotationControllerHost.ResolveMousePosition(MouseEventArgs mouseEventArgs, IInputElement relativeTo)
        => _resolveMousePosition(mouseEventArgs, relativeTo);

    void IEditorAnnotationControllerHost.ApplyWorkflowStatus(WorkflowStatus status)
        => ApplyWorkflowStatus(status);

    void IEditorStructureInteractionControllerHost.ApplyWorkflowStatus(WorkflowStatus status)
        => ApplyWorkflowStatus(status);

    void IEditorAnnotationControllerHost.MarkStillSessionDirty()
        => ShellStateController.MarkStillSessionDirty();

    /// <summary>
    /// Queues the action at Background priority with the caller's cancellation token and returns
    /// the operation's task, so the enrichment service can await UI-thread updates.
    /// </summary>
    Task IEditorStillStructureMetadataBackgroundEnrichmentHost.RunOnUiThreadAsync(
        Action action,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(action);
        return Dispatcher.InvokeAsync(action, System.Windows.Threading.DispatcherPriority.Background, cancellationToken).Task;
    }

    /// <summary>
    /// Records whether the original was current before the swap. A failed swap returns false with
    /// an empty history, and a successful one returns the non-motion history for the caller to
    /// persist.
    /// </summary>
    bool IEditorStillStructureMetadataBackgroundEnrichmentHost.TryReplaceStillCapture(
        CaptureSnapshot originalSnapshot,
        CaptureSnapshot replacementSnapshot,
        out bool replacedCurrentCapture,
        out IReadOnlyList<CaptureSnapshot> persistedStillHistory)
    {
        ArgumentNullException.ThrowIfNull(originalSnapshot);
        ArgumentNullException.ThrowIfNull(replacementSnapshot);

        replacedCurrentCapture = ReferenceEquals(_captureSessionService.CurrentCapture, originalSnapshot);
        if (!_captureSessionService.TryReplaceCapture(originalSnapshot, replacementSnapshot))
        {
            persistedStillHistory = Array.Empty<CaptureSnapshot>();
            return false;
        }

        persistedStillHistory = _captureSessionService.CaptureHistory
            .Where(capture => capture.Mode != CaptureMode.Motion)
            .ToArray();
        return true;
    }

    /// <summary>
    /// Reapplies the workflow state for the enriched snapshot and refreshes the annotation cursor
    /// and state. The history strip is refreshed through a separate callback.
    /// </summary>
    void IEditorStillStructureMetadataBackgroundEnrichmentHost.RefreshCurrentStillCaptureState(CaptureSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ShellStateController.ApplyStillCaptureWorkflowState(_captureWorkflowStateService.CreateForStillCapture(snapshot));
        AnnotationController.UpdateAnnotationInputCursor();
        AnnotationController.RefreshState();
    }

    void IEditorStillStructureMetadataBackgroundEnrichmentHost.RefreshCaptureHistoryStrip()
        => RefreshCaptureHistoryStrip();

    /// <summary>
    /// Uses the field directly, so this becomes a no-op instead of throwing when the motion
    /// controller is not yet assigned.
    /// </summary>
    void IEditorAnnotationControllerHost.RefreshMotionMarkupState()
        => _motionController?.RefreshMarkupState();

    void IEditorAnnotationControllerHost.FocusAnnotationTextEditor()
        => CommandBarControl.FocusAnnotationTextEditor();

    void IEditorAnnotationControllerHost.StopMotionPlayback()
        => MotionController.StopPlayback();

    MotionCaptureSession? IEditorShellStateControllerHost.ActiveMotionSession
        => ActiveMotionSession;

    MotionTrimRange IEditorShellStateControllerHost.GetActiveMotionTrimRange()
        => MotionController.GetActiveTrimRange();

    bool IEditorShellStateControllerHost.IsActiveMotionTrimmed()
        => MotionController.IsActiveMotionTrimmed();

    void IEditorShellStateControllerHost.ScheduleCaptureViewportRefresh()
        => ScheduleCaptureViewportRefresh();

    void IEditorShellStateControllerHost.CloseGuideBuilderWindow(bool suppressStatus)
        => _guideBuilderWindowController.Close(suppressStatus);

    void IEditorShellStateControllerHost.SyncGuideBuilderSelectionIfOpen()
        => _guideBuilderWindowController.SyncSelectionIfOpen();

    void IEditorShellStateControllerHost.ApplyWorkflowStatus(WorkflowStatus status)
        => ApplyWorkflowStatus(status);

    /// <summary>
    /// Only syncs the command bar's toggle. The view model and status are left to the caller.
    /// </summary>
    void IEditorShellStateControllerHost.SetCompareMode(bool enabled)
        => CommandBarControl.SetCompareMode(enabled);

    /// <summary>
    /// Default mouse resolver: the event position relative to the given element.
    /// </summary>
    private static WpfPoint ResolveMousePosition(MouseEventArgs mouseEventArgs, IInputElement relativeTo)
        => mouseEventArgs.GetPosition(relativeTo);

    /// <summary>
    /// Bumps the OCR stamp before resetting the shell state, so any extraction still running
    /// discards its result.
    /// </summary>
    private void ResetOcrState()
    {
        _ocrOperationVersion++;
        ShellStateController.ResetOcrState();
    }

    /// <summary>
    /// Playback timer ticks are delegated to the motion controller. Being an async void handler,
    /// exceptions go to the dispatcher.
    /// </summary>
    private async void MotionPlaybackTimer_Tick(object? sender, EventArgs e)
        => await MotionController.HandlePlaybackTickAsync();

    /// <summary>
    /// Carries whether removing a snapshot needs a discard confirmation, as decided by
    /// GetCaptureHistoryRemovalDisposition.
    /// </summary>
    private readonly record struct CaptureHistoryRemovalDisposition(bool RequiresConfirmation);

    /// <summary>
    /// Adapts a WPF window to the WinForms owner interface so the color dialog can be modal to the
    /// editor. The handle is read once, at construction.
    /// </summary>
    private sealed class Win32WindowHandle : System.Windows.Forms.IWin32Window
    {
        public Win32WindowHandle(Window owner)
        {
            Handle = new System.Windows.Interop.WindowInteropHelper(owner).Handle;
        }

        public nint Handle { get; }
    }
}
