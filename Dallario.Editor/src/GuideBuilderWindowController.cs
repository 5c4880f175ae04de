/*
 * Manages a single guide builder window that belongs to the main window, so that the workspace's
 * visibility flag and the workflow status match whether that window is open. The controller
 * creates the window lazily through a factory and hands it a context record holding the view
 * model, the selection service and the step and export callbacks. When captures are not available,
 * opening only reports a waiting status. Closing from the controller or from the window itself
 * clears the stored window, and a multi-value converter turns a bitmap and a magnify annotation
 * into a preview region for bindings.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Dallario.Models;
using Dallario.Services;
using Dallario.ViewModels;

namespace Dallario
{
    /// <summary>
    /// Export actions here take no arguments, unlike the controller's Action&lt;Window&gt; exports,
    /// because the controller wraps them to pass in the window's dialog owner.
    /// </summary>
    internal sealed record GuideBuilderWindowContext(
        MainViewModel ViewModel,
        GuideBuilderSelectionService SelectionService,
        Action ExportGuide,
        Action ExportAppendix,
        Action ExportChecklist,
        Action ResetGuide,
        Func<GuideDraftStep, bool> MoveUp,
        Func<GuideDraftStep, bool> MoveDown,
        Func<GuideDraftStep, bool> Remove);

    internal sealed class GuideBuilderWindowFactory : IGuideBuilderWindowFactory
    {
        /// <summary>
        /// Used by the controller whenever its constructor receives no factory.
        /// </summary>
        public IGuideBuilderWindowHost Create(GuideBuilderWindowContext context) => new GuideBuilderWindow(context);
    }

    internal sealed class GuideBuilderWindowController
    {
        private readonly Window _owner;
        private readonly MainViewModel _viewModel;
        private readonly GuideBuilderSelectionService _selectionService;
        private readonly Action<Window> _exportGuide;
        private readonly Action<Window> _exportAppendix;
        private readonly Action<Window> _exportChecklist;
        private readonly Action _resetGuide;
        private readonly Func<GuideDraftStep, bool> _moveUp;
        private readonly Func<GuideDraftStep, bool> _moveDown;
        private readonly Func<GuideDraftStep, bool> _remove;
        private readonly Action<WorkflowStatus> _applyWorkflowStatus;
        private readonly IGuideBuilderWindowFactory _windowFactory;
        /// <summary>
        /// Not null while a window created by this controller is open; IsOpen and
        /// SyncSelectionIfOpen both depend on it.
        /// </summary>
        private IGuideBuilderWindowHost? _window;

        public GuideBuilderWindowController(
            Window owner,
            MainViewModel viewModel,
            GuideBuilderSelectionService selectionService,
            Action<Window> exportGuide,
            Action<Window> exportAppendix,
            Action<Window> exportChecklist,
            Action resetGuide,
            Func<GuideDraftStep, bool> moveUp,
            Func<GuideDraftStep, bool> moveDown,
            Func<GuideDraftStep, bool> remove,
            Action<WorkflowStatus> applyWorkflowStatus,
            IGuideBuilderWindowFactory? windowFactory = null)
        {
            // The owner is stored as given and later becomes the Owner of each created window.
            _owner = owner;
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            _selectionService = selectionService ?? throw new ArgumentNullException(nameof(selectionService));
            _exportGuide = exportGuide ?? throw new ArgumentNullException(nameof(exportGuide));
            _exportAppendix = exportAppendix ?? throw new ArgumentNullException(nameof(exportAppendix));
            _exportChecklist = exportChecklist ?? throw new ArgumentNullException(nameof(exportChecklist));
            _resetGuide = resetGuide ?? throw new ArgumentNullException(nameof(resetGuide));
            _moveUp = moveUp ?? throw new ArgumentNullException(nameof(moveUp));
            _moveDown = moveDown ?? throw new ArgumentNullException(nameof(moveDown));
            _remove = remove ?? throw new ArgumentNullException(nameof(remove));
            _applyWorkflowStatus = applyWorkflowStatus ?? throw new ArgumentNullException(nameof(applyWorkflowStatus));
            _windowFactory = windowFactory ?? new GuideBuilderWindowFactory();
        }

        public bool IsOpen => _window is not null;

        public void OpenOrActivate()
        {
            // When this check fails, no window is created or shown, and IsGuideBuilderVisible is
            // left as it was.
            if (!_viewModel.Workspace.CanOpenGuideBuilder)
            {
                _applyWorkflowStatus(new WorkflowStatus("Guide", "Guide builder is waiting for captures."));
                return;
            }

            if (_window is null)
            {
                // Declared before the context so the export lambdas capture the variable, not its
                // current null value; they read it at call time, after the created window has been
                // assigned below.
                IGuideBuilderWindowHost? window = null;
                var context = new GuideBuilderWindowContext(
                    _viewModel,
                    _selectionService,
                    () => _exportGuide(window?.DialogOwner),
                    () => _exportAppendix(window?.DialogOwner),
                    () => _exportChecklist(window?.DialogOwner),
                    _resetGuide,
                    _moveUp,
                    _moveDown,
                    _remove);
                // The window is assigned after the context is built, so the export lambdas above
                // see the created window from then on.
                window = _windowFactory.Create(context);
                window.Owner = _owner;
                // Lets a close started by the user reset the controller's state through
                // OnWindowClosed.
                window.Closed += OnWindowClosed;
                _window = window;
            }

            // Runs on every call, so activating an existing window also refreshes its selection.
            _window.SyncSelection();
            _window.BringToFront();
            _viewModel.Workspace.IsGuideBuilderVisible = true;
            _applyWorkflowStatus(new WorkflowStatus("Guide", "Guide builder window is open for the current capture session."));
        }

        public void Close(bool suppressStatus = false)
        {
            if (_window is null)
            {
                // The flag is reset even without a window, so callers can use Close to bring the
                // workspace back to a hidden state.
                _viewModel.Workspace.IsGuideBuilderVisible = false;
                return;
            }

            // _window is cleared and the handler detached before Close, so the window's Closed
            // event does not reach OnWindowClosed. The closed status is therefore posted here at
            // most once, and suppressStatus can skip it.
            var existing = _window;
            _window = null;
            existing.Closed -= OnWindowClosed;
            existing.Close();
            _viewModel.Workspace.IsGuideBuilderVisible = false;
            if (!suppressStatus)
            {
                _applyWorkflowStatus(new WorkflowStatus("Ready", "Guide builder window was closed."));
            }
        }

        public void SyncSelectionIfOpen() => _window?.SyncSelection();

        /// <summary>
        /// Runs when the window closes by itself, for example when the user closes it. It detaches
        /// from the stored window and clears it so the next OpenOrActivate creates a new one, and
        /// it always reports the closed status.
        /// </summary>
        private void OnWindowClosed(object? sender, EventArgs e)
        {
            if (_window is not null)
            {
                _window.Closed -= OnWindowClosed;
                _window = null;
            }

            _viewModel.Workspace.IsGuideBuilderVisible = false;
            _applyWorkflowStatus(new WorkflowStatus("Ready", "Guide builder window was closed."));
        }
    }

    public sealed class MagnifyPreviewConverter : IMultiValueConverter
    {
        private readonly MagnifyPreviewService _magnifyPreviewService = new();

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Expects the bitmap at index 0 and the annotation at index 1. A shorter array or
            // values of other types, such as bindings not yet resolved, leave the target
            // unchanged.
            if (values.Length < 2
                || values[0] is not BitmapSource source
                || values[1] is not MagnifyAnnotation annotation)
            {
                return Binding.DoNothing;
            }

            // A null preview from the service also leaves the target unchanged instead of clearing
            // it.
            return _magnifyPreviewService.CreatePreviewRegion(source, annotation) ?? Binding.DoNothing;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // The converter works one way only; target values are never written back to the
            // sources.
            throw new NotSupportedException();
        }
    }
}
