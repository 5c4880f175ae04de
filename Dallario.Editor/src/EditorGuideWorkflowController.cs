/*
 * Runs the guide's HTML exports and the reset of guide history. The guide, checklist and appendix
 * exports differ only in labels, artifact kind, default-name factory and export call. All three go
 * through ExportHtmlDocument, which checks preconditions, asks the host for a save path, has the
 * host build the steps, writes the file and records it as a recent artifact. Every outcome,
 * including cancel and failure, reaches the host as a workflow status. ResetGuide clears the
 * capture, authoring and persisted session state, then has the shell and host refresh from it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Dallario.Models;
using Dallario.Services;
using Dallario.ViewModels;
using WpfWindows = System.Windows;

namespace Dallario;

internal sealed class EditorGuideWorkflowController
{
    private readonly MainViewModel _viewModel;
    private readonly IEditorGuideWorkflowControllerHost _host;
    private readonly CaptureSessionService _captureSessionService;
    private readonly GuidePackagingService _guidePackagingService;
    private readonly GuideAuthoringSessionService _guideAuthoringSessionService;
    private readonly EditorShellStateController _shellStateController;
    private readonly WorkflowStatusService _workflowStatusService;
    /// <summary>
    /// Records an exported file with its kind and metadata. It defaults to a no-op when the caller
    /// passes none.
    /// </summary>
    private readonly Action<string, RecentWorkspaceArtifactKind, RecentWorkspaceArtifactMetadata?> _trackRecentWorkspaceArtifact;

    internal EditorGuideWorkflowController(
        MainViewModel viewModel,
        IEditorGuideWorkflowControllerHost host,
        CaptureSessionService captureSessionService,
        GuidePackagingService guidePackagingService,
        GuideAuthoringSessionService guideAuthoringSessionService,
        EditorShellStateController shellStateController,
        WorkflowStatusService workflowStatusService,
        Action<string, RecentWorkspaceArtifactKind, RecentWorkspaceArtifactMetadata?>? trackRecentWorkspaceArtifact = null)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _captureSessionService = captureSessionService ?? throw new ArgumentNullException(nameof(captureSessionService));
        _guidePackagingService = guidePackagingService ?? throw new ArgumentNullException(nameof(guidePackagingService));
        _guideAuthoringSessionService = guideAuthoringSessionService ?? throw new ArgumentNullException(nameof(guideAuthoringSessionService));
        _shellStateController = shellStateController ?? throw new ArgumentNullException(nameof(shellStateController));
        _workflowStatusService = workflowStatusService ?? throw new ArgumentNullException(nameof(workflowStatusService));
        _trackRecentWorkspaceArtifact = trackRecentWorkspaceArtifact ?? ((_, _, _) => { });
    }

    internal void ExportGuide(WpfWindows.Window? owner)
    {
        ExportHtmlDocument(
            owner,
            RecentWorkspaceArtifactKind.GuideHtml,
            "Guide export",
            "Export session guide as HTML",
            "Guide export was canceled.",
            "Session guide exported as HTML.",
            _guidePackagingService.CreateDefaultFileName,
            _guidePackagingService.ExportHtmlGuide);
    }

    internal void ExportChecklist(WpfWindows.Window? owner)
    {
        ExportHtmlDocument(
            owner,
            RecentWorkspaceArtifactKind.ChecklistHtml,
            "Checklist export",
            "Export checklist as HTML",
            "Checklist export was canceled.",
            "Session checklist exported as HTML.",
            _guidePackagingService.CreateDefaultChecklistFileName,
            _guidePackagingService.ExportHtmlChecklist);
    }

    internal void ExportAppendix(WpfWindows.Window? owner)
    {
        ExportHtmlDocument(
            owner,
            RecentWorkspaceArtifactKind.AppendixHtml,
            "Appendix export",
            "Export appendix as HTML",
            "Appendix export was canceled.",
            "Session appendix exported as HTML.",
            _guidePackagingService.CreateDefaultAppendixFileName,
            _guidePackagingService.ExportHtmlAppendix);
    }

    internal void ResetGuide()
    {
        // An empty history needs no reset, so nothing is cleared, nothing is refreshed and the
        // session is not marked dirty.
        if (_captureSessionService.CaptureHistoryCount == 0)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Guide history is already empty."));
            return;
        }

        // State is cleared before the refresh calls below, so they rebuild the strip, guide and
        // compare views from the emptied history.
        _captureSessionService.ResetGuideHistory();
        _guideAuthoringSessionService.Clear();
        _host.ResetPersistedStillCaptureSession();
        _shellStateController.ResetGuideDocumentDraft();
        _host.RefreshCaptureHistoryStrip();
        _shellStateController.RefreshGuideState();
        _shellStateController.RefreshCompareState();
        // Marks the still session dirty so the reset counts as an unsaved change.
        _shellStateController.SetStillSessionDirty(true);
        _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Guide history was reset to the current still session."));
    }

    /// <summary>
    /// Shared body of the three exports. failurePrefix heads every failure status, and
    /// fileNameFactory turns the last capture's timestamp into the suggested name. exportAction
    /// receives the steps, chosen path, guide title and subtitle, in that order.
    /// </summary>
    private void ExportHtmlDocument(
        WpfWindows.Window? owner,
        RecentWorkspaceArtifactKind artifactKind,
        string failurePrefix,
        string dialogTitle,
        string canceledMessage,
        string successMessage,
        Func<DateTimeOffset, string> fileNameFactory,
        Action<IReadOnlyList<GuideExportStep>, string, string, string> exportAction)
    {
        // Checked before any dialog, so the user is never asked for a path when export cannot
        // proceed. A single step is not enough.
        if (_guideAuthoringSessionService.StepCount < 2)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus(
                failurePrefix,
                "At least two captures are required."));
            return;
        }

        // The last capture supplies the timestamp for the default file name and the metadata
        // recorded after saving.
        var capture = _captureSessionService.LastCapture;
        if (capture is null)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus(
                failurePrefix,
                "No capture is available yet."));
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = dialogTitle,
            AddExtension = true,
            DefaultExt = ".html",
            Filter = "HTML document (*.html)|*.html",
            InitialDirectory = _host.GetInitialSaveDirectory(),
            FileName = fileNameFactory(capture.CapturedAt),
            OverwritePrompt = true
        };

        // Falls back to the host's owner window when none is passed. A null dialog result counts
        // as cancel, just like false.
        if (_host.ShowSaveFileDialog(dialog, owner ?? _host.OwnerWindow) != true)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Canceled", canceledMessage));
            return;
        }

        try
        {
            // Steps are built only after a path is chosen and inside the try, so a failure while
            // building them is reported like a write failure.
            var steps = _host.BuildGuideExportSteps();
            exportAction(steps, dialog.FileName, _viewModel.Workspace.GuideDocumentTitle, _viewModel.Workspace.GuideDocumentSubtitle);
            // The saved path and the recent-artifact record are updated only after exportAction
            // returns without throwing.
            _viewModel.Workspace.LastSavedFilePath = dialog.FileName;
            _trackRecentWorkspaceArtifact(
                dialog.FileName,
                artifactKind,
                RecentWorkspaceMetadataFactory.CreateGuideDocumentMetadata(
                    _viewModel,
                    capture,
                    steps,
                    artifactKind.ToString()));
            _host.ApplyWorkflowStatus(new WorkflowStatus("Saved", successMessage));
        }
        catch (Exception ex)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus(
                failurePrefix,
                ex.Message));
        }
    }
}
