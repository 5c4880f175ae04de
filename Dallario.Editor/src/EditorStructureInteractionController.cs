/*
 * Uses the stored structure metadata of the current still capture (frames and outlines) to drive a
 * Ctrl+Shift pointer helper in the editor viewport. Hover calls fill a layer showing every target
 * and highlight the single candidate under the pointer. Invoke calls resolve that candidate and,
 * based on the selected tool, set a frame selection, seed a crop or repair region, or build a
 * styled annotation and commit it through the annotation controller. The preview candidate,
 * preview annotation and selected frame are shared state. ClearPreviewInternal keeps a selected
 * frame on screen rather than wiping it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Dallario.Models;
using Dallario.Services;
using Dallario.ViewModels;

namespace Dallario;

/// <summary>
/// Acts as the viewport's structure-interaction host; the viewport calls the explicit interface
/// members, and this class reads and writes the annotation view model directly.
/// </summary>
internal sealed class EditorStructureInteractionController : IEditorViewportStructureInteractionHost
{
    /// <summary>
    /// Style for the background layer that outlines every available target at once; it is used only
    /// for transient preview shapes and never for committed annotations.
    /// </summary>
    private static readonly AnnotationStyle HelperLayerStyle = new(
        "structure-helper-layer",
        "Structure Helper Targets",
        System.Windows.Media.Colors.DeepSkyBlue,
        1.2,
        null,
        0,
        [4, 8],
        0.65,
        "structure-helper",
        "Structure Helper",
        "Targets",
        "Transient all-target helper preview.",
        false,
        null,
        null);

    /// <summary>
    /// Style for the one highlighted candidate and for a selected frame, so both render differently
    /// from the all-target layer.
    /// </summary>
    private static readonly AnnotationStyle HelperPreviewStyle = new(
        "structure-helper-preview",
        "Structure Helper Preview",
        System.Windows.Media.Colors.DeepSkyBlue,
        2,
        null,
        0,
        [6, 4],
        0.95,
        "structure-helper",
        "Structure Helper",
        "Helper",
        "Transient frame and outline helper preview.",
        false,
        null,
        null);

    private const double DefaultTextLabelWidth = 180;
    private const double DefaultTextLabelHeight = 40;
    private const string DefaultTextLabelText = "Text";
    /// <summary>
    /// Besides spacing the magnify panel from its source, this value is the minimum height of a
    /// fallback text label and the minimum room assumed for a glyph stamp.
    /// </summary>
    private const double DefaultMagnifyGap = 24;
    private const double DefaultMagnifyScale = 2;
    private const double DefaultStepSize = 36;
    /// <summary>
    /// These three bounds limit the magnify display panel: the panel is at least the minimum on
    /// each side and normally no larger than the maxima.
    /// </summary>
    private const double MinimumMagnifyDisplaySize = 72;
    private const double MaximumMagnifyDisplayWidth = 220;
    private const double MaximumMagnifyDisplayHeight = 180;

    private readonly MainViewModel _viewModel;
    private readonly IEditorStructureInteractionControllerHost _host;
    private readonly EditorAnnotationController _annotationController;
    private readonly EditorSurfaceSelectionController _surfaceSelectionController;
    private readonly AnnotationSessionService _annotationSessionService;
    private readonly EditorCaptureStructureInteractionService _interactionService;
    /// <summary>
    /// Remembered so repeated hover updates over the same target can skip rebuilding the preview.
    /// </summary>
    private EditorStructureMetadataCandidate? _activePreviewCandidate;
    private AnnotationElement? _activePreviewAnnotation;
    /// <summary>
    /// A frame chosen with the Select tool; it outlives hover previews and is restored whenever the
    /// preview is cleared.
    /// </summary>
    private AnnotationElement? _selectedFrameAnnotation;

    public EditorStructureInteractionController(
        MainViewModel viewModel,
        IEditorStructureInteractionControllerHost host,
        EditorAnnotationController annotationController,
        EditorSurfaceSelectionController surfaceSelectionController,
        AnnotationSessionService annotationSessionService,
        EditorCaptureStructureInteractionService interactionService)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _annotationController = annotationController ?? throw new ArgumentNullException(nameof(annotationController));
        _surfaceSelectionController = surfaceSelectionController ?? throw new ArgumentNullException(nameof(surfaceSelectionController));
        _annotationSessionService = annotationSessionService ?? throw new ArgumentNullException(nameof(annotationSessionService));
        _interactionService = interactionService ?? throw new ArgumentNullException(nameof(interactionService));
    }

    /// <summary>
    /// The all-target layer is refreshed before the candidate lookup, so it stays visible even when
    /// the pointer is over no target.
    /// </summary>
    void IEditorViewportStructureInteractionHost.UpdateStructureHelperPreview(Point point, ModifierKeys modifiers)
    {
        if (!CanUseHelper(modifiers))
        {
            ClearPreviewInternal();
            return;
        }

        var tool = _viewModel.Annotation.SelectedTool;
        UpdateStructurePreviewLayer(tool);
        var candidate = _interactionService.ResolveCandidate(_host.CurrentStillCapture, tool, point);
        if (candidate is null)
        {
            ClearPreviewInternal();
            return;
        }

        // Skips reallocation while the pointer stays on the same candidate, but only if the view
        // model still shows our annotation; if other code replaced the selection preview, the
        // preview is rebuilt and reassigned.
        if (_activePreviewCandidate == candidate
            && _activePreviewAnnotation is not null
            && ReferenceEquals(_viewModel.Annotation.SelectionPreviewAnnotation, _activePreviewAnnotation))
        {
            return;
        }

        _activePreviewCandidate = candidate;
        _activePreviewAnnotation = CreatePreviewAnnotation(candidate);
        _viewModel.Annotation.SelectionPreviewAnnotation = _activePreviewAnnotation;
    }

    /// <summary>
    /// Returns false without touching any state when the gesture is not allowed or nothing lies
    /// under the pointer. Otherwise it shows the preview first, and each tool branch below then
    /// clears it.
    /// </summary>
    bool IEditorViewportStructureInteractionHost.TryInvokeStructureHelper(Point point, ModifierKeys modifiers)
    {
        if (!CanUseHelper(modifiers))
        {
            return false;
        }

        var tool = _viewModel.Annotation.SelectedTool;
        var candidate = _interactionService.ResolveCandidate(_host.CurrentStillCapture, tool, point);
        if (candidate is null)
        {
            return false;
        }

        UpdateStructurePreviewLayer(tool);
        _activePreviewCandidate = candidate;
        _activePreviewAnnotation = CreatePreviewAnnotation(candidate);
        _viewModel.Annotation.SelectionPreviewAnnotation = _activePreviewAnnotation;

        // An unsupported tool falls to the default arm, which returns false and leaves the preview
        // just set in place.
        return tool switch
        {
            AnnotationTool.Select => ApplyFrameSelection(candidate),
            AnnotationTool.Crop => ApplyCropSelection(candidate),
            AnnotationTool.Repair => ApplyRepairSelection(candidate),
            AnnotationTool.Pen => CommitAnnotation(CreatePenAnnotation(candidate)),
            AnnotationTool.Rectangle => CommitAnnotation(CreateRectangleAnnotation(candidate.Bounds)),
            AnnotationTool.Text => CommitAnnotation(CreateTextAnnotation(candidate.Bounds)),
            AnnotationTool.GlyphStamp => CommitAnnotation(CreateGlyphStampAnnotation(candidate.Bounds)),
            AnnotationTool.Magnify => CommitAnnotation(CreateMagnifyAnnotation(candidate.Bounds)),
            AnnotationTool.NumberedStep => CommitAnnotation(CreateNumberedStepAnnotation(candidate.Bounds)),
            AnnotationTool.Redaction => CommitAnnotation(CreateRedactionAnnotation(candidate.Bounds)),
            AnnotationTool.Spotlight => CommitAnnotation(CreateSpotlightAnnotation(candidate.Bounds)),
            _ => false
        };
    }

    void IEditorViewportStructureInteractionHost.ClearStructureHelperPreview()
    {
        ClearPreviewInternal();
    }

    /// <summary>
    /// Both references are captured before the fields are reset. The view model's selection preview
    /// is cleared only if it still holds one of them, so a preview owned by other code survives.
    /// The all-target layer is left untouched.
    /// </summary>
    void IEditorViewportStructureInteractionHost.ClearStructureHelperSelection()
    {
        var previewAnnotation = _activePreviewAnnotation;
        var selectedFrameAnnotation = _selectedFrameAnnotation;
        _activePreviewCandidate = null;
        _activePreviewAnnotation = null;
        _selectedFrameAnnotation = null;
        if ((selectedFrameAnnotation is not null && ReferenceEquals(_viewModel.Annotation.SelectionPreviewAnnotation, selectedFrameAnnotation))
            || (previewAnnotation is not null && ReferenceEquals(_viewModel.Annotation.SelectionPreviewAnnotation, previewAnnotation)))
        {
            _viewModel.Annotation.SelectionPreviewAnnotation = null;
        }
    }

    internal bool HasToolRelevantMetadata(AnnotationTool tool)
        => _interactionService.HasToolRelevantMetadata(_host.CurrentStillCapture, tool);

    /// <summary>
    /// Allowed only for exactly Ctrl+Shift (any extra modifier fails the equality) and with no
    /// motion session running. The selected tool must be supported, and no draft, selection drag or
    /// text preview may be in progress. Tools that create annotations also need a selected style,
    /// and the capture must hold metadata relevant to the tool.
    /// </summary>
    private bool CanUseHelper(ModifierKeys modifiers)
    {
        if (modifiers != (ModifierKeys.Control | ModifierKeys.Shift) || _host.ActiveMotionSession is not null)
        {
            return false;
        }

        var tool = _viewModel.Annotation.SelectedTool;
        if (!_interactionService.SupportsTool(tool))
        {
            return false;
        }

        if (_viewModel.Annotation.DraftAnnotation is not null
            || _viewModel.Annotation.IsSelectionDragActive
            || _viewModel.Annotation.AnnotationTextPreviewSource is not null)
        {
            return false;
        }

        if (ToolRequiresStyle(tool) && _viewModel.Annotation.SelectedStyle is null)
        {
            return false;
        }

        return _interactionService.HasToolRelevantMetadata(_host.CurrentStillCapture, tool);

        // Select, Crop and Repair are left out because they produce no styled annotation, so they
        // work without a selected style.
        static bool ToolRequiresStyle(AnnotationTool tool)
            => tool is AnnotationTool.Pen
                or AnnotationTool.Rectangle
                or AnnotationTool.NumberedStep
                or AnnotationTool.Redaction
                or AnnotationTool.Text
                or AnnotationTool.Spotlight
                or AnnotationTool.Magnify
                or AnnotationTool.GlyphStamp;
    }

    /// <summary>
    /// Pen previews trace the candidate's path points; every other tool previews the candidate's
    /// bounding rectangle.
    /// </summary>
    private AnnotationElement CreatePreviewAnnotation(EditorStructureMetadataCandidate candidate)
    {
        if (_viewModel.Annotation.SelectedTool == AnnotationTool.Pen)
        {
            return new StrokeAnnotation(HelperPreviewStyle, candidate.PathPoints);
        }

        return new RectangleAnnotation(
            HelperPreviewStyle,
            candidate.Bounds.Left,
            candidate.Bounds.Top,
            candidate.Bounds.Width,
            candidate.Bounds.Height);
    }

    /// <summary>
    /// Pen prefers outline targets; if the capture has none, it falls through to frame targets like
    /// the other tools. An empty array, rather than null, represents no targets.
    /// </summary>
    private void UpdateStructurePreviewLayer(AnnotationTool tool)
    {
        if (tool == AnnotationTool.Pen)
        {
            var outlineCandidates = _interactionService.ResolveAllOutlineCandidates(_host.CurrentStillCapture);
            if (outlineCandidates.Count > 0)
            {
                _viewModel.Annotation.StructureHelperPreviewAnnotations = outlineCandidates
                    .Select(candidate => (AnnotationElement)new StrokeAnnotation(HelperLayerStyle, candidate.PathPoints))
                    .ToArray();
                return;
            }
        }

        var candidates = _interactionService.ResolveAllFrameCandidates(_host.CurrentStillCapture);
        if (candidates.Count == 0)
        {
            _viewModel.Annotation.StructureHelperPreviewAnnotations = Array.Empty<AnnotationElement>();
            return;
        }

        _viewModel.Annotation.StructureHelperPreviewAnnotations = candidates
            .Select(candidate => (AnnotationElement)new RectangleAnnotation(
                HelperLayerStyle,
                candidate.Bounds.Left,
                candidate.Bounds.Top,
                candidate.Bounds.Width,
                candidate.Bounds.Height))
            .ToArray();
    }

    /// <summary>
    /// The preview is cleared before the new frame is stored. ClearPreviewInternal would otherwise
    /// push any earlier selected frame back into the view model, and the assignment below then
    /// overrides it.
    /// </summary>
    private bool ApplyFrameSelection(EditorStructureMetadataCandidate candidate)
    {
        ClearPreviewInternal();
        _selectedFrameAnnotation = new RectangleAnnotation(
            HelperPreviewStyle,
            candidate.Bounds.Left,
            candidate.Bounds.Top,
            candidate.Bounds.Width,
            candidate.Bounds.Height);
        _viewModel.Annotation.SelectionPreviewAnnotation = _selectedFrameAnnotation;
        _host.ApplyWorkflowStatus(new WorkflowStatus("Frame", "Selected the stored frame under the pointer."));
        return true;
    }

    /// <summary>
    /// The preview is cleared even when the selection controller rejects the region; the result is
    /// passed through to the viewport.
    /// </summary>
    private bool ApplyCropSelection(EditorStructureMetadataCandidate candidate)
    {
        ClearPreviewInternal();
        if (!_surfaceSelectionController.ApplySuggestedSelection(candidate.Bounds, "Applied the highlighted frame as the crop region."))
        {
            return false;
        }

        return true;
    }

    private bool ApplyRepairSelection(EditorStructureMetadataCandidate candidate)
    {
        ClearPreviewInternal();
        if (!_surfaceSelectionController.ApplySuggestedSelection(candidate.Bounds, "Seeded the repair region from the highlighted frame."))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The selected frame is dropped first so that ClearPreviewInternal clears the selection
    /// preview instead of restoring the frame. A failed commit reports a Ready status and returns
    /// false.
    /// </summary>
    private bool CommitAnnotation(AnnotationElement annotation)
    {
        _selectedFrameAnnotation = null;
        ClearPreviewInternal();
        if (_annotationController.TryCommitStructureHelperAnnotation(annotation))
        {
            return true;
        }

        _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "The highlighted metadata target could not be promoted into a usable tool action."));
        return false;
    }

    /// <summary>
    /// The style null-forgiveness in these factories relies on CanUseHelper having required a style
    /// for every tool that reaches them.
    /// </summary>
    private StrokeAnnotation CreatePenAnnotation(EditorStructureMetadataCandidate candidate)
        => new(_viewModel.Annotation.SelectedStyle!, candidate.PathPoints);

    private RectangleAnnotation CreateRectangleAnnotation(Rect bounds)
        => new(_viewModel.Annotation.SelectedStyle!, bounds.Left, bounds.Top, bounds.Width, bounds.Height);

    /// <summary>
    /// Targets narrower than 24 or shorter than 14 get a default label of up to 180x40, shrunk to
    /// the room left on the surface but kept at least 48 wide and 24 high. Example: Left 900 on a
    /// 1000-wide surface gives a width of min(180, max(48, 100)) = 100, and Top 590 on a 600-high
    /// surface gives a height of min(40, max(24, 10)) = 24.
    /// </summary>
    private TextAnnotation CreateTextAnnotation(Rect bounds)
    {
        var style = _viewModel.Annotation.SelectedStyle!;
        if (bounds.Width < DefaultMagnifyGap || bounds.Height < 14)
        {
            var width = Math.Min(DefaultTextLabelWidth, Math.Max(48, _viewModel.Workspace.CaptureSurfaceWidth - bounds.Left));
            var height = Math.Min(
                DefaultTextLabelHeight,
                Math.Max(DefaultMagnifyGap, _viewModel.Workspace.CaptureSurfaceHeight - bounds.Top));
            return new TextAnnotation(style, bounds.Left, bounds.Top, width, height, DefaultTextLabelText);
        }

        return new TextAnnotation(style, bounds.Left, bounds.Top, bounds.Width, bounds.Height, DefaultTextLabelText);
    }

    /// <summary>
    /// Targets under 18 on either side get a square stamp of min(48, remaining width, remaining
    /// height), with each remaining side floored at 24. Example: Left 980 on a 1000-wide surface
    /// leaves 20 of width, floored to 24, so a 24x24 stamp results.
    /// </summary>
    private GlyphStampAnnotation CreateGlyphStampAnnotation(Rect bounds)
    {
        var style = _viewModel.Annotation.SelectedStyle!;
        var definition = GlyphStampCatalog.ResolveDefinition(_viewModel.Annotation.SelectedAnnotationVariant?.Key);
        if (bounds.Width < 18d || bounds.Height < 18d)
        {
            var fallbackSize = Math.Min(48d, Math.Min(
                Math.Max(DefaultMagnifyGap, _viewModel.Workspace.CaptureSurfaceWidth - bounds.Left),
                Math.Max(DefaultMagnifyGap, _viewModel.Workspace.CaptureSurfaceHeight - bounds.Top)));
            return new GlyphStampAnnotation(style, bounds.Left, bounds.Top, fallbackSize, fallbackSize, definition.Key, definition.Glyph);
        }

        return new GlyphStampAnnotation(style, bounds.Left, bounds.Top, bounds.Width, bounds.Height, definition.Key, definition.Glyph);
    }

    /// <summary>
    /// Returns null for an empty source or when no placement for the display panel fits on the
    /// surface.
    /// </summary>
    private MagnifyAnnotation? CreateMagnifyAnnotation(Rect sourceRect)
    {
        var style = _viewModel.Annotation.SelectedStyle!;
        if (sourceRect.Width <= 0 || sourceRect.Height <= 0)
        {
            return null;
        }

        var displayRect = CreateMagnifyDisplayRect(sourceRect);
        if (displayRect.Width <= 0 || displayRect.Height <= 0)
        {
            return null;
        }

        return new MagnifyAnnotation(
            style,
            sourceRect.Left,
            sourceRect.Top,
            sourceRect.Width,
            sourceRect.Height,
            displayRect.Left,
            displayRect.Top,
            displayRect.Width,
            displayRect.Height);
    }

    /// <summary>
    /// The scale is at most 2, shrinks to keep the panel within the maxima, and is then floored at
    /// 1 so a large source is never shown smaller than itself. Example: source 50x40 at (100,100)
    /// on a 1000x600 surface gives maxima 220x180 and a scale of min(2, 4.4, 4.5) = 2. That makes a
    /// 100x80 panel, placed at x = 150 + 24 = 174 and y = 100.
    /// </summary>
    private Rect CreateMagnifyDisplayRect(Rect sourceRect)
    {
        var surfaceWidth = _viewModel.Workspace.CaptureSurfaceWidth;
        var surfaceHeight = _viewModel.Workspace.CaptureSurfaceHeight;
        var maxPanelWidth = Math.Min(MaximumMagnifyDisplayWidth, Math.Max(MinimumMagnifyDisplaySize, surfaceWidth - DefaultMagnifyGap));
        var maxPanelHeight = Math.Min(MaximumMagnifyDisplayHeight, Math.Max(MinimumMagnifyDisplaySize, surfaceHeight - DefaultMagnifyGap));
        var scale = Math.Min(DefaultMagnifyScale, Math.Min(
            maxPanelWidth / Math.Max(1, sourceRect.Width),
            maxPanelHeight / Math.Max(1, sourceRect.Height)));
        scale = Math.Max(1, scale);

        var width = Math.Max(MinimumMagnifyDisplaySize, sourceRect.Width * scale);
        var height = Math.Max(MinimumMagnifyDisplaySize, sourceRect.Height * scale);
        // Because the scale floor of 1 can push the panel past the surface, both sides are scaled
        // down proportionally to fit, width first, then height.
        if (width > surfaceWidth)
        {
            var widthScale = surfaceWidth / width;
            width = surfaceWidth;
            height *= widthScale;
        }

        if (height > surfaceHeight)
        {
            var heightScale = surfaceHeight / height;
            height = surfaceHeight;
            width *= heightScale;
        }

        // Placements are tried in order: right, left, below, then above the source. The cross-axis
        // coordinate is clamped so the panel stays on the surface.
        var rightX = sourceRect.Right + DefaultMagnifyGap;
        if (rightX + width <= surfaceWidth)
        {
            return new Rect(rightX, Math.Clamp(sourceRect.Top, 0, Math.Max(0, surfaceHeight - height)), width, height);
        }

        var leftX = sourceRect.Left - DefaultMagnifyGap - width;
        if (leftX >= 0)
        {
            return new Rect(leftX, Math.Clamp(sourceRect.Top, 0, Math.Max(0, surfaceHeight - height)), width, height);
        }

        var bottomY = sourceRect.Bottom + DefaultMagnifyGap;
        if (bottomY + height <= surfaceHeight)
        {
            return new Rect(Math.Clamp(sourceRect.Left, 0, Math.Max(0, surfaceWidth - width)), bottomY, width, height);
        }

        var topY = sourceRect.Top - DefaultMagnifyGap - height;
        if (topY >= 0)
        {
            return new Rect(Math.Clamp(sourceRect.Left, 0, Math.Max(0, surfaceWidth - width)), topY, width, height);
        }

        // Rect.Empty has negative-infinity width, so the caller's size check turns this into a
        // null magnify annotation.
        return Rect.Empty;
    }

    private NumberedStepAnnotation CreateNumberedStepAnnotation(Rect bounds)
    {
        // The size is the shorter side of the target, or 36 when that side is not positive, with a
        // minimum of 16. It is then capped at the larger of 36 and the shorter surface dimension.
        var size = Math.Max(16, Math.Min(bounds.Width, bounds.Height) > 0 ? Math.Min(bounds.Width, bounds.Height) : DefaultStepSize);
        size = Math.Min(size, Math.Max(DefaultStepSize, Math.Min(_viewModel.Workspace.CaptureSurfaceWidth, _viewModel.Workspace.CaptureSurfaceHeight)));
        // Centres the marker inside the target. When the marker is larger than the target, the
        // offset clamps to zero and the marker anchors at the target's top-left corner. Example:
        // bounds 100x30 give size 30, x offset 35 and y offset 0.
        var x = bounds.Left + Math.Max(0, (bounds.Width - size) / 2d);
        var y = bounds.Top + Math.Max(0, (bounds.Height - size) / 2d);
        // Continues from the highest existing step number, starting at 1 when there are none; gaps
        // are not reused, so steps 1 and 3 lead to 4.
        var nextNumber = _annotationSessionService.Annotations
            .OfType<NumberedStepAnnotation>()
            .Select(annotation => annotation.Number)
            .DefaultIfEmpty(0)
            .Max() + 1;
        return new NumberedStepAnnotation(_viewModel.Annotation.SelectedStyle!, x, y, size, nextNumber);
    }

    private RedactionAnnotation CreateRedactionAnnotation(Rect bounds)
        => new(_viewModel.Annotation.SelectedStyle!, bounds.Left, bounds.Top, bounds.Width, bounds.Height, 10);

    private SpotlightAnnotation CreateSpotlightAnnotation(Rect bounds)
        => new(_viewModel.Annotation.SelectedStyle!, bounds.Left, bounds.Top, bounds.Width, bounds.Height);

    /// <summary>
    /// Resets the hover state and empties the all-target layer. A selected frame is put back as the
    /// selection preview. Otherwise the preview is cleared only when no text preview or selection
    /// drag is using it.
    /// </summary>
    private void ClearPreviewInternal()
    {
        _activePreviewCandidate = null;
        _activePreviewAnnotation = null;
        _viewModel.Annotation.StructureHelperPreviewAnnotations = Array.Empty<AnnotationElement>();
        if (_selectedFrameAnnotation is not null)
        {
            _viewModel.Annotation.SelectionPreviewAnnotation = _selectedFrameAnnotation;
            return;
        }

        if (_viewModel.Annotation.AnnotationTextPreviewSource is null && !_viewModel.Annotation.IsSelectionDragActive)
        {
            _viewModel.Annotation.SelectionPreviewAnnotation = null;
        }
    }
}
