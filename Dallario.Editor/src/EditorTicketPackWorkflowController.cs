/*
 * Exports the current capture from the editor as a local handoff bundle. The bundle is either a
 * single ZIP ticket pack or a timestamped case folder placed under a chosen base folder. Both
 * export methods follow the same path: report a failure when no capture exists, let the host show
 * a picker, build one request snapshot from the view model and capture session, pass it to the
 * matching export service, then record the saved path, track it as a recent artifact and report a
 * status. Exceptions from building the request or from exporting become failure statuses instead
 * of propagating. This means the last saved path and the recent list change only on success.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Win32;
using Dallario.Models;
using Dallario.Services;
using Dallario.ViewModels;

namespace Dallario;

internal sealed class EditorTicketPackWorkflowController
{
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// The host supplies dialogs, the fallback owner window, the initial directory, the export
    /// image and the guide steps, and it receives every status this controller produces.
    /// </summary>
    private readonly IEditorTicketPackWorkflowControllerHost _host;
    private readonly CaptureSessionService _captureSessionService;
    private readonly TicketPackExportService _ticketPackExportService;
    private readonly CaseFolderExportService _caseFolderExportService;
    private readonly WorkflowStatusService _workflowStatusService;
    /// <summary>
    /// This is optional; when no tracker is passed, the constructor substitutes a no-op lambda, so
    /// the export methods call it without a null check.
    /// </summary>
    private readonly Action<string, RecentWorkspaceArtifactKind, RecentWorkspaceArtifactMetadata> _trackRecentWorkspaceArtifact;

    internal EditorTicketPackWorkflowController(
        MainViewModel viewModel,
        IEditorTicketPackWorkflowControllerHost host,
        CaptureSessionService captureSessionService,
        TicketPackExportService ticketPackExportService,
        CaseFolderExportService caseFolderExportService,
        WorkflowStatusService workflowStatusService,
        Action<string, RecentWorkspaceArtifactKind, RecentWorkspaceArtifactMetadata>? trackRecentWorkspaceArtifact = null)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _captureSessionService = captureSessionService ?? throw new ArgumentNullException(nameof(captureSessionService));
        _ticketPackExportService = ticketPackExportService ?? throw new ArgumentNullException(nameof(ticketPackExportService));
        _caseFolderExportService = caseFolderExportService ?? throw new ArgumentNullException(nameof(caseFolderExportService));
        _workflowStatusService = workflowStatusService ?? throw new ArgumentNullException(nameof(workflowStatusService));
        _trackRecentWorkspaceArtifact = trackRecentWorkspaceArtifact ?? ((_, _, _) => { });
    }

    /// <summary>
    /// The owner may be null, in which case the dialog is parented to the host's owner window.
    /// </summary>
    internal void ExportTicketPack(Window? owner)
    {
        var currentCapture = _captureSessionService.CurrentCapture;
        if (currentCapture is null)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus(
                "Ticket-pack export",
                "No capture is available yet."));
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Export local ticket pack",
            AddExtension = true,
            DefaultExt = ".zip",
            Filter = "ZIP archive (*.zip)|*.zip",
            InitialDirectory = _host.GetInitialSaveDirectory(),
            FileName = _ticketPackExportService.CreateDefaultFileName(currentCapture.CapturedAt),
            OverwritePrompt = true
        };

        // Any result other than true, including null, is treated as a cancel: a Canceled status is
        // reported and the workspace is left untouched.
        if (_host.ShowSaveFileDialog(dialog, owner ?? _host.OwnerWindow) != true)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Canceled", "Ticket-pack export was canceled."));
            return;
        }

        try
        {
            // The request is built only after the dialog closes, so its ExportedAt timestamp and
            // view model state reflect the moment of saving rather than the moment the command
            // started.
            var request = CreateExportRequest(currentCapture);
            _ticketPackExportService.Export(request, dialog.FileName);
            // This runs only after Export returns, so a failed write keeps the previous saved
            // path.
            _viewModel.Workspace.LastSavedFilePath = dialog.FileName;
            _trackRecentWorkspaceArtifact(
                dialog.FileName,
                RecentWorkspaceArtifactKind.TicketPack,
                RecentWorkspaceMetadataFactory.CreateHandoffMetadata(request, "ticket pack", null));
            _host.ApplyWorkflowStatus(new WorkflowStatus("Saved", "Local ticket pack exported as ZIP."));
        }
        catch (Exception ex)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Ticket-pack export", ex.Message));
        }
    }

    /// <summary>
    /// This mirrors ExportTicketPack, but the user picks a base folder, and the service derives the
    /// actual export directory inside it.
    /// </summary>
    internal void ExportCaseFolder(Window? owner)
    {
        var currentCapture = _captureSessionService.CurrentCapture;
        if (currentCapture is null)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus(
                "Case-folder export",
                "No capture is available yet."));
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = "Choose a base folder for the local case folder",
            InitialDirectory = _host.GetInitialSaveDirectory(),
            Multiselect = false
        };

        if (_host.ShowOpenFolderDialog(dialog, owner ?? _host.OwnerWindow) != true)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Canceled", "Case-folder export was canceled."));
            return;
        }

        try
        {
            var request = CreateExportRequest(currentCapture);
            // The directory path comes from the picked base folder plus the request's own
            // ExportedAt value, so the folder name and the request share one timestamp.
            var exportDirectoryPath = _caseFolderExportService.CreateExportDirectoryPath(dialog.FolderName, request.ExportedAt);
            _caseFolderExportService.Export(request, exportDirectoryPath);
            _viewModel.Workspace.LastSavedFilePath = exportDirectoryPath;
            _trackRecentWorkspaceArtifact(
                exportDirectoryPath,
                RecentWorkspaceArtifactKind.CaseFolder,
                RecentWorkspaceMetadataFactory.CreateHandoffMetadata(request, "case folder", System.IO.Path.GetFileName(exportDirectoryPath)));
            _host.ApplyWorkflowStatus(new WorkflowStatus("Saved", "Local case folder exported."));
        }
        catch (Exception ex)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Case-folder export", ex.Message));
        }
    }

    /// <summary>
    /// This gathers everything an export needs into one immutable request, applying the workspace
    /// and OCR gates so that unavailable parts are null or empty.
    /// </summary>
    private TicketPackExportRequest CreateExportRequest(CaptureSnapshot currentCapture)
    {
        // A previous capture is included only when the workspace reports a comparison capture; its
        // image and the comparison summary are then keyed off it, so the summary never appears
        // without the capture.
        var previousCapture = _viewModel.Workspace.HasComparisonCapture
            ? _captureSessionService.PreviousCapture
            : null;
        IReadOnlyList<GuideExportStep> guideSteps;
        // Guide steps come from the host only when guide export is allowed; otherwise an empty
        // array is used, so the request never carries null steps.
        if (_viewModel.Workspace.CanExportGuide)
        {
            guideSteps = _host.BuildGuideExportSteps();
        }
        else
        {
            guideSteps = Array.Empty<GuideExportStep>();
        }

        return new TicketPackExportRequest(
            DateTimeOffset.Now,
            currentCapture,
            _host.CreateExportImage(currentCapture),
            _viewModel.Workspace.LastCaptureSummary,
            previousCapture,
            previousCapture?.Image,
            previousCapture is null ? null : _viewModel.Workspace.ComparisonSummary,
            ocrText: _viewModel.Ocr.CanCopyExtractedText ? _viewModel.Ocr.ExtractedText : null,
            ocrSummary: _viewModel.Ocr.CanCopyExtractedText ? _viewModel.Ocr.Summary : null,
            guideSteps: guideSteps,
            guideDocumentTitle: _viewModel.Workspace.GuideDocumentTitle,
            guideDocumentSubtitle: _viewModel.Workspace.GuideDocumentSubtitle);
    }
}
