/*
 * Builds the editor's top-level binding surface by composing child view models for annotation,
 * workspace, motion, OCR, precision, crop, area selection and repair. It turns their state into
 * availability flags, tooltip strings and overlay sizes that keep a constant on-screen size.
 * Nearly all of these are computed on read from three gates: Workspace.HasCapture,
 * Workspace.IsCapturePreviewCheckpointActive and Motion.HasActiveSession. The constructor
 * subscribes to the children's PropertyChanged events. Each handler maps a child property name to
 * the names of the derived properties that read it and re-raises them, so bindings refresh even
 * though nothing derived is stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Windows.Media;
using Dallario.Models;

namespace Dallario.ViewModels;

public sealed class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Fallback tooltip texts shared by many markup tool tooltips: one for when no capture is
    /// loaded, one for when the capture is paused at the preview checkpoint.
    /// </summary>
    private const string MarkupToolsUnavailableToolTip = "Open or capture an image before using markup tools.";
    private const string MarkupToolsPreviewCheckpointToolTip = "This capture is paused in preview mode. Choose Edit Capture before using markup tools.";
    /// <summary>
    /// Checkpoint text used by the non-markup tooltips: precision, OCR, crop, area selection,
    /// repair and also flood fill.
    /// </summary>
    private const string ReviewToolsPreviewCheckpointToolTip = "This capture is paused in preview mode. Choose Edit Capture before using compare, crop, OCR, and precision tools.";
    /// <summary>
    /// Holds whatever was last assigned through SelectedDelayOption; nothing in this class assigns
    /// it, so it keeps its default until a caller sets it.
    /// </summary>
    private CaptureDelayOption _selectedDelayOption;
    private bool _canExportMotion;
    /// <summary>
    /// A single collection instance kept for the object's lifetime. UpdateSelectionFrameDashArray
    /// refills it in place instead of replacing it, so the getter keeps returning the same object.
    /// A change notification for SelectionFrameDashArray is still raised after each refill.
    /// </summary>
    private readonly DoubleCollection _selectionFrameDashArray = new();
    /// <summary>
    /// Starts as an empty array rather than null, so bindings reading DelayOptions before any
    /// assignment see an empty list.
    /// </summary>
    private IReadOnlyList<CaptureDelayOption> _delayOptions = Array.Empty<CaptureDelayOption>();

    /// <summary>
    /// The child view models are created once and exposed read-only. The constructor subscribes to
    /// them without unsubscribing, so swapping a child would leave its derived properties stale.
    /// ShellPresentation and SessionContext get no handler here.
    /// </summary>
    public EditorAnnotationViewModel Annotation { get; } = new();

    public EditorCaptureWorkspaceViewModel Workspace { get; } = new();

    public EditorShellPresentationViewModel ShellPresentation { get; } = new();

    public EditorMotionReviewViewModel Motion { get; } = new();

    public EditorOcrReviewViewModel Ocr { get; } = new();

    public EditorSessionContextViewModel SessionContext { get; } = new();

    public EditorPrecisionInspectorViewModel Precision { get; } = new();

    public EditorCropViewModel Crop { get; } = new();

    public EditorImageAreaSelectionViewModel ImageAreaSelection { get; } = new();

    public EditorStillRepairViewModel Repair { get; } = new();

    public MainViewModel()
    {
        // Builds the dash array from the workspace's starting scale before any handler is
        // attached; later scale changes reach it through Workspace_PropertyChanged.
        UpdateSelectionFrameDashArray();
        // Each handler below only re-raises this object's derived property names; none of them
        // stores child state.
        Annotation.PropertyChanged += Annotation_PropertyChanged;
        Workspace.PropertyChanged += Workspace_PropertyChanged;
        Motion.PropertyChanged += Motion_PropertyChanged;
        Ocr.PropertyChanged += Ocr_PropertyChanged;
        Precision.PropertyChanged += Precision_PropertyChanged;
        Crop.PropertyChanged += Crop_PropertyChanged;
        ImageAreaSelection.PropertyChanged += ImageAreaSelection_PropertyChanged;
        Repair.PropertyChanged += Repair_PropertyChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A plain stored flag set from outside, not derived from any child view model, so no handler
    /// raises it; only its own setter notifies.
    /// </summary>
    public bool CanExportMotion
    {
        get => _canExportMotion;
        set
        {
            // Equality guard: assigning the same value raises no PropertyChanged.
            if (_canExportMotion == value)
            {
                return;
            }

            _canExportMotion = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Forwarded from Annotation. Annotation_PropertyChanged re-raises it when either
    /// HasSelectedAnnotation or CanDeleteSelectedAnnotation changes on the child.
    /// </summary>
    public bool CanDeleteSelectedAnnotation => Annotation.CanDeleteSelectedAnnotation;

    public bool CanDuplicateSelectedAnnotation => Annotation.CanDuplicateSelectedAnnotation;

    /// <summary>
    /// Markup tools need a capture that is not paused at the preview checkpoint. Unlike most other
    /// tools, this gate ignores Motion.HasActiveSession, so markup stays usable on motion frames.
    /// </summary>
    public bool CanUseAnnotationTools => Workspace.HasCapture && !Workspace.IsCapturePreviewCheckpointActive;

    /// <summary>
    /// Only needs a capture; the preview checkpoint and motion review do not block viewport
    /// adjustments.
    /// </summary>
    public bool CanAdjustCaptureViewport => Workspace.HasCapture;

    /// <summary>
    /// Adds an in-progress check to the usual three-part gate, so OCR cannot be started a second
    /// time while a run is active.
    /// </summary>
    public bool CanRunOcr => Workspace.HasCapture && !Workspace.IsCapturePreviewCheckpointActive && !Ocr.IsInProgress && !Motion.HasActiveSession;

    /// <summary>
    /// Gates on HasComparisonCapture instead of HasCapture. The HasCapture handler therefore does
    /// not raise it, but the checkpoint and motion handlers do.
    /// </summary>
    public bool CanUseCompareMode => Workspace.HasComparisonCapture && !Workspace.IsCapturePreviewCheckpointActive && !Motion.HasActiveSession;

    /// <summary>
    /// Still projects and pinning ignore the preview checkpoint; only a capture and the absence of
    /// a motion session are required.
    /// </summary>
    public bool CanUseStillProjects => Workspace.HasCapture && !Motion.HasActiveSession;

    public bool CanPinCurrentStillReference => Workspace.HasCapture && !Motion.HasActiveSession;

    /// <summary>
    /// Precision, flood fill, crop, area selection and repair all share the same gate: a capture,
    /// no preview checkpoint and no motion session.
    /// </summary>
    public bool CanUsePrecisionInspector => Workspace.HasCapture && !Workspace.IsCapturePreviewCheckpointActive && !Motion.HasActiveSession;

    public bool CanUseFloodFillAnnotationTool => Workspace.HasCapture && !Workspace.IsCapturePreviewCheckpointActive && !Motion.HasActiveSession;

    public bool CanUseCropTool => Workspace.HasCapture && !Workspace.IsCapturePreviewCheckpointActive && !Motion.HasActiveSession;

    public bool CanUseImageAreaSelectionTool => Workspace.HasCapture && !Workspace.IsCapturePreviewCheckpointActive && !Motion.HasActiveSession;

    public bool CanUseRepairTool => Workspace.HasCapture && !Workspace.IsCapturePreviewCheckpointActive && !Motion.HasActiveSession;

    public string AnnotationStyleButtonLabel => Annotation.AnnotationStyleButtonLabel;

    public string AnnotationStyleDescription => Annotation.AnnotationStyleDescription;

    /// <summary>
    /// Tooltips are recomputed on every read; the handlers below raise their names whenever a
    /// property they read changes.
    /// </summary>
    public string DownloadActionToolTip => Workspace.HasCapture
        ? "Download the current capture as a PNG file."
        : "Open or capture an image before downloading a PNG.";

    public string SaveActionToolTip => Workspace.HasCapture
        ? "Export the current capture as a PNG file."
        : "Open or capture an image before exporting a PNG.";

    /// <summary>
    /// Nested conditionals chosen by capture, then motion. For example, with a capture and an
    /// active motion session this yields the MP4 text; without a capture the motion state is not
    /// consulted.
    /// </summary>
    public string SaveSessionToolTip => Workspace.HasCapture
        ? Motion.HasActiveSession
            ? "Save the current motion capture as MP4 (Ctrl+S)."
            : "Save the current capture as PNG (Ctrl+S)."
        : "Open or capture an image before saving the current capture (Ctrl+S).";

    public string OpenProjectToolTip => "Open a saved Dallario still-session project.";

    /// <summary>
    /// Project tooltips explain why project saving is refused during motion review, matching the
    /// CanUseStillProjects gate above.
    /// </summary>
    public string SaveProjectToolTip => Workspace.HasCapture
        ? Motion.HasActiveSession
            ? "Projects are available for still sessions only. Leave motion review before saving a project."
            : "Save the current still session as a Dallario project."
        : "Open or capture a still image before saving a project.";

    public string SaveProjectAsToolTip => Workspace.HasCapture
        ? Motion.HasActiveSession
            ? "Projects are available for still sessions only. Leave motion review before saving a project copy."
            : "Save the current still session to a new Dallario project file."
        : "Open or capture a still image before saving a project copy.";

    public string PinCurrentStillReferenceToolTip => Workspace.HasCapture
        ? Motion.HasActiveSession
            ? "Pin to screen is available for still captures only. Leave motion review before pinning a reference."
            : "Pin the current still capture as an always-on-top reference."
        : "Open or capture a still image before pinning it to the screen.";

    /// <summary>
    /// Branches are checked in this order: capture, checkpoint, motion, enabled. With a capture at
    /// the checkpoint during motion review, the shared checkpoint text wins over the motion text.
    /// </summary>
    public string PrecisionInspectorToolTip => Workspace.HasCapture
        ? Workspace.IsCapturePreviewCheckpointActive
            ? ReviewToolsPreviewCheckpointToolTip
            : Motion.HasActiveSession
                ? "Precision inspector is available for still captures only. Leave motion review before inspecting pixels."
                : Precision.IsEnabled
                    ? "Click to copy a pixel color and drag to measure in pixels."
                    : "Inspect live pixel color, copy a color, and measure in pixels."
        : "Open or capture a still image before inspecting pixels.";

    /// <summary>
    /// Undo and redo tooltips depend only on the annotation history flags, which
    /// Annotation_PropertyChanged re-raises one for one.
    /// </summary>
    public string UndoActionToolTip => Annotation.CanUndoAnnotations
        ? "Undo the last annotation change (Ctrl+Z)."
        : "Add markup before undo is available (Ctrl+Z).";

    public string RedoActionToolTip => Annotation.CanRedoAnnotations
        ? "Redo the last undone annotation change (Ctrl+Y)."
        : "Undo an annotation change before redo is available (Ctrl+Y).";

    /// <summary>
    /// The text is chosen by selection, then multiple selection, then motion. With two selected
    /// objects in motion review it says "markup objects" and "current motion frame"; with one
    /// object on a still it uses the singular annotation wording.
    /// </summary>
    public string DeleteSelectedAnnotationToolTip => Annotation.HasSelectedAnnotation
        ? Annotation.HasMultipleSelectedAnnotations
            ? Motion.HasActiveSession
                ? "Delete the selected markup objects from the current motion frame (Delete)."
                : "Delete the selected annotation objects from the current capture (Delete)."
            : Motion.HasActiveSession
                ? "Delete the selected markup object from the current motion frame (Delete)."
                : "Delete the selected annotation object from the current capture (Delete)."
        : "Select an annotation object before deleting it.";

    public string DuplicateSelectedAnnotationToolTip => Annotation.HasSelectedAnnotation
        ? Annotation.HasMultipleSelectedAnnotations
            ? Motion.HasActiveSession
                ? "Duplicate the selected markup objects on the current motion frame (Ctrl+D)."
                : "Duplicate the selected annotation objects on the current capture (Ctrl+D)."
            : Motion.HasActiveSession
                ? "Duplicate the selected markup object on the current motion frame (Ctrl+D)."
                : "Duplicate the selected annotation object on the current capture (Ctrl+D)."
        : "Select an annotation object before duplicating it.";

    /// <summary>
    /// Reads only Annotation.HasAnnotations and Motion.HasActiveSession, so the handlers for both
    /// children raise it.
    /// </summary>
    public string SelectAllAnnotationsToolTip => Annotation.HasAnnotations
        ? Motion.HasActiveSession
            ? "Select all markup objects on the current motion frame (Ctrl+Shift+A)."
            : "Select all annotation objects on the current capture (Ctrl+Shift+A)."
        : Motion.HasActiveSession
            ? "Add markup to the current motion frame before selecting it all."
            : "Add markup before selecting all annotation objects.";

    public string ClearAnnotationsToolTip => Annotation.HasAnnotations
        ? Motion.HasActiveSession
            ? "Reset markup on the current motion frame. Undo can restore the reset frame markup."
            : "Reset all annotations for the current capture. Undo can restore the reset annotation layer."
        : Motion.HasActiveSession
            ? "Add markup to the current motion frame before resetting it."
            : "Add markup before resetting the current annotation layer.";

    /// <summary>
    /// Order matters: the checkpoint text comes before the running check, and a running OCR job is
    /// reported before the motion restriction. A visible review pane gives the hide text before
    /// HasResult gives the show text, so a visible pane with a result offers hiding.
    /// </summary>
    public string OcrButtonToolTip => Workspace.HasCapture
        ? Workspace.IsCapturePreviewCheckpointActive
            ? ReviewToolsPreviewCheckpointToolTip
            : Ocr.IsInProgress
                ? "OCR is already running for the current capture."
                : Motion.HasActiveSession
                    ? "OCR is available for still captures only. Export or leave motion review before extracting text."
                    : Ocr.IsReviewVisible
                        ? "Hide the extracted text pane for the current capture."
                        : Ocr.HasResult
                            ? "Show the extracted text pane for the current capture."
                            : "Extract text from the current capture."
        : "Open or capture an image before running OCR.";

    /// <summary>
    /// Each markup tool tooltip follows the same pattern. It shows the tool text when
    /// CanUseAnnotationTools is true, otherwise the checkpoint text, otherwise the no-capture text.
    /// These tooltips never mention motion, because the markup gate allows it.
    /// </summary>
    public string SelectAnnotationToolToolTip => CanUseAnnotationTools
        ? "Select, move, and resize existing markup."
        : Workspace.IsCapturePreviewCheckpointActive ? MarkupToolsPreviewCheckpointToolTip : MarkupToolsUnavailableToolTip;

    public string PenAnnotationToolToolTip => CanUseAnnotationTools
        ? "Draw freehand markup on the current capture."
        : Workspace.IsCapturePreviewCheckpointActive ? MarkupToolsPreviewCheckpointToolTip : MarkupToolsUnavailableToolTip;

    public string RectangleAnnotationToolToolTip => CanUseAnnotationTools
        ? "Draw a rectangle annotation on the current capture."
        : Workspace.IsCapturePreviewCheckpointActive ? MarkupToolsPreviewCheckpointToolTip : MarkupToolsUnavailableToolTip;

    public string ArrowAnnotationToolToolTip => CanUseAnnotationTools
        ? "Add an arrow annotation to the current capture."
        : Workspace.IsCapturePreviewCheckpointActive ? MarkupToolsPreviewCheckpointToolTip : MarkupToolsUnavailableToolTip;

    public string TextAnnotationToolToolTip => CanUseAnnotationTools
        ? "Add a plain text label to the current capture."
        : Workspace.IsCapturePreviewCheckpointActive ? MarkupToolsPreviewCheckpointToolTip : MarkupToolsUnavailableToolTip;

    public string GlyphStampAnnotationToolToolTip => CanUseAnnotationTools
        ? "Add one emoji/glyph stamp to the current capture."
        : Workspace.IsCapturePreviewCheckpointActive ? MarkupToolsPreviewCheckpointToolTip : MarkupToolsUnavailableToolTip;

    /// <summary>
    /// Magnify is gated like the still-only review tools, so it is blocked during motion review
    /// even though the other markup tools are not.
    /// </summary>
    public bool CanUseMagnifyAnnotationTool => Workspace.HasCapture && !Workspace.IsCapturePreviewCheckpointActive && !Motion.HasActiveSession;

    public string CropToolToolTip => Workspace.HasCapture
        ? Workspace.IsCapturePreviewCheckpointActive
            ? ReviewToolsPreviewCheckpointToolTip
            : Motion.HasActiveSession
                ? "Crop is available for still captures only. Leave motion review before trimming a still."
                : Crop.IsActive
                    ? "Adjust the crop area, then apply or cancel the derived still."
                    : "Trim the current still capture without forcing a full recapture."
        : "Open or capture a still image before cropping it.";

    public string ImageAreaSelectionToolToolTip => Workspace.HasCapture
        ? Workspace.IsCapturePreviewCheckpointActive
            ? ReviewToolsPreviewCheckpointToolTip
            : Motion.HasActiveSession
                ? "Copy selection is available for still captures only. Leave motion review before selecting an area to copy."
                : ImageAreaSelection.IsActive
                    ? "Adjust the selected area, then copy it or cancel without changing the current still."
                    : "Select a rectangular area for Copy Selection without cropping the still."
        : "Open or capture a still image before selecting an area to copy.";

    public string RepairToolToolTip => Workspace.HasCapture
        ? Workspace.IsCapturePreviewCheckpointActive
            ? ReviewToolsPreviewCheckpointToolTip
            : Motion.HasActiveSession
                ? "Repair is available for still captures only. Leave motion review before removing a region."
                : Repair.IsActive
                    ? "Adjust the repair target, optionally constrain the source region, and review the live preview before applying the derived still."
                    : "Select a rectangular area or paint a brush target to live-preview one still repair."
        : "Open or capture a still image before repairing a region.";

    public string CalloutAnnotationToolToolTip => CanUseAnnotationTools
        ? "Add a callout annotation to the current capture."
        : Workspace.IsCapturePreviewCheckpointActive ? MarkupToolsPreviewCheckpointToolTip : MarkupToolsUnavailableToolTip;

    /// <summary>
    /// Uses the markup checkpoint text but, unlike the other markup tooltips, also explains the
    /// motion restriction; with no capture it falls back to the shared unavailable text.
    /// </summary>
    public string MagnifyAnnotationToolToolTip => Workspace.HasCapture
        ? Workspace.IsCapturePreviewCheckpointActive
            ? MarkupToolsPreviewCheckpointToolTip
            : Motion.HasActiveSession
                ? "Magnify is available for still captures only. Leave motion review before placing a magnified inset."
                : "Highlight a small detail through a magnified inset on the current capture."
        : MarkupToolsUnavailableToolTip;

    public string NumberedStepAnnotationToolToolTip => CanUseAnnotationTools
        ? "Add a numbered step marker to the current capture."
        : Workspace.IsCapturePreviewCheckpointActive ? MarkupToolsPreviewCheckpointToolTip : MarkupToolsUnavailableToolTip;

    public string RedactionAnnotationToolToolTip => CanUseAnnotationTools
        ? "Redact a sensitive region on the current capture."
        : Workspace.IsCapturePreviewCheckpointActive ? MarkupToolsPreviewCheckpointToolTip : MarkupToolsUnavailableToolTip;

    public string SpotlightAnnotationToolToolTip => CanUseAnnotationTools
        ? "Dim the surrounding area and keep one focus region clear on the current capture."
        : Workspace.IsCapturePreviewCheckpointActive ? MarkupToolsPreviewCheckpointToolTip : MarkupToolsUnavailableToolTip;

    /// <summary>
    /// Flood fill uses the review-tool checkpoint text and the motion restriction, matching
    /// CanUseFloodFillAnnotationTool rather than CanUseAnnotationTools.
    /// </summary>
    public string FloodFillAnnotationToolToolTip => Workspace.HasCapture
        ? Workspace.IsCapturePreviewCheckpointActive
            ? ReviewToolsPreviewCheckpointToolTip
            : Motion.HasActiveSession
                ? "Fill is available for still captures only. Leave motion review before filling a region."
                : "Fill a contiguous color region on the current capture."
        : MarkupToolsUnavailableToolTip;

    public string EraserAnnotationToolToolTip => CanUseAnnotationTools
        ? "Erase existing annotation objects from the current capture."
        : Workspace.IsCapturePreviewCheckpointActive ? MarkupToolsPreviewCheckpointToolTip : MarkupToolsUnavailableToolTip;

    /// <summary>
    /// Embeds the current style label. For that reason a change to AnnotationStyleButtonLabel or
    /// SelectedStyle on the child re-raises this tooltip.
    /// </summary>
    public string AnnotationStyleToolToolTip => CanUseAnnotationTools
        ? "Open Annotation Properties. Current style: " + AnnotationStyleButtonLabel + "."
        : Workspace.IsCapturePreviewCheckpointActive
            ? MarkupToolsPreviewCheckpointToolTip
            : "Open or capture an image before opening Annotation Properties.";

    /// <summary>
    /// Markup input is live only when a drawing tool is selected: None and the three
    /// surface-selection tools are excluded. An enabled precision inspector suppresses it only
    /// while the inspector is actually usable. During motion review CanUsePrecisionInspector is
    /// false, so Precision.IsEnabled being true no longer blocks markup there.
    /// </summary>
    public bool IsAnnotationInteractionEnabled =>
        CanUseAnnotationTools &&
        Annotation.SelectedTool != AnnotationTool.None &&
        Annotation.SelectedTool != AnnotationTool.Crop &&
        Annotation.SelectedTool != AnnotationTool.ImageAreaSelection &&
        Annotation.SelectedTool != AnnotationTool.Repair &&
        (!CanUsePrecisionInspector || !Precision.IsEnabled);

    /// <summary>
    /// Crop input needs the crop gate, the crop tool selected, and no usable enabled precision
    /// inspector; the two surface-selection flags below follow the same shape.
    /// </summary>
    public bool IsCropInteractionEnabled =>
        CanUseCropTool &&
        Annotation.SelectedTool == AnnotationTool.Crop &&
        (!CanUsePrecisionInspector || !Precision.IsEnabled);

    public bool IsImageAreaSelectionInteractionEnabled =>
        CanUseImageAreaSelectionTool &&
        Annotation.SelectedTool == AnnotationTool.ImageAreaSelection &&
        (!CanUsePrecisionInspector || !Precision.IsEnabled);

    public bool IsRepairInteractionEnabled =>
        CanUseRepairTool &&
        Annotation.SelectedTool == AnnotationTool.Repair &&
        (!CanUsePrecisionInspector || !Precision.IsEnabled);

    /// <summary>
    /// True when any of the three rectangle-style tools (crop, area selection, repair) is currently
    /// taking input.
    /// </summary>
    public bool IsSurfaceSelectionInteractionEnabled =>
        IsCropInteractionEnabled ||
        IsImageAreaSelectionInteractionEnabled ||
        IsRepairInteractionEnabled;

    /// <summary>
    /// The capture surface accepts input when markup, a surface-selection tool, or a usable enabled
    /// precision inspector is active. If all are false, input on the surface is off.
    /// </summary>
    public bool IsCaptureInputSurfaceEnabled =>
        IsAnnotationInteractionEnabled ||
        IsSurfaceSelectionInteractionEnabled ||
        (CanUsePrecisionInspector && Precision.IsEnabled);

    /// <summary>
    /// Compares by reference. Assigning a new list with identical contents still notifies, while
    /// mutating the current list in place does not.
    /// </summary>
    public IReadOnlyList<CaptureDelayOption> DelayOptions
    {
        get => _delayOptions;
        set
        {
            if (ReferenceEquals(_delayOptions, value))
            {
                return;
            }

            _delayOptions = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Also compares by reference, so only a different instance raises a change.
    /// </summary>
    public CaptureDelayOption SelectedDelayOption
    {
        get => _selectedDelayOption;
        set
        {
            if (ReferenceEquals(_selectedDelayOption, value))
            {
                return;
            }

            _selectedDelayOption = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Rounds the scale to a whole percent, with halves rounded away from zero and invariant
    /// culture. For example, a scale of 0.625 gives 62.5, which rounds to "63", shown as "63%" or,
    /// in fit mode, "Fit · 63%".
    /// </summary>
    public string CaptureViewportScaleLabel
    {
        get
        {
            string percentLabel = Math.Round(
                Workspace.CaptureViewportScale * 100d,
                MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);

            return Workspace.IsCaptureViewportFitMode
                ? "Fit · " + percentLabel + "%"
                : percentLabel + "%";
        }
    }

    /// <summary>
    /// Empty without a capture. Otherwise the surface label comes first: motion takes priority over
    /// compare, which takes priority over current. The scale label follows, then a precision suffix
    /// only when the inspector is usable, and a frozen measurement replaces the live summary. A
    /// compare capture in fit mode at scale 1 gives "Compare · Fit · 100%".
    /// </summary>
    public string StatusContextSummary
    {
        get
        {
            if (!Workspace.HasCapture)
            {
                return string.Empty;
            }

            string surfaceLabel = Motion.HasActiveSession
                ? "Motion"
                : Workspace.IsCompareMode
                    ? "Compare"
                    : "Current";

            string summary = surfaceLabel + " · " + CaptureViewportScaleLabel;
            if (!CanUsePrecisionInspector)
            {
                return summary;
            }

            if (Precision.HasFrozenMeasurementSummary)
            {
                return summary + " · " + Precision.FrozenMeasurementSummary;
            }

            return Precision.HasSummary ? summary + " · " + Precision.Summary : summary;
        }
    }

    /// <summary>
    /// Rebuilds the whole summary on each read; every handler that raises StatusContextSummary
    /// raises this one with it.
    /// </summary>
    public bool HasStatusContextSummary => !string.IsNullOrWhiteSpace(StatusContextSummary);

    /// <summary>
    /// Overlay sizes are divided by the viewport scale, so multiplying them back by the scale
    /// yields the base length. At a scale of 2 the handle size is 8 / 2 = 4; at 0.5 it is 16.
    /// </summary>
    public double SelectionHandleVisualSize => ComputeScaleInvariantViewportLength(8);

    /// <summary>
    /// Half and negative half sizes follow the handle size. Because they are derived, the scale
    /// handler raises all three together.
    /// </summary>
    public double SelectionHandleVisualHalfSize => SelectionHandleVisualSize / 2d;

    public double SelectionHandleVisualNegativeHalfSize => -SelectionHandleVisualHalfSize;

    public double SelectionHandleVisualCornerRadius => ComputeScaleInvariantViewportLength(1.5);

    public double SelectionHandleVisualStrokeThickness => ComputeScaleInvariantViewportLength(1.2);

    public double SelectionFrameVisualCornerRadius => ComputeScaleInvariantViewportLength(3);

    public double SelectionFrameVisualStrokeThickness => ComputeScaleInvariantViewportLength(1.5);

    public double CaptureViewportOverlayChromeScale => ComputeScaleInvariantViewportLength(1);

    public double CaptureViewportOverlayDividerThickness => ComputeScaleInvariantViewportLength(2);

    /// <summary>
    /// Centers the divider on the swipe offset by subtracting half its thickness, with a floor of
    /// zero. At scale 0.5 the thickness is 4, so an offset of 1 gives 1 - 2 = -1, which is clamped
    /// to 0.
    /// </summary>
    public double CompareSwipeDividerVisualLeft =>
        Math.Max(0d, Workspace.CompareSwipeDividerOffset - CaptureViewportOverlayDividerThickness / 2d);

    public DoubleCollection SelectionFrameDashArray => _selectionFrameDashArray;

    /// <summary>
    /// A scale whose magnitude is below 0.001, including zero, is treated as 1. This avoids
    /// dividing by zero or producing huge lengths while the workspace has no meaningful scale.
    /// </summary>
    private double ComputeScaleInvariantViewportLength(double baseLength)
    {
        double viewportScale =
            Math.Abs(Workspace.CaptureViewportScale) < 0.001
                ? 1d
                : Workspace.CaptureViewportScale;

        return baseLength / viewportScale;
    }

    private void UpdateSelectionFrameDashArray()
    {
        // Refilled in place: a 4-unit dash and a 2-unit gap, each divided by the scale. At scale 2
        // the collection becomes {2, 1}.
        _selectionFrameDashArray.Clear();
        _selectionFrameDashArray.Add(ComputeScaleInvariantViewportLength(4));
        _selectionFrameDashArray.Add(ComputeScaleInvariantViewportLength(2));
    }

    /// <summary>
    /// Maps annotation child changes to the derived names that read them; names not listed are
    /// ignored.
    /// </summary>
    private void Annotation_PropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        switch (eventArgs.PropertyName)
        {
            case nameof(EditorAnnotationViewModel.SelectedStyle):
                OnPropertyChanged(nameof(AnnotationStyleToolToolTip));
                break;
            // The selected tool feeds every interaction flag and the crop, area selection and
            // repair tooltips. The ActiveTooltips for those tools read only their IsActive state,
            // but they are raised here too.
            case nameof(EditorAnnotationViewModel.SelectedTool):
                OnPropertyChanged(nameof(IsAnnotationInteractionEnabled));
                OnPropertyChanged(nameof(IsCropInteractionEnabled));
                OnPropertyChanged(nameof(IsImageAreaSelectionInteractionEnabled));
                OnPropertyChanged(nameof(IsRepairInteractionEnabled));
                OnPropertyChanged(nameof(IsSurfaceSelectionInteractionEnabled));
                OnPropertyChanged(nameof(IsCaptureInputSurfaceEnabled));
                OnPropertyChanged(nameof(CropToolToolTip));
                OnPropertyChanged(nameof(ImageAreaSelectionToolToolTip));
                OnPropertyChanged(nameof(RepairToolToolTip));
                break;
            case nameof(EditorAnnotationViewModel.AnnotationStyleButtonLabel):
                OnPropertyChanged(nameof(AnnotationStyleButtonLabel));
                OnPropertyChanged(nameof(AnnotationStyleToolToolTip));
                break;
            case nameof(EditorAnnotationViewModel.AnnotationStyleDescription):
                OnPropertyChanged(nameof(AnnotationStyleDescription));
                break;
            // HasAnnotations drives the reset and select-all tooltips; both also depend on motion
            // state, which the motion handler covers.
            case nameof(EditorAnnotationViewModel.HasAnnotations):
                OnPropertyChanged(nameof(ClearAnnotationsToolTip));
                OnPropertyChanged(nameof(SelectAllAnnotationsToolTip));
                break;
            case nameof(EditorAnnotationViewModel.CanUndoAnnotations):
                OnPropertyChanged(nameof(UndoActionToolTip));
                break;
            case nameof(EditorAnnotationViewModel.CanRedoAnnotations):
                OnPropertyChanged(nameof(RedoActionToolTip));
                break;
            // A selection change affects both the forwarded Can flags and the delete/duplicate
            // tooltips.
            case nameof(EditorAnnotationViewModel.HasSelectedAnnotation):
                OnPropertyChanged(nameof(CanDeleteSelectedAnnotation));
                OnPropertyChanged(nameof(CanDuplicateSelectedAnnotation));
                OnPropertyChanged(nameof(DeleteSelectedAnnotationToolTip));
                OnPropertyChanged(nameof(DuplicateSelectedAnnotationToolTip));
                break;
            // These three names fall through to the same refresh, because the tooltips switch
            // between singular and plural wording.
            case nameof(EditorAnnotationViewModel.SelectedAnnotations):
            case nameof(EditorAnnotationViewModel.SelectedAnnotationCount):
            case nameof(EditorAnnotationViewModel.HasMultipleSelectedAnnotations):
                OnPropertyChanged(nameof(DeleteSelectedAnnotationToolTip));
                OnPropertyChanged(nameof(DuplicateSelectedAnnotationToolTip));
                break;
            case nameof(EditorAnnotationViewModel.CanDeleteSelectedAnnotation):
                OnPropertyChanged(nameof(CanDeleteSelectedAnnotation));
                break;
            case nameof(EditorAnnotationViewModel.CanDuplicateSelectedAnnotation):
                OnPropertyChanged(nameof(CanDuplicateSelectedAnnotation));
                break;
        }
    }

    /// <summary>
    /// Raises every property that reads the capture, checkpoint or motion gate for tool use. Any
    /// new property gated the same way must be added here, or bindings will show stale values after
    /// those gates change. CanUseCompareMode is left out; callers that need it raise it separately.
    /// </summary>
    private void RaiseCaptureInteractionAvailabilityProperties()
    {
        OnPropertyChanged(nameof(CanUseAnnotationTools));
        OnPropertyChanged(nameof(CanUsePrecisionInspector));
        OnPropertyChanged(nameof(CanUseFloodFillAnnotationTool));
        OnPropertyChanged(nameof(CanUseMagnifyAnnotationTool));
        OnPropertyChanged(nameof(CanUseCropTool));
        OnPropertyChanged(nameof(CanUseImageAreaSelectionTool));
        OnPropertyChanged(nameof(CanUseRepairTool));
        OnPropertyChanged(nameof(CanRunOcr));
        OnPropertyChanged(nameof(IsAnnotationInteractionEnabled));
        OnPropertyChanged(nameof(IsCropInteractionEnabled));
        OnPropertyChanged(nameof(IsImageAreaSelectionInteractionEnabled));
        OnPropertyChanged(nameof(IsRepairInteractionEnabled));
        OnPropertyChanged(nameof(IsSurfaceSelectionInteractionEnabled));
        OnPropertyChanged(nameof(IsCaptureInputSurfaceEnabled));
        OnPropertyChanged(nameof(PrecisionInspectorToolTip));
        OnPropertyChanged(nameof(OcrButtonToolTip));
        OnPropertyChanged(nameof(SelectAnnotationToolToolTip));
        OnPropertyChanged(nameof(PenAnnotationToolToolTip));
        OnPropertyChanged(nameof(RectangleAnnotationToolToolTip));
        OnPropertyChanged(nameof(ArrowAnnotationToolToolTip));
        OnPropertyChanged(nameof(TextAnnotationToolToolTip));
        OnPropertyChanged(nameof(GlyphStampAnnotationToolToolTip));
        OnPropertyChanged(nameof(CropToolToolTip));
        OnPropertyChanged(nameof(ImageAreaSelectionToolToolTip));
        OnPropertyChanged(nameof(RepairToolToolTip));
        OnPropertyChanged(nameof(CalloutAnnotationToolToolTip));
        OnPropertyChanged(nameof(MagnifyAnnotationToolToolTip));
        OnPropertyChanged(nameof(NumberedStepAnnotationToolToolTip));
        OnPropertyChanged(nameof(RedactionAnnotationToolToolTip));
        OnPropertyChanged(nameof(SpotlightAnnotationToolToolTip));
        OnPropertyChanged(nameof(FloodFillAnnotationToolToolTip));
        OnPropertyChanged(nameof(EraserAnnotationToolToolTip));
        OnPropertyChanged(nameof(AnnotationStyleToolToolTip));
    }

    private void Workspace_PropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        switch (eventArgs.PropertyName)
        {
            // Losing or gaining a capture changes the shared gates plus the save, project, pin,
            // viewport and status properties that only this branch raises.
            case nameof(EditorCaptureWorkspaceViewModel.HasCapture):
                RaiseCaptureInteractionAvailabilityProperties();
                OnPropertyChanged(nameof(DownloadActionToolTip));
                OnPropertyChanged(nameof(SaveActionToolTip));
                OnPropertyChanged(nameof(SaveSessionToolTip));
                OnPropertyChanged(nameof(SaveProjectToolTip));
                OnPropertyChanged(nameof(SaveProjectAsToolTip));
                OnPropertyChanged(nameof(CanPinCurrentStillReference));
                OnPropertyChanged(nameof(PinCurrentStillReferenceToolTip));
                OnPropertyChanged(nameof(CanUseStillProjects));
                OnPropertyChanged(nameof(CanAdjustCaptureViewport));
                OnPropertyChanged(nameof(SelectAllAnnotationsToolTip));
                OnPropertyChanged(nameof(StatusContextSummary));
                OnPropertyChanged(nameof(HasStatusContextSummary));
                break;
            // Only the compare gate reads HasComparisonCapture.
            case nameof(EditorCaptureWorkspaceViewModel.HasComparisonCapture):
                OnPropertyChanged(nameof(CanUseCompareMode));
                break;
            // The checkpoint changes the shared gates and compare availability, but not the save,
            // project or pin properties, which ignore it.
            case nameof(EditorCaptureWorkspaceViewModel.IsCapturePreviewCheckpointActive):
                RaiseCaptureInteractionAvailabilityProperties();
                OnPropertyChanged(nameof(CanUseCompareMode));
                break;
            // The dash array is refilled before the notifications, so a binding reacting to
            // SelectionFrameDashArray already sees the new values. Every scale-invariant length,
            // the divider position and the summary depend on the scale.
            case nameof(EditorCaptureWorkspaceViewModel.CaptureViewportScale):
                UpdateSelectionFrameDashArray();
                OnPropertyChanged(nameof(CaptureViewportScaleLabel));
                OnPropertyChanged(nameof(SelectionHandleVisualSize));
                OnPropertyChanged(nameof(SelectionHandleVisualHalfSize));
                OnPropertyChanged(nameof(SelectionHandleVisualNegativeHalfSize));
                OnPropertyChanged(nameof(SelectionHandleVisualCornerRadius));
                OnPropertyChanged(nameof(SelectionHandleVisualStrokeThickness));
                OnPropertyChanged(nameof(SelectionFrameVisualCornerRadius));
                OnPropertyChanged(nameof(SelectionFrameVisualStrokeThickness));
                OnPropertyChanged(nameof(SelectionFrameDashArray));
                OnPropertyChanged(nameof(CaptureViewportOverlayChromeScale));
                OnPropertyChanged(nameof(CaptureViewportOverlayDividerThickness));
                OnPropertyChanged(nameof(CompareSwipeDividerVisualLeft));
                OnPropertyChanged(nameof(StatusContextSummary));
                OnPropertyChanged(nameof(HasStatusContextSummary));
                break;
            // Width and split ratio changes only move the swipe divider, so just its position is
            // re-raised.
            case nameof(EditorCaptureWorkspaceViewModel.CaptureSurfaceWidth):
            case nameof(EditorCaptureWorkspaceViewModel.CompareSwipeSplitRatio):
                OnPropertyChanged(nameof(CompareSwipeDividerVisualLeft));
                break;
            case nameof(EditorCaptureWorkspaceViewModel.IsCaptureViewportFitMode):
                OnPropertyChanged(nameof(CaptureViewportScaleLabel));
                OnPropertyChanged(nameof(StatusContextSummary));
                OnPropertyChanged(nameof(HasStatusContextSummary));
                break;
            case nameof(EditorCaptureWorkspaceViewModel.IsCompareMode):
                OnPropertyChanged(nameof(StatusContextSummary));
                OnPropertyChanged(nameof(HasStatusContextSummary));
                break;
        }
    }

    /// <summary>
    /// Only HasActiveSession matters here; other motion changes are ignored because no derived
    /// property reads them.
    /// </summary>
    private void Motion_PropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName != nameof(EditorMotionReviewViewModel.HasActiveSession))
        {
            return;
        }

        // Motion review affects the shared gates plus compare, projects, pinning, the
        // motion-specific tooltip wording and the status surface label.
        RaiseCaptureInteractionAvailabilityProperties();
        OnPropertyChanged(nameof(CanUseCompareMode));
        OnPropertyChanged(nameof(CanUseStillProjects));
        OnPropertyChanged(nameof(CanPinCurrentStillReference));
        OnPropertyChanged(nameof(ClearAnnotationsToolTip));
        OnPropertyChanged(nameof(DeleteSelectedAnnotationToolTip));
        OnPropertyChanged(nameof(DuplicateSelectedAnnotationToolTip));
        OnPropertyChanged(nameof(SelectAllAnnotationsToolTip));
        OnPropertyChanged(nameof(PinCurrentStillReferenceToolTip));
        OnPropertyChanged(nameof(SaveSessionToolTip));
        OnPropertyChanged(nameof(SaveProjectToolTip));
        OnPropertyChanged(nameof(SaveProjectAsToolTip));
        OnPropertyChanged(nameof(StatusContextSummary));
        OnPropertyChanged(nameof(HasStatusContextSummary));
    }

    /// <summary>
    /// An in-progress change affects both the OCR gate and its tooltip, while result and pane
    /// visibility affect only the tooltip.
    /// </summary>
    private void Ocr_PropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        switch (eventArgs.PropertyName)
        {
            case nameof(EditorOcrReviewViewModel.IsInProgress):
                OnPropertyChanged(nameof(CanRunOcr));
                OnPropertyChanged(nameof(OcrButtonToolTip));
                break;
            case nameof(EditorOcrReviewViewModel.HasResult):
            case nameof(EditorOcrReviewViewModel.IsReviewVisible):
                OnPropertyChanged(nameof(OcrButtonToolTip));
                break;
        }
    }

    private void Precision_PropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        switch (eventArgs.PropertyName)
        {
            // Toggling the inspector changes which input path owns the capture surface, and
            // whether a precision suffix is shown in the status summary.
            case nameof(EditorPrecisionInspectorViewModel.IsEnabled):
                OnPropertyChanged(nameof(PrecisionInspectorToolTip));
                OnPropertyChanged(nameof(IsAnnotationInteractionEnabled));
                OnPropertyChanged(nameof(IsCropInteractionEnabled));
                OnPropertyChanged(nameof(IsImageAreaSelectionInteractionEnabled));
                OnPropertyChanged(nameof(IsRepairInteractionEnabled));
                OnPropertyChanged(nameof(IsSurfaceSelectionInteractionEnabled));
                OnPropertyChanged(nameof(IsCaptureInputSurfaceEnabled));
                OnPropertyChanged(nameof(StatusContextSummary));
                OnPropertyChanged(nameof(HasStatusContextSummary));
                break;
            // Any change to the live or frozen summary text rebuilds the status line.
            case nameof(EditorPrecisionInspectorViewModel.Summary):
            case nameof(EditorPrecisionInspectorViewModel.HasSummary):
            case nameof(EditorPrecisionInspectorViewModel.FrozenMeasurementSummary):
            case nameof(EditorPrecisionInspectorViewModel.HasFrozenMeasurementSummary):
                OnPropertyChanged(nameof(StatusContextSummary));
                OnPropertyChanged(nameof(HasStatusContextSummary));
                break;
        }
    }

    /// <summary>
    /// Crop, area selection and repair each refresh only their own tooltip when their IsActive
    /// changes.
    /// </summary>
    private void Crop_PropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName == nameof(EditorCropViewModel.IsActive))
        {
            OnPropertyChanged(nameof(CropToolToolTip));
        }
    }

    private void ImageAreaSelection_PropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName == nameof(EditorImageAreaSelectionViewModel.IsActive))
        {
            OnPropertyChanged(nameof(ImageAreaSelectionToolToolTip));
        }
    }

    private void Repair_PropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName == nameof(EditorStillRepairViewModel.IsActive))
        {
            OnPropertyChanged(nameof(RepairToolToolTip));
        }
    }

    /// <summary>
    /// Setters call this with no argument so CallerMemberName supplies their own property name;
    /// handlers pass nameof values explicitly. With no subscribers, the null-conditional invoke
    /// does nothing.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
