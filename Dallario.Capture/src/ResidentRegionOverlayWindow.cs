/*
 * Lets the user pick a screen region over a still picture of the whole virtual screen, taken
 * together with the list of selectable windows when the window is constructed. Mouse and key
 * handlers turn every position into physical screen pixels and pass it to the session controller,
 * which keeps the drag, refine and modifier state. UpdatePointer is the common path that redraws
 * the selection, the hovered smart target and the magnifier from that state. The dialog ends in
 * Confirm, which stores SelectedRegion before setting DialogResult to true, or on Escape with
 * DialogResult false. Child windows are enumerated only when a top-level window is first hit, then
 * cached per parent handle.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Full-screen region selector over a frozen picture of the virtual screen. Drag a rectangle
/// (Shift square, Ctrl locked ratio, Alt from the centre) or click the window or control under the
/// cursor. Arrows nudge the cursor (Shift: 10 px), Ctrl+arrows jump to the next strong edge,
/// Home/End to the logical corner. Space during a drag latches refine mode for the release; in
/// refine mode arrows move the region, Space lets the grabbed corner follow the mouse, Enter
/// confirms. Escape cancels. In fixed-size mode a rectangle of that size follows the cursor and a
/// click or Enter confirms it. All selection maths runs in physical screen pixels.
/// </summary>
internal partial class ResidentRegionOverlayWindow : Window, IResidentRegionOverlayDialog
{
    /// <summary>
    /// Null means free dragging; a value makes every pointer move show a rectangle of this size,
    /// and a click or Enter confirms it.
    /// </summary>
    private readonly PixelSize? _fixedRegionSize;
    private readonly Int32Rect _virtualScreenBounds;
    private readonly BitmapSource _snapshot;
    private readonly ISmartTargetWindowQuery _windowQuery;
    private readonly IScreenCaptureActiveWindowSource _windowSource;
    /// <summary>
    /// Hit testing returns the first entry whose bounds contain the point, so the order of this
    /// list decides which of two overlapping windows wins.
    /// </summary>
    private readonly IReadOnlyList<SmartTargetWindowInfo> _topLevelWindows;
    /// <summary>
    /// Each parent's children are filled on its first hit test and kept for the life of the
    /// overlay, so later changes to those windows are not seen.
    /// </summary>
    private readonly Dictionary<nint, IReadOnlyList<SmartTargetWindowInfo>> _childWindows = new();
    private readonly OverlaySelectionPrecisionService _precisionService = new();
    private readonly OverlayWindowInteractionService _interactionService = new();
    private readonly OverlayEdgeNavigationService _edgeNavigationService = new();
    private readonly OverlayMagnifierPresentationService _magnifierService = new();
    private readonly SmartTargetPresentationService _smartTargetPresentationService = new();
    private readonly OverlaySelectionSessionController _controller;
    /// <summary>
    /// Set only while the pointer moves with no drag or refine active, so during a drag it keeps
    /// the target found before the press; ReleaseSelection receives it.
    /// </summary>
    private SmartTargetCandidate? _hoveredTarget;

    public ResidentRegionOverlayWindow(PixelSize? fixedRegionSize)
    {
        _fixedRegionSize = fixedRegionSize;
        // These physical pixel bounds are used for the snapshot, the magnifier, edge search,
        // nudging limits and the clipping of targets.
        _virtualScreenBounds = new DesktopBoundsService().GetVirtualScreenBounds();
        // The screen and its windows are read before the overlay exists, so the overlay never
        // appears in its own background or among the smart targets.
        _snapshot = new GdiScreenCaptureBitmapProvider().CaptureBitmap(_virtualScreenBounds);
        _windowQuery = new Win32SmartTargetWindowQuery();
        _windowSource = new NativeScreenCaptureActiveWindowSource();
        _topLevelWindows = _windowQuery.EnumerateTopLevelWindows().Where(HwndCaptureStructureMetadataService.IsFrameCandidate).ToArray();
        _controller = new OverlaySelectionSessionController(_precisionService, null, _interactionService);

        InitializeComponent();
        // SystemParameters gives the virtual screen in device-independent units, while selections
        // stay in physical pixels; Surface.PointToScreen and PointFromScreen convert between the
        // two.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        SnapshotImage.Source = _snapshot;

        Loaded += OnLoaded;
        // Leaving the window resets modifier tracking, so a modifier released while another window
        // had focus is not left held.
        Deactivated += (_, _) => _controller.ResetModifierState();
        MouseLeftButtonDown += OnMouseLeftButtonDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseLeftButtonUp;
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewKeyUp += OnPreviewKeyUp;
    }

    public Int32Rect SelectedRegion { get; private set; }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Done in Loaded because ActualWidth and ActualHeight are zero before the first layout;
        // the picture then covers the surface exactly.
        SnapshotImage.Width = Surface.ActualWidth;
        SnapshotImage.Height = Surface.ActualHeight;
        // The overlay starts fully dimmed, with no outline.
        ShowSelection(null);
        new DisplaySelectionWindowForegroundService().BringToForeground(this);
        Keyboard.Focus(this);

        // Runs one pointer update from the real cursor, so hover and magnifier appear before the
        // first mouse move.
        var cursor = GetCursorScreenPoint();
        UpdatePointer(cursor, Surface.PointFromScreen(cursor));
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var surfacePoint = e.GetPosition(Surface);
        UpdatePointer(Surface.PointToScreen(surfacePoint), surfacePoint);
    }

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var screenPoint = Surface.PointToScreen(e.GetPosition(Surface));
        // In fixed-size mode a press confirms at once; no drag starts and the mouse is not
        // captured.
        if (_fixedRegionSize is { } size)
        {
            Confirm(_precisionService.CreateFixedRegion(screenPoint, size, _virtualScreenBounds));
            return;
        }

        // A new drag also ends a refine in progress.
        _controller.BeginDrag(screenPoint);
        // Capture keeps the move and release events coming to this window for the whole drag.
        CaptureMouse();
        ShowSelection(null);
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A release with no drag in progress is ignored.
        if (_controller.DragStartScreen is null)
        {
            return;
        }

        ReleaseMouseCapture();
        var screenPoint = Surface.PointToScreen(e.GetPosition(Surface));
        var modifiers = _controller.GetCurrentModifierKeys(Keyboard.Modifiers);
        // The outcome is checked in order: stay open, enter refine, then confirm; when neither of
        // the first two holds, a resolved region is expected.
        var release = _controller.ReleaseSelection(screenPoint, modifiers, _hoveredTarget);
        if (release.ShouldRefreshHoverTarget)
        {
            _hoveredTarget = HitTestSmartTarget(screenPoint);
            ShowHover(_hoveredTarget);
        }

        if (release.KeepOverlayOpen)
        {
            ShowSelection(null);
            return;
        }

        if (release.EnterRefineMode)
        {
            ShowHover(null);
            ShowSelection(_controller.ActiveRefineRegion);
            return;
        }

        Confirm(release.ResolvedRegion!.Value);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt arrives as a system key.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = _controller.NormalizeModifiersForKeyDown(key, Keyboard.Modifiers);
        // Key actions start from the last tracked point, so repeated nudges chain from each other;
        // the real cursor is read only before any tracking.
        var point = _controller.LastCursorScreenPoint ?? GetCursorScreenPoint();
        switch (key)
        {
            case Key.Escape:
                // Closing the modal dialog this way makes SelectRegion report an unconfirmed
                // result.
                DialogResult = false;
                break;
            case Key.Enter:
                if (_controller.IsRefineActive)
                {
                    Confirm(_controller.ActiveRefineRegion!.Value);
                }
                else if (_fixedRegionSize is { } size)
                {
                    Confirm(_precisionService.CreateFixedRegion(point, size, _virtualScreenBounds));
                }

                break;
            case Key.Space:
                // Space first goes to the controller as a refine latch; only when it returns false
                // and refine is active does it switch mouse follow for the grabbed corner.
                if (!_controller.TogglePendingLatchedRefine(_fixedRegionSize is not null) && _controller.IsRefineActive)
                {
                    _controller.ToggleRefineMouseFollow();
                }

                break;
            case Key.Home:
            case Key.End:
                if (_edgeNavigationService.TryFindLogicalCorner(_snapshot, _virtualScreenBounds, point, key, out var corner))
                {
                    MoveCursor(corner);
                }

                break;
            default:
                if (_precisionService.IsNudgeKey(key))
                {
                    HandleArrowKey(key, modifiers, point);
                    break;
                }

                // A modifier pressed mid-drag changes the shape at once.
                RefreshPointer();
                return;
        }

        e.Handled = true;
    }

    private void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        _controller.NormalizeModifiersForKeyUp(key, Keyboard.Modifiers);
        RefreshPointer();
    }

    private void HandleArrowKey(Key key, ModifierKeys modifiers, Point point)
    {
        var step = _precisionService.GetNudgeStep(modifiers);
        if (_controller.IsRefineActive && !_controller.IsRefineMouseFollowEnabled)
        {
            // In refine mode the arrows move the whole region, kept on the screen.
            var delta = key switch
            {
                Key.Left => new Vector(-step, 0),
                Key.Right => new Vector(step, 0),
                Key.Up => new Vector(0, -step),
                _ => new Vector(0, step)
            };
            var region = _precisionService.TranslateRegion(_controller.ActiveRefineRegion!.Value, delta, _virtualScreenBounds);
            // The grabbed corner shifts with the region, falling back to the cursor point when
            // none is recorded. Example: region (100, 100, 50, 50) and Right with a step of 1
            // gives (101, 100, 50, 50), unless the screen edge clamps it.
            _controller.ActivateRefineSelection(region, (_controller.ActiveRefineCornerScreenPoint ?? point) + delta);
            ShowSelection(region);
            return;
        }

        // Ctrl with an arrow falls back to a plain nudge when no strong edge is found in that
        // direction.
        if (modifiers.HasFlag(ModifierKeys.Control)
            && _edgeNavigationService.TryFindNextStrongEdge(_snapshot, _virtualScreenBounds, point, key, out var edge))
        {
            MoveCursor(edge);
            return;
        }

        MoveCursor(_precisionService.NudgeCursor(point, key, _virtualScreenBounds, step));
    }

    private void RefreshPointer()
    {
        if (_controller.LastCursorScreenPoint is { } point)
        {
            UpdatePointer(point, Surface.PointFromScreen(point));
        }
    }

    private void UpdatePointer(Point screenPoint, Point surfacePoint)
    {
        // The point is recorded first on every path, so later key actions and RefreshPointer reuse
        // it.
        _controller.TrackPointer(screenPoint);
        var modifiers = _controller.GetCurrentModifierKeys(Keyboard.Modifiers);
        // Only one mode applies per update, in this order: fixed size, dragging, refine, then
        // plain hover.
        if (_fixedRegionSize is { } size)
        {
            ShowSelection(_precisionService.CreateFixedRegion(screenPoint, size, _virtualScreenBounds));
        }
        else if (_controller.DragStartScreen is not null)
        {
            _controller.UpdateDragSelection(screenPoint, modifiers);
            var region = _controller.ResolveCurrentDragRegion(screenPoint, modifiers);
            ShowSelection(region);
            // Once the drag is a real rectangle the hovered target no longer applies on screen; it
            // is still passed on release, where a click uses it.
            if (region.Width > 0 && region.Height > 0)
            {
                ShowHover(null);
            }
        }
        else if (_controller.IsRefineActive)
        {
            // With refine active but mouse follow off, pointer moves change only the magnifier.
            if (_controller.IsRefineMouseFollowEnabled && _controller.UpdateRefineSelectionFromActiveCorner(screenPoint) is { } refined)
            {
                ShowSelection(refined);
            }
        }
        else
        {
            _hoveredTarget = HitTestSmartTarget(screenPoint);
            ShowHover(_hoveredTarget);
        }

        ShowMagnifier(screenPoint, surfacePoint);
    }

    private void Confirm(Int32Rect region)
    {
        SelectedRegion = region;
        DialogResult = true;
    }

    private void MoveCursor(Point screenPoint)
    {
        // SetCursorPos takes whole pixels, so the point is rounded; the overlay is then updated at
        // once with the unrounded point instead of waiting for a mouse move.
        SetCursorPos((int)Math.Round(screenPoint.X), (int)Math.Round(screenPoint.Y));
        UpdatePointer(screenPoint, Surface.PointFromScreen(screenPoint));
    }

    /// <summary>
    /// The topmost selectable window under the point, or the smallest of its child windows under the
    /// point when there is one.
    /// </summary>
    private SmartTargetCandidate? HitTestSmartTarget(Point screenPoint)
    {
        var overlayHandle = new WindowInteropHelper(this).Handle;
        foreach (var window in _topLevelWindows)
        {
            if (window.Handle == overlayHandle || !Contains(window.Bounds, screenPoint))
            {
                continue;
            }

            // Area is computed as long so large windows cannot overflow int; for example 50000 ×
            // 50000 is 2,500,000,000, beyond int.MaxValue.
            var child = GetChildWindows(window.Handle)
                .Where(candidate => HwndCaptureStructureMetadataService.IsFrameCandidate(candidate) && Contains(candidate.Bounds, screenPoint))
                .OrderBy(candidate => (long)candidate.Bounds.Width * candidate.Bounds.Height)
                .FirstOrDefault();
            // With no matching child, FirstOrDefault yields the default value, whose handle is 0,
            // so the top-level window itself becomes the target.
            return child.Handle != 0
                ? new SmartTargetCandidate(child.Handle, ClipToScreen(child.Bounds), SmartTargetKind.Subwindow, _windowSource.GetWindowTitle(child.Handle))
                : new SmartTargetCandidate(window.Handle, ClipToScreen(window.Bounds), SmartTargetKind.Window, _windowSource.GetWindowTitle(window.Handle));
        }

        return null;
    }

    private IReadOnlyList<SmartTargetWindowInfo> GetChildWindows(nint parentHandle)
    {
        if (!_childWindows.TryGetValue(parentHandle, out var children))
        {
            children = _windowQuery.EnumerateChildWindows(parentHandle).ToArray();
            _childWindows[parentHandle] = children;
        }

        return children;
    }

    /// <summary>
    /// Right and bottom edges are excluded: with X = 0 and Width = 100, x = 99 is inside and x =
    /// 100 is not.
    /// </summary>
    private static bool Contains(Int32Rect bounds, Point point) =>
        point.X >= bounds.X && point.X < bounds.X + bounds.Width
        && point.Y >= bounds.Y && point.Y < bounds.Y + bounds.Height;

    /// <summary>
    /// A maximized window reaches a few pixels past its display; the target keeps only what is on
    /// the screen.
    /// </summary>
    private Int32Rect ClipToScreen(Int32Rect bounds)
    {
        // Example: bounds (-8, -8, 1936, 1096) on a screen of (0, 0, 1920, 1080) give right 1928
        // clamped to 1920 and bottom 1088 clamped to 1080, so (0, 0, 1920, 1080). With no overlap,
        // width or height becomes 0.
        var left = Math.Max(bounds.X, _virtualScreenBounds.X);
        var top = Math.Max(bounds.Y, _virtualScreenBounds.Y);
        var right = Math.Min(bounds.X + bounds.Width, _virtualScreenBounds.X + _virtualScreenBounds.Width);
        var bottom = Math.Min(bounds.Y + bounds.Height, _virtualScreenBounds.Y + _virtualScreenBounds.Height);
        return new Int32Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    private void ShowSelection(Int32Rect? region)
    {
        var surface = new Rect(0, 0, Surface.ActualWidth, Surface.ActualHeight);
        // A null region or one with no area shows the whole surface dimmed.
        if (region is not { Width: > 0, Height: > 0 } selected)
        {
            SelectionOutline.Visibility = Visibility.Collapsed;
            DimPath.Data = new RectangleGeometry(surface);
            return;
        }

        var rect = ToSurfaceRect(selected);
        PlaceOnSurface(SelectionOutline, rect);
        SelectionOutline.Visibility = Visibility.Visible;
        // With the even-odd rule, the selection rectangle inside the surface rectangle is cut out
        // of the dim layer, so the selection shows undimmed.
        var dim = new GeometryGroup { FillRule = FillRule.EvenOdd };
        dim.Children.Add(new RectangleGeometry(surface));
        dim.Children.Add(new RectangleGeometry(rect));
        DimPath.Data = dim;
    }

    private void ShowHover(SmartTargetCandidate? candidate)
    {
        // The interaction service can decline to show a candidate; then outline and label are both
        // hidden.
        if (candidate is null || !_interactionService.ShouldPresentHoverTarget(candidate))
        {
            HoverOutline.Visibility = Visibility.Collapsed;
            HoverLabel.Visibility = Visibility.Collapsed;
            return;
        }

        var rect = ToSurfaceRect(candidate.Bounds);
        PlaceOnSurface(HoverOutline, rect);
        HoverOutline.Visibility = Visibility.Visible;

        var presentation = _smartTargetPresentationService.CreateHoverPresentation(candidate, candidate.Title);
        HoverKindText.Text = presentation.KindLabel;
        HoverTitleText.Text = presentation.TitleText ?? string.Empty;
        HoverTitleText.Visibility = presentation.TitleText is null ? Visibility.Collapsed : Visibility.Visible;
        HoverSummaryText.Text = presentation.SummaryText;
        // The label is held at the top-left of the surface, so a target that starts off the
        // surface still shows its label.
        Canvas.SetLeft(HoverLabel, Math.Max(0, rect.X) + 4);
        Canvas.SetTop(HoverLabel, Math.Max(0, rect.Y) + 4);
        HoverLabel.Visibility = Visibility.Visible;
    }

    private void ShowMagnifier(Point screenPoint, Point surfacePoint)
    {
        var presentation = _magnifierService.Create(
            _snapshot,
            _virtualScreenBounds,
            screenPoint,
            surfacePoint,
            new Size(Surface.ActualWidth, Surface.ActualHeight));
        MagnifierImage.Source = presentation.PreviewImage;
        MagnifierText.Text = presentation.PixelSummary;
        Canvas.SetLeft(MagnifierPanel, presentation.Position.X);
        Canvas.SetTop(MagnifierPanel, presentation.Position.Y);
        MagnifierPanel.Visibility = Visibility.Visible;
    }

    private Rect ToSurfaceRect(Int32Rect screenRect)
    {
        // Both corners are converted separately, so the surface's scaling applies to the size as
        // well as the position.
        var topLeft = Surface.PointFromScreen(new Point(screenRect.X, screenRect.Y));
        var bottomRight = Surface.PointFromScreen(new Point(screenRect.X + screenRect.Width, screenRect.Y + screenRect.Height));
        return new Rect(topLeft, bottomRight);
    }

    private static void PlaceOnSurface(FrameworkElement element, Rect rect)
    {
        Canvas.SetLeft(element, rect.X);
        Canvas.SetTop(element, rect.Y);
        element.Width = rect.Width;
        element.Height = rect.Height;
    }

    private static Point GetCursorScreenPoint()
    {
        // If the cursor position cannot be read, the point (0, 0) is returned.
        return GetCursorPos(out var point) ? new Point(point.X, point.Y) : default;
    }

    /// <summary>
    /// Two sequential ints laid out to match the Win32 POINT that GetCursorPos writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetCursorPos(int x, int y);
}
