/*
 * Turns pointer input on the editor's capture surface into rectangle or brush selections for three
 * tools (crop, copy-area selection and still repair) and mirrors each selection into the matching
 * view model. The explicit IEditorViewportSurfaceSelectionInteractionHost members receive press,
 * move, hover and release points. Those points update the shared selection fields, and the Apply
 * and Update state methods push those fields to the view model along with handles, action-bar
 * position and command availability. Only one mode is active at a time. It is held in _activeMode
 * and resolved from the selected annotation tool, so SynchronizeWithSelectedTool has to run after
 * a tool change before pointer input does anything. Applying a crop or a repair builds a derived
 * still through the matching service and hands it to the host. Repair also keeps a pixel mask, an
 * optional source rectangle and a versioned background preview whose stale results are dropped on
 * the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Dallario.Editor.Controls;
using Dallario.ViewModels;
using Dallario.Inpainting;
using Dallario.Models;
using Dallario.Services;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace Dallario;

/// <summary>
/// The controller owns all selection state; view models only receive copies of it, so selection
/// fields written directly on a view model are overwritten the next time one of the state methods
/// below runs.
/// </summary>
internal sealed class EditorSurfaceSelectionController : IEditorViewportSurfaceSelectionInteractionHost
{
    /// <summary>
    /// Action-bar sizes in surface units, used only to keep the bar inside the surface and clear of
    /// the selection; crop and copy-select share the default size, repair uses the larger one.
    /// </summary>
    private const double DefaultActionBarWidth = 144;
    private const double DefaultActionBarHeight = 34;
    private const double RepairActionBarWidth = 360;
    private const double RepairActionBarHeight = 64;
    /// <summary>
    /// Gap between a selection edge and the action bar, used on every placement path.
    /// </summary>
    private const double ActionBarSpacing = 8;
    /// <summary>
    /// Size of the box centred on the pointer that a repair action-bar candidate must not overlap;
    /// a pointer at (300, 200) gives a box from (220, 156) to (380, 244).
    /// </summary>
    private const double RepairActionBarPointerAvoidWidth = 160;
    private const double RepairActionBarPointerAvoidHeight = 88;

    private readonly MainViewModel _viewModel;
    private readonly IEditorSurfaceSelectionControllerHost _host;
    private readonly EditorViewportShellControl _viewportShell;
    private readonly EditorStillCropService _cropService;

    private readonly EditorStillRepairService _stillRepairService;
    private readonly EditorStillRepairPreviewDebounceService _stillRepairPreviewDebounceService;
    private readonly WorkflowStatusService _workflowStatusService;

    /// <summary>
    /// Pass-through accessors: the view models are read from the main view model on each use rather
    /// than stored.
    /// </summary>
    private EditorCropViewModel Crop => _viewModel.Crop;

    private EditorImageAreaSelectionViewModel ImageAreaSelection => _viewModel.ImageAreaSelection;

    private EditorStillRepairViewModel Repair => _viewModel.Repair;

    /// <summary>
    /// True between a press and its release; the move and release handlers branch on it to tell a
    /// drag from a hover.
    /// </summary>
    private bool _isPointerDown;
    /// <summary>
    /// Whether the current drag defines a new rectangle, moves or resizes; only meaningful while
    /// the pointer is down.
    /// </summary>
    private EditorSurfaceSelectionInteractionMode _interactionMode;
    /// <summary>
    /// Mode whose view model currently owns the surface; with None the pointer handlers return
    /// early because no view model is found.
    /// </summary>
    private EditorSurfaceSelectionMode _activeMode;
    /// <summary>
    /// Crop, copy-select or repair target rectangle in surface coordinates, set through
    /// NormalizeSelectionRect or, in repair brush mode, from the mask bounds; Rect.Empty when
    /// nothing is selected.
    /// </summary>
    private Rect _selection;
    /// <summary>
    /// Snapshot of the selection at press time; move and resize are computed from it plus the total
    /// pointer offset, so clamping at a surface edge does not build up over a drag.
    /// </summary>
    private Rect _selectionOrigin;
    /// <summary>
    /// Repair brush target indexed [y, x], sized to the still's pixels or the rounded surface size;
    /// null until a stroke or rectangle creates it and after every reset.
    /// </summary>
    private bool[,]? _repairTargetMask;
    /// <summary>
    /// Optional repair source rectangle; Rect.Empty means the repair parameters use an automatic
    /// source radius around the target instead.
    /// </summary>
    private Rect _repairSourceSelection;
    /// <summary>
    /// Press position: the fixed corner while defining a rectangle and the origin of the move
    /// offset.
    /// </summary>
    private Point _interactionStartPoint;
    /// <summary>
    /// Most recent pointer position; brush segments run from it to the next point, and the cursor,
    /// overlay and repair action-bar placement read it. After a repair is applied it is set to
    /// negative infinity so it counts as off-surface.
    /// </summary>
    private Point _lastPointerPoint;
    /// <summary>
    /// Corner grabbed at press time for a resize drag; None for every other interaction.
    /// </summary>
    private AnnotationResizeHandle _activeResizeHandle;
    /// <summary>
    /// Whether rectangle drags in repair edit the target or the source; every clear or reset path
    /// sets it back to Target, and so does the end of a source drag.
    /// </summary>
    private EditorStillRepairSelectionRole _repairSelectionRole;
    /// <summary>
    /// Generation counter for repair previews: each schedule captures the incremented value, and
    /// any later bump (new schedule, clear, reset or apply) makes the pending result stale, so it
    /// is discarded.
    /// </summary>
    private int _repairPreviewVersion;

    /// <summary>
    /// Every collaborator is required except the preview scheduling service, which is created here
    /// when it is omitted.
    /// </summary>
    internal EditorSurfaceSelectionController(
        MainViewModel viewModel,
        IEditorSurfaceSelectionControllerHost host,
        EditorViewportShellControl viewportShell,
        EditorStillCropService cropService,
        EditorStillRepairService stillRepairService,
        WorkflowStatusService workflowStatusService,
        EditorStillRepairPreviewDebounceService? stillRepairPreviewDebounceService = null)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _viewportShell = viewportShell ?? throw new ArgumentNullException(nameof(viewportShell));
        _cropService = cropService ?? throw new ArgumentNullException(nameof(cropService));
        _stillRepairService = stillRepairService ?? throw new ArgumentNullException(nameof(stillRepairService));
        _workflowStatusService = workflowStatusService ?? throw new ArgumentNullException(nameof(workflowStatusService));
        _stillRepairPreviewDebounceService = stillRepairPreviewDebounceService ?? new EditorStillRepairPreviewDebounceService();

        // Keeps the brush cursor and the target representation in step with BrushSize and
        // SelectionMode changes on the repair view model; see Repair_PropertyChanged.
        Repair.PropertyChanged += Repair_PropertyChanged;
    }

    /// <summary>
    /// False when no mode is active, because the active view-model lookup returns null for None.
    /// </summary>
    internal bool HasActiveSelection
        => GetActiveSelectionViewModel()?.HasSelection == true;

    /// <summary>
    /// Requires both the controller's mode and the view model's flag, so a view model that was
    /// deactivated elsewhere does not count.
    /// </summary>
    internal bool IsImageAreaSelectionActive
        => _activeMode == EditorSurfaceSelectionMode.ImageAreaSelection && ImageAreaSelection.IsActive;

    internal bool IsRepairActive
        => _activeMode == EditorSurfaceSelectionMode.Repair && Repair.IsActive;

    /// <summary>
    /// The shared target rectangle; in repair brush mode it is reset to the mask bounds after each
    /// stroke.
    /// </summary>
    internal Rect ActiveSelection => _selection;

    /// <summary>
    /// Brings the controller in line with the selected tool. Example: switching from Crop to Repair
    /// deactivates and clears the crop view model, wipes the shared selection, starts repair in the
    /// Target role and clears the repair view model. Reselecting the same tool keeps an existing
    /// selection unless its view model was deactivated elsewhere.
    /// </summary>
    internal void SynchronizeWithSelectedTool()
    {
        var resolvedMode = ResolveSelectionMode();
        // A tool that is not a selection tool, or one whose availability flag is off, turns every
        // mode off and restores the default cursor.
        if (resolvedMode == EditorSurfaceSelectionMode.None)
        {
            ClearAllState();
            _viewportShell.SetAnnotationCursor(null);
            return;
        }

        // Deactivates and clears the previous mode's view model so that only one tool shows a
        // selection at a time.
        if (_activeMode != resolvedMode && _activeMode != EditorSurfaceSelectionMode.None)
        {
            ClearSelectionMode(_activeMode);
        }

        var isModeChanging = _activeMode != resolvedMode;
        // A mode change must not inherit the old mode's rectangle, mask or source, because they
        // were made for a different tool.
        if (isModeChanging)
        {
            ResetSelectionState();
            if (resolvedMode == EditorSurfaceSelectionMode.Repair)
            {
                _repairSelectionRole = EditorStillRepairSelectionRole.Target;
            }

            GetSelectionViewModel(resolvedMode).Clear();
        }

        _activeMode = resolvedMode;
        var activeSelectionViewModel = GetSelectionViewModel(_activeMode);
        // Re-entering a mode whose view model was switched off starts from an empty selection
        // rather than the stale shared rectangle.
        if (!activeSelectionViewModel.IsActive)
        {
            ResetSelectionState();
            activeSelectionViewModel.Clear();
        }
        activeSelectionViewModel.IsActive = true;

        // For crop, this seeds the crop service's default rectangle when none exists; the other
        // modes stay empty until the user drags.
        EnsureSelectionState(activeSelectionViewModel);
        UpdateSelectionCursor();
        _host.ApplyWorkflowStatus(CreateActivationStatus(_activeMode));
    }

    /// <summary>
    /// Returns true only when a cropped still was built and handed to the host; every other outcome
    /// posts a status and returns false.
    /// </summary>
    internal bool ApplyCurrentCrop()
    {
        // The crop service decides whether the rectangle is usable for the current surface size.
        if (_activeMode != EditorSurfaceSelectionMode.Crop
            || !Crop.IsActive
            || !_cropService.CanApply(_selection, _viewModel.Workspace.CaptureSurfaceWidth, _viewModel.Workspace.CaptureSurfaceHeight))
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Draw or adjust the crop area before applying a trimmed still."));
            return false;
        }

        var currentCapture = _host.CurrentStillCapture;
        if (currentCapture is null)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Crop", "No still capture is available yet."));
            return false;
        }

        try
        {
            // Crops the image as it is currently shown, not the raw capture; the host receives the
            // result as a new snapshot.
            var visibleImage = _host.CreateVisibleStillImage(currentCapture);
            var croppedCapture = _cropService.CreateDerivedStill(currentCapture, visibleImage, _selection, DateTimeOffset.Now);
            _host.ApplyDerivedStillSnapshot(croppedCapture);
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Applied the crop as a new current still while keeping the original in the session history."));
            return true;
        }
        catch (Exception exception)
        {
            // Any failure while building or applying the still becomes a failure status instead of
            // propagating to the caller.
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Crop", exception.Message));
            return false;
        }
    }

    /// <summary>
    /// Proceeds when either the controller is in crop mode or the crop view model is still active,
    /// so a view model left active after a mode change can still be shut down.
    /// </summary>
    internal void CancelCurrentCrop()
    {
        if (_activeMode != EditorSurfaceSelectionMode.Crop && !Crop.IsActive)
        {
            return;
        }

        ClearSelectionMode(EditorSurfaceSelectionMode.Crop);
        _host.ApplyWorkflowStatus(new WorkflowStatus("Canceled", "Crop mode was canceled."));
    }

    /// <summary>
    /// Same either-flag rule as crop cancellation, applied to the copy-area selection.
    /// </summary>
    internal void CancelCurrentImageAreaSelection()
    {
        if (_activeMode != EditorSurfaceSelectionMode.ImageAreaSelection && !ImageAreaSelection.IsActive)
        {
            return;
        }

        ClearSelectionMode(EditorSurfaceSelectionMode.ImageAreaSelection);
        _host.ApplyWorkflowStatus(new WorkflowStatus("Canceled", "Copy selection mode was canceled."));
    }

    internal bool ApplyCurrentRepair()
    {
        // In brush mode the target is the bounding box of the painted pixels, in rectangle mode
        // the shared rectangle. Applying needs at least one full unit in each direction
        // (CanApplyRepair), which is stricter than the half-unit display threshold.
        var targetSelection = Repair.IsBrushSelectionMode
            ? GetRepairTargetMaskBounds()
            : _selection;

        if (_activeMode != EditorSurfaceSelectionMode.Repair
            || !Repair.IsActive
            || !CanApplyRepair(targetSelection))
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Draw or adjust the repair area before applying a derived still."));
            return false;
        }

        var currentCapture = _host.CurrentStillCapture;
        if (currentCapture is null)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Repair", "No still capture is available yet."));
            return false;
        }

        try
        {
            var visibleImage = _host.CreateVisibleStillImage(currentCapture);
            // A brush mask is copied only when its size equals the visible image's pixel size. A
            // size mismatch, or a rectangle that clamps to nothing, yields null and the apply is
            // refused.
            var targetMask = CreateRepairTargetMask(visibleImage);
            if (targetMask is null)
            {
                _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Draw or adjust the repair area before applying a derived still."));
                return false;
            }

            // With a custom source rectangle the automatic source radius is zero; otherwise it is
            // derived from the target size in ResolveAutoSourceRadius.
            var hasCustomSourceSelection = HasRenderableSelection(_repairSourceSelection);
            var sourceMask = hasCustomSourceSelection
                ? CreateRectangularMask(visibleImage, _repairSourceSelection)
                : null;
            // Final-quality settings, heavier than the ones the preview uses.
            var parameters = CreateRepairParameters(
                targetSelection,
                preview: false,
                hasCustomSourceSelection: hasCustomSourceSelection,
                imageWidth: visibleImage.PixelWidth,
                imageHeight: visibleImage.PixelHeight);
            var repairedCapture = _stillRepairService.CreateDerivedStill(
                currentCapture,
                visibleImage,
                targetMask,
                sourceMask,
                parameters,
                DateTimeOffset.Now);

            // A null result from the repair service is reported the same way as a cancellation.
            if (repairedCapture is null)
            {
                _host.ApplyWorkflowStatus(new WorkflowStatus("Canceled", "Repair was canceled before a derived still was created."));
                return false;
            }

            _host.ApplyDerivedStillSnapshot(repairedCapture);
            // Repair stays active with an empty target so another pass can be applied to the new
            // still.
            ResetRepairSelectionForNextApplyCycle();
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Applied the repair as a new current still while keeping the original in the session history."));
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own status; this handler has to come before the general one
            // below, which would otherwise catch it.
            _host.ApplyWorkflowStatus(new WorkflowStatus("Canceled", "Repair was canceled before a derived still was created."));
            return false;
        }
        catch (Exception exception)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Repair", exception.Message));
            return false;
        }
    }

    internal void CancelCurrentRepair()
    {
        // Same either-flag rule as the other cancel methods; this also drops the mask, the source
        // rectangle and any pending preview through ClearSelectionMode.
        if (_activeMode != EditorSurfaceSelectionMode.Repair && !Repair.IsActive)
        {
            return;
        }

        ClearSelectionMode(EditorSurfaceSelectionMode.Repair);
        _host.ApplyWorkflowStatus(new WorkflowStatus("Canceled", "Repair mode was canceled."));
    }

    internal void BeginRepairSourceSelection()
    {
        // Switches the next rectangle drag to the source and needs a renderable target first. Any
        // running preview is discarded because the source is about to change. Once the source has
        // size, UpdateRepairViewModelState moves the action bar and handles onto it.
        var targetSelection = Repair.IsBrushSelectionMode
            ? GetRepairTargetMaskBounds()
            : _selection;

        if (_activeMode != EditorSurfaceSelectionMode.Repair
            || !Repair.IsActive
            || !HasRenderableSelection(targetSelection))
        {
            return;
        }

        _repairSelectionRole = EditorStillRepairSelectionRole.Source;
        ClearRepairPreviewState();
        UpdateRepairViewModelState();
        SetRepairPreviewStatus(
            heading: "Source region",
            message: "Draw one optional source region. Dallario will only sample replacement pixels from that area until you switch back to the surrounding source.");
    }

    /// <summary>
    /// Drops the source rectangle, returns to target editing and schedules a preview that no longer
    /// uses a source mask.
    /// </summary>
    internal void ClearRepairSourceSelection()
    {
        if (_activeMode != EditorSurfaceSelectionMode.Repair && !Repair.IsActive)
        {
            return;
        }

        _repairSourceSelection = Rect.Empty;
        _repairSelectionRole = EditorStillRepairSelectionRole.Target;
        UpdateRepairViewModelState();
        ScheduleRepairPreview();
        _host.ApplyWorkflowStatus(new WorkflowStatus(
            "Repair",
            "Returned repair to the default surrounding-source behavior for the selected target region."));
    }

    /// <summary>
    /// Cancels whichever mode is active and reports whether anything was canceled. _activeMode
    /// holds a single value, so at most one branch can match.
    /// </summary>
    internal bool CancelActiveSelection()
    {
        if (_activeMode == EditorSurfaceSelectionMode.Crop && Crop.IsActive)
        {
            CancelCurrentCrop();
            return true;
        }

        if (_activeMode == EditorSurfaceSelectionMode.ImageAreaSelection && ImageAreaSelection.IsActive)
        {
            CancelCurrentImageAreaSelection();
            return true;
        }

        if (_activeMode == EditorSurfaceSelectionMode.Repair && Repair.IsActive)
        {
            CancelCurrentRepair();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Keeps the current tool active but drops every selection, mask and pending preview, because
    /// coordinates taken from the previous still may not fit the new one. Unlike
    /// SynchronizeWithSelectedTool, it posts no activation status.
    /// </summary>
    internal void ResetAfterStillStateChange()
    {
        if (ResolveSelectionMode() == EditorSurfaceSelectionMode.None)
        {
            ClearAllState();
            return;
        }

        _activeMode = ResolveSelectionMode();
        var selectionViewModel = GetSelectionViewModel(_activeMode);
        if (_activeMode == EditorSurfaceSelectionMode.Repair)
        {
            // The version is bumped before cancelling, so a preview that is already finishing
            // discards its result.
            _repairPreviewVersion++;
            _stillRepairPreviewDebounceService.CancelPending();
            _repairSelectionRole = EditorStillRepairSelectionRole.Target;
        }
        ResetSelectionState();
        selectionViewModel.Clear();
        selectionViewModel.IsActive = true;
        EnsureSelectionState(selectionViewModel);
        UpdateSelectionCursor();
    }

    /// <summary>
    /// If the view model reports the SelectionMode change, Repair_PropertyChanged converts the
    /// current target between a rectangle and a mask.
    /// </summary>
    internal void UseRepairRectangleSelectionMode()
    {
        Repair.SelectionMode = EditorStillRepairSelectionMode.Rectangle;
    }

    internal void UseRepairBrushSelectionMode()
    {
        Repair.SelectionMode = EditorStillRepairSelectionMode.Brush;
    }

    /// <summary>
    /// Puts an externally supplied rectangle into the resolved mode and activates that mode if
    /// needed. Returns false when no mode applies or the normalized rectangle is too small to show.
    /// In repair it always becomes the target and replaces any painted mask.
    /// </summary>
    internal bool ApplySuggestedSelection(Rect selection, string statusMessage)
    {
        var resolvedMode = ResolveSelectionMode();
        if (resolvedMode == EditorSurfaceSelectionMode.None)
        {
            return false;
        }

        _activeMode = resolvedMode;
        var selectionViewModel = GetSelectionViewModel(resolvedMode);
        selectionViewModel.IsActive = true;
        if (resolvedMode == EditorSurfaceSelectionMode.Repair)
        {
            _repairSelectionRole = EditorStillRepairSelectionRole.Target;
            ApplyRepairTargetSelectionState(selection, replaceExistingBrushSelection: true);
        }
        else
        {
            ApplySelectionState(selectionViewModel, selection);
        }
        UpdateSelectionCursor();
        // HasSelection reflects the normalized result, so a rectangle that clamps below half a
        // unit returns false without posting a status.
        if (!selectionViewModel.HasSelection)
        {
            return false;
        }

        _host.ApplyWorkflowStatus(new WorkflowStatus(
            resolvedMode switch
            {
                EditorSurfaceSelectionMode.Crop => "Crop",
                EditorSurfaceSelectionMode.ImageAreaSelection => "Copy Select",
                EditorSurfaceSelectionMode.Repair => "Repair",
                _ => "Ready"
            },
            statusMessage));
        return true;
    }

    /// <summary>
    /// The interface members forward to private methods, so pointer handling can only be reached
    /// through the interface.
    /// </summary>
    Point IEditorViewportSurfaceSelectionInteractionHost.ClampToCaptureSurface(Point point)
    {
        return ClampToSurface(point);
    }

    void IEditorViewportSurfaceSelectionInteractionHost.BeginSelectionInteraction(Point point)
    {
        BeginSelectionInteraction(point);
    }

    void IEditorViewportSurfaceSelectionInteractionHost.UpdateSelectionInteraction(Point point)
    {
        UpdateSelectionInteraction(point);
    }

    void IEditorViewportSurfaceSelectionInteractionHost.UpdateSelectionHoverCursor(Point point)
    {
        UpdateSelectionHoverCursor(point);
    }

    void IEditorViewportSurfaceSelectionInteractionHost.EndSelectionInteraction(Point point)
    {
        EndSelectionInteraction(point);
    }

    private void BeginSelectionInteraction(Point point)
    {
        var selectionViewModel = GetActiveSelectionViewModel();
        if (selectionViewModel is null)
        {
            return;
        }

        // Brush painting: the press stamps one dot (start equals end) and takes pointer capture;
        // move and resize hit-testing is skipped.
        if (IsPaintingRepairBrushTarget())
        {
            _interactionStartPoint = point;
            _lastPointerPoint = point;
            _interactionMode = EditorSurfaceSelectionInteractionMode.Define;
            _isPointerDown = true;
            UpdateRepairBrushCursorOverlay(point);
            PaintRepairBrushStroke(point, point);
            _viewportShell.CaptureAnnotationPointer();
            UpdateSelectionCursor();
            return;
        }

        // Restores the view model from the shared state before hit-testing, so handles and the
        // containment test see the current rectangle.
        EnsureSelectionState(selectionViewModel);

        // While the source is being edited this returns the source rectangle, so handles and moves
        // act on it instead of the target.
        var activeSelection = GetInteractionSelectionBounds();
        _interactionStartPoint = point;
        _lastPointerPoint = point;
        _selectionOrigin = activeSelection;
        _activeResizeHandle = AnnotationResizeHandle.None;
        _interactionMode = EditorSurfaceSelectionInteractionMode.Define;
        _isPointerDown = true;

        // Handles are checked before containment because each 16-unit handle box reaches 8 units
        // inside the corner. A press outside both applies a zero-size rectangle; it normalizes to
        // Empty and hides the old selection until the drag gives it size.
        if (TryGetResizeHandle(point, out var handle))
        {
            _interactionMode = EditorSurfaceSelectionInteractionMode.Resize;
            _activeResizeHandle = handle;
        }
        else if (activeSelection.Contains(point))
        {
            _interactionMode = EditorSurfaceSelectionInteractionMode.Move;
        }
        else
        {
            ApplyInteractionSelectionState(selectionViewModel, new Rect(point, point));
        }

        // Pointer capture taken here is released in EndSelectionInteraction, or by
        // ResetRepairSelectionForNextApplyCycle after a repair.
        _viewportShell.CaptureAnnotationPointer();
        UpdateSelectionCursor();
    }

    private void UpdateSelectionInteraction(Point point)
    {
        // The previous point is saved before it is overwritten, so a brush stroke can join the two
        // positions without gaps.
        var previousPointerPoint = _lastPointerPoint;
        _lastPointerPoint = point;

        var selectionViewModel = GetActiveSelectionViewModel();
        if (selectionViewModel is null)
        {
            return;
        }

        if (IsPaintingRepairBrushTarget())
        {
            // Moves without a press only update the hover cursor and the brush overlay.
            if (!_isPointerDown)
            {
                UpdateSelectionHoverCursor(point);
                return;
            }

            UpdateRepairBrushCursorOverlay(point);
            PaintRepairBrushStroke(previousPointerPoint, point);
            UpdateSelectionCursor();
            return;
        }

        if (!_isPointerDown)
        {
            UpdateSelectionHoverCursor(point);
            return;
        }

        // Move and resize work from the press-time origin. Define mode spans the press point and
        // the current point through the crop service's normalization, whatever the mode is.
        switch (_interactionMode)
        {
            case EditorSurfaceSelectionInteractionMode.Move:
                var delta = point - _interactionStartPoint;
                ApplyInteractionSelectionState(selectionViewModel, MoveSelection(_selectionOrigin, delta));
                break;
            case EditorSurfaceSelectionInteractionMode.Resize:
                ApplyInteractionSelectionState(selectionViewModel, ResizeSelection(_selectionOrigin, _activeResizeHandle, point));
                break;
            default:
                var normalized = _cropService.NormalizeSurfaceSelection(
                    _interactionStartPoint,
                    point,
                    _viewModel.Workspace.CaptureSurfaceWidth,
                    _viewModel.Workspace.CaptureSurfaceHeight);
                ApplyInteractionSelectionState(selectionViewModel, normalized);
                break;
        }

        UpdateSelectionCursor();
    }

    /// <summary>
    /// Hover never changes the selection. It refreshes the brush overlay and chooses the cursor for
    /// the point, or clears the cursor when no mode is active or the point is not finite.
    /// </summary>
    private void UpdateSelectionHoverCursor(Point point)
    {
        _lastPointerPoint = point;
        UpdateRepairBrushCursorOverlay(point);
        var active = GetActiveSelectionViewModel();
        if (active?.IsActive != true)
        {
            _viewportShell.SetAnnotationCursor(null);
            return;
        }

        if (!IsFinitePoint(point))
        {
            _viewportShell.SetAnnotationCursor(null);
            return;
        }

        _viewportShell.SetAnnotationCursor(ResolveSelectionCursor(point));
    }

    private void EndSelectionInteraction(Point point)
    {
        // A release without a matching press is ignored.
        if (!_isPointerDown)
        {
            return;
        }

        // Brush release paints the last segment. Source finalization is not needed here, because
        // brush painting is never active while the source is being edited.
        if (IsPaintingRepairBrushTarget())
        {
            PaintRepairBrushStroke(_lastPointerPoint, point);
            _lastPointerPoint = point;
            UpdateRepairBrushCursorOverlay(point);
            _isPointerDown = false;
            _interactionMode = EditorSurfaceSelectionInteractionMode.None;
            _activeResizeHandle = AnnotationResizeHandle.None;
            _viewportShell.ReleaseAnnotationPointerCapture();
            UpdateSelectionCursor();
            return;
        }

        // _isPointerDown is cleared first, so the following update only refreshes the hover cursor
        // and the last pointer point; the selection keeps the value from the last move.
        _isPointerDown = false;
        UpdateSelectionInteraction(point);
        _interactionMode = EditorSurfaceSelectionInteractionMode.None;
        _activeResizeHandle = AnnotationResizeHandle.None;
        _viewportShell.ReleaseAnnotationPointerCapture();
        // Ends a source drag so that the next drag edits the target again.
        FinalizeRepairSourceInteractionIfNeeded();
        UpdateSelectionCursor();
    }

    /// <summary>
    /// Leaves an existing view-model selection alone, except while the source is being edited. In
    /// that case it always applies Empty, which is routed to the source rectangle.
    /// </summary>
    private void EnsureEmptySelectionState(IEditorSurfaceSelectionViewModel selectionViewModel)
    {
        if (!IsEditingRepairSourceSelection() && selectionViewModel.HasSelection)
        {
            return;
        }

        ApplyInteractionSelectionState(selectionViewModel, Rect.Empty);
    }

    /// <summary>
    /// Makes the view model show the right selection without discarding one the user already has.
    /// It tries, in order: the source rectangle while editing it, the view model's existing
    /// selection, a painted brush mask, the shared rectangle, the crop service's default rectangle
    /// for crop only, and finally empty.
    /// </summary>
    private void EnsureSelectionState(IEditorSurfaceSelectionViewModel selectionViewModel)
    {
        if (IsEditingRepairSourceSelection())
        {
            if (!HasRenderableSelection(_repairSourceSelection))
            {
                EnsureEmptySelectionState(selectionViewModel);
                return;
            }

            UpdateRepairViewModelState();
            return;
        }

        if (selectionViewModel.HasSelection)
        {
            return;
        }

        if (_activeMode == EditorSurfaceSelectionMode.Repair
            && Repair.IsBrushSelectionMode
            && HasRenderableRepairTargetMask())
        {
            UpdateRepairViewModelState();
            return;
        }

        if (HasRenderableSelection(_selection))
        {
            ApplySelectionState(selectionViewModel, _selection);
            return;
        }

        if (selectionViewModel is EditorCropViewModel)
        {
            var defaultSelection = _cropService.CreateDefaultSurfaceSelection(
                _viewModel.Workspace.CaptureSurfaceWidth,
                _viewModel.Workspace.CaptureSurfaceHeight);
            if (HasRenderableSelection(defaultSelection))
            {
                ApplySelectionState(selectionViewModel, defaultSelection);
                return;
            }
        }

        EnsureEmptySelectionState(selectionViewModel);
    }

    /// <summary>
    /// Repair keeps its own target and source mapping, so repair rectangles bypass
    /// ApplySelectionState. An Empty rectangle reaching the target branch in brush mode clears the
    /// mask, because SetRepairTargetMaskFromRect rejects it.
    /// </summary>
    private void ApplyInteractionSelectionState(IEditorSurfaceSelectionViewModel selectionViewModel, Rect selection)
    {
        if (_activeMode == EditorSurfaceSelectionMode.Repair)
        {
            if (IsEditingRepairSourceSelection())
            {
                ApplyRepairSourceSelectionState(selection);
            }
            else
            {
                ApplyRepairTargetSelectionState(selection, replaceExistingBrushSelection: true);
            }

            return;
        }

        ApplySelectionState(selectionViewModel, selection);
    }

    /// <summary>
    /// Writes the normalized rectangle to both the shared field and the view model; when the result
    /// cannot be shown, every coordinate is zeroed.
    /// </summary>
    private void ApplySelectionState(IEditorSurfaceSelectionViewModel selectionViewModel, Rect selection)
    {
        var hadSelection = selectionViewModel.HasSelection;
        _selection = NormalizeSelectionRect(selection);
        var hasSelection = HasRenderableSelection(_selection);

        selectionViewModel.HasSelection = hasSelection;
        selectionViewModel.SelectionLeft = hasSelection ? _selection.Left : 0;
        selectionViewModel.SelectionTop = hasSelection ? _selection.Top : 0;
        selectionViewModel.SelectionWidth = hasSelection ? _selection.Width : 0;
        selectionViewModel.SelectionHeight = hasSelection ? _selection.Height : 0;
        selectionViewModel.SelectionRight = hasSelection ? _selection.Right : 0;
        selectionViewModel.SelectionBottom = hasSelection ? _selection.Bottom : 0;
        // Distance from the selection to the surface's right and bottom edges, never negative.
        // Example: on an 800x600 surface, right 700 and bottom 450 give 100 and 150.
        selectionViewModel.OutsideRightWidth = hasSelection ? Math.Max(0, _viewModel.Workspace.CaptureSurfaceWidth - _selection.Right) : 0;
        selectionViewModel.OutsideBottomHeight = hasSelection ? Math.Max(0, _viewModel.Workspace.CaptureSurfaceHeight - _selection.Bottom) : 0;

        // The previous bar position is passed along, but only the repair layout can reuse it; crop
        // and copy-select recompute it from the rectangle every time.
        var actionBarPosition = hasSelection
            ? ResolveActionBarPosition(_selection, _activeMode, selectionViewModel.ActionBarLeft, selectionViewModel.ActionBarTop, hadSelection)
            : new Point(0, 0);
        selectionViewModel.ActionBarLeft = hasSelection ? actionBarPosition.X : 0;
        selectionViewModel.ActionBarTop = hasSelection ? actionBarPosition.Y : 0;
        selectionViewModel.SelectionHandles = BuildSelectionHandles(_selection, hasSelection);

        // Each view-model type gets its own availability flag, and repair also requires a full
        // unit per side.
        if (selectionViewModel is EditorCropViewModel crop)
        {
            crop.CanApplyCrop = hasSelection && _cropService.CanApply(
                _selection,
                _viewModel.Workspace.CaptureSurfaceWidth,
                _viewModel.Workspace.CaptureSurfaceHeight);
        }
        else if (selectionViewModel is EditorImageAreaSelectionViewModel imageAreaSelection)
        {
            imageAreaSelection.CanCopySelection = hasSelection;
        }
        else if (selectionViewModel is EditorStillRepairViewModel repair)
        {
            repair.CanApplyRepair = hasSelection && CanApplyRepair(_selection);
        }

        // Makes WPF re-query command CanExecute, so bound buttons pick up the new flags.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Brush mode rasterizes the rectangle into a fresh mask when asked to replace. Rectangle mode
    /// drops any mask and keeps the normalized rectangle. Both paths then refresh the view model
    /// and schedule a preview.
    /// </summary>
    private void ApplyRepairTargetSelectionState(Rect selection, bool replaceExistingBrushSelection)
    {
        if (Repair.IsBrushSelectionMode)
        {
            if (replaceExistingBrushSelection)
            {
                SetRepairTargetMaskFromRect(selection);
            }
        }
        else
        {
            _repairTargetMask = null;
            _selection = NormalizeSelectionRect(selection);
        }

        UpdateRepairViewModelState();
        ScheduleRepairPreview();
    }

    /// <summary>
    /// The source rectangle is normalized like any other selection; an unusable one becomes Empty,
    /// which means no custom source.
    /// </summary>
    private void ApplyRepairSourceSelectionState(Rect selection)
    {
        _repairSourceSelection = NormalizeSelectionRect(selection);
        UpdateRepairViewModelState();
        ScheduleRepairPreview();
    }

    /// <summary>
    /// Publishes repair state. The Selection fields describe the target (mask bounds in brush
    /// mode), while the action bar and handles follow the source rectangle during source editing
    /// once it has size. Handles appear only for rectangles that can be dragged; a brush target
    /// shows a tinted overlay image instead.
    /// </summary>
    private void UpdateRepairViewModelState()
    {
        var hadSelection = Repair.HasSelection;
        var targetSelection = Repair.IsBrushSelectionMode
            ? GetRepairTargetMaskBounds()
            : _selection;
        var hasTargetSelection = HasRenderableSelection(targetSelection);
        var hasSourceSelection = HasRenderableSelection(_repairSourceSelection);
        var actionBarSelection = IsEditingRepairSourceSelection() && hasSourceSelection
            ? _repairSourceSelection
            : targetSelection;
        var hasActionBarSelection = HasRenderableSelection(actionBarSelection);

        Repair.HasSelection = hasTargetSelection;
        Repair.SelectionLeft = hasTargetSelection ? targetSelection.Left : 0;
        Repair.SelectionTop = hasTargetSelection ? targetSelection.Top : 0;
        Repair.SelectionWidth = hasTargetSelection ? targetSelection.Width : 0;
        Repair.SelectionHeight = hasTargetSelection ? targetSelection.Height : 0;
        Repair.SelectionRight = hasTargetSelection ? targetSelection.Right : 0;
        Repair.SelectionBottom = hasTargetSelection ? targetSelection.Bottom : 0;
        Repair.OutsideRightWidth = hasTargetSelection
            ? Math.Max(0, _viewModel.Workspace.CaptureSurfaceWidth - targetSelection.Right)
            : 0;
        Repair.OutsideBottomHeight = hasTargetSelection
            ? Math.Max(0, _viewModel.Workspace.CaptureSurfaceHeight - targetSelection.Bottom)
            : 0;

        var actionBarPosition = hasActionBarSelection
            ? ResolveActionBarPosition(
                actionBarSelection,
                EditorSurfaceSelectionMode.Repair,
                Repair.ActionBarLeft,
                Repair.ActionBarTop,
                hadSelection)
            : new Point(0, 0);
        Repair.ActionBarLeft = hasActionBarSelection ? actionBarPosition.X : 0;
        Repair.ActionBarTop = hasActionBarSelection ? actionBarPosition.Y : 0;
        Repair.SelectionHandles = HasRepairRectangleInteractionSelection(hasActionBarSelection)
            ? BuildSelectionHandles(actionBarSelection, hasActionBarSelection)
            : [];
        // The overlay is rebuilt from the whole mask on every call, including after each brush
        // segment.
        Repair.TargetSelectionOverlayImage = Repair.IsBrushSelectionMode && hasTargetSelection
            ? CreateMaskOverlayImage(
                _repairTargetMask,
                Color.FromArgb(56, 0, 188, 242))
            : null;
        Repair.CanApplyRepair = hasTargetSelection && CanApplyRepair(targetSelection);
        // A source region can only be chosen once a target exists, which matches the guard in
        // BeginRepairSourceSelection.
        Repair.CanSelectSourceRegion = hasTargetSelection;
        Repair.CanClearSourceSelection = hasSourceSelection;
        Repair.HasSourceSelection = hasSourceSelection;
        Repair.IsSourceRegionSelectionActive = _repairSelectionRole == EditorStillRepairSelectionRole.Source;
        Repair.SourceSelectionLeft = hasSourceSelection ? _repairSourceSelection.Left : 0;
        Repair.SourceSelectionTop = hasSourceSelection ? _repairSourceSelection.Top : 0;
        Repair.SourceSelectionWidth = hasSourceSelection ? _repairSourceSelection.Width : 0;
        Repair.SourceSelectionHeight = hasSourceSelection ? _repairSourceSelection.Height : 0;
        Repair.SourceSelectionRight = hasSourceSelection ? _repairSourceSelection.Right : 0;
        Repair.SourceSelectionBottom = hasSourceSelection ? _repairSourceSelection.Bottom : 0;
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// True when a press paints into the mask; source editing always uses rectangle drags, even in
    /// brush mode.
    /// </summary>
    private bool IsPaintingRepairBrushTarget()
    {
        return _activeMode == EditorSurfaceSelectionMode.Repair
            && Repair.IsActive
            && Repair.IsBrushSelectionMode
            && !IsEditingRepairSourceSelection();
    }

    private bool HasRenderableRepairTargetMask()
    {
        return TryGetRepairTargetMaskBounds(out _);
    }

    private Rect GetRepairTargetMaskBounds()
    {
        return TryGetRepairTargetMaskBounds(out var bounds)
            ? bounds
            : Rect.Empty;
    }

    /// <summary>
    /// Scans every cell for set pixels and returns their inclusive bounding box in whole pixels.
    /// Example: set cells at (x 2, y 3) and (x 5, y 4) give Rect(2, 3, 4, 2). A null or all-false
    /// mask returns false with Rect.Empty.
    /// </summary>
    private bool TryGetRepairTargetMaskBounds(out Rect bounds)
    {
        if (_repairTargetMask is null)
        {
            bounds = Rect.Empty;
            return false;
        }

        var height = _repairTargetMask.GetLength(0);
        var width = _repairTargetMask.GetLength(1);
        // The minimums start past the far edge and the maximums at -1, so the first set cell
        // replaces both; if no cell is set, max stays below min.
        var minX = width;
        var minY = height;
        var maxX = -1;
        var maxY = -1;

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (!_repairTargetMask[y, x])
                {
                    continue;
                }

                if (x < minX)
                {
                    minX = x;
                }

                if (y < minY)
                {
                    minY = y;
                }

                if (x > maxX)
                {
                    maxX = x;
                }

                if (y > maxY)
                {
                    maxY = y;
                }
            }
        }

        if (maxX < minX || maxY < minY)
        {
            bounds = Rect.Empty;
            return false;
        }

        bounds = new Rect(minX, minY, maxX - minX + 1, maxY - minY + 1);
        return true;
    }

    /// <summary>
    /// Handles are shown for the source rectangle, or for the target in rectangle mode; a brush
    /// target has no draggable corners.
    /// </summary>
    private bool HasRepairRectangleInteractionSelection(bool hasInteractionSelection)
    {
        if (!hasInteractionSelection)
        {
            return false;
        }

        return IsEditingRepairSourceSelection()
            || Repair.IsRectangleSelectionMode;
    }

    /// <summary>
    /// BrushSize is halved by integer division with a minimum of 1, so size 9 gives radius 4. After
    /// stamping, the shared rectangle is reset to the mask bounds, so hit-testing and
    /// ActiveSelection see the painted area.
    /// </summary>
    private void PaintRepairBrushStroke(Point startPoint, Point endPoint)
    {
        if (!EnsureRepairTargetMask(out var targetMask))
        {
            return;
        }

        var radius = Math.Max(1, Repair.BrushSize / 2);
        StampBrushSegment(targetMask, startPoint, endPoint, radius);
        _selection = GetRepairTargetMaskBounds();
        UpdateRepairViewModelState();
        ScheduleRepairPreview();
    }

    /// <summary>
    /// Creates the mask on the first stroke. Returns false when neither the still nor the surface
    /// gives a positive size, and the stroke is then dropped.
    /// </summary>
    private bool EnsureRepairTargetMask(out bool[,] targetMask)
    {
        if (_repairTargetMask is not null)
        {
            targetMask = _repairTargetMask;
            return true;
        }

        var width = ResolveRepairMaskWidth();
        var height = ResolveRepairMaskHeight();
        if (width <= 0 || height <= 0)
        {
            targetMask = null!;
            return false;
        }

        _repairTargetMask = new bool[height, width];
        targetMask = _repairTargetMask;
        return true;
    }

    /// <summary>
    /// Prefers the current still's pixel width. Without a still it uses the surface width rounded
    /// half away from zero, so 799.5 becomes 800, and never less than 0.
    /// </summary>
    private int ResolveRepairMaskWidth()
    {
        return _host.CurrentStillCapture?.Image.PixelWidth
            ?? Math.Max(0, (int)Math.Round(_viewModel.Workspace.CaptureSurfaceWidth, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Same rule as the width, applied to the height, so the mask shape is [height, width].
    /// </summary>
    private int ResolveRepairMaskHeight()
    {
        return _host.CurrentStillCapture?.Image.PixelHeight
            ?? Math.Max(0, (int)Math.Round(_viewModel.Workspace.CaptureSurfaceHeight, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Replaces the mask with one whose set cells cover the rectangle, using surface coordinates
    /// directly as pixel indices: left and top are floored, right and bottom are ceilinged, and all
    /// are clipped to the mask. Example: (2.3, 4.7) to (5.3, 5.7) marks columns 2 to 5 in rows 4
    /// and 5. An unusable rectangle or a zero mask size clears both the mask and the rectangle.
    /// </summary>
    private void SetRepairTargetMaskFromRect(Rect selection)
    {
        var normalizedSelection = NormalizeSelectionRect(selection);
        if (!HasRenderableSelection(normalizedSelection))
        {
            _repairTargetMask = null;
            _selection = Rect.Empty;
            return;
        }

        var width = ResolveRepairMaskWidth();
        var height = ResolveRepairMaskHeight();
        if (width <= 0 || height <= 0)
        {
            _repairTargetMask = null;
            _selection = Rect.Empty;
            return;
        }

        _repairTargetMask = new bool[height, width];
        var left = Math.Max(0, (int)Math.Floor(normalizedSelection.Left));
        var top = Math.Max(0, (int)Math.Floor(normalizedSelection.Top));
        var right = Math.Min(width, (int)Math.Ceiling(normalizedSelection.Right));
        var bottom = Math.Min(height, (int)Math.Ceiling(normalizedSelection.Bottom));

        for (var y = top; y < bottom; y++)
        {
            for (var x = left; x < right; x++)
            {
                _repairTargetMask[y, x] = true;
            }
        }

        _selection = normalizedSelection;
    }

    /// <summary>
    /// A brush mask is copied so the repair service gets its own array; a rectangle is rasterized
    /// against the visible image.
    /// </summary>
    private bool[,]? CreateRepairTargetMask(BitmapSource visibleImage)
    {
        if (Repair.IsBrushSelectionMode)
        {
            return CloneMask(_repairTargetMask, visibleImage.PixelWidth, visibleImage.PixelHeight);
        }

        return CreateRectangularMask(visibleImage, _selection);
    }

    /// <summary>
    /// Returns null when the mask is absent or its [height, width] shape differs from the requested
    /// size, so a mask made for another still is not applied. Array.Copy copies the two-dimensional
    /// array element by element in row order.
    /// </summary>
    private static bool[,]? CloneMask(bool[,]? sourceMask, int width, int height)
    {
        if (sourceMask is null || sourceMask.GetLength(0) != height || sourceMask.GetLength(1) != width)
        {
            return null;
        }

        var clone = new bool[height, width];
        Array.Copy(sourceMask, clone, sourceMask.Length);
        return clone;
    }

    /// <summary>
    /// Stamps circles along the segment at steps of at most one unit on its longer axis, so fast
    /// moves leave no gaps. Example: (0, 0) to (3, 4) gives 4 steps and 5 circles at progress 0,
    /// 0.25, 0.5, 0.75 and 1. A zero-length segment still stamps once.
    /// </summary>
    private static void StampBrushSegment(bool[,] mask, Point startPoint, Point endPoint, int radius)
    {
        var height = mask.GetLength(0);
        var width = mask.GetLength(1);
        var delta = endPoint - startPoint;
        var steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(delta.X), Math.Abs(delta.Y))));

        for (var step = 0; step <= steps; step++)
        {
            var progress = step / (double)steps;
            var centerX = startPoint.X + (delta.X * progress);
            var centerY = startPoint.Y + (delta.Y * progress);
            StampBrushCircle(mask, centerX, centerY, radius, width, height);
        }
    }

    /// <summary>
    /// Sets every cell whose integer coordinates lie within the radius of a centre that may be
    /// fractional, scanning only the bounding square clipped to the mask. Example: centre (10.5,
    /// 10.5) with radius 2 scans 8 to 12 on both axes and sets cells whose squared distance is at
    /// most 4.
    /// </summary>
    private static void StampBrushCircle(bool[,] mask, double centerX, double centerY, int radius, int width, int height)
    {
        var left = Math.Max(0, (int)Math.Floor(centerX - radius));
        var top = Math.Max(0, (int)Math.Floor(centerY - radius));
        var right = Math.Min(width - 1, (int)Math.Ceiling(centerX + radius));
        var bottom = Math.Min(height - 1, (int)Math.Ceiling(centerY + radius));
        var radiusSquared = radius * radius;

        for (var y = top; y <= bottom; y++)
        {
            for (var x = left; x <= right; x++)
            {
                var deltaX = x - centerX;
                var deltaY = y - centerY;
                if ((deltaX * deltaX) + (deltaY * deltaY) > radiusSquared)
                {
                    continue;
                }

                mask[y, x] = true;
            }
        }
    }

    /// <summary>
    /// Builds a 96-dpi Bgra32 bitmap the size of the mask, writing the colour into set cells in
    /// byte order B, G, R, A and leaving other cells fully transparent. Returns null for a null or
    /// all-false mask. The bitmap is frozen, which makes it immutable and usable from other
    /// threads.
    /// </summary>
    private static BitmapSource? CreateMaskOverlayImage(bool[,]? mask, Color color)
    {
        if (mask is null)
        {
            return null;
        }

        var height = mask.GetLength(0);
        var width = mask.GetLength(1);
        var stride = width * 4;
        var pixels = new byte[height * stride];
        var hasPixels = false;

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (!mask[y, x])
                {
                    continue;
                }

                hasPixels = true;
                var offset = (y * stride) + (x * 4);
                pixels[offset] = color.B;
                pixels[offset + 1] = color.G;
                pixels[offset + 2] = color.R;
                pixels[offset + 3] = color.A;
            }
        }

        if (!hasPixels)
        {
            return null;
        }

        var image = BitmapSource.Create(
            width,
            height,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            pixels,
            stride);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// A BrushSize change only resizes the cursor overlay. A SelectionMode change during active
    /// repair converts the target. Entering brush mode rasterizes an existing rectangle into a mask
    /// when none is painted. Leaving brush mode replaces the rectangle with the mask's bounding box
    /// and drops the mask, so scattered strokes become one enclosing rectangle.
    /// </summary>
    private void Repair_PropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName == nameof(EditorStillRepairViewModel.BrushSize))
        {
            UpdateRepairBrushCursorOverlay(_lastPointerPoint);
            return;
        }

        if (eventArgs.PropertyName != nameof(EditorStillRepairViewModel.SelectionMode))
        {
            return;
        }

        if (_activeMode != EditorSurfaceSelectionMode.Repair || !Repair.IsActive)
        {
            return;
        }

        if (Repair.IsBrushSelectionMode)
        {
            if (!HasRenderableRepairTargetMask() && HasRenderableSelection(_selection))
            {
                SetRepairTargetMaskFromRect(_selection);
            }
        }
        else
        {
            if (HasRenderableRepairTargetMask())
            {
                _selection = GetRepairTargetMaskBounds();
            }

            _repairTargetMask = null;
        }

        UpdateRepairViewModelState();
        ScheduleRepairPreview();
        UpdateSelectionCursor();
    }

    /// <summary>
    /// Crop and copy-select put the bar at the selection's left edge, clamped so that the bar fits
    /// horizontally. Example: a 1000-wide surface, selection left 900 and a 144-wide bar give left
    /// 856.
    /// </summary>
    private Point ResolveActionBarPosition(
        Rect selection,
        EditorSurfaceSelectionMode mode,
        double previousLeft,
        double previousTop,
        bool canReusePreviousPosition)
    {
        if (mode == EditorSurfaceSelectionMode.Repair)
        {
            return ResolveRepairActionBarPosition(selection, previousLeft, previousTop, canReusePreviousPosition);
        }

        var actionBarWidth = GetActionBarWidth(mode);
        var left = Math.Clamp(selection.Left, 0, Math.Max(0, _viewModel.Workspace.CaptureSurfaceWidth - actionBarWidth));
        var top = ResolveActionBarTop(selection, mode);
        return new Point(left, top);
    }

    /// <summary>
    /// Finds a spot for the larger repair bar that stays on the surface and clear of both the
    /// selection and the box around the pointer. The previous spot is kept when allowed, which
    /// keeps the bar still during a drag. Otherwise candidates are tried in order (two sides,
    /// below, above): first a fully valid one, then any that is on the surface, then a clamped spot
    /// below the selection.
    /// </summary>
    private Point ResolveRepairActionBarPosition(
        Rect selection,
        double previousLeft,
        double previousTop,
        bool canReusePreviousPosition)
    {
        var actionBarWidth = GetActionBarWidth(EditorSurfaceSelectionMode.Repair);
        var actionBarHeight = GetActionBarHeight(EditorSurfaceSelectionMode.Repair);
        var maxLeft = Math.Max(0, _viewModel.Workspace.CaptureSurfaceWidth - actionBarWidth);
        var maxTop = Math.Max(0, _viewModel.Workspace.CaptureSurfaceHeight - actionBarHeight);
        var pointer = ResolveRepairActionBarReferencePoint(selection);
        var previousCandidate = new Rect(previousLeft, previousTop, actionBarWidth, actionBarHeight);

        if (canReusePreviousPosition && CanKeepRepairActionBarPosition(previousCandidate, selection, pointer))
        {
            return previousCandidate.TopLeft;
        }

        // A pointer in the left half, or on the centre line, puts the right side first. Example: a
        // selection from x 100 to 150 and a pointer at x 110 give 110 ≤ 125, so the bar tries x
        // 158 on the right before x -268 on the left.
        var pointerPrefersRight = pointer.X <= selection.Left + (selection.Width / 2);
        var candidates = new[]
        {
            pointerPrefersRight
                ? BuildRepairActionBarSideRect(selection, alignRightSide: true, actionBarWidth, actionBarHeight, maxTop)
                : BuildRepairActionBarSideRect(selection, alignRightSide: false, actionBarWidth, actionBarHeight, maxTop),
            pointerPrefersRight
                ? BuildRepairActionBarSideRect(selection, alignRightSide: false, actionBarWidth, actionBarHeight, maxTop)
                : BuildRepairActionBarSideRect(selection, alignRightSide: true, actionBarWidth, actionBarHeight, maxTop),
            BuildRepairActionBarVerticalRect(selection, placeBelow: true, actionBarWidth, actionBarHeight, maxLeft),
            BuildRepairActionBarVerticalRect(selection, placeBelow: false, actionBarWidth, actionBarHeight, maxLeft)
        };

        foreach (var candidate in candidates)
        {
            if (CanKeepRepairActionBarPosition(candidate, selection, pointer))
            {
                return candidate.TopLeft;
            }
        }

        foreach (var candidate in candidates)
        {
            if (IsRectWithinSurface(candidate))
            {
                return candidate.TopLeft;
            }
        }

        // This last fallback may overlap the selection or the pointer; it only keeps the top-left
        // corner within the clamped range.
        return new Point(
            Math.Clamp(selection.Left, 0, maxLeft),
            Math.Clamp(selection.Bottom + ActionBarSpacing, 0, maxTop));
    }

    /// <summary>
    /// Uses the last pointer position when it lies on the surface, edges included; otherwise, for
    /// example after it was set to negative infinity, uses the selection centre.
    /// </summary>
    private Point ResolveRepairActionBarReferencePoint(Rect selection)
    {
        if (_lastPointerPoint.X >= 0
            && _lastPointerPoint.Y >= 0
            && _lastPointerPoint.X <= _viewModel.Workspace.CaptureSurfaceWidth
            && _lastPointerPoint.Y <= _viewModel.Workspace.CaptureSurfaceHeight)
        {
            return _lastPointerPoint;
        }

        return new Point(
            selection.Left + (selection.Width / 2),
            selection.Top + (selection.Height / 2));
    }

    /// <summary>
    /// A candidate is valid only if it lies fully on the surface and touches neither the selection
    /// nor the box around the pointer.
    /// </summary>
    private bool CanKeepRepairActionBarPosition(Rect candidate, Rect selection, Point pointer)
    {
        if (!IsRectWithinSurface(candidate))
        {
            return false;
        }

        if (candidate.IntersectsWith(selection))
        {
            return false;
        }

        return !candidate.IntersectsWith(BuildRepairActionBarPointerAvoidRect(pointer));
    }

    private bool IsRectWithinSurface(Rect candidate)
    {
        return candidate.Left >= 0
            && candidate.Top >= 0
            && candidate.Right <= _viewModel.Workspace.CaptureSurfaceWidth
            && candidate.Bottom <= _viewModel.Workspace.CaptureSurfaceHeight;
    }

    private static Rect BuildRepairActionBarPointerAvoidRect(Point pointer)
    {
        return new Rect(
            pointer.X - (RepairActionBarPointerAvoidWidth / 2),
            pointer.Y - (RepairActionBarPointerAvoidHeight / 2),
            RepairActionBarPointerAvoidWidth,
            RepairActionBarPointerAvoidHeight);
    }

    /// <summary>
    /// Side candidates are clamped vertically only, so a side that runs off the surface
    /// horizontally fails IsRectWithinSurface and is skipped.
    /// </summary>
    private static Rect BuildRepairActionBarSideRect(
        Rect selection,
        bool alignRightSide,
        double actionBarWidth,
        double actionBarHeight,
        double maxTop)
    {
        var left = alignRightSide
            ? selection.Right + ActionBarSpacing
            : selection.Left - actionBarWidth - ActionBarSpacing;
        var top = Math.Clamp(selection.Top, 0, maxTop);
        return new Rect(left, top, actionBarWidth, actionBarHeight);
    }

    /// <summary>
    /// Vertical candidates are clamped horizontally only; a top or bottom placement that leaves the
    /// surface fails the containment test.
    /// </summary>
    private static Rect BuildRepairActionBarVerticalRect(
        Rect selection,
        bool placeBelow,
        double actionBarWidth,
        double actionBarHeight,
        double maxLeft)
    {
        var left = Math.Clamp(selection.Left, 0, maxLeft);
        var top = placeBelow
            ? selection.Bottom + ActionBarSpacing
            : selection.Top - actionBarHeight - ActionBarSpacing;
        return new Rect(left, top, actionBarWidth, actionBarHeight);
    }

    /// <summary>
    /// Prefers the bar above the selection. When that would go past the top of the surface, the bar
    /// goes below and is clamped. Example: a bar 34 high and selection top 20 give -22, so the bar
    /// is placed at bottom + 8, at most surface height − 34.
    /// </summary>
    private double ResolveActionBarTop(Rect selection, EditorSurfaceSelectionMode mode)
    {
        var actionBarHeight = GetActionBarHeight(mode);
        var preferredTop = selection.Top - actionBarHeight - ActionBarSpacing;
        if (preferredTop >= 0)
        {
            return preferredTop;
        }

        var maxTop = Math.Max(0, _viewModel.Workspace.CaptureSurfaceHeight - actionBarHeight);
        return Math.Clamp(selection.Bottom + ActionBarSpacing, 0, maxTop);
    }

    /// <summary>
    /// Fully deactivates one mode: pointer state, repair-only state (mask, source, role and pending
    /// preview), the shared selection and that mode's view model. _activeMode becomes None only if
    /// it was this mode, so clearing an inactive mode leaves the current one running.
    /// </summary>
    private void ClearSelectionMode(EditorSurfaceSelectionMode mode)
    {
        _isPointerDown = false;
        _interactionMode = EditorSurfaceSelectionInteractionMode.None;
        _activeResizeHandle = AnnotationResizeHandle.None;
        _lastPointerPoint = default;
        if (mode == EditorSurfaceSelectionMode.Repair)
        {
            _repairPreviewVersion++;
            _stillRepairPreviewDebounceService.CancelPending();
            _repairTargetMask = null;
            _repairSourceSelection = Rect.Empty;
            _repairSelectionRole = EditorStillRepairSelectionRole.Target;
        }
        ResetSelectionState();

        var selectionViewModel = GetSelectionViewModel(mode);
        selectionViewModel.IsActive = false;
        selectionViewModel.Clear();

        if (_activeMode == mode)
        {
            _activeMode = EditorSurfaceSelectionMode.None;
        }

        HideRepairBrushCursorOverlay();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Clears every mode; each call resets its own view model plus the shared fields, so the order
    /// makes no difference.
    /// </summary>
    private void ClearAllState()
    {
        ClearSelectionMode(EditorSurfaceSelectionMode.Crop);
        ClearSelectionMode(EditorSurfaceSelectionMode.ImageAreaSelection);
        ClearSelectionMode(EditorSurfaceSelectionMode.Repair);
    }

    /// <summary>
    /// Wipes the shared rectangles, the mask and the source, but leaves the mode, the role and the
    /// view model unchanged; callers refresh the view model afterwards.
    /// </summary>
    private void ResetSelectionState()
    {
        _selection = Rect.Empty;
        _selectionOrigin = Rect.Empty;
        _repairTargetMask = null;
        _repairSourceSelection = Rect.Empty;
        HideRepairBrushCursorOverlay();
    }

    /// <summary>
    /// Re-evaluates the cursor at the last known pointer position, for example after a press or a
    /// mode change, without waiting for the next move.
    /// </summary>
    private void UpdateSelectionCursor()
    {
        UpdateRepairBrushCursorOverlay(_lastPointerPoint);
        if (!IsFinitePoint(_lastPointerPoint))
        {
            _viewportShell.SetAnnotationCursor(null);
            return;
        }

        _viewportShell.SetAnnotationCursor(ResolveSelectionCursor(_lastPointerPoint));
    }

    /// <summary>
    /// Priority order: hidden cursor while the brush overlay is drawn, cross in brush mode off the
    /// surface, diagonal resize cursors over corner handles (top-left and bottom-right share one),
    /// hand inside the selection, cross everywhere else.
    /// </summary>
    private Cursor ResolveSelectionCursor(Point point)
    {
        if (ShouldShowRepairBrushCursorOverlay(point))
        {
            return Cursors.None;
        }

        if (IsPaintingRepairBrushTarget())
        {
            return Cursors.Cross;
        }

        var selection = GetInteractionSelectionBounds();
        if (TryGetResizeHandle(point, out var handle))
        {
            return handle switch
            {
                AnnotationResizeHandle.TopLeft or AnnotationResizeHandle.BottomRight => Cursors.SizeNWSE,
                AnnotationResizeHandle.TopRight or AnnotationResizeHandle.BottomLeft => Cursors.SizeNESW,
                _ => Cursors.Cross
            };
        }

        return selection.Contains(point) ? Cursors.Hand : Cursors.Cross;
    }

    /// <summary>
    /// After a successful repair, empties every repair selection and pending preview but keeps the
    /// tool active on the new still. Pointer capture is released and the last position is set to
    /// negative infinity, so cursor and overlay logic treat the pointer as off-surface until the
    /// next move.
    /// </summary>
    private void ResetRepairSelectionForNextApplyCycle()
    {
        _repairPreviewVersion++;
        _stillRepairPreviewDebounceService.CancelPending();
        _viewportShell.ReleaseAnnotationPointerCapture();
        _isPointerDown = false;
        _interactionMode = EditorSurfaceSelectionInteractionMode.None;
        _activeResizeHandle = AnnotationResizeHandle.None;
        _repairTargetMask = null;
        _repairSourceSelection = Rect.Empty;
        _repairSelectionRole = EditorStillRepairSelectionRole.Target;
        _selection = Rect.Empty;
        _selectionOrigin = Rect.Empty;
        _lastPointerPoint = new Point(double.NegativeInfinity, double.NegativeInfinity);

        Repair.Clear();
        Repair.IsActive = true;
        HideRepairBrushCursorOverlay();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Centres the drawn brush circle on the pointer; the diameter is BrushSize with a minimum of
    /// 2. Example: size 30 at (100, 80) gives diameter 30 and top-left (85, 65).
    /// </summary>
    private void UpdateRepairBrushCursorOverlay(Point point)
    {
        if (!ShouldShowRepairBrushCursorOverlay(point))
        {
            HideRepairBrushCursorOverlay();
            return;
        }

        var diameter = Math.Max(2, Repair.BrushSize);
        var radius = diameter / 2.0;
        Repair.BrushCursorDiameter = diameter;
        Repair.BrushCursorLeft = point.X - radius;
        Repair.BrushCursorTop = point.Y - radius;
        Repair.ShowBrushCursorOverlay = true;
    }

    /// <summary>
    /// Zeroes the overlay geometry along with hiding it, so the next show starts from fresh values.
    /// </summary>
    private void HideRepairBrushCursorOverlay()
    {
        Repair.ShowBrushCursorOverlay = false;
        Repair.BrushCursorLeft = 0;
        Repair.BrushCursorTop = 0;
        Repair.BrushCursorDiameter = 0;
    }

    /// <summary>
    /// The overlay is shown only while painting, and only for a finite point on the surface, edges
    /// included.
    /// </summary>
    private bool ShouldShowRepairBrushCursorOverlay(Point point)
    {
        return IsPaintingRepairBrushTarget()
            && IsFinitePoint(point)
            && point.X >= 0
            && point.Y >= 0
            && point.X <= _viewModel.Workspace.CaptureSurfaceWidth
            && point.Y <= _viewModel.Workspace.CaptureSurfaceHeight;
    }

    /// <summary>
    /// Protects cursor code from the infinite pointer position set after a repair, and from NaN
    /// input.
    /// </summary>
    private static bool IsFinitePoint(Point point)
    {
        return !(double.IsNaN(point.X) || double.IsNaN(point.Y) || double.IsInfinity(point.X) || double.IsInfinity(point.Y));
    }

    /// <summary>
    /// A tool maps to its mode only while the main view model allows that tool; otherwise the
    /// result is None.
    /// </summary>
    private EditorSurfaceSelectionMode ResolveSelectionMode()
    {
        return _viewModel.Annotation.SelectedTool switch
        {
            AnnotationTool.Crop when _viewModel.CanUseCropTool => EditorSurfaceSelectionMode.Crop,
            AnnotationTool.ImageAreaSelection when _viewModel.CanUseImageAreaSelectionTool => EditorSurfaceSelectionMode.ImageAreaSelection,
            AnnotationTool.Repair when _viewModel.CanUseRepairTool => EditorSurfaceSelectionMode.Repair,
            _ => EditorSurfaceSelectionMode.None
        };
    }

    private IEditorSurfaceSelectionViewModel? GetActiveSelectionViewModel()
    {
        return _activeMode == EditorSurfaceSelectionMode.None
            ? null
            : GetSelectionViewModel(_activeMode);
    }

    /// <summary>
    /// Throws for None, so callers have to resolve a real mode first; GetActiveSelectionViewModel
    /// returns null in that case instead.
    /// </summary>
    private IEditorSurfaceSelectionViewModel GetSelectionViewModel(EditorSurfaceSelectionMode mode)
    {
        return mode switch
        {
            EditorSurfaceSelectionMode.Crop => Crop,
            EditorSurfaceSelectionMode.ImageAreaSelection => ImageAreaSelection,
            EditorSurfaceSelectionMode.Repair => Repair,
            _ => throw new InvalidOperationException("No surface selection view model is available for the inactive mode.")
        };
    }

    private static WorkflowStatus CreateActivationStatus(EditorSurfaceSelectionMode mode)
    {
        return mode switch
        {
            EditorSurfaceSelectionMode.Crop => new WorkflowStatus(
                "Crop",
                "Adjust the crop region, then apply it as a new still or cancel without changing the session."),
            EditorSurfaceSelectionMode.ImageAreaSelection => new WorkflowStatus(
                "Copy Select",
                "Drag to mark a rectangular area, then move, resize, copy it, or cancel without changing the current still."),
            EditorSurfaceSelectionMode.Repair => new WorkflowStatus(
                "Repair",
                "Drag one rectangle or paint one additive brush target, then apply a derived still that repairs the selected region or cancel without changing the session."),
            _ => new WorkflowStatus("Ready", "Selection tools are off.")
        };
    }

    /// <summary>
    /// Tests 16-unit squares around each corner in the order top-left, top-right, bottom-right,
    /// bottom-left, and the first hit wins, which settles overlaps on small rectangles. Example: a
    /// 10-wide selection at x 0 has a top-left box from x -8 to 8 and a top-right box from 2 to 18,
    /// so a point at x 5 near the top picks top-left.
    /// </summary>
    private bool TryGetResizeHandle(Point point, out AnnotationResizeHandle handle)
    {
        var selection = GetInteractionSelectionBounds();
        if (!HasRenderableSelection(selection))
        {
            handle = AnnotationResizeHandle.None;
            return false;
        }

        if (BuildHandleRect(selection.TopLeft, 8).Contains(point))
        {
            handle = AnnotationResizeHandle.TopLeft;
            return true;
        }

        if (BuildHandleRect(selection.TopRight, 8).Contains(point))
        {
            handle = AnnotationResizeHandle.TopRight;
            return true;
        }

        if (BuildHandleRect(selection.BottomRight, 8).Contains(point))
        {
            handle = AnnotationResizeHandle.BottomRight;
            return true;
        }

        if (BuildHandleRect(selection.BottomLeft, 8).Contains(point))
        {
            handle = AnnotationResizeHandle.BottomLeft;
            return true;
        }

        handle = AnnotationResizeHandle.None;
        return false;
    }

    /// <summary>
    /// The grabbed corner follows the clamped pointer while the opposite corner of the press-time
    /// rectangle stays fixed. Dragging past that anchor is left to the crop service's normalization
    /// of the two corners.
    /// </summary>
    private Rect ResizeSelection(Rect origin, AnnotationResizeHandle handle, Point point)
    {
        var clampedPoint = ClampToSurface(point);
        var anchor = handle switch
        {
            AnnotationResizeHandle.TopLeft => origin.BottomRight,
            AnnotationResizeHandle.TopRight => origin.BottomLeft,
            AnnotationResizeHandle.BottomRight => origin.TopLeft,
            AnnotationResizeHandle.BottomLeft => origin.TopRight,
            _ => origin.TopLeft
        };

        return _cropService.NormalizeSurfaceSelection(
            anchor,
            clampedPoint,
            _viewModel.Workspace.CaptureSurfaceWidth,
            _viewModel.Workspace.CaptureSurfaceHeight);
    }

    /// <summary>
    /// Keeps the size and clamps the position so the rectangle stays inside. Example: origin left
    /// 600 and width 150 on an 800-wide surface with a +100 offset gives 700, clamped to 650.
    /// </summary>
    private Rect MoveSelection(Rect origin, Vector delta)
    {
        var width = origin.Width;
        var height = origin.Height;
        var left = Math.Clamp(origin.Left + delta.X, 0, Math.Max(0, _viewModel.Workspace.CaptureSurfaceWidth - width));
        var top = Math.Clamp(origin.Top + delta.Y, 0, Math.Max(0, _viewModel.Workspace.CaptureSurfaceHeight - height));
        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// Clamps each axis to the surface, edges included; for example, x -5 becomes 0.
    /// </summary>
    private Point ClampToSurface(Point point)
    {
        return new Point(
            Math.Clamp(point.X, 0, _viewModel.Workspace.CaptureSurfaceWidth),
            Math.Clamp(point.Y, 0, _viewModel.Workspace.CaptureSurfaceHeight));
    }

    private bool IsEditingRepairSourceSelection()
    {
        return _activeMode == EditorSurfaceSelectionMode.Repair
            && Repair.IsActive
            && _repairSelectionRole == EditorStillRepairSelectionRole.Source;
    }

    /// <summary>
    /// Rectangle drags, handles and hit-tests use this, so switching the role redirects all of them
    /// between the target and the source.
    /// </summary>
    private Rect GetInteractionSelectionBounds()
    {
        return IsEditingRepairSourceSelection()
            ? _repairSourceSelection
            : _selection;
    }

    /// <summary>
    /// A source selection is a single drag: after release the role returns to Target, and a status
    /// is posted only if the drag left a source rectangle that can be shown.
    /// </summary>
    private void FinalizeRepairSourceInteractionIfNeeded()
    {
        if (_activeMode != EditorSurfaceSelectionMode.Repair
            || !Repair.IsActive
            || _repairSelectionRole != EditorStillRepairSelectionRole.Source)
        {
            return;
        }

        _repairSelectionRole = EditorStillRepairSelectionRole.Target;
        UpdateRepairViewModelState();

        if (!HasRenderableSelection(_repairSourceSelection))
        {
            return;
        }

        _host.ApplyWorkflowStatus(new WorkflowStatus(
            "Repair",
            "Locked one optional source region. The live preview now uses only pixels from that selected source area."));
    }

    /// <summary>
    /// Starts a background preview of the current repair target, or clears the preview state when
    /// there is no active repair, no target that can be shown, or no still.
    /// </summary>
    private void ScheduleRepairPreview()
    {
        if (_activeMode != EditorSurfaceSelectionMode.Repair || !Repair.IsActive)
        {
            ClearRepairPreviewState();
            return;
        }

        var targetSelection = Repair.IsBrushSelectionMode
            ? GetRepairTargetMaskBounds()
            : _selection;
        if (!HasRenderableSelection(targetSelection))
        {
            ClearRepairPreviewState();
            return;
        }

        var snapshot = _host.CurrentStillCapture;
        if (snapshot is null)
        {
            ClearRepairPreviewState();
            return;
        }

        // Captures this request's generation; any later increment marks its result stale.
        var previewVersion = Interlocked.Increment(ref _repairPreviewVersion);
        // The inputs are taken on the UI thread now (mask copy, source rectangle, target
        // rectangle, snapshot), so later strokes or drags do not change what this preview
        // computes.
        var targetMaskSeed = Repair.IsBrushSelectionMode
            ? CloneMask(_repairTargetMask, ResolveRepairMaskWidth(), ResolveRepairMaskHeight())
            : null;
        var sourceSelection = _repairSourceSelection;
        var hasCustomSourceSelection = HasRenderableSelection(sourceSelection);
        Repair.PreviewImage = null;
        Repair.IsPreviewPending = true;
        SetRepairPreviewStatus(
            heading: "Preview updating…",
            message: hasCustomSourceSelection
                ? "Refreshing the repair preview against the selected source region."
                : "Refreshing the repair preview against the default surrounding source region.");

        // The returned task is not awaited; the callback reports its own outcome through the
        // preview fields, and the scheduler supplies the token passed to each step.
        _ = _stillRepairPreviewDebounceService.ScheduleAsync(
            async cancellationToken =>
            {
                BitmapSource? previewImage = null;
                string? previewError = null;

                try
                {
                    // The visible still is rendered through the viewport's dispatcher at
                    // background priority, then reused for building the masks and running the
                    // repair.
                    var visibleImage = await _viewportShell.Dispatcher.InvokeAsync(
                        () => _host.CreateVisibleStillImage(snapshot),
                        DispatcherPriority.Background,
                        cancellationToken);

                    // The brush flag is read again at this point; a brush mask whose size differs
                    // from the rendered still is rejected as null.
                    var targetMask = Repair.IsBrushSelectionMode
                        ? CloneMask(targetMaskSeed, visibleImage.PixelWidth, visibleImage.PixelHeight)
                        : CreateRectangularMask(visibleImage, targetSelection);
                    if (targetMask is null)
                    {
                        previewError = "Draw or adjust the repair area before preview can render.";
                    }
                    else
                    {
                        var sourceMask = hasCustomSourceSelection
                            ? CreateRectangularMask(visibleImage, sourceSelection)
                            : null;
                        var parameters = CreateRepairParameters(
                            targetSelection,
                            preview: true,
                            hasCustomSourceSelection: hasCustomSourceSelection,
                            imageWidth: visibleImage.PixelWidth,
                            imageHeight: visibleImage.PixelHeight);
                        // The repair runs on the thread pool with preview settings and the same
                        // token.
                        var previewSnapshot = await Task.Run(
                            () => _stillRepairService.CreateDerivedStill(
                                snapshot,
                                visibleImage,
                                targetMask,
                                sourceMask,
                                parameters,
                                DateTimeOffset.Now,
                                cancellationToken),
                            cancellationToken);
                        previewImage = previewSnapshot?.Image;
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation caused by this token ends silently; a cancellation exception
                    // from any other source is reported as a preview error by the handler below.
                    return;
                }
                catch (Exception exception)
                {
                    previewError = exception.Message;
                }

                // Results are applied on the dispatcher, and only if no newer request, clear or
                // mode change happened in the meantime.
                await _viewportShell.Dispatcher.InvokeAsync(
                    () =>
                    {
                        if (previewVersion != _repairPreviewVersion
                            || _activeMode != EditorSurfaceSelectionMode.Repair
                            || !Repair.IsActive)
                        {
                            return;
                        }

                        Repair.IsPreviewPending = false;
                        Repair.PreviewImage = previewImage;
                        if (previewImage is not null)
                        {
                            SetRepairPreviewStatus(
                                heading: "Preview ready",
                                message: hasCustomSourceSelection
                                    ? "Repair preview is constrained to the selected source region."
                                    : "Repair preview is using the default surrounding source region.");
                        }
                        else
                        {
                            SetRepairPreviewStatus(
                                heading: "Preview unavailable",
                                message: previewError ?? "Dallario could not render a repair preview for the current target and source configuration.");
                        }
                    },
                    DispatcherPriority.Background,
                    cancellationToken);
            });
    }

    /// <summary>
    /// Bumping the version makes any in-flight preview discard its result, even if the cancellation
    /// arrives too late to stop it.
    /// </summary>
    private void ClearRepairPreviewState()
    {
        _repairPreviewVersion++;
        _stillRepairPreviewDebounceService.CancelPending();
        Repair.IsPreviewPending = false;
        Repair.PreviewImage = null;
        Repair.PreviewStatusMessage = string.Empty;
    }

    /// <summary>
    /// Example: the heading "Preview ready" and a message are joined as "Preview ready · message";
    /// a blank message leaves just the heading.
    /// </summary>
    private void SetRepairPreviewStatus(string heading, string message)
    {
        Repair.PreviewStatusMessage = string.IsNullOrWhiteSpace(message)
            ? heading
            : $"{heading} · {message}";
    }

    /// <summary>
    /// Square of side twice the radius centred on the point; radius 8 gives a 16x16 box.
    /// </summary>
    private static Rect BuildHandleRect(Point center, double radius)
    {
        return new Rect(center.X - radius, center.Y - radius, radius * 2, radius * 2);
    }

    /// <summary>
    /// More than half a unit on each side counts as visible; CanApplyRepair requires a full unit.
    /// </summary>
    private static bool HasRenderableSelection(Rect selection)
    {
        return !selection.IsEmpty && selection.Width > 0.5 && selection.Height > 0.5;
    }

    /// <summary>
    /// Non-positive sizes become Rect.Empty before the crop service clamps the rectangle to the
    /// surface.
    /// </summary>
    private Rect NormalizeSelectionRect(Rect selection)
    {
        if (selection.IsEmpty || selection.Width <= 0 || selection.Height <= 0)
        {
            return Rect.Empty;
        }

        return _cropService.ClampSurfaceSelection(
            selection,
            _viewModel.Workspace.CaptureSurfaceWidth,
            _viewModel.Workspace.CaptureSurfaceHeight);
    }

    private static double GetActionBarWidth(EditorSurfaceSelectionMode mode)
    {
        return mode == EditorSurfaceSelectionMode.Repair
            ? RepairActionBarWidth
            : DefaultActionBarWidth;
    }

    private static double GetActionBarHeight(EditorSurfaceSelectionMode mode)
    {
        return mode == EditorSurfaceSelectionMode.Repair
            ? RepairActionBarHeight
            : DefaultActionBarHeight;
    }

    /// <summary>
    /// Example: a 0.8-unit-wide target is shown with handles but cannot be applied.
    /// </summary>
    private static bool CanApplyRepair(Rect selection)
    {
        return !selection.IsEmpty && selection.Width >= 1 && selection.Height >= 1;
    }

    /// <summary>
    /// Builds a mask the size of the image with the covering pixels set: left and top are floored,
    /// right and bottom are ceilinged, and all are clamped to the image. Example: (2.3, 4.7, 3, 1)
    /// sets columns 2 to 5 of rows 4 and 5. Returns null when nothing remains after clamping.
    /// </summary>
    private static bool[,]? CreateRectangularMask(BitmapSource image, Rect selection)
    {
        ArgumentNullException.ThrowIfNull(image);

        var left = (int)Math.Floor(selection.X);
        var top = (int)Math.Floor(selection.Y);
        var right = (int)Math.Ceiling(selection.Right);
        var bottom = (int)Math.Ceiling(selection.Bottom);

        left = Math.Clamp(left, 0, image.PixelWidth);
        top = Math.Clamp(top, 0, image.PixelHeight);
        right = Math.Clamp(right, 0, image.PixelWidth);
        bottom = Math.Clamp(bottom, 0, image.PixelHeight);
        if (right <= left || bottom <= top)
        {
            return null;
        }

        var mask = new bool[image.PixelHeight, image.PixelWidth];
        for (var y = top; y < bottom; y++)
        {
            for (var x = left; x < right; x++)
            {
                mask[y, x] = true;
            }
        }

        return mask;
    }

    /// <summary>
    /// Preview and final runs share radius 20, parallelism 0 and exponential search. The preview
    /// uses fewer passes, trials and neighbours (2/80/16 against 5/200/24) and an early termination
    /// threshold of 0 instead of 0.08.
    /// </summary>
    private static InpaintingParameters CreateRepairParameters(
        Rect targetSelection,
        bool preview,
        bool hasCustomSourceSelection,
        int imageWidth,
        int imageHeight)
    {
        // A custom source rectangle turns the automatic source radius off by passing 0.
        var autoSourceRadius = hasCustomSourceSelection
            ? 0
            : ResolveAutoSourceRadius(targetSelection, imageWidth, imageHeight);
        if (preview)
        {
            return new InpaintingParameters
            {
                Radius = 20,
                MaxPasses = 2,
                CandidateTrials = 80,
                MaxNeighbors = 16,
                EarlyTerminationThreshold = 0,
                MaxDegreeOfParallelism = 0,
                AutoSourceRadius = autoSourceRadius,
                ExponentialSearch = true
            };
        }

        return new InpaintingParameters
        {
            Radius = 20,
            MaxPasses = 5,
            CandidateTrials = 200,
            MaxNeighbors = 24,
            EarlyTerminationThreshold = 0.08,
            MaxDegreeOfParallelism = 0,
            AutoSourceRadius = autoSourceRadius,
            ExponentialSearch = true
        };
    }

    /// <summary>
    /// Takes the larger side of the target, rounded up, and clamps it between 24 and a cap equal to
    /// the image's larger side limited to the range 16 to 160. Examples on a 1920x1080 image: a
    /// 10x40 target gives 40, an 8x5 target gives 24, and a 300-wide target gives 160.
    /// </summary>
    private static int ResolveAutoSourceRadius(Rect targetSelection, int imageWidth, int imageHeight)
    {
        var selectionSpan = (int)Math.Ceiling(Math.Max(targetSelection.Width, targetSelection.Height));
        var imageSpan = Math.Max(16, Math.Min(Math.Max(imageWidth, imageHeight), 160));
        return Math.Clamp(selectionSpan, 24, imageSpan);
    }

    /// <summary>
    /// Corner handles in clockwise order starting at top-left, or none when there is no selection.
    /// </summary>
    private static IReadOnlyList<AnnotationSelectionHandle> BuildSelectionHandles(Rect selection, bool hasSelection)
    {
        if (!hasSelection)
        {
            return [];
        }

        return
        [
            new AnnotationSelectionHandle(AnnotationResizeHandle.TopLeft, selection.Left, selection.Top),
            new AnnotationSelectionHandle(AnnotationResizeHandle.TopRight, selection.Right, selection.Top),
            new AnnotationSelectionHandle(AnnotationResizeHandle.BottomRight, selection.Right, selection.Bottom),
            new AnnotationSelectionHandle(AnnotationResizeHandle.BottomLeft, selection.Left, selection.Bottom)
        ];
    }
}
