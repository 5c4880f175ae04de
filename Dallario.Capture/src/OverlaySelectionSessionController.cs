/*
 * Tracks one overlay region-selection session: a mouse drag from a start point, an optional
 * latched refine phase in which one corner of the resolved rectangle moves while the opposite
 * corner stays fixed, and modifier keys remembered across key events. Drag updates pass through
 * the precision service, with an aspect-ratio lock carried from call to call. On release, the drag
 * region is resolved against the hovered target through the interaction service, which decides
 * whether the overlay stays open or enters refine mode. BeginDrag must run before
 * UpdateDragSelection, which throws otherwise. Refine updates return null until
 * ActivateRefineSelection has set an anchor.
 */
namespace Dallario;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Dallario.Services;

/// <summary>
/// ResolvedRegion is null only when nothing resolved, and in that case KeepOverlayOpen is true and
/// EnterRefineMode is false.
/// </summary>
internal sealed record OverlaySelectionReleaseResult(
    Int32Rect DragRegion,
    bool ShouldRefreshHoverTarget,
    bool KeepOverlayOpen,
    bool EnterRefineMode,
    Int32Rect? ResolvedRegion);

internal sealed class OverlaySelectionSessionController
{
    private readonly OverlaySelectionPrecisionService _selectionPrecisionService;
    private readonly SelectionGeometryService _selectionGeometryService;
    private readonly OverlayWindowInteractionService _overlayInteractionService;
    /// <summary>
    /// Carried from one precision Apply call to the next within a drag. It is cleared on BeginDrag
    /// and on release, so each drag starts unlocked.
    /// </summary>
    private double? _lockedAspectRatio;

    internal OverlaySelectionSessionController(
        OverlaySelectionPrecisionService? selectionPrecisionService = null,
        SelectionGeometryService? selectionGeometryService = null,
        OverlayWindowInteractionService? overlayInteractionService = null)
    {
        _selectionPrecisionService = selectionPrecisionService ?? new OverlaySelectionPrecisionService();
        _selectionGeometryService = selectionGeometryService ?? new SelectionGeometryService();
        _overlayInteractionService = overlayInteractionService ?? new OverlayWindowInteractionService(null);
    }

    internal Point? DragStartScreen { get; private set; }
    internal Point? LastCursorScreenPoint { get; private set; }
    internal Int32Rect? ActiveRefineRegion { get; private set; }
    internal Point? ActiveRefineAnchorScreenPoint { get; private set; }
    internal Point? ActiveRefineCornerScreenPoint { get; private set; }
    internal ModifierKeys ActiveModifierKeys { get; private set; } = ModifierKeys.None;
    internal bool IsRefineMouseFollowEnabled { get; private set; }
    internal bool PendingLatchedRefineOnMouseUp { get; private set; }

    /// <summary>
    /// Requires positive width and height. If a refine corner is dragged onto its anchor, the
    /// region becomes empty and this turns false while the anchor stays set.
    /// </summary>
    internal bool IsRefineActive => ActiveRefineRegion is { Width: > 0, Height: > 0 };

    internal ModifierKeys GetCurrentModifierKeys(ModifierKeys keyboardModifiers)
    {
        // Merges tracked keys with the reported ones, so a key recorded at key-down counts as held
        // even when the keyboard report omits it.
        return keyboardModifiers | ActiveModifierKeys;
    }

    internal void ResetModifierState()
    {
        ActiveModifierKeys = ModifierKeys.None;
    }

    internal void TrackPointer(Point currentScreenPoint)
    {
        LastCursorScreenPoint = currentScreenPoint;
    }

    internal void BeginDrag(Point startScreenPoint)
    {
        // Clears refine state first, so a new drag discards any earlier refine rectangle and any
        // latched refine request.
        ResetRefineState();
        DragStartScreen = startScreenPoint;
        LastCursorScreenPoint = startScreenPoint;
        _lockedAspectRatio = null;
        PendingLatchedRefineOnMouseUp = false;
    }

    internal OverlaySelectionComputation UpdateDragSelection(Point currentScreenPoint, ModifierKeys modifiers)
    {
        if (DragStartScreen is not { } startScreenPoint)
        {
            throw new InvalidOperationException("An active drag selection is required before selection updates can be computed.");
        }

        LastCursorScreenPoint = currentScreenPoint;
        var computation = _selectionPrecisionService.Apply(startScreenPoint, currentScreenPoint, modifiers, _lockedAspectRatio);
        _lockedAspectRatio = computation.LockedAspectRatio;
        // A drag update replaces any refine rectangle, so the refine state and the drag never show
        // at once.
        ActiveRefineRegion = null;
        return computation;
    }

    internal Int32Rect ResolveCurrentDragRegion(Point currentScreenPoint, ModifierKeys modifiers)
    {
        if (DragStartScreen is not { } startScreenPoint)
        {
            // With no drag in progress, the region is built from the cursor point to itself.
            return _selectionGeometryService.CreateCaptureRegion(currentScreenPoint, currentScreenPoint);
        }

        // Reads the stored ratio without writing it back, so resolving a region leaves the lock
        // unchanged.
        var computation = _selectionPrecisionService.Apply(startScreenPoint, currentScreenPoint, modifiers, _lockedAspectRatio);
        return _selectionGeometryService.CreateCaptureRegion(
            computation.StartScreenPoint,
            computation.EndScreenPoint);
    }

    internal OverlaySelectionReleaseResult ReleaseSelection(
        Point currentScreenPoint,
        ModifierKeys modifiers,
        SmartTargetCandidate? hoveredTarget)
    {
        // Must run before DragStartScreen is cleared, because the region is built from the start
        // point.
        var dragRegion = ResolveCurrentDragRegion(currentScreenPoint, modifiers);
        DragStartScreen = null;
        _lockedAspectRatio = null;
        LastCursorScreenPoint = currentScreenPoint;

        var shouldRefreshHoverTarget = _overlayInteractionService.ShouldRefreshHoverTargetAfterClick(
            dragRegion,
            hoveredTarget);
        var resolvedSelection = _overlayInteractionService.ResolveSelection(dragRegion, hoveredTarget);
        // The latched request is consumed here, so it applies to this release only.
        var useLatchedRefine = PendingLatchedRefineOnMouseUp;
        PendingLatchedRefineOnMouseUp = false;

        if (resolvedSelection is null)
        {
            return new OverlaySelectionReleaseResult(
                dragRegion,
                shouldRefreshHoverTarget,
                KeepOverlayOpen: true,
                EnterRefineMode: false,
                ResolvedRegion: null);
        }

        if (useLatchedRefine)
        {
            ActivateRefineSelection(resolvedSelection.Value, currentScreenPoint);
            return new OverlaySelectionReleaseResult(
                dragRegion,
                shouldRefreshHoverTarget,
                KeepOverlayOpen: false,
                EnterRefineMode: true,
                resolvedSelection.Value);
        }

        return new OverlaySelectionReleaseResult(
            dragRegion,
            shouldRefreshHoverTarget,
            KeepOverlayOpen: false,
            EnterRefineMode: false,
            resolvedSelection.Value);
    }

    /// <summary>
    /// Returns whether the latch flipped. It flips only during a drag and never in fixed-region
    /// mode.
    /// </summary>
    internal bool TogglePendingLatchedRefine(bool isFixedRegionMode)
    {
        if (DragStartScreen is null || isFixedRegionMode)
        {
            return false;
        }

        PendingLatchedRefineOnMouseUp = !PendingLatchedRefineOnMouseUp;
        return true;
    }

    internal void ActivateRefineSelection(Int32Rect resolvedRegion, Point currentScreenPoint)
    {
        var (anchor, corner) = ResolveRefineEndpoints(resolvedRegion, currentScreenPoint);
        ActiveRefineRegion = resolvedRegion;
        ActiveRefineAnchorScreenPoint = anchor;
        ActiveRefineCornerScreenPoint = corner;
        // The cursor is moved to the moving corner, and mouse-follow starts off until
        // ToggleRefineMouseFollow turns it on.
        LastCursorScreenPoint = corner;
        IsRefineMouseFollowEnabled = false;
    }

    internal Int32Rect? UpdateRefineSelectionFromActiveCorner(Point currentScreenPoint)
    {
        if (ActiveRefineAnchorScreenPoint is not { } anchor)
        {
            return null;
        }

        ActiveRefineCornerScreenPoint = currentScreenPoint;
        LastCursorScreenPoint = currentScreenPoint;
        // The region is rebuilt from the fixed anchor and the new point, so the pointer may cross
        // over the anchor.
        ActiveRefineRegion = _selectionGeometryService.CreateCaptureRegion(anchor, currentScreenPoint);
        return ActiveRefineRegion;
    }

    internal void ToggleRefineMouseFollow()
    {
        IsRefineMouseFollowEnabled = !IsRefineMouseFollowEnabled;
    }

    internal ModifierKeys NormalizeModifiersForKeyDown(Key key, ModifierKeys reportedModifiers)
    {
        // Key-down adds the pressed key's own flag, because the reported modifiers may not include
        // it yet. For example, reported None with LeftShift pressed gives Shift.
        var normalized = reportedModifiers | ActiveModifierKeys | GetModifierKeyFlag(key);
        ActiveModifierKeys = normalized;
        return normalized;
    }

    internal ModifierKeys NormalizeModifiersForKeyUp(Key key, ModifierKeys reportedModifiers)
    {
        // Key-up removes only the released key's flag after merging. For example, tracked
        // Shift|Control with Control released gives Shift. Other tracked flags stay set until
        // ResetModifierState runs.
        var normalized = (reportedModifiers | ActiveModifierKeys) & ~GetModifierKeyFlag(key);
        ActiveModifierKeys = normalized;
        return normalized;
    }

    internal void ResetRefineState()
    {
        ActiveRefineRegion = null;
        ActiveRefineAnchorScreenPoint = null;
        ActiveRefineCornerScreenPoint = null;
        IsRefineMouseFollowEnabled = false;
        PendingLatchedRefineOnMouseUp = false;
    }

    private static ModifierKeys GetModifierKeyFlag(Key key) =>
        key switch
        {
            Key.LeftAlt or Key.RightAlt => ModifierKeys.Alt,
            Key.LeftShift or Key.RightShift => ModifierKeys.Shift,
            Key.LeftCtrl or Key.RightCtrl => ModifierKeys.Control,
            _ => ModifierKeys.None,
        };

    /// <summary>
    /// The corner nearest the pointer becomes the moving corner and its opposite becomes the
    /// anchor. For example, with region X=10, Y=20, W=100, H=50 and pointer (105,68), the squared
    /// distances are 11329, 2329, 9029 and 29. Bottom-right (110,70) wins, so the anchor is
    /// (10,20). On a tie, the stable OrderBy keeps list order, and the earlier candidate wins.
    /// </summary>
    private static (Point AnchorScreenPoint, Point CornerScreenPoint) ResolveRefineEndpoints(Int32Rect region, Point currentScreenPoint)
    {
        var topLeft = new Point(region.X, region.Y);
        var topRight = new Point(region.X + region.Width, region.Y);
        var bottomLeft = new Point(region.X, region.Y + region.Height);
        var bottomRight = new Point(region.X + region.Width, region.Y + region.Height);
        var candidates = new[]
        {
            (Corner: topLeft, Opposite: bottomRight),
            (Corner: topRight, Opposite: bottomLeft),
            (Corner: bottomLeft, Opposite: topRight),
            (Corner: bottomRight, Opposite: topLeft),
        };

        var nearest = candidates
            .OrderBy(candidate => (candidate.Corner - currentScreenPoint).LengthSquared)
            .First();

        return (nearest.Opposite, nearest.Corner);
    }
}
