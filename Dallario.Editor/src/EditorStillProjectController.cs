/*
 * Saves and reopens still-capture projects (.dallario files) for the editor, moving capture
 * history, annotations, guide draft and guide title between the live editing session and a project
 * file. The controller runs the open and save dialogs, then hands off to the project service for
 * file I/O. A save first asks EditorStillProjectWorkflowService to filter and index the captures,
 * then writes them. An open validates the loaded state with the same service before tearing down
 * the current session and rebuilding the editor from the file. Each path reports its outcome
 * through the host as a workflow status, and records the project as a recent workspace artifact
 * when it succeeds.
 */
using Microsoft.Win32;
using Dallario.Models;
using Dallario.Services;
using Dallario.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dallario;

/// <summary>
/// Coordinates the open, save and save-as commands for still projects. It holds no mutable state of
/// its own; the current project path and the dirty flag live in the shell state controller.
/// </summary>
internal sealed class EditorStillProjectController
{
    private readonly MainViewModel _viewModel;
    private readonly IEditorStillProjectControllerHost _host;
    private readonly CaptureSessionService _captureSessionService;
    private readonly StillCaptureSessionPersistenceService _stillCaptureSessionPersistenceService;
    private readonly StillCaptureProjectService _stillCaptureProjectService;
    private readonly EditorStillProjectWorkflowService _projectWorkflowService;
    private readonly EditorCaptureWorkflowStateService _captureWorkflowStateService;
    private readonly GuideAuthoringSessionService _guideAuthoringSessionService;
    private readonly AnnotationSessionService _annotationSessionService;
    private readonly EditorAnnotationController _annotationController;
    private readonly EditorShellStateController _shellStateController;
    private readonly WorkflowStatusService _workflowStatusService;
    /// <summary>
    /// Never blank: the constructor falls back to "Dallario Guide" when the caller passes null or
    /// whitespace.
    /// </summary>
    private readonly string _defaultGuideDocumentTitle;
    /// <summary>
    /// May be null; it is passed straight through as the session directory when capture history is
    /// persisted.
    /// </summary>
    private readonly string? _stillSessionDirectoryOverride;
    private readonly Action<string, RecentWorkspaceArtifactKind, RecentWorkspaceArtifactMetadata?> _trackRecentWorkspaceArtifact;

    internal EditorStillProjectController(
        MainViewModel viewModel,
        IEditorStillProjectControllerHost host,
        CaptureSessionService captureSessionService,
        StillCaptureSessionPersistenceService stillCaptureSessionPersistenceService,
        StillCaptureProjectService stillCaptureProjectService,
        EditorStillProjectWorkflowService projectWorkflowService,
        EditorCaptureWorkflowStateService captureWorkflowStateService,
        GuideAuthoringSessionService guideAuthoringSessionService,
        AnnotationSessionService annotationSessionService,
        EditorAnnotationController annotationController,
        EditorShellStateController shellStateController,
        WorkflowStatusService workflowStatusService,
        string defaultGuideDocumentTitle,
        string? stillSessionDirectoryOverride,
        Action<string, RecentWorkspaceArtifactKind, RecentWorkspaceArtifactMetadata?>? trackRecentWorkspaceArtifact = null)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _captureSessionService = captureSessionService ?? throw new ArgumentNullException(nameof(captureSessionService));
        _stillCaptureSessionPersistenceService = stillCaptureSessionPersistenceService ?? throw new ArgumentNullException(nameof(stillCaptureSessionPersistenceService));
        _stillCaptureProjectService = stillCaptureProjectService ?? throw new ArgumentNullException(nameof(stillCaptureProjectService));
        _projectWorkflowService = projectWorkflowService ?? throw new ArgumentNullException(nameof(projectWorkflowService));
        _captureWorkflowStateService = captureWorkflowStateService ?? throw new ArgumentNullException(nameof(captureWorkflowStateService));
        _guideAuthoringSessionService = guideAuthoringSessionService ?? throw new ArgumentNullException(nameof(guideAuthoringSessionService));
        _annotationSessionService = annotationSessionService ?? throw new ArgumentNullException(nameof(annotationSessionService));
        _annotationController = annotationController ?? throw new ArgumentNullException(nameof(annotationController));
        _shellStateController = shellStateController ?? throw new ArgumentNullException(nameof(shellStateController));
        _workflowStatusService = workflowStatusService ?? throw new ArgumentNullException(nameof(workflowStatusService));
        _defaultGuideDocumentTitle = string.IsNullOrWhiteSpace(defaultGuideDocumentTitle)
            ? "Dallario Guide"
            : defaultGuideDocumentTitle;
        _stillSessionDirectoryOverride = stillSessionDirectoryOverride;
        // A no-op delegate stands in when no tracker is supplied, so every call site can invoke it
        // without a null check.
        _trackRecentWorkspaceArtifact = trackRecentWorkspaceArtifact ?? ((_, _, _) => { });
    }

    internal void OpenStillProject()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open Dallario project",
            DefaultExt = ".dallario",
            Filter = "Dallario project (*.dallario)|*.dallario|All files (*.*)|*.*",
            InitialDirectory = GetInitialProjectDirectory(),
            CheckFileExists = true,
            Multiselect = false
        };

        // Any dialog result other than true counts as a cancel and only reports a "Canceled"
        // status.
        if (_host.ShowOpenFileDialog(dialog) != true)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus(
                "Canceled",
                "Opening a Dallario project was canceled."));
            return;
        }

        OpenStillProject(dialog.FileName);
    }

    /// <summary>
    /// Loads the file, swaps it into the editor, then tracks it and reports the capture count. Any
    /// exception from loading, applying or tracking is logged and shown as a "Project open" failure
    /// status instead of propagating.
    /// </summary>
    internal void OpenStillProject(string projectPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);

        try
        {
            var projectState = _stillCaptureProjectService.Load(projectPath);
            ApplyOpenedStillProject(projectState, projectPath);
            // Recent-workspace metadata is built after ApplyOpenedStillProject, so the view model
            // and annotation session already hold the opened project's values.
            _trackRecentWorkspaceArtifact(
                projectPath,
                RecentWorkspaceArtifactKind.StillProject,
                RecentWorkspaceMetadataFactory.CreateStillProjectMetadata(
                    _viewModel,
                    projectState.Captures[projectState.CurrentCaptureIndex],
                    _annotationSessionService.Annotations,
                    _guideAuthoringSessionService.ExportDraft(projectState.Captures)));
            // Singular and plural wording: one capture gives "with 1 still capture.", three give
            // "with 3 still captures.".
            _host.ApplyWorkflowStatus(new WorkflowStatus(
                "Ready",
                projectState.Captures.Count == 1
                    ? $"Opened project '{Path.GetFileName(projectPath)}' with 1 still capture."
                    : $"Opened project '{Path.GetFileName(projectPath)}' with {projectState.Captures.Count} still captures."));
        }
        catch (Exception ex)
        {
            RunLog.Error(nameof(EditorStillProjectController), $"Opening project '{projectPath}' failed.", ex);
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Project open", ex.Message));
        }
    }

    /// <summary>
    /// Validation runs before any dialog, so an invalid session never shows the save picker. A
    /// session with no project path yet falls through to Save As.
    /// </summary>
    internal void SaveStillProject()
    {
        if (!TryBuildStillProjectState(out var captures, out var currentCaptureIndex, out var guideSteps))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_shellStateController.CurrentStillProjectPath))
        {
            SaveStillProjectAs(captures, currentCaptureIndex, guideSteps);
            return;
        }

        SaveStillProjectCore(_shellStateController.CurrentStillProjectPath, captures, currentCaptureIndex, guideSteps);
    }

    internal void SaveStillProjectAs()
    {
        if (!TryBuildStillProjectState(out var captures, out var currentCaptureIndex, out var guideSteps))
        {
            return;
        }

        SaveStillProjectAs(captures, currentCaptureIndex, guideSteps);
    }

    /// <summary>
    /// The project path is recorded, history persisted and the dirty flag cleared only after Save
    /// returns. A failed write leaves the previous path and the dirty state untouched.
    /// </summary>
    internal void SaveStillProjectCore(
        string projectPath,
        IReadOnlyList<CaptureSnapshot> captures,
        int currentCaptureIndex,
        IReadOnlyList<GuideDraftStateEntry> guideSteps)
    {
        try
        {
            _stillCaptureProjectService.Save(
                projectPath,
                captures,
                currentCaptureIndex,
                _annotationSessionService.Annotations.ToArray(),
                _viewModel.Workspace.GuideDocumentTitle,
                _viewModel.Workspace.GuideDocumentSubtitle,
                guideSteps);

            _shellStateController.SetCurrentStillProjectPath(projectPath);
            // A failure here is only logged inside PersistStillCaptureHistory, so the save is
            // still reported as successful.
            PersistStillCaptureHistory(captures);
            _shellStateController.SetStillSessionDirty(false);
            _trackRecentWorkspaceArtifact(
                projectPath,
                RecentWorkspaceArtifactKind.StillProject,
                RecentWorkspaceMetadataFactory.CreateStillProjectMetadata(
                    _viewModel,
                    captures[currentCaptureIndex],
                    _annotationSessionService.Annotations,
                    guideSteps));
            _host.ApplyWorkflowStatus(new WorkflowStatus(
                "Saved",
                $"Project saved as '{Path.GetFileName(projectPath)}'."));
        }
        catch (Exception ex)
        {
            RunLog.Error(nameof(EditorStillProjectController), $"Saving project '{projectPath}' failed.", ex);
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Project save", ex.Message));
        }
    }

    /// <summary>
    /// Replaces the whole editor session with a loaded project. It throws when the state has no
    /// captures or its current capture cannot be selected; OpenStillProject catches those
    /// exceptions.
    /// </summary>
    internal void ApplyOpenedStillProject(StillCaptureProjectState projectState, string projectPath)
    {
        ArgumentNullException.ThrowIfNull(projectState);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);

        // Runs first, so a project with no captures throws before the active motion session and
        // the history are discarded.
        var openedState = _projectWorkflowService.CreateOpenedState(projectState, _defaultGuideDocumentTitle);

        // Any active motion session is released with its files deleted, and motion history is
        // cleared, because a still project cannot coexist with motion review.
        _host.ReleaseActiveMotionSession(deleteFiles: true);
        _host.ClearMotionSessionHistory();
        _captureSessionService.ReplaceHistory(projectState.Captures);

        var restoredCapture = openedState.CurrentCapture;
        // Selection has to succeed against the history just replaced; the clamped current capture
        // from CreateOpenedState is expected to be one of those snapshots.
        if (!_captureSessionService.TrySelectCapture(restoredCapture))
        {
            throw new InvalidOperationException("The loaded Dallario project could not restore its current still capture.");
        }

        // Leftover annotation selection, the draft annotation and OCR results from the previous
        // session are cleared so nothing refers to replaced captures.
        _annotationSessionService.ReplaceAll(projectState.CurrentAnnotations);
        _annotationController.ClearSelection();
        _viewModel.Annotation.DraftAnnotation = null;
        _shellStateController.ResetOcrState();
        _shellStateController.SetCurrentStillProjectPath(projectPath);

        // A project without an explicit guide draft gets an empty guide session instead of keeping
        // the previous session's draft.
        if (openedState.ShouldRestoreExplicitGuideDraft)
        {
            _guideAuthoringSessionService.RestoreDraft(
                projectState.Captures,
                projectState.GuideSteps,
                _shellStateController.CreateGuideSuggestedTitle,
                _shellStateController.CreateGuideStepSummary);
        }
        else
        {
            _guideAuthoringSessionService.Clear();
        }

        _viewModel.Workspace.GuideDocumentTitle = openedState.GuideDocumentTitle;
        _viewModel.Workspace.GuideDocumentSubtitle = openedState.GuideDocumentSubtitle;
        // The opened history is written to the still-session store so it matches the loaded
        // project.
        PersistStillCaptureHistory(projectState.Captures);
        _shellStateController.ApplyStillCaptureWorkflowState(_captureWorkflowStateService.CreateForStillCapture(restoredCapture));
        _host.RefreshCaptureHistoryStrip();
        _shellStateController.RefreshGuideState();
        _shellStateController.RefreshCompareState();
        _annotationController.UpdateAnnotationInputCursor();
        _annotationController.RefreshState();
        // Set after all refreshes so the freshly loaded project starts out unmodified.
        _shellStateController.SetStillSessionDirty(false);
        // Enrichment is deferred so it runs after the open completes, targeting the restored
        // current capture.
        _host.ScheduleDeferredStillStructureMetadataEnrichment(restoredCapture);
    }

    private void SaveStillProjectAs(
        IReadOnlyList<CaptureSnapshot> captures,
        int currentCaptureIndex,
        IReadOnlyList<GuideDraftStateEntry> guideSteps)
    {
        // The current capture's CapturedAt seeds the default file name when the session has no
        // project path yet.
        var representativeCapture = captures[currentCaptureIndex];
        var dialog = new SaveFileDialog
        {
            Title = "Save Dallario project",
            AddExtension = true,
            DefaultExt = ".dallario",
            Filter = "Dallario project (*.dallario)|*.dallario",
            InitialDirectory = GetInitialProjectDirectory(),
            FileName = _shellStateController.CurrentStillProjectPath is { Length: > 0 }
                ? Path.GetFileName(_shellStateController.CurrentStillProjectPath)
                : _stillCaptureProjectService.CreateDefaultFileName(representativeCapture.CapturedAt),
            OverwritePrompt = true
        };

        if (_host.ShowSaveFileDialog(dialog) != true)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus(
                "Canceled",
                "Saving the Dallario project was canceled."));
            return;
        }

        SaveStillProjectCore(dialog.FileName, captures, currentCaptureIndex, guideSteps);
    }

    /// <summary>
    /// Wraps TryPrepareSave and reports its failure as a "Project save" status. On failure the
    /// outputs are empty lists and an index of -1, and callers must stop there.
    /// </summary>
    private bool TryBuildStillProjectState(
        out IReadOnlyList<CaptureSnapshot> captures,
        out int currentCaptureIndex,
        out IReadOnlyList<GuideDraftStateEntry> guideSteps)
    {
        if (!_projectWorkflowService.TryPrepareSave(
                _captureSessionService.CaptureHistory,
                _captureSessionService.CurrentCapture,
                _captureSessionService.LastCapture,
                _host.HasActiveMotionSession,
                filteredCaptures => _guideAuthoringSessionService.ExportDraft(filteredCaptures),
                out var preparation,
                out var failureMessage))
        {
            captures = Array.Empty<CaptureSnapshot>();
            guideSteps = Array.Empty<GuideDraftStateEntry>();
            currentCaptureIndex = -1;
            // Falls back to a generic message if the workflow service gives no reason.
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Project save", failureMessage ?? "At least one still capture is required."));
            return false;
        }

        captures = preparation.Captures;
        currentCaptureIndex = preparation.CurrentCaptureIndex;
        guideSteps = preparation.GuideSteps;
        return true;
    }

    /// <summary>
    /// Persistence errors are logged and swallowed, so a failing session store never fails an open
    /// or a save.
    /// </summary>
    private void PersistStillCaptureHistory(IReadOnlyList<CaptureSnapshot> snapshots)
    {
        try
        {
            _stillCaptureSessionPersistenceService.ReplaceHistory(
                snapshots,
                sessionDirectory: _stillSessionDirectoryOverride);
        }
        catch (Exception ex)
        {
            RunLog.Error(nameof(EditorStillProjectController), "Persisting the still-capture history failed.", ex);
        }
    }

    /// <summary>
    /// Prefers the folder of the current project. GetDirectoryName can return null or empty (for
    /// example, for a root path), which falls back to the user's Pictures folder.
    /// </summary>
    private string GetInitialProjectDirectory()
    {
        if (!string.IsNullOrWhiteSpace(_shellStateController.CurrentStillProjectPath))
        {
            var parentDirectory = Path.GetDirectoryName(_shellStateController.CurrentStillProjectPath);
            if (!string.IsNullOrWhiteSpace(parentDirectory))
            {
                return parentDirectory;
            }
        }

        return GetInitialSaveDirectory();
    }

    /// <summary>
    /// Uses the application base directory when the Pictures folder path comes back empty.
    /// </summary>
    private static string GetInitialSaveDirectory()
    {
        var picturesDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        return string.IsNullOrWhiteSpace(picturesDirectory)
            ? AppContext.BaseDirectory
            : picturesDirectory;
    }
}

/// <summary>
/// Save inputs after filtering: the still captures, the index of the capture to mark as current
/// within them, and the guide steps exported for them.
/// </summary>
internal sealed record EditorStillProjectSavePreparation(
    IReadOnlyList<CaptureSnapshot> Captures,
    int CurrentCaptureIndex,
    IReadOnlyList<GuideDraftStateEntry> GuideSteps);

/// <summary>
/// Values derived from a loaded project before the editor applies them: the clamped current
/// capture, the resolved title and subtitle, and whether the guide draft should be restored.
/// </summary>
internal sealed record EditorOpenedStillProjectViewState(
    CaptureSnapshot CurrentCapture,
    string GuideDocumentTitle,
    string GuideDocumentSubtitle,
    bool ShouldRestoreExplicitGuideDraft);

/// <summary>
/// Holds the editor-independent rules for deciding what is saved and how a loaded project is
/// interpreted; it keeps no state.
/// </summary>
internal sealed class EditorStillProjectWorkflowService
{
    public bool TryPrepareSave(
        IReadOnlyList<CaptureSnapshot> captureHistory,
        CaptureSnapshot? currentCapture,
        CaptureSnapshot? lastCapture,
        bool hasActiveMotionSession,
        Func<IReadOnlyList<CaptureSnapshot>, IReadOnlyList<GuideDraftStateEntry>> buildGuideSteps,
        out EditorStillProjectSavePreparation preparation,
        out string? failureMessage)
    {
        ArgumentNullException.ThrowIfNull(captureHistory);
        ArgumentNullException.ThrowIfNull(buildGuideSteps);

        // Placeholder outputs ensure both out parameters are assigned on every early return.
        preparation = new EditorStillProjectSavePreparation(
            Array.Empty<CaptureSnapshot>(),
            CurrentCaptureIndex: -1,
            GuideSteps: Array.Empty<GuideDraftStateEntry>());
        failureMessage = null;

        if (hasActiveMotionSession)
        {
            failureMessage = "Still-session projects are available only when the editor is not in motion review.";
            return false;
        }

        // Motion-mode snapshots are dropped, so a mixed history saves only its still captures.
        var filteredCaptures = captureHistory
            .Where(snapshot => snapshot.Mode != CaptureMode.Motion)
            .ToArray();
        if (filteredCaptures.Length == 0)
        {
            failureMessage = "At least one still capture is required.";
            return false;
        }

        // Picks the current capture, then the last capture, then the newest still capture.
        var resolvedCurrentCapture = currentCapture ?? lastCapture ?? filteredCaptures[^1];
        // The match is by reference, not by value. Example: with history [A still, M motion, B
        // still] and M current, the filtered list is [A, B]. M is not found, so the index falls
        // back to 1, which is B.
        var currentCaptureIndex = Array.FindIndex(
            filteredCaptures,
            snapshot => ReferenceEquals(snapshot, resolvedCurrentCapture));
        if (currentCaptureIndex < 0)
        {
            currentCaptureIndex = filteredCaptures.Length - 1;
        }

        preparation = new EditorStillProjectSavePreparation(
            filteredCaptures,
            currentCaptureIndex,
            buildGuideSteps(filteredCaptures));
        return true;
    }

    public EditorOpenedStillProjectViewState CreateOpenedState(
        StillCaptureProjectState projectState,
        string defaultGuideDocumentTitle)
    {
        ArgumentNullException.ThrowIfNull(projectState);
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultGuideDocumentTitle);

        // An empty project is rejected here, before ApplyOpenedStillProject changes any editor
        // state.
        if (projectState.Captures.Count == 0)
        {
            throw new InvalidOperationException("The loaded Dallario project did not provide any still captures.");
        }

        // The stored index is clamped into range. With 3 captures, an index of 7 selects capture 2
        // and an index of -1 selects capture 0.
        var currentCapture = projectState.Captures[Math.Clamp(projectState.CurrentCaptureIndex, 0, projectState.Captures.Count - 1)];
        // A blank stored title becomes the default title, and a null subtitle becomes an empty
        // string, so the workspace never receives null for either.
        return new EditorOpenedStillProjectViewState(
            currentCapture,
            string.IsNullOrWhiteSpace(projectState.GuideDocumentTitle)
                ? defaultGuideDocumentTitle
                : projectState.GuideDocumentTitle,
            projectState.GuideDocumentSubtitle ?? string.Empty,
            projectState.HasExplicitGuideDraft);
    }
}
