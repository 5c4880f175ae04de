/*
 * Keeps at most one pinned reference window for the current still capture and keeps it in step
 * with the editor. OpenOrActivate builds a state from the capture session, the view model and the
 * presentation service, then either creates the window through the factory or pushes the state
 * into the open one. Changes on the workspace, motion and session-context view models, and to
 * annotations, call RefreshIfOpen, which updates the window or quietly closes it once no still
 * qualifies. _window is the shared state; both Close and the window's own Closed event clear it,
 * so IsOpen stays accurate either way.
 */
using System.Windows;
using Dallario.Models;
using Dallario.ViewModels;
using Dallario.Services;

namespace Dallario;

internal sealed class PinnedStillReferenceWindowController
{
    private readonly Window _owner;
    private readonly MainViewModel _viewModel;
    private readonly CaptureSessionService _captureSessionService;
    private readonly AnnotationSessionService _annotationSessionService;
    private readonly CapturePresentationService _capturePresentationService;
    private readonly Func<global::Dallario.Models.CaptureSnapshot, System.Windows.Media.Imaging.BitmapSource> _createExportImage;
    private readonly Action<global::Dallario.Models.WorkflowStatus> _applyWorkflowStatus;
    private readonly IPinnedStillReferenceWindowFactory _windowFactory;

    /// <summary>
    /// Null whenever no window is open, so the next OpenOrActivate creates a fresh window.
    /// </summary>
    private IPinnedStillReferenceWindowHost? _window;

    public PinnedStillReferenceWindowController(
        Window owner,
        MainViewModel viewModel,
        CaptureSessionService captureSessionService,
        AnnotationSessionService annotationSessionService,
        CapturePresentationService capturePresentationService,
        Func<global::Dallario.Models.CaptureSnapshot, System.Windows.Media.Imaging.BitmapSource> createExportImage,
        Action<global::Dallario.Models.WorkflowStatus> applyWorkflowStatus,
        IPinnedStillReferenceWindowFactory? windowFactory = null)
    {
        _owner = owner;
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _captureSessionService = captureSessionService ?? throw new ArgumentNullException(nameof(captureSessionService));
        _annotationSessionService = annotationSessionService ?? throw new ArgumentNullException(nameof(annotationSessionService));
        _capturePresentationService = capturePresentationService ?? throw new ArgumentNullException(nameof(capturePresentationService));
        _createExportImage = createExportImage ?? throw new ArgumentNullException(nameof(createExportImage));
        _applyWorkflowStatus = applyWorkflowStatus ?? throw new ArgumentNullException(nameof(applyWorkflowStatus));
        // Defaults to the WPF window factory; a caller can pass a different factory that supplies
        // another IPinnedStillReferenceWindowHost.
        _windowFactory = windowFactory ?? new PinnedStillReferenceWindowFactory();

        // These subscriptions stay for the controller's lifetime; the handlers return early while
        // no window is open.
        _viewModel.Workspace.PropertyChanged += OnPinnedReferenceStateChanged;
        _viewModel.Motion.PropertyChanged += OnPinnedReferenceStateChanged;
        _viewModel.SessionContext.PropertyChanged += OnPinnedReferenceStateChanged;
        _annotationSessionService.AnnotationsChanged += OnAnnotationsChanged;
    }

    public bool IsOpen => _window is not null;

    public void OpenOrActivate()
    {
        // When no still qualifies (a motion session is active or there is no capture), an already
        // open window is left untouched and only a status is reported.
        if (!TryBuildState(out var state))
        {
            _applyWorkflowStatus(new WorkflowStatus("Pin", "Pin to screen is available for the current still capture only."));
            return;
        }

        if (_window is null)
        {
            var window = _windowFactory.Create(state);
            // Owner is set before BringToFront shows the window, and Closed is wired so that a
            // close the user starts also clears _window.
            window.Owner = _owner;
            window.Closed += OnWindowClosed;
            _window = window;
        }
        else
        {
            _window.UpdateState(state);
        }

        _window.BringToFront();
        _applyWorkflowStatus(new WorkflowStatus("Pin", "Pinned the current still capture as an always-on-top reference."));
    }

    public void RefreshIfOpen()
    {
        if (_window is null)
        {
            return;
        }

        if (!TryBuildState(out var state))
        {
            // The capture no longer qualifies, so the window closes without posting a status
            // message.
            Close(suppressStatus: true);
            return;
        }

        _window.UpdateState(state);
    }

    public void Close(bool suppressStatus = false)
    {
        if (_window is null)
        {
            return;
        }

        var window = _window;
        // _window is cleared and the Closed handler detached before closing, so OnWindowClosed
        // does not run and post a second status for the same close.
        _window = null;
        window.Closed -= OnWindowClosed;
        window.Close();

        if (!suppressStatus)
        {
            _applyWorkflowStatus(new WorkflowStatus("Ready", "Pinned still reference was closed."));
        }
    }

    private bool TryBuildState(out PinnedStillReferenceWindowState state)
    {
        // A still reference is offered only while no motion session is active.
        if (_viewModel.Motion.HasActiveSession)
        {
            state = null!;
            return false;
        }

        var currentCapture = _captureSessionService.CurrentCapture;
        if (currentCapture is null)
        {
            state = null!;
            return false;
        }

        var exportImage = _createExportImage(currentCapture);
        // Freezing makes the bitmap read-only and usable from any thread; a bitmap that cannot be
        // frozen, or is already frozen, is left as it is.
        if (exportImage.CanFreeze && !exportImage.IsFrozen)
        {
            exportImage.Freeze();
        }

        // Example: a session titled "Login bug" gives the window title "Pinned reference · Login
        // bug" and the header "Login bug"; a blank title falls back to "Current still capture".
        var title = string.IsNullOrWhiteSpace(_viewModel.SessionContext.Title)
            ? "Current still capture"
            : _viewModel.SessionContext.Title;
        var summary = _capturePresentationService.FormatSummary(currentCapture);

        state = new PinnedStillReferenceWindowState(
            exportImage,
            $"Pinned reference · {title}",
            title,
            summary);
        return true;
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Reached when the window closes on its own, for example through its close button; Close
        // detaches this handler first, so this path reports only closes that Close did not start.
        if (_window is not null)
        {
            _window.Closed -= OnWindowClosed;
            _window = null;
        }

        _applyWorkflowStatus(new WorkflowStatus("Ready", "Pinned still reference was closed."));
    }

    private void OnPinnedReferenceStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_window is null)
        {
            return;
        }

        // Property names are matched as plain strings, so a renamed source property stops
        // triggering a refresh; all other changes are ignored.
        if (e.PropertyName is "HasCapture"
            or "LastCaptureImage"
            or "HasActiveSession"
            or "Title"
            or "Detail")
        {
            RefreshIfOpen();
        }
    }

    private void OnAnnotationsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Every change to the annotation collection rebuilds the window state, whatever kind of
        // change it is.
        RefreshIfOpen();
    }
}
