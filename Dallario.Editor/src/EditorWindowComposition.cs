/*
 * Builds the editor window's whole object graph in one static factory. Each service is constructed
 * here unless the options object supplies a substitute, and the shared instances are handed to the
 * controllers, so many controllers read and change the same session, annotation and file state.
 * Construction order follows dependencies: services first, then the shell state and annotation
 * controllers, then the controllers that take them, and the recent-workspace window controller
 * last because it needs open methods from the still controllers. The viewport shell is then
 * pointed at the interaction controllers, and every piece is returned in one object built entirely
 * through required init properties.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Dallario.Editor.Controls;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Holds the instances that Create wires together. Every property is required and init-only, so the
/// object can only be built through a full object initializer, and nothing can be swapped after
/// creation. Some objects Create builds, such as the hotkey configuration and still intake
/// services, are not exposed here and are reached only through the controllers that received them.
/// </summary>
internal sealed class EditorWindowComposition
{
    /// <summary>
    /// These three presentation services are the same instances passed to the launch workflow
    /// controller, so state read through these properties matches what that controller uses.
    /// </summary>
    public required DesktopAuthStatePresentationService DesktopAuthStatePresentationService { get; init; }
    public required DesktopAccessStatePresentationService DesktopAccessStatePresentationService { get; init; }
    public required DesktopLicenseStatePresentationService DesktopLicenseStatePresentationService { get; init; }
    /// <summary>
    /// One capture session instance is shared by the shell state, motion, still image, still
    /// project, guide, ticket pack and pinned still controllers, so a capture loaded by one is the
    /// capture the others see.
    /// </summary>
    public required CaptureSessionService CaptureSessionService { get; init; }
    /// <summary>
    /// The single file service instance also backs ticket pack and case folder export, still
    /// session persistence, still projects, still image intake and motion frame materialization.
    /// </summary>
    public required CaptureFileService CaptureFileService { get; init; }
    public required StillCaptureSessionPersistenceService StillCaptureSessionPersistenceService { get; init; }
    public required CapturePresentationService CapturePresentationService { get; init; }
    /// <summary>
    /// May be the substitute from the options rather than a new instance. Either way it is the same
    /// object whose CopyText the precision inspector calls.
    /// </summary>
    public required ClipboardService ClipboardService { get; init; }
    public required GuidePackagingService GuidePackagingService { get; init; }
    public required TicketPackExportService TicketPackExportService { get; init; }
    public required CaseFolderExportService CaseFolderExportService { get; init; }
    public required GuideAuthoringSessionService GuideAuthoringSessionService { get; init; }
    public required GuideBuilderSelectionService GuideBuilderSelectionService { get; init; }
    public required AnimatedGifExportService AnimatedGifExportService { get; init; }
    /// <summary>
    /// May be the options substitute. When no frame export delegate is supplied,
    /// ExportMp4FramesAsync is bound to this instance's ExportAsync.
    /// </summary>
    public required MotionMp4ExportService MotionMp4ExportService { get; init; }
    public required MotionGifExportPolicyService MotionGifExportPolicyService { get; init; }
    public required MotionExportPresetService MotionExportPresetService { get; init; }
    public required MotionPlaybackReviewService MotionPlaybackReviewService { get; init; }
    public required MotionMarkupSessionService MotionMarkupSessionService { get; init; }
    public required CaptureHandoffService CaptureHandoffService { get; init; }
    public required EditorLaunchArgumentService LaunchArgumentService { get; init; }
    public required EditorCaptureWorkflowStateService CaptureWorkflowStateService { get; init; }
    public required EditorCaptureHistoryStripService CaptureHistoryStripService { get; init; }
    public required EditorMotionSessionHistoryService MotionSessionHistoryService { get; init; }
    public required EditorMotionSessionHandoffService MotionSessionHandoffService { get; init; }
    public required EditorMotionFrameMaterializationService MotionFrameMaterializationService { get; init; }
    public required EditorMotionScrubDebounceService MotionScrubDebounceService { get; init; }
    public required EditorAnnotationStyleSelectionService AnnotationStyleSelectionService { get; init; }
    public required EditorAnnotationInteractionService AnnotationInteractionService { get; init; }
    public required EditorCaptureStructureInteractionService CaptureStructureInteractionService { get; init; }
    public required AnnotationStyleCatalogService AnnotationStyleCatalogService { get; init; }
    public required CustomAnnotationStyleService CustomAnnotationStyleService { get; init; }
    public required AnnotationSelectionService AnnotationSelectionService { get; init; }
    /// <summary>
    /// The annotation session whose HasAnnotations and Annotations decide what createExportImage
    /// returns for motion export and pinned stills.
    /// </summary>
    public required AnnotationSessionService AnnotationSessionService { get; init; }
    public required AnnotationRenderService AnnotationRenderService { get; init; }
    public required LocalOcrService LocalOcrService { get; init; }
    public required TextExtractionPresentationService TextExtractionPresentationService { get; init; }
    public required WorkflowStatusService WorkflowStatusService { get; init; }
    public required RecentWorkspaceService RecentWorkspaceService { get; init; }
    public required EditorWindowPlacementService EditorWindowPlacementService { get; init; }
    /// <summary>
    /// Either the options substitute or a default client. Create only constructs it; nothing here
    /// connects it.
    /// </summary>
    public required CaptureHostClientService CaptureHostClient { get; init; }
    /// <summary>
    /// The default client is built with a fixed pipe name and executable name. A substitute from
    /// the options replaces both.
    /// </summary>
    public required HostProcessClientService ControlHostClient { get; init; }
    /// <summary>
    /// Defaults call ShowDialog with the given owner window. Tests can replace them to avoid
    /// showing real dialogs.
    /// </summary>
    public required Func<Microsoft.Win32.SaveFileDialog, Window, bool?> ShowSaveFileDialog { get; init; }
    public required Func<Microsoft.Win32.OpenFileDialog, Window, bool?> ShowOpenFileDialog { get; init; }
    /// <summary>
    /// The default chooses the MessageBox.Show overload without an owner when the window argument
    /// is null, so a null owner does not throw.
    /// </summary>
    public required Func<Window, string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult> ShowMessageBox { get; init; }
    /// <summary>
    /// Required from the options; Create throws if it is missing. The same delegate is assigned to
    /// the viewport shell's ResolveMousePositionOverride.
    /// </summary>
    public required Func<MouseEventArgs, IInputElement, System.Windows.Point> ResolveMousePosition { get; init; }
    /// <summary>
    /// Defaults to ExtractTextAsync bound to the LocalOcrService instance stored in
    /// LocalOcrService.
    /// </summary>
    public required Func<System.Windows.Media.Imaging.BitmapSource, Task<Dallario.Models.OcrExtractionResult>> ExtractTextAsync { get; init; }
    public required Func<IReadOnlyList<System.Windows.Media.Imaging.BitmapSource>, string, int, int, IProgress<Dallario.Models.MotionExportProgress>?, CancellationToken, Task<AnimatedGifExportResult>> ExportGifAsync { get; init; }
    public required Func<IReadOnlyList<System.Windows.Media.Imaging.BitmapSource>, string, int, int, IProgress<Dallario.Models.MotionExportProgress>?, CancellationToken, Task<MotionMp4ExportResult>> ExportMp4FramesAsync { get; init; }
    /// <summary>
    /// Has no default. Create throws ArgumentNullException when the options leave it null.
    /// </summary>
    public required Func<Dallario.Models.MotionCaptureSession, string, int, IProgress<Dallario.Models.MotionExportProgress>?, CancellationToken, Task<MotionMp4ExportResult>> ExportActiveMp4Async { get; init; }
    /// <summary>
    /// This and the next three directory overrides are copied from the options unchanged. They
    /// record the values the corresponding services and controllers received at construction.
    /// </summary>
    public required string? StillSessionDirectoryOverride { get; init; }
    public required string? CustomAnnotationStyleDirectoryOverride { get; init; }
    public required string? EditorWindowPlacementDirectoryOverride { get; init; }
    public required string? RecentWorkspaceDirectoryOverride { get; init; }
    /// <summary>
    /// The guide builder window's buttons call methods bound to the GuideWorkflowController and
    /// ShellStateController instances exposed below.
    /// </summary>
    public required GuideBuilderWindowController GuideBuilderWindowController { get; init; }
    public required PinnedStillReferenceWindowController PinnedStillReferenceWindowController { get; init; }
    /// <summary>
    /// The same object that TrackRecentWorkspaceArtifact refreshes through its captured variable.
    /// </summary>
    public required RecentWorkspaceWindowController RecentWorkspaceWindowController { get; init; }
    public required EditorSurfaceSelectionController SurfaceSelectionController { get; init; }
    public required EditorStructureInteractionController StructureInteractionController { get; init; }
    public required EditorPrecisionInspectorController PrecisionInspectorController { get; init; }
    public required EditorGuideWorkflowController GuideWorkflowController { get; init; }
    public required EditorTicketPackWorkflowController TicketPackWorkflowController { get; init; }
    public required EditorLaunchWorkflowController LaunchWorkflowController { get; init; }
    public required EditorShellStateController ShellStateController { get; init; }
    public required EditorAnnotationController AnnotationController { get; init; }
    public required EditorHotkeyController HotkeyController { get; init; }
    public required EditorMotionController MotionController { get; init; }
    public required EditorStillImageWorkflowController StillImageWorkflowController { get; init; }
    /// <summary>
    /// The same instance that was passed to SurfaceSelectionController.
    /// </summary>
    public required EditorStillRepairService StillRepairService { get; init; }
    public required EditorStillProjectController StillProjectController { get; init; }

    /// <summary>
    /// All five arguments must be non-null. The options must also provide ResolveMousePosition and
    /// ExportActiveMp4Async, because those two have no defaults. Every other nullable option falls
    /// back to a default built here.
    /// </summary>
    public static EditorWindowComposition Create(
        MainWindow owner,
        Dallario.ViewModels.MainViewModel viewModel,
        EditorCommandBarControl commandBarControl,
        EditorViewportShellControl viewportShell,
        EditorWindowCompositionOptions options)
    {
        // The argument checks run before anything is constructed, so a null argument fails without
        // creating any service.
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(commandBarControl);
        ArgumentNullException.ThrowIfNull(viewportShell);
        ArgumentNullException.ThrowIfNull(options);

        var desktopAuthStatePresentationService = new DesktopAuthStatePresentationService();
        var desktopAccessStatePresentationService = new DesktopAccessStatePresentationService();
        var desktopLicenseStatePresentationService = new DesktopLicenseStatePresentationService();
        var captureSessionService = new CaptureSessionService();
        var captureFileService = new CaptureFileService();
        var capturePresentationService = new CapturePresentationService();
        // The pattern "options value ?? new instance" lets a host or test inject one service while
        // everything else keeps its default. The substitute is then shared exactly like a default
        // would be.
        var clipboardService = options.ClipboardService ?? new ClipboardService();
        var editorClipboardImageService = new EditorClipboardImageService();
        var guidePackagingService = new GuidePackagingService();
        // Ticket pack and case folder export both receive the same file and guide packaging
        // instances.
        var ticketPackExportService = new TicketPackExportService(captureFileService, guidePackagingService);
        var caseFolderExportService = new CaseFolderExportService(captureFileService, guidePackagingService);
        var guideAuthoringSessionService = new GuideAuthoringSessionService();
        var guideBuilderSelectionService = new GuideBuilderSelectionService();
        var animatedGifExportService = new AnimatedGifExportService();
        var motionMp4ExportService = options.MotionMp4ExportService ?? new MotionMp4ExportService();
        var motionGifExportPolicyService = new MotionGifExportPolicyService();
        var motionExportPresetService = new MotionExportPresetService();
        var motionPlaybackReviewService = new MotionPlaybackReviewService();
        var motionMarkupSessionService = new MotionMarkupSessionService();
        var captureHandoffService = new CaptureHandoffService();
        var annotationStyleCatalogService = new AnnotationStyleCatalogService();
        var customAnnotationStyleService = new CustomAnnotationStyleService();
        var annotationSelectionService = new AnnotationSelectionService();
        var annotationSessionService = new AnnotationSessionService();
        var annotationRenderService = new AnnotationRenderService();
        var localOcrService = new LocalOcrService();
        var textExtractionPresentationService = new TextExtractionPresentationService();
        var workflowStatusService = new WorkflowStatusService();
        var recentWorkspaceService = new RecentWorkspaceService();
        var stillImagePresentationExportService = new StillImagePresentationExportService();
        // When a substitute placement service is given, EditorWindowPlacementDirectoryOverride is
        // not applied to it. The value is still stored in the returned property.
        var editorWindowPlacementService = options.EditorWindowPlacementService ?? new EditorWindowPlacementService(options.EditorWindowPlacementDirectoryOverride);
        var captureHostClient = options.CaptureHostClient ?? new CaptureHostClientService();
        // The pipe and executable names are used only when the options supply no control host
        // client.
        var controlHostClient = options.ControlHostClient ?? new HostProcessClientService(
            "Dallario.Control.Pipe",
            "Dallario.Control.exe");
        // Static lambdas capture nothing. The dialog and the owner come entirely from the call
        // arguments.
        var showSaveFileDialog = options.ShowSaveFileDialog ?? (static (dialog, dialogOwner) => dialog.ShowDialog(dialogOwner));
        var showOpenFileDialog = options.ShowOpenFileDialog ?? (static (dialog, dialogOwner) => dialog.ShowDialog(dialogOwner));
        // The null test selects between the owned and unowned MessageBox.Show overloads.
        var showMessageBox = options.ShowMessageBox ?? (static (dialogOwner, message, title, buttons, icon) =>
            dialogOwner is null
                ? MessageBox.Show(message, title, buttons, icon)
                : MessageBox.Show(dialogOwner, message, title, buttons, icon));
        // The throw expression raises ArgumentNullException with the parameter name
        // "ResolveMousePosition" when the option is null. That happens after the services above
        // are created but before any controller exists.
        var resolveMousePosition = options.ResolveMousePosition ?? throw new ArgumentNullException(nameof(options.ResolveMousePosition));
        // The method group conversion binds the delegate to this localOcrService instance, so
        // default extraction and the exposed LocalOcrService are the same object.
        var extractTextAsync = options.ExtractTextAsync ?? localOcrService.ExtractTextAsync;
        // Binds to the animatedGifExportService created above unless the options supply a GIF
        // export delegate.
        var exportGifAsync = options.ExportGifAsync ?? animatedGifExportService.ExportAsync;
        // Binds to motionMp4ExportService, which may itself be the options substitute.
        var exportMp4FramesAsync = options.ExportMp4FramesAsync ?? motionMp4ExportService.ExportAsync;
        // Same rule as ResolveMousePosition: a missing option stops composition with an
        // ArgumentNullException.
        var exportActiveMp4Async = options.ExportActiveMp4Async ?? throw new ArgumentNullException(nameof(options.ExportActiveMp4Async));
        // Persistence and project services are built on the shared file service, so saved sessions
        // and projects go through the same file handling.
        var stillCaptureSessionPersistenceService = new StillCaptureSessionPersistenceService(captureFileService);
        var stillCaptureProjectService = new StillCaptureProjectService(captureFileService);
        var hotkeyConfigurationService = new HotkeyConfigurationService();
        var launchArgumentService = new EditorLaunchArgumentService(captureHandoffService);
        // The capture workflow, history strip and comparison state services all read from the one
        // capturePresentationService.
        var captureWorkflowStateService = new EditorCaptureWorkflowStateService(capturePresentationService);
        var captureHistoryStripService = new EditorCaptureHistoryStripService(capturePresentationService);
        var motionSessionHistoryService = new EditorMotionSessionHistoryService();
        var comparisonWorkflowStateService = new EditorComparisonWorkflowStateService(capturePresentationService);
        // The review and markup sessions passed here are the same instances given to export,
        // handoff, materialization and the motion controller, so review state stays consistent
        // across them.
        var motionReviewStateService = new EditorMotionReviewStateService(motionPlaybackReviewService, motionMarkupSessionService);
        var guideWorkflowStateService = new EditorGuideWorkflowStateService(motionPlaybackReviewService);
        var stillProjectWorkflowService = new EditorStillProjectWorkflowService();
        var ocrReviewStateService = new EditorOcrReviewStateService(textExtractionPresentationService);
        var sessionContextPresentationService = new EditorSessionContextPresentationService();
        // Combines GIF policy, export presets, playback review and markup into one export workflow
        // for the motion controller.
        var motionExportWorkflowService = new EditorMotionExportWorkflowService(
            motionGifExportPolicyService,
            motionExportPresetService,
            motionPlaybackReviewService,
            motionMarkupSessionService);
        // Takes captureWorkflowStateService, so it can only be built after that service exists.
        var motionSessionHandoffService = new EditorMotionSessionHandoffService(
            captureHandoffService,
            motionPlaybackReviewService,
            captureWorkflowStateService);
        // Uses the markup session together with the render service and the file service, so frames
        // it materializes can carry the same markup that the motion review shows.
        var motionFrameMaterializationService = new EditorMotionFrameMaterializationService(
            captureHandoffService,
            motionMarkupSessionService,
            annotationRenderService,
            captureFileService);
        var motionScrubDebounceService = new EditorMotionScrubDebounceService();
        var annotationStyleSelectionService = new EditorAnnotationStyleSelectionService(annotationStyleCatalogService);
        var annotationInteractionService = new EditorAnnotationInteractionService(annotationSelectionService, annotationSessionService);
        var captureStructureInteractionService = new EditorCaptureStructureInteractionService();
        // Built before the annotation, motion, still image, still project, guide and pinned
        // controllers because several of them take it as a dependency. It receives the guide
        // document title straight from the options.
        var shellStateController = new EditorShellStateController(
            viewModel,
            owner,
            capturePresentationService,
            captureSessionService,
            guideAuthoringSessionService,
            motionMarkupSessionService,
            comparisonWorkflowStateService,
            guideWorkflowStateService,
            ocrReviewStateService,
            sessionContextPresentationService,
            options.GuideDocumentTitle);
        // Must exist before the motion, still image, still project and structure interaction
        // controllers, which all take it. It is also installed as the viewport's annotation
        // interaction host.
        var annotationController = new EditorAnnotationController(
            viewModel,
            owner,
            commandBarControl,
            viewportShell,
            annotationStyleSelectionService,
            annotationInteractionService,
            annotationStyleCatalogService,
            customAnnotationStyleService,
            annotationSelectionService,
            annotationSessionService,
            motionMarkupSessionService,
            captureStructureInteractionService,
            options.CustomAnnotationStyleDirectoryOverride);
        // Created just before the still image workflow controller, which is its only consumer.
        var stillImageIntakeService = new EditorStillImageIntakeService(captureFileService);
        // Receives the three desktop presentation services, so the launch flow reports auth,
        // license and access state from the instances exposed on this object.
        var launchWorkflowController = new EditorLaunchWorkflowController(
            viewModel,
            owner,
            launchArgumentService,
            workflowStatusService,
            desktopAuthStatePresentationService,
            desktopLicenseStatePresentationService,
            desktopAccessStatePresentationService);
        // The recording service shares the configuration service instance, so recorded hotkeys and
        // loaded settings use one configuration object.
        var hotkeyController = new EditorHotkeyController(
            viewModel,
            owner,
            hotkeyConfigurationService,
            new EditorHotkeyRecordingService(hotkeyConfigurationService),
            options.HotkeySettingsDirectoryOverride);
        // Burns the current annotation session into the snapshot image only when annotations
        // exist. Otherwise the snapshot's own image is returned unchanged, so callers must not
        // assume they get a new bitmap. The pinned still reference window uses the same delegate,
        // so changes here affect both motion export and pinned stills.
        Func<Dallario.Models.CaptureSnapshot, System.Windows.Media.Imaging.BitmapSource> createExportImage = snapshot =>
        {
            ArgumentNullException.ThrowIfNull(snapshot);
            return annotationSessionService.HasAnnotations
                ? annotationRenderService.Flatten(snapshot.Image, annotationSessionService.Annotations)
                : snapshot.Image;
        };
        // Declared as null ahead of TrackRecentWorkspaceArtifact so the local function can capture the
        // variable before the controller exists. It is only assigned further down, because that
        // controller needs the still-image and still-project open methods, which are built after
        // the callback is handed out. Any artifact tracked before that assignment is still
        // recorded, but no window refresh happens.
        var recentWorkspaceWindowController = null as RecentWorkspaceWindowController;
        void TrackRecentWorkspaceArtifact(
            string path,
            Dallario.Models.RecentWorkspaceArtifactKind kind,
            Dallario.Models.RecentWorkspaceArtifactMetadata? metadata)
        {
            // Every controller that receives TrackRecentWorkspaceArtifact records through this one service
            // and the same directory override. Exports from stills, projects, guides and ticket
            // packs therefore land in a single recent-work list.
            recentWorkspaceService.TrackArtifact(
                path,
                kind,
                metadata,
                options.RecentWorkspaceDirectoryOverride);
            recentWorkspaceWindowController?.RefreshIfOpen();
        }

        // Receives createExportImage and the three export delegates resolved above, so substitutes
        // from the options reach motion export through this controller.
        var motionController = new EditorMotionController(
            viewModel,
            owner,
            annotationController,
            shellStateController,
            captureSessionService,
            captureHandoffService,
            motionPlaybackReviewService,
            motionMarkupSessionService,
            annotationSessionService,
            captureWorkflowStateService,
            motionReviewStateService,
            motionExportWorkflowService,
            motionSessionHandoffService,
            motionFrameMaterializationService,
            motionScrubDebounceService,
            motionExportPresetService,
            animatedGifExportService,
            motionMp4ExportService,
            workflowStatusService,
            showSaveFileDialog,
            exportGifAsync,
            exportMp4FramesAsync,
            exportActiveMp4Async,
            createExportImage);
        // Receives TrackRecentWorkspaceArtifact, so still images it saves or exports can appear in the
        // recent-work list.
        var stillImageWorkflowController = new EditorStillImageWorkflowController(
            viewModel,
            owner,
            captureSessionService,
            captureFileService,
            clipboardService,
            stillCaptureSessionPersistenceService,
            stillImageIntakeService,
            editorClipboardImageService,
            captureWorkflowStateService,
            guideAuthoringSessionService,
            motionMarkupSessionService,
            annotationSessionService,
            annotationController,
            shellStateController,
            workflowStatusService,
            stillImagePresentationExportService,
            options.StillSessionDirectoryOverride,
            TrackRecentWorkspaceArtifact);
        // Kept in a local so that the instance given to surface selection is the one exposed as
        // StillRepairService.
        var stillRepairService = new EditorStillRepairService();
        // Built before the structure interaction controller, which takes it as a dependency.
        var surfaceSelectionController = new EditorSurfaceSelectionController(
            viewModel,
            owner,
            viewportShell,
            new EditorStillCropService(),
            stillRepairService,
            workflowStatusService);
        // Shares the annotation session and structure interaction service with the annotation
        // controller, so structure edits and annotations act on the same state.
        var structureInteractionController = new EditorStructureInteractionController(
            viewModel,
            owner,
            annotationController,
            surfaceSelectionController,
            annotationSessionService,
            captureStructureInteractionService);
        // Receives the guide title and still session directory from the options plus
        // TrackRecentWorkspaceArtifact, so saved projects are recorded in the recent-work list.
        var stillProjectController = new EditorStillProjectController(
            viewModel,
            owner,
            captureSessionService,
            stillCaptureSessionPersistenceService,
            stillCaptureProjectService,
            stillProjectWorkflowService,
            captureWorkflowStateService,
            guideAuthoringSessionService,
            annotationSessionService,
            annotationController,
            shellStateController,
            workflowStatusService,
            options.GuideDocumentTitle,
            options.StillSessionDirectoryOverride,
            TrackRecentWorkspaceArtifact);
        // Exports made here are reported through TrackRecentWorkspaceArtifact. Its export and
        // reset methods are later handed to the guide builder window.
        var guideWorkflowController = new EditorGuideWorkflowController(
            viewModel,
            owner,
            captureSessionService,
            guidePackagingService,
            guideAuthoringSessionService,
            shellStateController,
            workflowStatusService,
            TrackRecentWorkspaceArtifact);
        // Ticket pack and case folder exports both go through this controller and are tracked as
        // recent artifacts.
        var ticketPackWorkflowController = new EditorTicketPackWorkflowController(
            viewModel,
            owner,
            captureSessionService,
            ticketPackExportService,
            caseFolderExportService,
            workflowStatusService,
            TrackRecentWorkspaceArtifact);
        // The method groups are bound to the existing guide workflow and shell state controllers,
        // so the builder window's actions change the same guide session. Status goes through
        // options.ApplyWorkflowStatus, not through workflowStatusService.
        var guideBuilderWindowController = new GuideBuilderWindowController(
            owner,
            viewModel,
            guideBuilderSelectionService,
            guideWorkflowController.ExportGuide,
            guideWorkflowController.ExportAppendix,
            guideWorkflowController.ExportChecklist,
            guideWorkflowController.ResetGuide,
            shellStateController.MoveGuideStepUp,
            shellStateController.MoveGuideStepDown,
            shellStateController.RemoveGuideStep,
            options.ApplyWorkflowStatus);
        // Uses the same createExportImage delegate as motion export, so pinned stills reflect the
        // current annotations whenever any exist.
        var pinnedStillReferenceWindowController = new PinnedStillReferenceWindowController(
            owner,
            viewModel,
            captureSessionService,
            annotationSessionService,
            capturePresentationService,
            createExportImage,
            options.ApplyWorkflowStatus);
        // Assigning here completes the link that TrackRecentWorkspaceArtifact reads through the captured
        // variable. Reopening a still image or project goes back through the existing controllers'
        // open methods.
        recentWorkspaceWindowController = new RecentWorkspaceWindowController(
            owner,
            recentWorkspaceService,
            options.RecentWorkspaceDirectoryOverride,
            stillImageWorkflowController.OpenStillImage,
            stillProjectController.OpenStillProject,
            null,
            null,
            options.ApplyWorkflowStatus,
            null);
        // clipboardService.CopyText is bound to the possibly substituted clipboard instance, so
        // copied inspector values go through that same service.
        var precisionInspectorController = new EditorPrecisionInspectorController(
            viewModel,
            new EditorPrecisionInspectorService(),
            clipboardService.CopyText,
            options.ApplyWorkflowStatus,
            workflowStatusService);
        // The viewport hosts are attached only after every controller exists, which routes pointer
        // input on the shell to these instances.
        viewportShell.ResolveMousePositionOverride = resolveMousePosition;
        viewportShell.AnnotationInteractionHost = annotationController;
        viewportShell.SurfaceSelectionInteractionHost = surfaceSelectionController;
        viewportShell.StructureInteractionHost = structureInteractionController;
        viewportShell.PrecisionInspectorController = precisionInspectorController;

        // Because every property is required, this initializer must set all of them or the code
        // does not compile. Each value is the local built or resolved above, so the exposed
        // objects are the same ones wired into the controllers.
        return new EditorWindowComposition
        {
            DesktopAuthStatePresentationService = desktopAuthStatePresentationService,
            DesktopAccessStatePresentationService = desktopAccessStatePresentationService,
            DesktopLicenseStatePresentationService = desktopLicenseStatePresentationService,
            CaptureSessionService = captureSessionService,
            CaptureFileService = captureFileService,
            StillCaptureSessionPersistenceService = stillCaptureSessionPersistenceService,
            CapturePresentationService = capturePresentationService,
            ClipboardService = clipboardService,
            GuidePackagingService = guidePackagingService,
            TicketPackExportService = ticketPackExportService,
            CaseFolderExportService = caseFolderExportService,
            GuideAuthoringSessionService = guideAuthoringSessionService,
            GuideBuilderSelectionService = guideBuilderSelectionService,
            AnimatedGifExportService = animatedGifExportService,
            MotionMp4ExportService = motionMp4ExportService,
            MotionGifExportPolicyService = motionGifExportPolicyService,
            MotionExportPresetService = motionExportPresetService,
            MotionPlaybackReviewService = motionPlaybackReviewService,
            MotionMarkupSessionService = motionMarkupSessionService,
            CaptureHandoffService = captureHandoffService,
            LaunchArgumentService = launchArgumentService,
            CaptureWorkflowStateService = captureWorkflowStateService,
            CaptureHistoryStripService = captureHistoryStripService,
            MotionSessionHistoryService = motionSessionHistoryService,
            MotionSessionHandoffService = motionSessionHandoffService,
            MotionFrameMaterializationService = motionFrameMaterializationService,
            MotionScrubDebounceService = motionScrubDebounceService,
            AnnotationStyleSelectionService = annotationStyleSelectionService,
            AnnotationInteractionService = annotationInteractionService,
            CaptureStructureInteractionService = captureStructureInteractionService,
            AnnotationStyleCatalogService = annotationStyleCatalogService,
            CustomAnnotationStyleService = customAnnotationStyleService,
            AnnotationSelectionService = annotationSelectionService,
            AnnotationSessionService = annotationSessionService,
            AnnotationRenderService = annotationRenderService,
            LocalOcrService = localOcrService,
            TextExtractionPresentationService = textExtractionPresentationService,
            WorkflowStatusService = workflowStatusService,
            RecentWorkspaceService = recentWorkspaceService,
            EditorWindowPlacementService = editorWindowPlacementService,
            CaptureHostClient = captureHostClient,
            ControlHostClient = controlHostClient,
            ShowSaveFileDialog = showSaveFileDialog,
            ShowOpenFileDialog = showOpenFileDialog,
            ShowMessageBox = showMessageBox,
            ResolveMousePosition = resolveMousePosition,
            ExtractTextAsync = extractTextAsync,
            ExportGifAsync = exportGifAsync,
            ExportMp4FramesAsync = exportMp4FramesAsync,
            ExportActiveMp4Async = exportActiveMp4Async,
            StillSessionDirectoryOverride = options.StillSessionDirectoryOverride,
            CustomAnnotationStyleDirectoryOverride = options.CustomAnnotationStyleDirectoryOverride,
            EditorWindowPlacementDirectoryOverride = options.EditorWindowPlacementDirectoryOverride,
            RecentWorkspaceDirectoryOverride = options.RecentWorkspaceDirectoryOverride,
            GuideBuilderWindowController = guideBuilderWindowController,
            PinnedStillReferenceWindowController = pinnedStillReferenceWindowController,
            RecentWorkspaceWindowController = recentWorkspaceWindowController,
            SurfaceSelectionController = surfaceSelectionController,
            StructureInteractionController = structureInteractionController,
            PrecisionInspectorController = precisionInspectorController,
            GuideWorkflowController = guideWorkflowController,
            TicketPackWorkflowController = ticketPackWorkflowController,
            LaunchWorkflowController = launchWorkflowController,
            ShellStateController = shellStateController,
            AnnotationController = annotationController,
            HotkeyController = hotkeyController,
            MotionController = motionController,
            StillImageWorkflowController = stillImageWorkflowController,
            StillRepairService = stillRepairService,
            StillProjectController = stillProjectController
        };
    }
}
