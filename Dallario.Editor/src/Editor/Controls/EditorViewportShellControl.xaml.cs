/*
 * Hosts the editor's capture preview. It exposes the XAML-named parts to other internal code,
 * turns its buttons' clicks into events, and runs the preview's fit, zoom and Space-drag panning
 * against the view model's workspace scale. Left-button input on the annotation surface goes to
 * the first matching handler: the structure helper, then surface selection, then the precision
 * inspector, then the annotation tools. The view model comes from DataContext, and each
 * interaction host is assigned from outside; while either is missing, the handlers return without
 * acting. Scale changes are written at once, and scroll offsets are applied later at Render
 * priority, once layout has caught up with the new scale.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Dallario.ViewModels;
using Dallario.Models;

namespace Dallario.Editor.Controls;

public partial class EditorViewportShellControl : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Assigned from outside the control. While it is null, the annotation branch of each pointer
    /// handler returns early and Escape handling does nothing.
    /// </summary>
    internal IEditorViewportAnnotationInteractionHost? AnnotationInteractionHost { get; set; }

    /// <summary>
    /// While this is null and surface selection is enabled in the view model, pointer presses
    /// return unhandled and no selection starts.
    /// </summary>
    internal IEditorViewportSurfaceSelectionInteractionHost? SurfaceSelectionInteractionHost { get; set; }

    /// <summary>
    /// Optional. When null, Ctrl+Shift previews and structure-helper clicks are skipped and input
    /// falls through to the later handlers.
    /// </summary>
    internal IEditorViewportStructureInteractionHost? StructureInteractionHost { get; set; }

    /// <summary>
    /// Optional. Each call on it uses the null-conditional operator, so a null controller only
    /// turns precision-inspector calls into no-ops.
    /// </summary>
    internal EditorPrecisionInspectorController? PrecisionInspectorController { get; set; }

    /// <summary>
    /// These read-only accessors return the elements generated from the XAML names ending in
    /// "Host", so other internal code reaches them under shorter names.
    /// </summary>
    internal System.Windows.Controls.ScrollViewer PreviewScrollViewer => this.CapturePreviewScrollViewerHost;

    internal System.Windows.Controls.Grid PreviewContent => this.CapturePreviewContentHost;

    internal System.Windows.Controls.Border AnnotationInputSurface => this.AnnotationInputSurfaceHost;

    /// <summary>
    /// This is null when no context menu is attached to the annotation surface.
    /// </summary>
    internal System.Windows.Controls.ContextMenu? AnnotationContextMenu => this.AnnotationInputSurfaceHost.ContextMenu;

    internal System.Windows.Controls.Border CapturePreviewCheckpointOverlay => this.CapturePreviewCheckpointOverlayHost;

    internal System.Windows.Controls.Button CapturePreviewCheckpointEditButton => this.CapturePreviewCheckpointEditButtonHost;

    internal System.Windows.Controls.Border CompareModeStrip => this.CompareModeStripHost;

    internal System.Windows.Controls.Primitives.ToggleButton CompareSideBySideModeButton => this.CompareSideBySideModeButtonHost;

    internal System.Windows.Controls.Primitives.ToggleButton CompareSwipeModeButton => this.CompareSwipeModeButtonHost;
    internal System.Windows.Controls.Primitives.Thumb CompareSwipeDividerThumb => this.CompareSwipeDividerThumbHost;
    internal System.Windows.Shapes.Rectangle CompareSwipeDividerVisual => this.CompareSwipeDividerHost;
    internal System.Windows.Controls.Border CompareSwipeReferenceBadge => this.CompareSwipeReferenceBadgeHost;
    internal System.Windows.Controls.Border CompareSwipeCurrentBadge => this.CompareSwipeCurrentBadgeHost;
    internal System.Windows.Controls.Image ComparisonImagePreview => this.ComparisonCaptureImagePreviewHost;
    internal System.Windows.Controls.Image CurrentImagePreview => this.CurrentCaptureImagePreviewHost;

    internal Controls.OcrReviewPaneControl OcrReviewPaneControl => this.OcrReviewPaneControlHost;

    internal System.Windows.Controls.Button ImageAreaSelectionCopyButton => this.ImageAreaSelectionCopyButtonHost;

    internal System.Windows.Controls.Button ImageAreaSelectionCancelButton => this.ImageAreaSelectionCancelButtonHost;

    internal System.Windows.Controls.Border CropActionBar => this.CropActionBarHost;

    internal System.Windows.Controls.Button CropApplyButton => this.CropApplyButtonHost;

    internal System.Windows.Controls.Button CropCancelButton => this.CropCancelButtonHost;

    internal System.Windows.Controls.Border RepairActionBar => this.RepairActionBarHost;

    internal System.Windows.Controls.Button RepairApplyButton => this.RepairApplyButtonHost;

    internal System.Windows.Controls.Button RepairCancelButton => this.RepairCancelButtonHost;

    internal System.Windows.Controls.Button RepairSourceRegionButton => this.RepairSourceRegionButtonHost;

    internal System.Windows.Controls.Button RepairClearSourceButton => this.RepairClearSourceButtonHost;

    internal System.Windows.Controls.Border ImageAreaSelectionActionBar => this.ImageAreaSelectionActionBarHost;

    internal System.Windows.Controls.Border LicenseBlockedOverlay => this.LicenseBlockedOverlayHost;

    internal System.Windows.Controls.Button LicenseBlockedOverlayCloseButton => this.LicenseBlockedOverlayCloseButtonHost;

    /// <summary>
    /// Set while a fit refresh is queued on the dispatcher, so repeated size changes collapse into
    /// one callback.
    /// </summary>
    private bool _isCaptureViewportRefreshPending;
    /// <summary>
    /// Set while a scroll-offset apply is queued. While it is set, the two pending offsets below
    /// hold the latest requested values and override the live ScrollViewer offsets.
    /// </summary>
    private bool _isCaptureViewportOffsetApplyPending;
    /// <summary>
    /// True from a Space+left-button press on the preview until the button is released or mouse
    /// capture is lost.
    /// </summary>
    private bool _isCaptureViewportPanning;
    /// <summary>
    /// True while a drawing or shape drag that began on the annotation surface is in progress,
    /// which lets move and up events add to or commit the draft.
    /// </summary>
    private bool _isAnnotationPointerDown;
    /// <summary>
    /// Tracks whether the current press started a surface selection. The button-up handler ends the
    /// selection only when this is set.
    /// </summary>
    private bool _isSurfaceSelectionPointerDown;
    /// <summary>
    /// Set on right-button down and read once in ContextMenuOpening, which always resets it.
    /// </summary>
    private bool _suppressAnnotationContextMenu;
    /// <summary>
    /// The drag start point, already clamped to the capture surface, that shape drafts and the
    /// final commit are measured from.
    /// </summary>
    private System.Windows.Point _annotationDragStart;
    private System.Windows.Point _captureViewportPanStartPoint;
    private double _captureViewportPanStartHorizontalOffset;
    private double _captureViewportPanStartVerticalOffset;
    private double _pendingCaptureViewportHorizontalOffset;
    private double _pendingCaptureViewportVerticalOffset;
    private readonly EditorCaptureViewportService _captureViewportService = new();
    /// <summary>
    /// Points of the pen stroke in progress. Null whenever the active tool is not the pen or no
    /// stroke is being drawn.
    /// </summary>
    private System.Collections.Generic.List<System.Windows.Point>? _draftStrokePoints;

    /// <summary>
    /// Handlers are attached after InitializeComponent, because the named Host elements exist only
    /// once the XAML has loaded.
    /// </summary>
    public EditorViewportShellControl()
    {
        InitializeComponent();
        this.OcrReviewPaneControlHost.CopyButton.Click += this.OnCopyOcrButtonClick;
        this.OcrReviewPaneControlHost.HideButton.Click += this.OnHideOcrButtonClick;
        this.ImageAreaSelectionCopyButtonHost.Click += this.OnImageAreaSelectionCopyButtonClick;
        this.ImageAreaSelectionCancelButtonHost.Click += this.OnImageAreaSelectionCancelButtonClick;
        this.RepairSourceRegionButtonHost.Click += this.OnRepairSourceRegionButtonClick;
        this.RepairClearSourceButtonHost.Click += this.OnRepairClearSourceButtonClick;
        this.CapturePreviewScrollViewerHost.SizeChanged += this.OnPreviewScrollViewerSizeChanged;
        // Preview (tunneling) events on the ScrollViewer run before its children see the input.
        // This lets Ctrl+wheel zoom and Space-drag panning mark the event handled before the
        // annotation surface reacts.
        this.CapturePreviewScrollViewerHost.PreviewMouseWheel += this.OnPreviewMouseWheel;
        this.CapturePreviewScrollViewerHost.PreviewMouseLeftButtonDown += this.OnPreviewPanMouseLeftButtonDown;
        this.CapturePreviewScrollViewerHost.PreviewMouseMove += this.OnPreviewPanMouseMove;
        this.CapturePreviewScrollViewerHost.PreviewMouseLeftButtonUp += this.OnPreviewPanMouseLeftButtonUp;
        this.CapturePreviewScrollViewerHost.LostMouseCapture += this.OnPreviewLostMouseCapture;
        this.CapturePreviewContentHost.SizeChanged += this.OnPreviewContentSizeChanged;
        this.AnnotationInputSurfaceHost.MouseLeftButtonDown += this.OnAnnotationInputSurfaceMouseLeftButtonDown;
        this.AnnotationInputSurfaceHost.MouseMove += this.OnAnnotationInputSurfaceMouseMove;
        this.AnnotationInputSurfaceHost.MouseLeftButtonUp += this.OnAnnotationInputSurfaceMouseLeftButtonUp;
        this.AnnotationInputSurfaceHost.MouseLeave += this.OnAnnotationInputSurfaceMouseLeave;
        this.AnnotationInputSurfaceHost.PreviewKeyDown += this.OnAnnotationInputSurfacePreviewKeyDown;
        this.AnnotationInputSurfaceHost.PreviewKeyUp += this.OnAnnotationInputSurfacePreviewKeyUp;
        this.AnnotationInputSurfaceHost.PreviewMouseRightButtonDown += this.OnAnnotationInputSurfacePreviewMouseRightButtonDown;
        this.AnnotationInputSurfaceHost.ContextMenuOpening += this.OnAnnotationInputSurfaceContextMenuOpening;
        this.CompareSwipeDividerThumbHost.DragDelta += this.OnCompareSwipeDividerThumbDragDelta;
    }

    internal event System.Windows.RoutedEventHandler? CopyOcrRequested;
    internal event System.Windows.RoutedEventHandler? HideOcrRequested;
    internal event System.Windows.RoutedEventHandler? CapturePreviewCheckpointDismissRequested;
    internal event System.Windows.RoutedEventHandler? ImageAreaSelectionCopyRequested;
    internal event System.Windows.RoutedEventHandler? ImageAreaSelectionCancelRequested;
    internal event System.Windows.RoutedEventHandler? RepairSourceRegionRequested;
    internal event System.Windows.RoutedEventHandler? RepairClearSourceRequested;

    /// <summary>
    /// Coalesces refresh requests. Only the first call queues a Render-priority callback, and later
    /// calls return until that callback has run.
    /// </summary>
    internal void ScheduleCaptureViewportRefresh()
    {
        if (_isCaptureViewportRefreshPending)
        {
            return;
        }

        _isCaptureViewportRefreshPending = true;
        this.Dispatcher.InvokeAsync(
            () =>
            {
                // The flag is cleared before the refresh runs, so a refresh that finds the layout
                // not yet ready can queue itself again.
                _isCaptureViewportRefreshPending = false;
                this.RefreshCaptureViewport();
            },
            System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Refits only in fit mode or when forced; in any other mode the user's zoom is left alone.
    /// Without a capture, the scale goes back to 1 and fit mode is turned on, so the next capture
    /// starts fitted.
    /// </summary>
    internal void RefreshCaptureViewport(bool forceFit = false)
    {
        var viewModel = this.GetViewModel();
        if (viewModel is null)
        {
            return;
        }

        if (!viewModel.Workspace.HasCapture)
        {
            viewModel.Workspace.IsCaptureViewportFitMode = true;
            viewModel.Workspace.CaptureViewportScale = 1d;
            return;
        }

        if (!forceFit && !viewModel.Workspace.IsCaptureViewportFitMode)
        {
            return;
        }

        // When a size is zero, the refresh is retried only while measure or arrange is still
        // pending. A control that has settled at zero size stops here and does not loop through
        // endless refreshes.
        if (!this.TryGetCaptureViewportMetrics(out var viewportSize, out var contentSize))
        {
            if (!this.CapturePreviewScrollViewerHost.IsMeasureValid ||
                !this.CapturePreviewScrollViewerHost.IsArrangeValid ||
                !this.CapturePreviewContentHost.IsMeasureValid ||
                !this.CapturePreviewContentHost.IsArrangeValid)
            {
                this.ScheduleCaptureViewportRefresh();
            }

            return;
        }

        var fitScale = _captureViewportService.ComputeFitScale(viewportSize, contentSize);
        viewModel.Workspace.IsCaptureViewportFitMode = true;
        viewModel.Workspace.CaptureViewportScale = fitScale;
    }

    /// <summary>
    /// Turning fit mode on before the forced refresh keeps it on even when no metrics are available
    /// yet, so the later size-change events still refit.
    /// </summary>
    internal void FitToWindow()
    {
        var viewModel = this.GetViewModel();
        if (viewModel is null)
        {
            return;
        }

        viewModel.Workspace.IsCaptureViewportFitMode = true;
        this.RefreshCaptureViewport(forceFit: true);
    }

    /// <summary>
    /// Leaving fit mode stops size changes from overwriting the actual-size scale. Unlike the zoom
    /// methods, this does not check CanAdjustCaptureViewport.
    /// </summary>
    internal void ShowActualSize()
    {
        var viewModel = this.GetViewModel();
        if (viewModel is null)
        {
            return;
        }

        viewModel.Workspace.IsCaptureViewportFitMode = false;
        viewModel.Workspace.CaptureViewportScale = _captureViewportService.UseActualSize();
    }

    /// <summary>
    /// Fit mode is turned off before the scale is written, so later viewport resizes do not snap
    /// the zoom back to the fitted value.
    /// </summary>
    internal void ZoomOut()
    {
        var viewModel = this.GetViewModel();
        if (viewModel is null || !viewModel.CanAdjustCaptureViewport)
        {
            return;
        }

        viewModel.Workspace.IsCaptureViewportFitMode = false;
        viewModel.Workspace.CaptureViewportScale = _captureViewportService.ZoomOut(viewModel.Workspace.CaptureViewportScale);
    }

    internal void ZoomIn()
    {
        var viewModel = this.GetViewModel();
        if (viewModel is null || !viewModel.CanAdjustCaptureViewport)
        {
            return;
        }

        viewModel.Workspace.IsCaptureViewportFitMode = false;
        viewModel.Workspace.CaptureViewportScale = _captureViewportService.ZoomIn(viewModel.Workspace.CaptureViewportScale);
    }

    internal void SetBlockedOverlayVisible(bool isVisible)
    {
        this.LicenseBlockedOverlayHost.Visibility = isVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Converts a drag in viewport pixels into a split ratio of the capture surface width. For
    /// example, at scale 2 a 40 px drag is 20 surface units, and an offset of 300 becomes 320,
    /// which over a width of 800 gives a ratio of 0.4. The ratio is not clamped here.
    /// </summary>
    internal void AdjustCompareSwipeSplit(double viewportHorizontalDelta)
    {
        var viewModel = this.GetViewModel();
        if (viewModel is null ||
            !viewModel.Workspace.IsCompareMode ||
            !viewModel.Workspace.IsSwipeCompareView ||
            viewModel.Workspace.CaptureSurfaceWidth <= 0)
        {
            return;
        }

        var viewportScale = viewModel.Workspace.CaptureViewportScale;
        // A scale near zero would make the pixel-to-surface division explode, so the drag is
        // ignored instead.
        if (viewportScale <= 0.001)
        {
            return;
        }

        var surfaceHorizontalDelta = viewportHorizontalDelta / viewportScale;
        var dividerOffset = viewModel.Workspace.CompareSwipeDividerOffset + surfaceHorizontalDelta;
        viewModel.Workspace.CompareSwipeSplitRatio = dividerOffset / viewModel.Workspace.CaptureSurfaceWidth;
    }

    internal void ReleaseAnnotationPointerCapture()
    {
        if (this.AnnotationInputSurfaceHost.IsMouseCaptured)
        {
            this.AnnotationInputSurfaceHost.ReleaseMouseCapture();
        }
    }

    internal bool IsAnnotationPointerCaptured => this.AnnotationInputSurfaceHost.IsMouseCaptured;

    internal void CaptureAnnotationPointer()
    {
        this.AnnotationInputSurfaceHost.CaptureMouse();
    }

    /// <summary>
    /// Drops the local drag state and releases capture before clearing the view model's draft. It
    /// does not touch the surface-selection or precision-inspector state.
    /// </summary>
    internal void CancelAnnotationInteraction()
    {
        _isAnnotationPointerDown = false;
        _draftStrokePoints = null;
        this.ReleaseAnnotationPointerCapture();

        var viewModel = this.GetViewModel();
        if (viewModel is not null)
        {
            viewModel.Annotation.DraftAnnotation = null;
        }
    }

    /// <summary>
    /// A null cursor clears the local value rather than setting a cursor, so the cursor from styles
    /// or inheritance applies again.
    /// </summary>
    internal void SetAnnotationCursor(System.Windows.Input.Cursor? cursor)
    {
        if (cursor is null)
        {
            this.AnnotationInputSurfaceHost.ClearValue(System.Windows.FrameworkElement.CursorProperty);
            return;
        }

        this.AnnotationInputSurfaceHost.Cursor = cursor;
    }

    /// <summary>
    /// Returns null whenever DataContext is not a MainViewModel, which is why each entry point
    /// checks the result first.
    /// </summary>
    private MainViewModel? GetViewModel()
    {
        return this.DataContext as MainViewModel;
    }

    /// <summary>
    /// The click handlers below raise the matching event with this control as the sender and pass
    /// the original routed event arguments through.
    /// </summary>
    private void OnCopyOcrButtonClick(object? sender, RoutedEventArgs e)
    {
        this.CopyOcrRequested?.Invoke(this, e);
    }

    private void OnImageAreaSelectionCopyButtonClick(object? sender, RoutedEventArgs e)
    {
        this.ImageAreaSelectionCopyRequested?.Invoke(this, e);
    }

    private void OnImageAreaSelectionCancelButtonClick(object? sender, RoutedEventArgs e)
    {
        this.ImageAreaSelectionCancelRequested?.Invoke(this, e);
    }

    private void OnRepairSourceRegionButtonClick(object? sender, RoutedEventArgs e)
    {
        this.RepairSourceRegionRequested?.Invoke(this, e);
    }

    private void OnRepairClearSourceButtonClick(object? sender, RoutedEventArgs e)
    {
        this.RepairClearSourceRequested?.Invoke(this, e);
    }

    private void OnHideOcrButtonClick(object? sender, RoutedEventArgs e)
    {
        this.HideOcrRequested?.Invoke(this, e);
    }

    private void CapturePreviewCheckpointEditButton_Click(object sender, RoutedEventArgs e)
    {
        this.CapturePreviewCheckpointDismissRequested?.Invoke(this, e);
    }

    /// <summary>
    /// A RoutedCommand is checked and run with the window as its target, so command bindings on the
    /// window are found. Any other command is checked and run directly. Nothing happens when the
    /// control has no window.
    /// </summary>
    private void ExecuteWindowCommand(ICommand? command, object? parameter = null)
    {
        if (Window.GetWindow(this) is not { } window)
        {
            return;
        }

        if (command is RoutedCommand routedCommand)
        {
            if (routedCommand.CanExecute(parameter, window))
            {
                routedCommand.Execute(parameter, window);
            }

            return;
        }

        if (command.CanExecute(parameter))
        {
            command.Execute(parameter);
        }
    }

    /// <summary>
    /// Both size handlers only queue a refit while fit mode is on; in zoomed or actual-size mode,
    /// resizing keeps the current scale.
    /// </summary>
    private void OnPreviewScrollViewerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (this.GetViewModel() is not { Workspace.IsCaptureViewportFitMode: true })
        {
            return;
        }

        this.ScheduleCaptureViewportRefresh();
    }

    private void OnPreviewContentSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (this.GetViewModel() is not { Workspace.IsCaptureViewportFitMode: true })
        {
            return;
        }

        this.ScheduleCaptureViewportRefresh();
    }

    /// <summary>
    /// Zooms only when Control is the only modifier held, so Ctrl+Shift+wheel passes through to
    /// normal scrolling.
    /// </summary>
    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var viewModel = this.GetViewModel();
        if (viewModel is null ||
            !viewModel.CanAdjustCaptureViewport ||
            this.ResolveKeyboardModifiers() != ModifierKeys.Control)
        {
            return;
        }

        var currentScale = viewModel.Workspace.CaptureViewportScale;
        var desiredScale = e.Delta > 0
            ? _captureViewportService.ZoomIn(currentScale)
            : _captureViewportService.ZoomOut(currentScale);
        // At a zoom limit, the service returns about the current scale. The event is still marked
        // handled, so the wheel does not scroll the view instead.
        if (Math.Abs(desiredScale - currentScale) < 0.001)
        {
            e.Handled = true;
            return;
        }

        // The pointer position is taken relative to the viewport's inner area, with the padding
        // removed and the result clamped to the viewport. The zoom then keeps the content under
        // the pointer in place.
        var mousePosition = this.ResolveMousePosition(e, this.CapturePreviewScrollViewerHost);
        var paddingOffset = new System.Windows.Point(
            Math.Clamp(mousePosition.X - this.CapturePreviewScrollViewerHost.Padding.Left, 0d, this.CapturePreviewScrollViewerHost.ViewportWidth),
            Math.Clamp(mousePosition.Y - this.CapturePreviewScrollViewerHost.Padding.Top, 0d, this.CapturePreviewScrollViewerHost.ViewportHeight));
        // Uses the pending offsets when an apply is queued. Rapid wheel ticks then anchor against
        // the offset about to be applied, not the ScrollViewer's stale one.
        var currentHorizontalOffset = this.GetEffectiveCaptureViewportHorizontalOffset();
        var currentVerticalOffset = this.GetEffectiveCaptureViewportVerticalOffset();
        var nextHorizontalOffset = _captureViewportService.ComputePointerAnchoredOffset(
            currentHorizontalOffset,
            paddingOffset.X,
            currentScale,
            desiredScale);
        var nextVerticalOffset = _captureViewportService.ComputePointerAnchoredOffset(
            currentVerticalOffset,
            paddingOffset.Y,
            currentScale,
            desiredScale);

        // The scale changes now, but the offsets are deferred: the scrollable extent for the new
        // scale exists only after the next layout pass.
        viewModel.Workspace.IsCaptureViewportFitMode = false;
        viewModel.Workspace.CaptureViewportScale = desiredScale;
        this.ScheduleCaptureViewportOffsetApply(nextHorizontalOffset, nextVerticalOffset);
        e.Handled = true;
    }

    /// <summary>
    /// Starts a pan only while Space is held and no text box or password box has focus, so typing a
    /// space in a field does not grab the mouse.
    /// </summary>
    private void OnPreviewPanMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var viewModel = this.GetViewModel();
        if (viewModel is null ||
            !viewModel.CanAdjustCaptureViewport ||
            !Keyboard.IsKeyDown(Key.Space) ||
            IsViewportTextInputFocused())
        {
            return;
        }

        _isCaptureViewportPanning = true;
        _captureViewportPanStartPoint = this.ResolveMousePosition(e, this.CapturePreviewScrollViewerHost);
        _captureViewportPanStartHorizontalOffset = this.CapturePreviewScrollViewerHost.HorizontalOffset;
        _captureViewportPanStartVerticalOffset = this.CapturePreviewScrollViewerHost.VerticalOffset;
        // Capturing the mouse keeps move and up events arriving when the pointer leaves the
        // viewer. Handled stops the annotation surface from also treating this click as a press.
        this.CapturePreviewScrollViewerHost.CaptureMouse();
        this.CapturePreviewScrollViewerHost.Cursor = Cursors.Hand;
        e.Handled = true;
    }

    /// <summary>
    /// Offsets are measured from the start of the drag rather than added up step by step. For
    /// example, with a start offset of 100 and the pointer 30 px to the right, the viewer scrolls
    /// to 70 and the content follows the pointer.
    /// </summary>
    private void OnPreviewPanMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isCaptureViewportPanning)
        {
            return;
        }

        var currentPosition = this.ResolveMousePosition(e, this.CapturePreviewScrollViewerHost);
        var deltaX = currentPosition.X - _captureViewportPanStartPoint.X;
        var deltaY = currentPosition.Y - _captureViewportPanStartPoint.Y;
        this.CapturePreviewScrollViewerHost.ScrollToHorizontalOffset(_captureViewportPanStartHorizontalOffset - deltaX);
        this.CapturePreviewScrollViewerHost.ScrollToVerticalOffset(_captureViewportPanStartVerticalOffset - deltaY);
        e.Handled = true;
    }

    private void OnPreviewPanMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isCaptureViewportPanning)
        {
            return;
        }

        this.EndCaptureViewportPan();
        e.Handled = true;
    }

    /// <summary>
    /// Also ends the pan when capture is taken away elsewhere, for example when the window loses
    /// the mouse.
    /// </summary>
    private void OnPreviewLostMouseCapture(object sender, MouseEventArgs e)
    {
        this.EndCaptureViewportPan();
    }

    private void EndCaptureViewportPan()
    {
        if (!_isCaptureViewportPanning)
        {
            return;
        }

        // The flag is cleared before ReleaseMouseCapture. The LostMouseCapture event that the
        // release raises then returns at the guard instead of ending the pan twice.
        _isCaptureViewportPanning = false;
        this.CapturePreviewScrollViewerHost.ReleaseMouseCapture();
        this.CapturePreviewScrollViewerHost.ClearValue(System.Windows.FrameworkElement.CursorProperty);
    }

    private static bool IsViewportTextInputFocused()
    {
        return Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase or PasswordBox;
    }

    /// <summary>
    /// Each stage in this order either takes the press and returns or lets it fall through to the
    /// next. Once a structure-helper click is declined, any structure-helper selection is cleared.
    /// </summary>
    private void OnAnnotationInputSurfaceMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var viewModel = this.GetViewModel();
        if (viewModel is null || !viewModel.IsCaptureInputSurfaceEnabled)
        {
            return;
        }

        var point = this.ResolveMousePosition(e, this.AnnotationInputSurfaceHost);
        if (this.StructureInteractionHost?.TryInvokeStructureHelper(point, this.ResolveKeyboardModifiers()) == true)
        {
            e.Handled = true;
            return;
        }

        this.StructureInteractionHost?.ClearStructureHelperSelection();

        if (viewModel.IsSurfaceSelectionInteractionEnabled)
        {
            // Presses on buttons, thumbs and text fields inside the surface are left unhandled, so
            // those controls keep their own click behavior.
            if (ShouldBypassSurfaceSelectionPointerStart(e.OriginalSource as DependencyObject))
            {
                return;
            }

            var surfaceSelectionInteractionHost = this.SurfaceSelectionInteractionHost;
            if (surfaceSelectionInteractionHost is null)
            {
                return;
            }

            surfaceSelectionInteractionHost.BeginSelectionInteraction(
                surfaceSelectionInteractionHost.ClampToCaptureSurface(point));
            _isSurfaceSelectionPointerDown = true;
            this.AnnotationInputSurfaceHost.CaptureMouse();
            e.Handled = true;
            return;
        }

        if (viewModel.CanUsePrecisionInspector
            && viewModel.Precision.IsEnabled)
        {
            // The mouse is captured only when the inspector accepts the press; otherwise the press
            // falls through to the annotation tools.
            if (this.PrecisionInspectorController?.BeginInteraction(
                viewModel.Workspace.LastCaptureImage,
                point) == true)
            {
                this.AnnotationInputSurfaceHost.CaptureMouse();
                e.Handled = true;
                return;
            }
        }

        if (!viewModel.IsAnnotationInteractionEnabled)
        {
            return;
        }

        var annotation = viewModel.Annotation;
        var annotationInteractionHost = this.AnnotationInteractionHost;
        if (annotationInteractionHost is null)
        {
            return;
        }

        point = annotationInteractionHost.ClampToCaptureSurface(point);
        // Keyboard focus moves to the surface so that its PreviewKeyDown and PreviewKeyUp handlers
        // receive Escape and modifier presses.
        this.AnnotationInputSurfaceHost.Focus();
        Keyboard.Focus(this.AnnotationInputSurfaceHost);

        // Select, Eraser and FloodFill act at once on the press. Any other tool with a style
        // starts a drag: the pen records its first point and shows no draft yet, and the shape
        // tools get a zero-size draft at the start point.
        if (annotation.SelectedTool == AnnotationTool.Select)
        {
            annotationInteractionHost.BeginSelectionInteraction(point);
        }
        else if (annotation.SelectedTool == AnnotationTool.Eraser)
        {
            annotationInteractionHost.EraseAnnotationAt(point);
        }
        else if (annotation.SelectedTool == AnnotationTool.FloodFill)
        {
            var annotationElement = annotationInteractionHost.CommitPointAnnotation(point);
            annotationInteractionHost.HandleCommittedAnnotation(annotationElement);
        }
        else if (annotation.SelectedStyle is not null)
        {
            _isAnnotationPointerDown = true;
            _annotationDragStart = point;
            _draftStrokePoints = annotation.SelectedTool == AnnotationTool.Pen
                ? [_annotationDragStart]
                : null;
            annotation.DraftAnnotation = annotation.SelectedTool == AnnotationTool.Pen
                ? null
                : annotationInteractionHost.CreateDraftAnnotation(_annotationDragStart, point);
            this.AnnotationInputSurfaceHost.CaptureMouse();
        }

        // The press is marked handled even when no style is selected and nothing started.
        e.Handled = true;
    }

    /// <summary>
    /// Walks up from the element under the pointer to the root. For example, a press on a TextBlock
    /// inside a Button returns true because of the Button ancestor.
    /// </summary>
    private static bool ShouldBypassSurfaceSelectionPointerStart(DependencyObject? originalSource)
    {
        for (var current = originalSource; current is not null; current = GetInputTreeParent(current))
        {
            if (current is ButtonBase
                or Thumb
                or TextBoxBase
                or PasswordBox)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Visual and Visual3D elements have visual parents. Other elements, such as text content
    /// elements, have only logical parents, so this tries the tree each kind belongs to.
    /// </summary>
    private static DependencyObject? GetInputTreeParent(DependencyObject current)
    {
        return current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(current)
            : System.Windows.LogicalTreeHelper.GetParent(current);
    }

    private void OnAnnotationInputSurfaceMouseMove(object sender, MouseEventArgs e)
    {
        var viewModel = this.GetViewModel();
        var annotationInteractionHost = this.AnnotationInteractionHost;
        if (viewModel is null)
        {
            return;
        }

        var currentPosition = this.ResolveMousePosition(e, this.AnnotationInputSurfaceHost);
        // The structure preview runs only when no drag of any kind is active. When it takes the
        // move, the other handlers are skipped.
        if (!_isAnnotationPointerDown
            && !_isSurfaceSelectionPointerDown
            && this.TryUpdateStructureHelperPreview(currentPosition))
        {
            return;
        }

        // Selection updates go to the surface-selection host on every move, with or without a
        // press; the host sees both hover and drag.
        if (viewModel.IsSurfaceSelectionInteractionEnabled)
        {
            var surfaceSelectionInteractionHost = this.SurfaceSelectionInteractionHost;
            if (surfaceSelectionInteractionHost is null)
            {
                return;
            }

            surfaceSelectionInteractionHost.UpdateSelectionInteraction(
                surfaceSelectionInteractionHost.ClampToCaptureSurface(currentPosition));
            return;
        }

        if (viewModel.CanUsePrecisionInspector
            && viewModel.Precision.IsEnabled)
        {
            this.PrecisionInspectorController?.UpdatePointer(
                viewModel.Workspace.LastCaptureImage,
                currentPosition);
            return;
        }

        if (annotationInteractionHost is null)
        {
            return;
        }

        var annotation = viewModel.Annotation;
        currentPosition = annotationInteractionHost.ClampToCaptureSurface(currentPosition);
        // With the Select tool, a move either drags the selection or only updates the hover
        // cursor, depending on the view model's drag state.
        if (annotation.SelectedTool == AnnotationTool.Select)
        {
            if (annotation.IsSelectionDragActive)
            {
                annotationInteractionHost.UpdateSelectionInteraction(currentPosition);
            }
            else
            {
                annotationInteractionHost.UpdateSelectionHoverCursor(currentPosition);
            }

            return;
        }

        if (!_isAnnotationPointerDown || annotation.SelectedStyle is null)
        {
            return;
        }

        // The pen adds to its stroke, and each shape tool rebuilds its draft from the drag start
        // to the current point. Any other tool yields null, which clears the draft.
        var draftAnnotation = annotation.SelectedTool switch
        {
            AnnotationTool.Pen when _draftStrokePoints is not null => annotationInteractionHost.UpdateDraftStroke(currentPosition, _draftStrokePoints),
            AnnotationTool.Rectangle or AnnotationTool.Arrow or AnnotationTool.Redaction or AnnotationTool.NumberedStep => annotationInteractionHost.CreateDraftAnnotation(_annotationDragStart, currentPosition),
            _ => null
        };

        annotation.DraftAnnotation = draftAnnotation;
        // The points are copied from the stroke the host returned, so the next move continues from
        // the host's version of the stroke.
        if (annotation.SelectedTool == AnnotationTool.Pen && draftAnnotation is StrokeAnnotation strokeAnnotation)
        {
            _draftStrokePoints = [.. strokeAnnotation.Points];
        }
    }

    private void OnAnnotationInputSurfaceMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var viewModel = this.GetViewModel();
        var annotationInteractionHost = this.AnnotationInteractionHost;
        if (viewModel is null)
        {
            return;
        }

        var currentPosition = this.ResolveMousePosition(e, this.AnnotationInputSurfaceHost);

        // A selection ends only when the press also began one. A press that was skipped for a
        // button or text box does not end a selection.
        if (viewModel.IsSurfaceSelectionInteractionEnabled)
        {
            var surfaceSelectionInteractionHost = this.SurfaceSelectionInteractionHost;
            if (surfaceSelectionInteractionHost is null)
            {
                return;
            }

            if (_isSurfaceSelectionPointerDown)
            {
                _isSurfaceSelectionPointerDown = false;
                surfaceSelectionInteractionHost.EndSelectionInteraction(
                    surfaceSelectionInteractionHost.ClampToCaptureSurface(currentPosition));
                this.ReleaseAnnotationPointerCapture();
                e.Handled = true;
            }

            return;
        }

        // The inspector always gets EndInteraction and capture is released, even when its
        // BeginInteraction declined the press.
        if (viewModel.CanUsePrecisionInspector
            && viewModel.Precision.IsEnabled)
        {
            this.PrecisionInspectorController?.EndInteraction(
                viewModel.Workspace.LastCaptureImage,
                currentPosition);

            this.ReleaseAnnotationPointerCapture();
            e.Handled = true;
            return;
        }

        if (annotationInteractionHost is null)
        {
            return;
        }

        var annotation = viewModel.Annotation;

        if (annotation.SelectedTool == AnnotationTool.Select)
        {
            annotationInteractionHost.EndSelectionInteraction();
            e.Handled = true;
            return;
        }

        if (!_isAnnotationPointerDown)
        {
            return;
        }

        // The pointer flag is cleared and capture released before the commit, so a failing commit
        // does not leave the surface holding the mouse.
        _isAnnotationPointerDown = false;
        this.ReleaseAnnotationPointerCapture();

        var committedAnnotation = annotationInteractionHost.CommitDraftAnnotation(
            _annotationDragStart,
            annotationInteractionHost.ClampToCaptureSurface(currentPosition),
            _draftStrokePoints);
        // The draft is cleared before HandleCommittedAnnotation runs, so the committed annotation
        // is not also shown as a draft.
        annotation.DraftAnnotation = null;
        _draftStrokePoints = null;
        annotationInteractionHost.HandleCommittedAnnotation(committedAnnotation);
        e.Handled = true;
    }

    /// <summary>
    /// While a surface-selection drag is active, the hover cursor is left alone because capture
    /// keeps that drag going. Otherwise the host gets a point at negative infinity, outside any
    /// finite region.
    /// </summary>
    private void OnAnnotationInputSurfaceMouseLeave(object sender, MouseEventArgs e)
    {
        if (!_isSurfaceSelectionPointerDown)
        {
            this.SurfaceSelectionInteractionHost?.UpdateSelectionHoverCursor(new System.Windows.Point(
                double.NegativeInfinity,
                double.NegativeInfinity));
        }

        this.StructureInteractionHost?.ClearStructureHelperPreview();
        this.PrecisionInspectorController?.HandlePointerLeave();
    }

    private void OnAnnotationInputSurfacePreviewKeyDown(object sender, KeyEventArgs e)
    {
        var annotationInteractionHost = this.AnnotationInteractionHost;
        // A modifier press refreshes the structure preview at once, so Ctrl+Shift shows it without
        // the mouse moving.
        if (e.Key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl)
        {
            this.UpdateStructureHelperPreviewFromKeyboard();
        }

        // Escape cancels a draft only if no earlier handler has handled the key. The key is marked
        // handled only when a draft was actually cancelled.
        if (annotationInteractionHost is null || e.Handled || e.Key != Key.Escape)
        {
            return;
        }

        if (annotationInteractionHost.CancelActiveDraftAnnotation())
        {
            e.Handled = true;
        }
    }

    private void OnAnnotationInputSurfacePreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl))
        {
            return;
        }

        this.UpdateStructureHelperPreviewFromKeyboard();
    }

    private void OnAnnotationInputSurfacePreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Suppression is set first, so every early return below keeps the context menu closed.
        _suppressAnnotationContextMenu = true;
        var viewModel = this.GetViewModel();
        var annotationInteractionHost = this.AnnotationInteractionHost;
        if (viewModel is null
            || annotationInteractionHost is null
            || !viewModel.Workspace.HasCapture
            || viewModel.IsSurfaceSelectionInteractionEnabled
            || (viewModel.CanUsePrecisionInspector && viewModel.Precision.IsEnabled))
        {
            e.Handled = true;
            return;
        }

        var point = annotationInteractionHost.ClampToCaptureSurface(
            this.ResolveMousePosition(e, this.AnnotationInputSurfaceHost));
        // The menu is allowed only when the host reports that the right-clicked point prepared a
        // selection.
        _suppressAnnotationContextMenu = !annotationInteractionHost.PrepareContextSelection(point);

        if (_suppressAnnotationContextMenu)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Cancels opening the menu when the last right-click suppressed it or nothing is selected, and
    /// closes it if it is already open. The flag is reset every time, so each right-click decides
    /// afresh.
    /// </summary>
    private void OnAnnotationInputSurfaceContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (_suppressAnnotationContextMenu || this.GetViewModel()?.Annotation.HasSelectedAnnotation != true)
        {
            e.Handled = true;

            if (this.AnnotationInputSurfaceHost.ContextMenu is not null)
            {
                this.AnnotationInputSurfaceHost.ContextMenu.IsOpen = false;
            }
        }

        _suppressAnnotationContextMenu = false;
    }

    /// <summary>
    /// The thumb reports its change in viewport pixels, which AdjustCompareSwipeSplit divides by
    /// the scale.
    /// </summary>
    private void OnCompareSwipeDividerThumbDragDelta(object sender, DragDeltaEventArgs e)
    {
        this.AdjustCompareSwipeSplit(e.HorizontalChange);
        e.Handled = true;
    }

    /// <summary>
    /// Uses the override when one is set and it returns a point, and otherwise the event's own
    /// position relative to the given element.
    /// </summary>
    private System.Windows.Point ResolveMousePosition(MouseEventArgs mouseEventArgs, IInputElement relativeTo)
    {
        return this.ResolveMousePositionOverride?.Invoke(mouseEventArgs, relativeTo)
            ?? mouseEventArgs.GetPosition(relativeTo);
    }

    /// <summary>
    /// Replaces how pointer positions are read from mouse events. Every handler in this control
    /// goes through ResolveMousePosition.
    /// </summary>
    internal Func<MouseEventArgs, IInputElement, System.Windows.Point>? ResolveMousePositionOverride { get; set; }

    /// <summary>
    /// Replaces the live Keyboard.Modifiers for the wheel, structure-helper and preview checks.
    /// </summary>
    internal Func<ModifierKeys>? ResolveKeyboardModifiersOverride { get; set; }

    private ModifierKeys ResolveKeyboardModifiers()
    {
        return this.ResolveKeyboardModifiersOverride?.Invoke()
            ?? Keyboard.Modifiers;
    }

    /// <summary>
    /// Shows a preview only for exactly Control plus Shift. Any other modifier state clears the
    /// preview and returns false, so the move goes on to the other handlers.
    /// </summary>
    private bool TryUpdateStructureHelperPreview(System.Windows.Point currentPosition)
    {
        var structureInteractionHost = this.StructureInteractionHost;
        if (structureInteractionHost is null)
        {
            return false;
        }

        var modifiers = this.ResolveKeyboardModifiers();
        if (modifiers != (ModifierKeys.Control | ModifierKeys.Shift))
        {
            structureInteractionHost.ClearStructureHelperPreview();
            return false;
        }

        structureInteractionHost.UpdateStructureHelperPreview(currentPosition, modifiers);
        return true;
    }

    /// <summary>
    /// Key events carry no pointer position, so the current mouse position is read relative to the
    /// surface.
    /// </summary>
    private void UpdateStructureHelperPreviewFromKeyboard()
    {
        var structureInteractionHost = this.StructureInteractionHost;
        if (structureInteractionHost is null)
        {
            return;
        }

        var modifiers = this.ResolveKeyboardModifiers();
        if (modifiers != (ModifierKeys.Control | ModifierKeys.Shift))
        {
            structureInteractionHost.ClearStructureHelperPreview();
            return;
        }

        structureInteractionHost.UpdateStructureHelperPreview(
            System.Windows.Input.Mouse.GetPosition(this.AnnotationInputSurfaceHost),
            modifiers);
    }

    /// <summary>
    /// Uses ViewportWidth and ViewportHeight, the visible area inside the ScrollViewer, together
    /// with the content's rendered size. All four values must be positive, which is not the case
    /// before the first layout or while the viewer is collapsed.
    /// </summary>
    private bool TryGetCaptureViewportMetrics(out System.Windows.Size viewportSize, out System.Windows.Size contentSize)
    {
        viewportSize = new System.Windows.Size(
            this.CapturePreviewScrollViewerHost.ViewportWidth,
            this.CapturePreviewScrollViewerHost.ViewportHeight);
        contentSize = new System.Windows.Size(
            this.CapturePreviewContentHost.ActualWidth,
            this.CapturePreviewContentHost.ActualHeight);

        return viewportSize.Width > 0
            && viewportSize.Height > 0
            && contentSize.Width > 0
            && contentSize.Height > 0;
    }

    /// <summary>
    /// The pending value takes priority while an apply is queued, because the ScrollViewer has not
    /// moved yet.
    /// </summary>
    private double GetEffectiveCaptureViewportHorizontalOffset()
    {
        return _isCaptureViewportOffsetApplyPending
            ? _pendingCaptureViewportHorizontalOffset
            : this.CapturePreviewScrollViewerHost.HorizontalOffset;
    }

    private double GetEffectiveCaptureViewportVerticalOffset()
    {
        return _isCaptureViewportOffsetApplyPending
            ? _pendingCaptureViewportVerticalOffset
            : this.CapturePreviewScrollViewerHost.VerticalOffset;
    }

    /// <summary>
    /// The latest request always overwrites the pending values, and only the first one queues a
    /// callback. The callback clamps against ScrollableWidth and ScrollableHeight as they are when
    /// it runs, after layout has adjusted them to the new scale.
    /// </summary>
    private void ScheduleCaptureViewportOffsetApply(double horizontalOffset, double verticalOffset)
    {
        _pendingCaptureViewportHorizontalOffset = horizontalOffset;
        _pendingCaptureViewportVerticalOffset = verticalOffset;
        if (_isCaptureViewportOffsetApplyPending)
        {
            return;
        }

        _isCaptureViewportOffsetApplyPending = true;
        this.Dispatcher.InvokeAsync(
            () =>
            {
                _isCaptureViewportOffsetApplyPending = false;
                this.CapturePreviewScrollViewerHost.ScrollToHorizontalOffset(_captureViewportService.ClampOffset(
                    _pendingCaptureViewportHorizontalOffset,
                    this.CapturePreviewScrollViewerHost.ScrollableWidth));
                this.CapturePreviewScrollViewerHost.ScrollToVerticalOffset(_captureViewportService.ClampOffset(
                    _pendingCaptureViewportVerticalOffset,
                    this.CapturePreviewScrollViewerHost.ScrollableHeight));
            },
            System.Windows.Threading.DispatcherPriority.Render);
    }
}
