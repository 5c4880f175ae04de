/*
 * Coordinates still-image work in the editor: opening images from a dialog or a path, copying to
 * the clipboard, saving and downloading PNG variants, and applying, undoing and redoing derived
 * still edits. Copy operations read the capture session's CurrentCapture, while save and download
 * operations read LastCapture. Output that should show editor rendering goes through the host's
 * CreateExportImage; raw output writes the snapshot image as it is. Failures are reported to the
 * user as a WorkflowStatus through the host, not thrown to the caller. Import, derived edits and
 * undo/redo end with the same reset-and-refresh sequence, and still-capture history is persisted
 * after each change with motion captures filtered out.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Dallario.Models;
using Dallario.Services;
using Dallario.ViewModels;

namespace Dallario;

/// <summary>
/// Stateless apart from the two derived-edit history stacks; every other piece of session state
/// lives in the injected services, view model and host.
/// </summary>
internal sealed class EditorStillImageWorkflowController
{
    private readonly MainViewModel _viewModel;
    private readonly IEditorStillImageWorkflowControllerHost _host;
    private readonly CaptureSessionService _captureSessionService;
    private readonly CaptureFileService _captureFileService;
    private readonly ClipboardService _clipboardService;
    private readonly StillCaptureSessionPersistenceService _stillCaptureSessionPersistenceService;
    private readonly EditorStillImageIntakeService _stillImageIntakeService;
    private readonly EditorClipboardImageService _clipboardImageService;
    private readonly EditorCaptureWorkflowStateService _captureWorkflowStateService;
    private readonly GuideAuthoringSessionService _guideAuthoringSessionService;
    private readonly MotionMarkupSessionService _motionMarkupSessionService;
    private readonly AnnotationSessionService _annotationSessionService;
    private readonly EditorAnnotationController _annotationController;
    private readonly EditorShellStateController _shellStateController;
    private readonly WorkflowStatusService _workflowStatusService;
    private readonly StillImagePresentationExportService _stillImagePresentationExportService;
    /// <summary>
    /// Passed unchanged to every persistence call and may be null.
    /// </summary>
    private readonly string? _stillSessionDirectoryOverride;
    /// <summary>
    /// Called after each successful open or save, with the file path, its kind and metadata built
    /// from the current view model, snapshot and annotations.
    /// </summary>
    private readonly Action<string, RecentWorkspaceArtifactKind, RecentWorkspaceArtifactMetadata> _trackRecentWorkspaceArtifact;
    /// <summary>
    /// Undo entries. An entry is usable only while the current capture is the exact DerivedSnapshot
    /// instance it recorded.
    /// </summary>
    private readonly Stack<DerivedStillEditHistoryEntry> _undoDerivedStillEdits = new();
    /// <summary>
    /// Redo entries. An entry is usable only while the current capture is the exact
    /// PriorCurrentSnapshot instance it recorded.
    /// </summary>
    private readonly Stack<DerivedStillEditHistoryEntry> _redoDerivedStillEdits = new();

    internal EditorStillImageWorkflowController(
        MainViewModel viewModel,
        IEditorStillImageWorkflowControllerHost host,
        CaptureSessionService captureSessionService,
        CaptureFileService captureFileService,
        ClipboardService clipboardService,
        StillCaptureSessionPersistenceService stillCaptureSessionPersistenceService,
        EditorStillImageIntakeService stillImageIntakeService,
        EditorClipboardImageService clipboardImageService,
        EditorCaptureWorkflowStateService captureWorkflowStateService,
        GuideAuthoringSessionService guideAuthoringSessionService,
        MotionMarkupSessionService motionMarkupSessionService,
        AnnotationSessionService annotationSessionService,
        EditorAnnotationController annotationController,
        EditorShellStateController shellStateController,
        WorkflowStatusService workflowStatusService,
        StillImagePresentationExportService stillImagePresentationExportService,
        string? stillSessionDirectoryOverride,
        Action<string, RecentWorkspaceArtifactKind, RecentWorkspaceArtifactMetadata>? trackRecentWorkspaceArtifact = null)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _captureSessionService = captureSessionService ?? throw new ArgumentNullException(nameof(captureSessionService));
        _captureFileService = captureFileService ?? throw new ArgumentNullException(nameof(captureFileService));
        _clipboardService = clipboardService ?? throw new ArgumentNullException(nameof(clipboardService));
        _stillCaptureSessionPersistenceService = stillCaptureSessionPersistenceService ?? throw new ArgumentNullException(nameof(stillCaptureSessionPersistenceService));
        _stillImageIntakeService = stillImageIntakeService ?? throw new ArgumentNullException(nameof(stillImageIntakeService));
        _clipboardImageService = clipboardImageService ?? throw new ArgumentNullException(nameof(clipboardImageService));
        _captureWorkflowStateService = captureWorkflowStateService ?? throw new ArgumentNullException(nameof(captureWorkflowStateService));
        _guideAuthoringSessionService = guideAuthoringSessionService ?? throw new ArgumentNullException(nameof(guideAuthoringSessionService));
        _motionMarkupSessionService = motionMarkupSessionService ?? throw new ArgumentNullException(nameof(motionMarkupSessionService));
        _annotationSessionService = annotationSessionService ?? throw new ArgumentNullException(nameof(annotationSessionService));
        _annotationController = annotationController ?? throw new ArgumentNullException(nameof(annotationController));
        _shellStateController = shellStateController ?? throw new ArgumentNullException(nameof(shellStateController));
        _workflowStatusService = workflowStatusService ?? throw new ArgumentNullException(nameof(workflowStatusService));
        _stillImagePresentationExportService = stillImagePresentationExportService ?? throw new ArgumentNullException(nameof(stillImagePresentationExportService));
        _stillSessionDirectoryOverride = stillSessionDirectoryOverride;
        // A no-op default lets every call site invoke the callback without a null check.
        _trackRecentWorkspaceArtifact = trackRecentWorkspaceArtifact ?? (static (_, _, _) => { });
    }

    internal bool TryResolveDroppedStillImagePath(IDataObject dataObject, out string? path)
        => _stillImageIntakeService.TryResolveDroppedStillImagePath(dataObject, out path);

    internal bool CanCopyCurrentCapture()
        => _captureSessionService.CurrentCapture is not null;

    internal bool CanCopyCurrentSelection(Rect surfaceSelection)
        => _captureSessionService.CurrentCapture is not null && _clipboardImageService.HasRenderableSelection(surfaceSelection);

    /// <summary>
    /// Compares instances, not image content. For example, after applying edit B over capture A,
    /// selecting some other capture C turns this false, even though the entry is still on the
    /// stack.
    /// </summary>
    internal bool CanUndoDerivedStillEdit
        => _undoDerivedStillEdits.Count > 0 && ReferenceEquals(_captureSessionService.CurrentCapture, _undoDerivedStillEdits.Peek().DerivedSnapshot);

    /// <summary>
    /// True only while the current capture is still the snapshot that was current before the undone
    /// edit. Reselecting anything else blocks redo.
    /// </summary>
    internal bool CanRedoDerivedStillEdit
        => _redoDerivedStillEdits.Count > 0 && ReferenceEquals(_captureSessionService.CurrentCapture, _redoDerivedStillEdits.Peek().PriorCurrentSnapshot);

    /// <summary>
    /// Copies the rendered export image, not the raw pixels. Clipboard or rendering errors become a
    /// failure status.
    /// </summary>
    internal void CopyCurrentCaptureToClipboard()
    {
        var snapshot = _captureSessionService.CurrentCapture;
        if (snapshot is null)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Copy image", "No capture is available yet."));
            return;
        }

        try
        {
            _clipboardService.CopyImage(_host.CreateExportImage(snapshot));
            _host.ApplyWorkflowStatus(new WorkflowStatus("Copied", "Copied capture to the clipboard."));
        }
        catch (Exception ex)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Copy image", ex.Message));
        }
    }

    /// <summary>
    /// The selection is cropped from the full export rendering, so any editor rendering included by
    /// the host also appears in the cropped image.
    /// </summary>
    internal void CopyCurrentSelectionToClipboard(Rect surfaceSelection)
    {
        var snapshot = _captureSessionService.CurrentCapture;
        if (snapshot is null)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Copy image", "No capture is available yet."));
            return;
        }

        // An empty or unrenderable selection is reported as a neutral Ready status, not as a
        // failure.
        if (!_clipboardImageService.HasRenderableSelection(surfaceSelection))
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Nothing selected to copy."));
            return;
        }

        try
        {
            var exportImage = _host.CreateExportImage(snapshot);
            var croppedImage = _clipboardImageService.CreateSelectionImage(exportImage, surfaceSelection);
            _clipboardService.CopyImage(croppedImage);
            _host.ApplyWorkflowStatus(new WorkflowStatus("Copied", "Copied selected area to the clipboard."));
        }
        catch (Exception ex)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Copy image", ex.Message));
        }
    }

    /// <summary>
    /// A canceled dialog returns before validation, so no error text is shown for cancellation.
    /// </summary>
    internal void OpenStillImage()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open still image",
            Filter = _stillImageIntakeService.SupportedOpenFileDialogFilter,
            InitialDirectory = _host.GetInitialWorkspaceDirectory(),
            CheckFileExists = true,
            Multiselect = false
        };

        if (_host.ShowOpenFileDialog(dialog) != true)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Canceled", "Opening an image was canceled."));
            return;
        }

        // Reuses the path overload, so dialog picks get the same validation, confirmation and
        // tracking as dropped files.
        OpenStillImage(dialog.FileName);
    }

    /// <summary>
    /// Steps run in a fixed order: validate the path, confirm replacement, load, apply, track,
    /// report. Each early exit leaves the current session untouched.
    /// </summary>
    internal void OpenStillImage(string imagePath)
    {
        if (!_stillImageIntakeService.TryValidateStillImagePath(imagePath, out var validationFailure))
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus(
                "Image open",
                validationFailure ?? "Only PNG, JPEG, BMP, and single-page TIFF still images can be opened here."));
            return;
        }

        // Confirmation comes before any loading, so choosing No changes nothing in the session.
        if (!ConfirmStillImageReplacement(imagePath))
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Canceled", "Opening an image was canceled."));
            return;
        }

        try
        {
            // The current local time is passed with the path, so each opened file gets the moment
            // of opening rather than anything read from the file.
            var snapshot = _stillImageIntakeService.LoadSnapshot(imagePath, DateTimeOffset.Now);
            ApplyImportedStillImageSnapshot(snapshot);
            // Recorded only after a successful load and apply. Opened files are tracked as
            // StillImage with the Standard role, the same as saved PNGs.
            _trackRecentWorkspaceArtifact(
                imagePath,
                RecentWorkspaceArtifactKind.StillImage,
                RecentWorkspaceMetadataFactory.CreateStillImageMetadata(
                    _viewModel,
                    snapshot,
                    _annotationSessionService.Annotations,
                    RecentWorkspaceArtifactRole.Standard));
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", $"Opened image '{Path.GetFileName(imagePath)}'."));
        }
        catch (Exception ex)
        {
            // Logged as well as shown, so the full exception survives after the status text
            // changes.
            RunLog.Error(nameof(EditorStillImageWorkflowController), $"Opening image '{imagePath}' failed.", ex);
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Image open", ex.Message));
        }
    }

    /// <summary>
    /// Save As ignores the remembered path and always asks for a destination.
    /// </summary>
    internal void SaveCurrentCaptureAsPng()
        => SaveCurrentCapture(alwaysPromptForTarget: true);

    /// <summary>
    /// A quick save (alwaysPromptForTarget false) reuses Workspace.LastSavedFilePath when it ends
    /// in .png. Example: "C:\shots\a.PNG" is overwritten without a dialog, while "notes.pdf" or an
    /// empty value falls through to the prompt.
    /// </summary>
    internal void SaveCurrentCapture(bool alwaysPromptForTarget)
    {
        var snapshot = _captureSessionService.LastCapture;
        if (snapshot is null)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Save", "No capture is available yet."));
            return;
        }

        string? destinationPath = alwaysPromptForTarget
            ? null
            : TryGetReusableStillSavePath();

        // When the prompt is canceled, TryPromptForStillSavePath has already reported the cancel
        // status, so this method only returns.
        if (string.IsNullOrWhiteSpace(destinationPath)
            && !TryPromptForStillSavePath(snapshot, out destinationPath))
        {
            return;
        }

        try
        {
            // destinationPath is non-null here: it is either a non-blank reused path or the file
            // name from a confirmed dialog.
            _captureFileService.SaveAsPng(_host.CreateExportImage(snapshot), destinationPath!);
            // Makes this file the target of the next quick save.
            _viewModel.Workspace.LastSavedFilePath = destinationPath!;
            _trackRecentWorkspaceArtifact(
                destinationPath!,
                RecentWorkspaceArtifactKind.StillImage,
                RecentWorkspaceMetadataFactory.CreateStillImageMetadata(
                    _viewModel,
                    snapshot,
                    _annotationSessionService.Annotations,
                    RecentWorkspaceArtifactRole.Standard));
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateSaveSuccessStatus());
        }
        catch (Exception ex)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("PNG save", ex.Message));
        }
    }

    /// <summary>
    /// Needs no dialog: the file name is built from the capture time inside the host's downloads
    /// directory. The result then becomes the quick-save target.
    /// </summary>
    internal void DownloadCurrentCaptureAsPng()
    {
        var snapshot = _captureSessionService.LastCapture;
        if (snapshot is null)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Download", "No capture is available yet."));
            return;
        }

        try
        {
            // Any failure to build the path is caught below and reported like a write failure.
            string path = _captureFileService.CreateDownloadPath(snapshot.CapturedAt, _host.GetDownloadsDirectory());
            _captureFileService.SaveAsPng(_host.CreateExportImage(snapshot), path);
            _viewModel.Workspace.LastSavedFilePath = path;
            _trackRecentWorkspaceArtifact(
                path,
                RecentWorkspaceArtifactKind.StillImage,
                RecentWorkspaceMetadataFactory.CreateStillImageMetadata(
                    _viewModel,
                    snapshot,
                    _annotationSessionService.Annotations,
                    RecentWorkspaceArtifactRole.Standard));
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateDownloadSuccessStatus());
        }
        catch (Exception ex)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Download", ex.Message));
        }
    }

    /// <summary>
    /// Writes snapshot.Image directly, without the host's export rendering, under a "raw" file-name
    /// suffix.
    /// </summary>
    internal void DownloadCurrentRawCaptureAsPng()
    {
        var snapshot = _captureSessionService.LastCapture;
        if (snapshot is null)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Raw export", "No capture is available yet."));
            return;
        }

        try
        {
            string path = _captureFileService.CreateDownloadPath(snapshot.CapturedAt, _host.GetDownloadsDirectory(), "raw");
            _captureFileService.SaveAsPng(snapshot.Image, path);
            // The raw file does not become the quick-save target, so a later quick save cannot
            // overwrite it with the export rendering.
            _trackRecentWorkspaceArtifact(
                path,
                RecentWorkspaceArtifactKind.StillImage,
                RecentWorkspaceMetadataFactory.CreateStillImageMetadata(
                    _viewModel,
                    snapshot,
                    _annotationSessionService.Annotations,
                    RecentWorkspaceArtifactRole.RawEvidence));
            _host.ApplyWorkflowStatus(new WorkflowStatus("Success", "Raw screenshot downloaded as PNG."));
        }
        catch (Exception ex)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Raw export", ex.Message));
        }
    }

    /// <summary>
    /// Builds the export rendering, turns it into the preset's derivative, and saves it under a
    /// preset-specific suffix in the downloads directory. It is tracked as an edited derivative.
    /// </summary>
    internal void DownloadCurrentCaptureAsPresentationPng(StillImagePresentationPreset preset)
    {
        var snapshot = _captureSessionService.LastCapture;
        if (snapshot is null)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Presentation export", "No capture is available yet."));
            return;
        }

        try
        {
            // The label is used only for the success message, so a label lookup error is reported
            // as a presentation export failure.
            string presetLabel = _stillImagePresentationExportService.GetPresetLabel(preset);
            string suffix = _stillImagePresentationExportService.GetFileNameSuffix(preset);
            string path = _captureFileService.CreateDownloadPath(snapshot.CapturedAt, _host.GetDownloadsDirectory(), suffix);
            var image = CreatePresentationImage(snapshot, preset);
            _captureFileService.SaveAsPng(image, path);
            // Like a plain download, the presentation file becomes the quick-save target.
            _viewModel.Workspace.LastSavedFilePath = path;
            _trackRecentWorkspaceArtifact(
                path,
                RecentWorkspaceArtifactKind.StillImage,
                RecentWorkspaceMetadataFactory.CreateStillImageMetadata(
                    _viewModel,
                    snapshot,
                    _annotationSessionService.Annotations,
                    RecentWorkspaceArtifactRole.EditedDerivative));
            _host.ApplyWorkflowStatus(new WorkflowStatus("Success", $"{presetLabel} downloaded as a presentation PNG."));
        }
        catch (Exception ex)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Presentation export", ex.Message));
        }
    }

    /// <summary>
    /// The user picks only the raw file's path, and the presentation file is placed beside it with
    /// the preset suffix. The raw image is written first; if the second write throws, the raw file
    /// stays on disk, but neither file is tracked and LastSavedFilePath is left unchanged.
    /// </summary>
    internal void SaveCurrentCaptureEvidencePair(StillImagePresentationPreset preset)
    {
        var snapshot = _captureSessionService.LastCapture;
        if (snapshot is null)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Evidence export", "No capture is available yet."));
            return;
        }

        // A null result means the dialog was canceled and its status was already applied.
        string? rawDestinationPath = CreateEvidencePairRawPath(snapshot);
        if (string.IsNullOrWhiteSpace(rawDestinationPath))
            return;

        try
        {
            string presetLabel = _stillImagePresentationExportService.GetPresetLabel(preset);
            string suffix = _stillImagePresentationExportService.GetFileNameSuffix(preset);
            string presetDestinationPath = _captureFileService.CreateSiblingVariantPath(rawDestinationPath, suffix, true);
            _captureFileService.SaveAsPng(snapshot.Image, rawDestinationPath);
            _captureFileService.SaveAsPng(CreatePresentationImage(snapshot, preset), presetDestinationPath);

            // The presentation file, not the raw one, becomes the quick-save target, so a later
            // quick save never overwrites the raw evidence.
            _viewModel.Workspace.LastSavedFilePath = presetDestinationPath;
            // Each tracked entry names the other file of the pair, so the raw and edited artifacts
            // can be linked back to each other.
            _trackRecentWorkspaceArtifact(
                rawDestinationPath,
                RecentWorkspaceArtifactKind.StillImage,
                RecentWorkspaceMetadataFactory.CreateStillImageMetadata(
                    _viewModel,
                    snapshot,
                    _annotationSessionService.Annotations,
                    RecentWorkspaceArtifactRole.RawEvidence,
                    relatedEditedArtifactPath: presetDestinationPath));
            _trackRecentWorkspaceArtifact(
                presetDestinationPath,
                RecentWorkspaceArtifactKind.StillImage,
                RecentWorkspaceMetadataFactory.CreateStillImageMetadata(
                    _viewModel,
                    snapshot,
                    _annotationSessionService.Annotations,
                    RecentWorkspaceArtifactRole.EditedDerivative,
                    relatedRawArtifactPath: rawDestinationPath));
            _host.ApplyWorkflowStatus(new WorkflowStatus("Success", $"Saved raw evidence plus {presetLabel.ToLowerInvariant()} output."));
        }
        catch (Exception ex)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Evidence export", ex.Message));
        }
    }

    /// <summary>
    /// Adds an edited variant of the current still to history without discarding the rest, unlike
    /// an import. It pushes one undo entry and empties the redo stack, because a new edit starts a
    /// new branch.
    /// </summary>
    internal void ApplyDerivedStillSnapshot(CaptureSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Read before the insert, so the undo entry records what was current before the edit. This
        // may be null when nothing was current.
        var priorCurrentSnapshot = _captureSessionService.CurrentCapture;
        // Any active motion session is released and its files are deleted before the history
        // changes.
        _host.ReleaseActiveMotionSession(deleteFiles: true);
        _captureSessionService.InsertAfterCurrent(snapshot);
        _undoDerivedStillEdits.Push(new DerivedStillEditHistoryEntry(priorCurrentSnapshot, snapshot));
        _redoDerivedStillEdits.Clear();
        // Only non-motion captures are written to the still-session store.
        PersistStillCaptureHistory(_captureSessionService.CaptureHistory.Where(static capture => capture.Mode != CaptureMode.Motion).ToArray());
        _motionMarkupSessionService.Clear();
        // Annotations, selection and the draft belong to the old image, so they are cleared before
        // the view refreshes for the new one.
        _annotationSessionService.ReplaceAll([]);
        _annotationController.ClearSelection();
        _viewModel.Annotation.DraftAnnotation = null;
        _shellStateController.ResetOcrState();
        _shellStateController.ApplyStillCaptureWorkflowState(_captureWorkflowStateService.CreateForStillCapture(snapshot));
        _host.RefreshCaptureHistoryStrip();
        _host.UpdateMotionReviewState();
        _annotationController.UpdateAnnotationInputCursor();
        _shellStateController.RefreshGuideState();
        _shellStateController.RefreshCompareState();
        _annotationController.RefreshState();
        // Marks the session dirty, because a new current image is unsaved work.
        _shellStateController.SetStillSessionDirty(isDirty: true);
        _host.ScheduleDeferredStillStructureMetadataEnrichment(snapshot);
        _host.ActivateEditorWindow();
    }

    /// <summary>
    /// Peeks rather than pops, so the stacks change only after every step succeeds. It returns
    /// false without a status message when the entry is stale, the prior snapshot is gone, or the
    /// remove or reselect steps fail.
    /// </summary>
    internal bool UndoLastDerivedStillEdit()
    {
        if (!CanUndoDerivedStillEdit)
        {
            return false;
        }

        var entry = _undoDerivedStillEdits.Peek();
        // A prior snapshot that has left history cannot be reselected, so nothing is removed.
        if (entry.PriorCurrentSnapshot is not null && !_captureSessionService.CaptureHistory.Contains(entry.PriorCurrentSnapshot))
        {
            return false;
        }

        // Remove returning false means the derived snapshot is no longer in history, so the undo
        // cannot proceed.
        if (!_captureSessionService.Remove(entry.DerivedSnapshot))
        {
            return false;
        }

        // A null prior snapshot means nothing was current before the edit, so no reselection is
        // attempted.
        if (entry.PriorCurrentSnapshot is not null && !_captureSessionService.TrySelectCapture(entry.PriorCurrentSnapshot))
        {
            return false;
        }

        // The same entry moves to the redo stack, which keeps both snapshot references for an
        // exact instance match later.
        _undoDerivedStillEdits.Pop();
        _redoDerivedStillEdits.Push(entry);
        PersistStillCaptureHistory(_captureSessionService.CaptureHistory.Where(static capture => capture.Mode != CaptureMode.Motion).ToArray());
        // After the removal the current capture is whatever the session service now holds. If none
        // is left, AssertCurrentStillCapture throws instead of refreshing the view for a null
        // image.
        RefreshAfterDerivedStillEditUndoRedo(AssertCurrentStillCapture(), "Ready", "Undid the last derived still edit and restored the previous current still.");
        return true;
    }

    /// <summary>
    /// Reinserts the same snapshot instance after the current one, which CanRedoDerivedStillEdit
    /// has checked is the recorded prior snapshot. Unlike ApplyDerivedStillSnapshot, it neither
    /// releases the motion session nor clears the redo stack.
    /// </summary>
    internal bool RedoLastDerivedStillEdit()
    {
        if (!CanRedoDerivedStillEdit)
        {
            return false;
        }

        var entry = _redoDerivedStillEdits.Peek();
        _captureSessionService.InsertAfterCurrent(entry.DerivedSnapshot);
        _redoDerivedStillEdits.Pop();
        _undoDerivedStillEdits.Push(entry);
        PersistStillCaptureHistory(_captureSessionService.CaptureHistory.Where(static capture => capture.Mode != CaptureMode.Motion).ToArray());
        // The refresh is driven by the reinserted snapshot itself, not by a fresh read of the
        // current capture.
        RefreshAfterDerivedStillEditUndoRedo(entry.DerivedSnapshot, "Ready", "Redid the last derived still edit.");
        return true;
    }

    /// <summary>
    /// Presets work on the export rendering, so presentation output includes whatever the host
    /// renders into exports.
    /// </summary>
    private BitmapSource CreatePresentationImage(CaptureSnapshot snapshot, StillImagePresentationPreset preset)
    {
        var exportImage = _host.CreateExportImage(snapshot);
        return _stillImagePresentationExportService.CreateDerivative(exportImage, preset);
    }

    /// <summary>
    /// Returns the chosen raw path, or null after reporting cancellation. The suggested name comes
    /// from the snapshot's mode and capture time, and existing files require confirmation before
    /// they are overwritten.
    /// </summary>
    private string? CreateEvidencePairRawPath(CaptureSnapshot snapshot)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save raw evidence PNG",
            AddExtension = true,
            DefaultExt = ".png",
            Filter = "PNG image (*.png)|*.png",
            InitialDirectory = _host.GetInitialSaveDirectory(),
            FileName = _captureFileService.CreateDefaultFileName(snapshot.Mode, snapshot.CapturedAt),
            OverwritePrompt = true
        };

        if (_host.ShowSaveFileDialog(dialog) != true)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Canceled", "Saving the evidence pair was canceled."));
            return null;
        }

        return dialog.FileName;
    }

    /// <summary>
    /// Prefills the dialog from the last .png save when there is one. For example,
    /// "D:\out\shot.png" opens in "D:\out" with "shot.png" suggested; otherwise it uses the host's
    /// initial directory and a generated name.
    /// </summary>
    private bool TryPromptForStillSavePath(CaptureSnapshot snapshot, out string? path)
    {
        string? lastSavedPath = TryGetReusableStillSavePath();
        // GetDirectoryName can return null for a bare file name, so the check below falls back to
        // the host's initial directory in that case.
        string? preferredDirectory = string.IsNullOrWhiteSpace(lastSavedPath) ? null : Path.GetDirectoryName(lastSavedPath);
        var dialog = new SaveFileDialog
        {
            Title = "Save screenshot as PNG",
            AddExtension = true,
            DefaultExt = ".png",
            Filter = "PNG image (*.png)|*.png",
            InitialDirectory = string.IsNullOrWhiteSpace(preferredDirectory) ? _host.GetInitialSaveDirectory() : preferredDirectory,
            FileName = !string.IsNullOrWhiteSpace(lastSavedPath)
                ? Path.GetFileName(lastSavedPath)
                : _captureFileService.CreateDefaultFileName(snapshot.Mode, snapshot.CapturedAt),
            OverwritePrompt = true
        };

        if (_host.ShowSaveFileDialog(dialog) != true)
        {
            // Reports the save-canceled status here, so callers can return without any status
            // handling of their own.
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateSaveCanceledStatus());
            path = null;
            return false;
        }

        path = dialog.FileName;
        return true;
    }

    /// <summary>
    /// Only a remembered path ending in .png counts as reusable, so downloads and other file types
    /// are never the target of a quick save.
    /// </summary>
    private string? TryGetReusableStillSavePath()
    {
        string? lastSavedPath = _viewModel.Workspace.LastSavedFilePath;
        if (!HasFileExtension(lastSavedPath, ".png"))
        {
            return null;
        }

        return lastSavedPath;
    }

    /// <summary>
    /// Path.GetExtension includes the leading dot, so expectedExtension must include it too. The
    /// comparison ignores case, and null or blank paths return false.
    /// </summary>
    private static bool HasFileExtension(string? path, string expectedExtension)
        => !string.IsNullOrWhiteSpace(path)
           && string.Equals(Path.GetExtension(path), expectedExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Replaces the whole editor session with a single imported still. Unlike a derived edit, it
    /// also clears motion history, the current project path, the guide draft and the guide
    /// authoring steps.
    /// </summary>
    private void ApplyImportedStillImageSnapshot(CaptureSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        _host.ReleaseActiveMotionSession(deleteFiles: true);
        _host.ClearMotionSessionHistory();
        // Detaches the session from any previously opened project, so the imported image is not
        // treated as part of that project.
        _shellStateController.SetCurrentStillProjectPath(null, false);
        // History becomes exactly the imported snapshot, and the same single-item list is
        // persisted.
        _captureSessionService.ReplaceHistory([snapshot]);
        PersistStillCaptureHistory([snapshot]);
        _shellStateController.ResetGuideDocumentDraft();
        _guideAuthoringSessionService.Clear();
        _motionMarkupSessionService.Clear();
        _annotationSessionService.ReplaceAll([]);
        _annotationController.ClearSelection();
        _viewModel.Annotation.DraftAnnotation = null;
        _shellStateController.ResetOcrState();
        _shellStateController.ApplyStillCaptureWorkflowState(_captureWorkflowStateService.CreateForStillCapture(snapshot));
        _host.RefreshCaptureHistoryStrip();
        _host.UpdateMotionReviewState();
        _annotationController.UpdateAnnotationInputCursor();
        _shellStateController.RefreshGuideState();
        _shellStateController.RefreshCompareState();
        _annotationController.RefreshState();
        // The imported image counts as unsaved work until it is saved.
        _shellStateController.SetStillSessionDirty(isDirty: true);
        _host.ScheduleDeferredStillStructureMetadataEnrichment(snapshot);
        _host.ActivateEditorWindow();
    }

    /// <summary>
    /// Used only after an undo, where a missing current capture means the session service left no
    /// still selected.
    /// </summary>
    private CaptureSnapshot AssertCurrentStillCapture()
        => _captureSessionService.CurrentCapture
            ?? throw new InvalidOperationException("A current still capture was expected after applying the derived-still edit.");

    /// <summary>
    /// Shares the reset sequence with import and derived edits: editor state is cleared and rebuilt
    /// for the snapshot before the host and controllers refresh their views. The status is applied
    /// last.
    /// </summary>
    private void RefreshAfterDerivedStillEditUndoRedo(CaptureSnapshot snapshot, string workflowKind, string workflowMessage)
    {
        // Motion markup, annotations, selection and the draft are cleared because they belonged to
        // the image that was current before the undo or redo.
        _motionMarkupSessionService.Clear();
        _annotationSessionService.ReplaceAll([]);
        _annotationController.ClearSelection();
        _viewModel.Annotation.DraftAnnotation = null;
        _shellStateController.ResetOcrState();
        _shellStateController.ApplyStillCaptureWorkflowState(_captureWorkflowStateService.CreateForStillCapture(snapshot));
        _host.RefreshCaptureHistoryStrip();
        _host.UpdateMotionReviewState();
        _annotationController.UpdateAnnotationInputCursor();
        _shellStateController.RefreshGuideState();
        _shellStateController.RefreshCompareState();
        _annotationController.RefreshState();
        // Undo and redo both leave the session dirty, because the current history no longer
        // matches anything saved.
        _shellStateController.SetStillSessionDirty(isDirty: true);
        _host.ScheduleDeferredStillStructureMetadataEnrichment(snapshot);
        _host.ActivateEditorWindow();
        _host.ApplyWorkflowStatus(new WorkflowStatus(workflowKind, workflowMessage));
    }

    /// <summary>
    /// Asks only when something would be lost: an active motion session, any capture history,
    /// annotations or guide steps. With none of these it returns true without a dialog.
    /// </summary>
    private bool ConfirmStillImageReplacement(string imagePath)
    {
        if (!_host.HasActiveMotionSession
            && _captureSessionService.CaptureHistoryCount == 0
            && _annotationSessionService.Annotations.Count == 0
            && _guideAuthoringSessionService.StepCount == 0)
        {
            return true;
        }

        var result = _host.ShowMessageBox(
            $"Opening '{Path.GetFileName(imagePath)}' replaces the current still session, motion reviews, annotations, compare reference, and guide draft. Save a Dallario project first if you need to keep them.",
            "Replace current editor session?",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        // Any answer other than Yes cancels the open.
        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Persistence failures are logged but not shown to the user, and the history already changed
    /// in memory is kept.
    /// </summary>
    private void PersistStillCaptureHistory(IReadOnlyList<CaptureSnapshot> snapshots)
    {
        try
        {
            _stillCaptureSessionPersistenceService.ReplaceHistory(snapshots, _stillSessionDirectoryOverride);
        }
        catch (Exception ex)
        {
            RunLog.Error(nameof(EditorStillImageWorkflowController), "Persisting the still-capture history failed.", ex);
        }
    }

    /// <summary>
    /// Holds snapshot references, which the history checks compare by instance.
    /// PriorCurrentSnapshot is null when no capture was current at the time of the edit.
    /// </summary>
    private readonly record struct DerivedStillEditHistoryEntry(CaptureSnapshot? PriorCurrentSnapshot, CaptureSnapshot DerivedSnapshot);
}
