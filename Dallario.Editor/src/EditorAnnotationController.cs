/*
 * Connects the editor's command bar and viewport to the annotation services. It keeps the current
 * selection and its primary object, a copied style, copied objects, per-family preferred styles,
 * and preview brushes shared with the command bar. Most handlers check the active tool and the
 * selection first. If a check fails, they report a WorkflowStatus through the host and stop.
 * Otherwise they apply a mutation through the interaction or session service, rebuild the
 * selection with SetSelectedAnnotations, call RefreshState, and mark the still session dirty.
 * Suppress flags make certain selection-changed handlers return early.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Dallario.Models;
using Dallario.ViewModels;
using WpfColors = System.Windows.Media.Colors;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace Dallario;

internal sealed partial class EditorAnnotationController : Dallario.Editor.Controls.IEditorViewportAnnotationInteractionHost, IEditorMotionAnnotationSink
{
    /// <summary>
    /// Compile-time defaults and limits grouped by annotation kind. Because they are constants,
    /// changing one value changes every use across the partial class.
    /// </summary>
    private const string DefaultCalloutText = "Note";
    private const double DefaultCalloutWidth = 160;
    private const double DefaultCalloutHeight = 56;
    private const string DefaultTextLabelText = "Text";
    private const double DefaultTextLabelWidth = 180;
    private const double DefaultTextLabelHeight = 40;
    private const double DefaultGlyphStampSize = 48;
    private const double DefaultMagnifySourceSize = 48;
    private const double DefaultMagnifyScale = 2;
    private const double DefaultMagnifyGap = 24;
    private const double MinimumMagnifyDisplaySize = 72;
    private const double MaximumMagnifyDisplayWidth = 220;
    private const double MaximumMagnifyDisplayHeight = 180;
    private const double MinimumMagnifyScale = 1.25;
    private const double MaximumMagnifyScale = 4;
    private const double DefaultStepSize = 36;
    private const double DuplicateSelectionOffset = 16;

    private readonly MainViewModel _viewModel;
    private readonly IEditorAnnotationControllerHost _host;
    private readonly Dallario.Editor.Controls.EditorCommandBarControl _commandBarControl;
    private readonly Dallario.Editor.Controls.EditorViewportShellControl _viewportShell;
    private readonly EditorAnnotationStyleSelectionService _annotationStyleSelectionService;
    private readonly EditorAnnotationInteractionService _annotationInteractionService;
    private readonly Dallario.Services.AnnotationStyleCatalogService _annotationStyleCatalogService;
    private readonly Dallario.Services.CustomAnnotationStyleService _customAnnotationStyleService;
    private readonly Dallario.Services.AnnotationSelectionService _annotationSelectionService;
    private readonly Dallario.Services.AnnotationSessionService _annotationSessionService;
    private readonly Dallario.Services.MotionMarkupSessionService _motionMarkupSessionService;
    private readonly EditorCaptureStructureInteractionService _captureStructureInteractionService;
    /// <summary>
    /// Constructed here rather than passed to the constructor, so each controller owns its own
    /// factory instance.
    /// </summary>
    private readonly Dallario.Services.FloodFillAnnotationFactoryService _floodFillAnnotationFactoryService = new();
    /// <summary>
    /// Keyed by style family with case-insensitive comparison, so family keys that differ only in
    /// letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, string> _preferredStyleKeysByFamily = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The four brushes are created once. The constructor hands them to the command bar, and the
    /// preview handlers below pass these same objects to the preview-update methods, so both sides
    /// always hold the same brush instances.
    /// </summary>
    private readonly WpfSolidColorBrush _customStyleStrokePreviewBrush = CreateMutableBrush(WpfColors.White);
    private readonly WpfSolidColorBrush _customStyleFillPreviewBrush = CreateMutableBrush(WpfColors.Transparent);
    private readonly WpfSolidColorBrush _annotationAppearanceStrokePreviewBrush = CreateMutableBrush(WpfColors.White);
    private readonly WpfSolidColorBrush _annotationAppearanceFillPreviewBrush = CreateMutableBrush(WpfColors.Transparent);
    /// <summary>
    /// Stored as given without a null check, unlike every other constructor argument, so null is an
    /// accepted value.
    /// </summary>
    private readonly string? _customAnnotationStyleDirectoryOverride;

    /// <summary>
    /// When the family, preset or variant flag is set, its handler below returns immediately. The
    /// popup-dismiss flag stops the popup-closed handler from recording the dismissed selection.
    /// </summary>
    private bool _suppressAnnotationStyleFamilySelectionHandling;
    private bool _suppressAnnotationStylePresetSelectionHandling;
    private bool _suppressAnnotationVariantSelectionHandling;
    private bool _suppressAnnotationPropertiesPopupDismissTracking;
    private bool _suppressAnnotationAppearanceEditorHandling;
    private bool _suppressAnnotationTextDraftSync;
    private bool _suppressMotionAnnotationDurationSelectionHandling;
    private bool _suppressRedactionPixelBlockSizeHandling;
    private bool _suppressMagnifyZoomHandling;
    private bool _annotationPropertySliderGestureActive;
    private bool _isSelectionDragActive;
    private EditorAnnotationSelectionInteractionMode _selectionInteractionMode;
    private System.Windows.Point _selectionDragStart;
    private AnnotationResizeHandle _activeResizeHandle;
    /// <summary>
    /// Primary object of the current selection. Several methods check both this field and the
    /// selection list count before acting, since either one alone does not satisfy their
    /// preconditions.
    /// </summary>
    private AnnotationElement? _selectedAnnotation;
    private AnnotationStyle? _copiedAnnotationStyle;
    /// <summary>
    /// Starts as an empty array rather than null, so Count, Any and ToArray work from construction
    /// onward without null checks.
    /// </summary>
    private IReadOnlyList<AnnotationElement> _selectedAnnotations = Array.Empty<AnnotationElement>();
    private IReadOnlyList<AnnotationElement> _copiedAnnotations = Array.Empty<AnnotationElement>();
    /// <summary>
    /// Position of the primary object within _copiedAnnotations, or -1 when there was no primary at
    /// copy time. Paste then falls back to the last pasted object.
    /// </summary>
    private int _copiedAnnotationPrimaryIndex = -1;
    private AnnotationElement? _selectionDragOriginAnnotation;
    private AnnotationElement? _annotationTextEditCommittedAnnotation;
    private MagnifyAnnotation? _magnifyZoomGesturePreviewAnnotation;
    private IReadOnlyList<AnnotationStyle> _customAnnotationStyles = Array.Empty<AnnotationStyle>();
    private AnnotationStyle? _customAnnotationStyleBaseStyle;
    /// <summary>
    /// Snapshot of the selection recorded when the properties popup closes. It is a copied array,
    /// so later selection changes leave it unchanged.
    /// </summary>
    private IReadOnlyList<AnnotationElement> _annotationPropertiesPopupDismissedSelection = Array.Empty<AnnotationElement>();
    private GlyphStampDefinition _selectedGlyphStampDefinition = GlyphStampCatalog.DefaultDefinition;
    private CalloutVariant? _selectedCalloutVariant;
    private StepMarkerVariant? _selectedStepVariant;

    /// <summary>
    /// Shorthand for the annotation part of the main view model, used by every handler that reads
    /// tool, style or variant state.
    /// </summary>
    private EditorAnnotationViewModel Annotation => _viewModel.Annotation;

    internal EditorAnnotationController(
        MainViewModel viewModel,
        IEditorAnnotationControllerHost host,
        Dallario.Editor.Controls.EditorCommandBarControl commandBarControl,
        Dallario.Editor.Controls.EditorViewportShellControl viewportShell,
        EditorAnnotationStyleSelectionService annotationStyleSelectionService,
        EditorAnnotationInteractionService annotationInteractionService,
        Dallario.Services.AnnotationStyleCatalogService annotationStyleCatalogService,
        Dallario.Services.CustomAnnotationStyleService customAnnotationStyleService,
        Dallario.Services.AnnotationSelectionService annotationSelectionService,
        Dallario.Services.AnnotationSessionService annotationSessionService,
        Dallario.Services.MotionMarkupSessionService motionMarkupSessionService,
        EditorCaptureStructureInteractionService captureStructureInteractionService,
        string? customAnnotationStyleDirectoryOverride)
    {
        // Every dependency except the style directory override is required, and a null one throws
        // ArgumentNullException at construction.
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _commandBarControl = commandBarControl ?? throw new ArgumentNullException(nameof(commandBarControl));
        _viewportShell = viewportShell ?? throw new ArgumentNullException(nameof(viewportShell));
        _annotationStyleSelectionService = annotationStyleSelectionService ?? throw new ArgumentNullException(nameof(annotationStyleSelectionService));
        _annotationInteractionService = annotationInteractionService ?? throw new ArgumentNullException(nameof(annotationInteractionService));
        _annotationStyleCatalogService = annotationStyleCatalogService ?? throw new ArgumentNullException(nameof(annotationStyleCatalogService));
        _customAnnotationStyleService = customAnnotationStyleService ?? throw new ArgumentNullException(nameof(customAnnotationStyleService));
        _annotationSelectionService = annotationSelectionService ?? throw new ArgumentNullException(nameof(annotationSelectionService));
        _annotationSessionService = annotationSessionService ?? throw new ArgumentNullException(nameof(annotationSessionService));
        _motionMarkupSessionService = motionMarkupSessionService ?? throw new ArgumentNullException(nameof(motionMarkupSessionService));
        _captureStructureInteractionService = captureStructureInteractionService ?? throw new ArgumentNullException(nameof(captureStructureInteractionService));
        _customAnnotationStyleDirectoryOverride = customAnnotationStyleDirectoryOverride;

        // Preview brushes go to the command bar before styles are initialized, so any preview work
        // done during initialization targets brushes the command bar already holds.
        _commandBarControl.SetCustomStylePreviewBrushes(_customStyleStrokePreviewBrush, _customStyleFillPreviewBrush);
        _commandBarControl.SetAnnotationAppearancePreviewBrushes(_annotationAppearanceStrokePreviewBrush, _annotationAppearanceFillPreviewBrush);
        // The view model is given the session's own annotation collection and duration options
        // rather than separate lists.
        Annotation.Annotations = _annotationSessionService.Annotations;
        Annotation.MotionAnnotationDurationOptions = _motionMarkupSessionService.VisibleDurationOptions;

        // Styles are initialized before the first RefreshState, and the custom style editor is
        // closed last with its base style reset.
        InitializeAnnotationStyles();
        RefreshState();
        // Construction ends with the custom style editor closed.
        CloseCustomAnnotationStyleEditor(resetBaseStyle: true);
    }

    internal AnnotationElement? SelectedAnnotation => _selectedAnnotation;

    internal IReadOnlyList<AnnotationElement> SelectedAnnotations => _selectedAnnotations;

    /// <summary>
    /// Compares how many selected objects the operation can act on with the minimum that operation
    /// requires. An empty selection yields a count of zero, which fails any positive requirement.
    /// </summary>
    internal bool CanArrangeSelectedAnnotations(EditorSelectionArrangeOperation operation)
    {
        var requiredCount = GetRequiredSelectionCount(operation);
        return GetApplicableArrangeSelectionCount(operation, _selectedAnnotations) >= requiredCount;
    }

    /// <summary>
    /// Tries to sync the style presets from the primary selection first and falls back to syncing
    /// only the style family when that returns false. The presentation is then refreshed before the
    /// popup opens.
    /// </summary>
    internal void HandleAnnotationStyleButtonChecked()
    {
        if (!SyncStyleFromPrimarySelection())
        {
            SyncStyleFamilyFromSelection();
        }

        RefreshAnnotationVariantPresentation();
        UpdateCustomStyleFamilyText();
        RefreshStyleReuseActions();
        _commandBarControl.OpenAnnotationPropertiesPopup();
    }

    /// <summary>
    /// Steps run in a fixed order: end any slider gesture, cancel a pending text edit without a
    /// status message, and close the custom editor. Only then is the dismissed selection recorded,
    /// and only when tracking is not suppressed and something is selected.
    /// </summary>
    internal void HandleAnnotationPropertiesPopupClosed()
    {
        EndAnnotationPropertySliderGesture();
        CancelPendingAnnotationTextEdit(reportStatus: false);
        CloseCustomAnnotationStyleEditor(resetBaseStyle: true);
        if (!_suppressAnnotationPropertiesPopupDismissTracking && _selectedAnnotations.Count > 0)
        {
            _annotationPropertiesPopupDismissedSelection = _selectedAnnotations.ToArray();
        }
    }

    /// <summary>
    /// Visible styles are refreshed for the newly chosen family before the remembered style for
    /// that family is applied. The custom-style family text and overall state are updated
    /// afterwards.
    /// </summary>
    internal void HandleAnnotationStyleFamilySelectionChanged()
    {
        if (_suppressAnnotationStyleFamilySelectionHandling)
        {
            return;
        }

        RefreshVisibleAnnotationStyles();
        ApplyRememberedStyleForCurrentFamily();
        UpdateCustomStyleFamilyText();
        RefreshState();
    }

    /// <summary>
    /// A null selected variant is ignored. The Callout and Step cases run only when the variant key
    /// resolves, so an unresolvable key matches no case and changes nothing. In each case the
    /// variant is remembered. It is applied to the selection only under the Select tool when every
    /// selected object has the matching type. For example, a selection holding a callout and an
    /// arrow keeps the new callout variant for later use, and the handler only refreshes.
    /// </summary>
    internal void HandleAnnotationVariantSelectionChanged()
    {
        if (_suppressAnnotationVariantSelectionHandling || Annotation.SelectedAnnotationVariant is null)
        {
            return;
        }

        switch (Annotation.AnnotationVariantScope)
        {
            case AnnotationVariantScope.Callout when TryResolveCalloutVariant(Annotation.SelectedAnnotationVariant.Key, out var calloutVariant):
                _selectedCalloutVariant = calloutVariant;
                if (Annotation.SelectedTool == AnnotationTool.Select
                    && _selectedAnnotations.Count > 0
                    && _selectedAnnotations.All(annotation => annotation is CalloutAnnotation))
                {
                    ApplyCalloutVariantToSelection(calloutVariant);
                }
                else
                {
                    RefreshState();
                }

                break;
            case AnnotationVariantScope.Step when TryResolveStepVariant(Annotation.SelectedAnnotationVariant.Key, out var stepVariant):
                _selectedStepVariant = stepVariant;
                if (Annotation.SelectedTool == AnnotationTool.Select
                    && _selectedAnnotations.Count > 0
                    && _selectedAnnotations.All(annotation => annotation is NumberedStepAnnotation))
                {
                    ApplyStepVariantToSelection(stepVariant);
                }
                else
                {
                    RefreshState();
                }

                break;
            case AnnotationVariantScope.GlyphStamp:
                // Unlike the other two cases, there is no resolve guard here. The catalog returns
                // a definition for whatever key is given.
                _selectedGlyphStampDefinition = GlyphStampCatalog.ResolveDefinition(Annotation.SelectedAnnotationVariant.Key);
                if (Annotation.SelectedTool == AnnotationTool.Select
                    && _selectedAnnotations.Count > 0
                    && _selectedAnnotations.All(annotation => annotation is GlyphStampAnnotation))
                {
                    ApplyGlyphStampVariantToSelection(_selectedGlyphStampDefinition);
                }
                else
                {
                    RefreshState();
                }

                break;
        }
    }

    /// <summary>
    /// The chosen style is remembered as the family's preferred style before anything else, even
    /// when it is not applied to the selection. If it is applied to a Select-tool selection, the
    /// handler stops there. Otherwise it syncs the family from the selection and refreshes only
    /// when that sync returns false.
    /// </summary>
    internal void HandleAnnotationStylePresetSelectionChanged()
    {
        if (_suppressAnnotationStylePresetSelectionHandling)
        {
            return;
        }

        var style = Annotation.SelectedStyle;
        if (style is null)
        {
            return;
        }

        RememberPreferredStyle(style);

        if (Annotation.SelectedTool == AnnotationTool.Select
            && _selectedAnnotation is not null
            && _selectedAnnotations.Count > 0
            && TryApplySelectedAnnotationStyle(style))
        {
            return;
        }

        if (!SyncStyleFamilyFromSelection())
        {
            RefreshState();
        }
    }

    /// <summary>
    /// Works from the catalog style resolved for the selection. When no style resolves, it reports
    /// and stops. When the saved default for that family already matches by StyleKeysEqual, it
    /// reports that and saves nothing.
    /// </summary>
    internal void HandleUseSelectedStyleAsFamilyDefaultRequested()
    {
        var style = ResolveSelectedAnnotationCatalogStyle();
        if (style is null)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Select one annotation object before saving its style as a family default."));
            return;
        }

        if (TryResolvePreferredStyleForFamily(style.FamilyKey, out var existingDefaultStyle)
            && StyleKeysEqual(existingDefaultStyle, style))
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Markup", $"The selected {style.FamilyLabel} style is already the saved default."));
            return;
        }

        RememberPreferredStyle(style);
        RefreshStyleReuseActions();
        _host.ApplyWorkflowStatus(new WorkflowStatus("Markup", $"Saved the selected {style.FamilyLabel} style as the default for new markup in that family."));
    }

    /// <summary>
    /// Checks run in order: a non-empty selection with a primary object, one shared family, a saved
    /// default for that family, and at least one selected object whose style differs from it. For
    /// example, three arrows already using the saved arrow default stop at the last check with an
    /// already-uses message.
    /// </summary>
    internal void HandleApplySavedFamilyDefaultToSelectionRequested()
    {
        if (_selectedAnnotations.Count == 0 || _selectedAnnotation is null)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Select annotation objects from one family before applying a saved family default."));
            return;
        }

        var familyKey = _selectedAnnotation.Style.FamilyKey;
        var familyLabel = _selectedAnnotation.Style.FamilyLabel;
        if (!SelectedAnnotationsShareFamily(familyKey))
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", $"Select only {familyLabel} annotation objects before applying the saved family default."));
            return;
        }

        if (!TryResolvePreferredStyleForFamily(familyKey, out var preferredStyle))
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", $"Save one {familyLabel} style as the family default before applying it."));
            return;
        }

        if (!_selectedAnnotations.Any(annotation => !StyleKeysEqual(annotation.Style, preferredStyle)))
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Markup", $"The current selection already uses the saved {familyLabel} default."));
            return;
        }

        // The selection is snapshotted before mutation because the result supplies a new selection
        // list. The primary object is carried over by position: if it was second in the original
        // list, the second result becomes primary. When the position falls outside the result, the
        // result's own selected annotation is used instead.
        var originalAnnotations = _selectedAnnotations.ToArray();
        var originalPrimary = _selectedAnnotation;
        var mutationResult = _annotationInteractionService.ApplySelectedStyle(originalAnnotations, preferredStyle);
        // Both a successful application and a non-null status are required before the selection is
        // replaced. Otherwise the current selection is left as it was.
        if (!mutationResult.WasApplied || mutationResult.WorkflowStatus is null)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", $"Could not apply the saved {familyLabel} default to the current selection."));
            return;
        }

        var primaryIndex = originalPrimary is null
            ? -1
            : Array.FindIndex(originalAnnotations, annotation => ReferenceEquals(annotation, originalPrimary));
        var selectedPrimary = primaryIndex >= 0 && primaryIndex < mutationResult.SelectedAnnotations.Count
            ? mutationResult.SelectedAnnotations[primaryIndex]
            : mutationResult.SelectedAnnotation;

        // Selection is replaced before RefreshState so the refresh reads the mutated objects. The
        // session is marked dirty only after a successful apply.
        SetSelectedAnnotations(mutationResult.SelectedAnnotations, selectedPrimary);
        RefreshState();
        _host.MarkStillSessionDirty();
        _host.ApplyWorkflowStatus(new WorkflowStatus(
            "Markup",
            mutationResult.SelectedAnnotations.Count == 1
                ? $"Applied the saved {familyLabel} default to the selected annotation."
                : $"Applied the saved {familyLabel} default to the selected annotations."));
    }

    /// <summary>
    /// Forward and backward share one implementation, selected by the moveToFront flag, and so do
    /// their availability checks.
    /// </summary>
    internal bool CanBringSelectedAnnotationsForward() => CanReorderSelectedAnnotations(moveToFront: true);

    internal bool CanSendSelectedAnnotationsBackward() => CanReorderSelectedAnnotations(moveToFront: false);

    internal void BringSelectedAnnotationsForward() => ReorderSelectedAnnotations(moveToFront: true);

    internal void SendSelectedAnnotationsBackward() => ReorderSelectedAnnotations(moveToFront: false);

    /// <summary>
    /// Available only when the selection resolves to a catalog style, the same condition that
    /// CopySelectedAnnotationStyle requires.
    /// </summary>
    internal bool CanCopySelectedAnnotationStyle()
        => ResolveSelectedAnnotationCatalogStyle() is not null;

    /// <summary>
    /// Copy needs the Select tool and a selection, and paste needs the Select tool and copied
    /// objects. Neither depends on the other's state.
    /// </summary>
    internal bool CanCopySelectedAnnotations()
        => Annotation.SelectedTool == AnnotationTool.Select
           && _selectedAnnotations.Count > 0;

    internal bool CanPasteCopiedAnnotations()
        => Annotation.SelectedTool == AnnotationTool.Select
           && _copiedAnnotations.Count > 0;

    /// <summary>
    /// True only when a style has been copied, something is selected, every selected object is in
    /// the copied style's family, and at least one of them differs from the copied style. For
    /// example, two callouts already using the copied callout style return false.
    /// </summary>
    internal bool CanApplyCopiedAnnotationStyle()
    {
        if (_copiedAnnotationStyle is null || _selectedAnnotations.Count == 0)
        {
            return false;
        }

        if (!SelectedAnnotationsShareFamily(_copiedAnnotationStyle.FamilyKey))
        {
            return false;
        }

        return _selectedAnnotations.Any(annotation => !StyleKeysEqual(annotation.Style, _copiedAnnotationStyle));
    }

    /// <summary>
    /// Requires the Select tool, a primary object and a non-empty selection. The selection's
    /// catalog style must resolve, the whole selection must share its family, and the offered style
    /// must be in that same family (case-insensitive). It is true only if some selected object
    /// would actually change.
    /// </summary>
    internal bool CanApplySelectedAnnotationStyle(AnnotationStyle style)
    {
        if (style is null
            || Annotation.SelectedTool != AnnotationTool.Select
            || _selectedAnnotation is null
            || _selectedAnnotations.Count == 0)
        {
            return false;
        }

        var selectedStyle = ResolveSelectedAnnotationCatalogStyle();
        if (selectedStyle is null
            || !SelectedAnnotationsShareFamily(selectedStyle.FamilyKey)
            || !string.Equals(style.FamilyKey, selectedStyle.FamilyKey, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return _selectedAnnotations.Any(annotation => !StyleKeysEqual(annotation.Style, style));
    }

    /// <summary>
    /// Stores the resolved catalog style, which stays available until another copy replaces it. No
    /// annotation is changed.
    /// </summary>
    internal void CopySelectedAnnotationStyle()
    {
        var style = ResolveSelectedAnnotationCatalogStyle();
        if (style is null)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Select an annotation object before copying its style."));
            return;
        }

        _copiedAnnotationStyle = style;
        _host.ApplyWorkflowStatus(new WorkflowStatus("Markup", $"Copied the selected {style.FamilyLabel} style for reuse in this session."));
    }

    /// <summary>
    /// Any draft annotation is cancelled before the checks, even when the copy is then refused.
    /// Each selected object passes through CloneAnnotation. The primary object's position is found
    /// by reference, so a primary missing from the list leaves the index at -1.
    /// </summary>
    internal void CopySelectedAnnotations()
    {
        CancelDraftAnnotation();

        if (Annotation.SelectedTool != AnnotationTool.Select
            || _selectedAnnotations.Count == 0)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Select an annotation object before copying it."));
            return;
        }

        _copiedAnnotations = _selectedAnnotations.Select(CloneAnnotation).ToArray();
        _copiedAnnotationPrimaryIndex = _selectedAnnotation is null
            ? -1
            : Array.FindIndex(_selectedAnnotations.ToArray(), annotation => ReferenceEquals(annotation, _selectedAnnotation));
        // Message wording depends on whether a motion session is active: it says annotation for
        // stills and markup object for motion.
        _host.ApplyWorkflowStatus(new WorkflowStatus(
            "Copied",
            _copiedAnnotations.Count == 1
                ? _host.ActiveMotionSession is null ? "Copied annotation." : "Copied markup object."
                : _host.ActiveMotionSession is null ? "Copied annotations." : "Copied markup objects."));
    }

    /// <summary>
    /// Cancels any draft first, then requires the Select tool and something copied. Pasting the
    /// same clipboard again yields fresh duplicates each time.
    /// </summary>
    internal void PasteCopiedAnnotations()
    {
        CancelDraftAnnotation();

        if (Annotation.SelectedTool != AnnotationTool.Select)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Switch to Select before pasting copied annotations."));
            return;
        }

        if (_copiedAnnotations.Count == 0)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Copy one annotation object before pasting it."));
            return;
        }

        // Only numbered steps consume step values, in copied order. For example, copied [step,
        // arrow, step] with a next value of 5 gives the steps 5 and 6 and passes null for the
        // arrow.
        var nextStepValue = GetNextNumberedStepValue();
        var pastedAnnotations = new AnnotationElement[_copiedAnnotations.Count];
        for (var index = 0; index < _copiedAnnotations.Count; index++)
        {
            var duplicate = CreateDuplicateAnnotation(_copiedAnnotations[index], _copiedAnnotations[index] is NumberedStepAnnotation ? nextStepValue++ : null);
            pastedAnnotations[index] = duplicate;
        }

        // Pasted objects are added to the session before they are selected, so the new selection
        // refers to session members.
        _annotationSessionService.AddRange(pastedAnnotations);
        // Uses the remembered primary position when it is in range. Otherwise it uses the last
        // pasted object, which exists because the copied list was checked as non-empty.
        var selectedPrimary = _copiedAnnotationPrimaryIndex >= 0 && _copiedAnnotationPrimaryIndex < pastedAnnotations.Length
            ? pastedAnnotations[_copiedAnnotationPrimaryIndex]
            : pastedAnnotations[^1];
        SetSelectedAnnotations(pastedAnnotations, selectedPrimary);
        RefreshState();
        _host.ApplyWorkflowStatus(new WorkflowStatus(
            "Markup",
            pastedAnnotations.Length == 1
                ? _host.ActiveMotionSession is null ? "Pasted the copied annotation object." : "Pasted the copied markup object on the current motion frame."
                : _host.ActiveMotionSession is null ? "Pasted the copied annotation objects." : "Pasted the copied markup objects on the current motion frame."));
        _host.MarkStillSessionDirty();
    }

    /// <summary>
    /// Validates in order: a copied style exists, something is selected, and the whole selection is
    /// in the copied style's family. Each failure reports its own message.
    /// </summary>
    internal void ApplyCopiedAnnotationStyle()
    {
        if (_copiedAnnotationStyle is null)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Copy one annotation style before pasting it onto the current selection."));
            return;
        }

        if (_selectedAnnotations.Count == 0)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Select annotation objects before pasting the copied style."));
            return;
        }

        var copiedStyle = _copiedAnnotationStyle;
        if (!SelectedAnnotationsShareFamily(copiedStyle.FamilyKey))
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", $"Select only {copiedStyle.FamilyLabel} annotation objects before pasting the copied style."));
            return;
        }

        // A result that applied nothing, or returned an empty selection, is reported as the
        // selection already using the style, and the selection is left unchanged.
        var mutationResult = _annotationInteractionService.ApplySelectedStyle(_selectedAnnotations, copiedStyle);
        if (!mutationResult.WasApplied || mutationResult.SelectedAnnotations.Count == 0)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Markup", $"The current selection already uses the copied {copiedStyle.FamilyLabel} style."));
            return;
        }

        // Taken before SetSelectedAnnotations, so it still holds the pre-mutation objects used to
        // locate the primary's position.
        var previousSelectedAnnotations = _selectedAnnotations.ToArray();
        var originalPrimary = _selectedAnnotation;
        var primaryIndex = originalPrimary is null
            ? -1
            : Array.FindIndex(previousSelectedAnnotations, annotation => ReferenceEquals(annotation, originalPrimary));
        var selectedPrimary = primaryIndex >= 0 && primaryIndex < mutationResult.SelectedAnnotations.Count
            ? mutationResult.SelectedAnnotations[primaryIndex]
            : mutationResult.SelectedAnnotation;

        SetSelectedAnnotations(mutationResult.SelectedAnnotations, selectedPrimary);
        RefreshState();
        _host.MarkStillSessionDirty();
        _host.ApplyWorkflowStatus(new WorkflowStatus(
            "Markup",
            mutationResult.SelectedAnnotations.Count == 1
                ? "Applied the copied style to the selected annotation."
                : "Applied the copied style to the selected annotations."));
    }

    /// <summary>
    /// Refuses a null style, a non-Select tool or an empty selection. It then requires the
    /// selection to resolve to one family and the requested preset to belong to that family.
    /// </summary>
    internal void ApplySelectedAnnotationStyle(AnnotationStyle style)
    {
        if (style is null)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Choose a style preset before applying it to the current selection."));
            return;
        }

        if (Annotation.SelectedTool != AnnotationTool.Select || _selectedAnnotation is null || _selectedAnnotations.Count == 0)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Select annotation objects before applying a style preset."));
            return;
        }

        var selectedStyle = ResolveSelectedAnnotationCatalogStyle();
        if (selectedStyle is null || !SelectedAnnotationsShareFamily(selectedStyle.FamilyKey))
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Style choices stay available only when the current selection remains inside one annotation family."));
            return;
        }

        if (!string.Equals(style.FamilyKey, selectedStyle.FamilyKey, StringComparison.OrdinalIgnoreCase))
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", $"Choose a {selectedStyle.FamilyLabel} preset for the current selection."));
            return;
        }

        // The family lookup is case-insensitive and may yield null. The style-selection view state
        // is refreshed to the chosen family and preset before the style is applied. When applying
        // returns false, the selection already uses that preset and only a status is reported.
        var selectedStyleFamily = Annotation.StyleFamilies.FirstOrDefault(family => string.Equals(family.Key, style.FamilyKey, StringComparison.OrdinalIgnoreCase));
        ApplyAnnotationStyleSelectionState(_annotationStyleSelectionService.Refresh(Annotation.Styles, Annotation.StyleFamilies, selectedStyleFamily, style));
        if (TryApplySelectedAnnotationStyle(style))
        {
            return;
        }

        RefreshState();
        _host.ApplyWorkflowStatus(new WorkflowStatus(
            "Markup",
            _selectedAnnotations.Count == 1
                ? "The selected annotation already uses that style preset."
                : "The selected annotations already use that style preset."));
    }

    /// <summary>
    /// Stroke colour text must not be empty, while fill colour text may be empty. Both previews
    /// update the brushes created at construction.
    /// </summary>
    internal void HandleCustomStyleStrokeColorChanged()
        => UpdateCustomStyleColorPreview(_commandBarControl.GetCustomStyleStrokeColorText(), _customStyleStrokePreviewBrush, allowEmpty: false);

    internal void HandleCustomStyleFillColorChanged()
        => UpdateCustomStyleColorPreview(_commandBarControl.GetCustomStyleFillColorText(), _customStyleFillPreviewBrush, allowEmpty: true);

    internal void HandleCustomStyleFillToggleChanged()
        => UpdateCustomStyleFillEditorState();

    /// <summary>
    /// Each appearance handler updates the preview where colour is involved and then pushes the
    /// whole editor state to the selection, so thickness and opacity changes reapply the current
    /// colours too.
    /// </summary>
    internal void HandleAnnotationAppearanceStrokeColorChanged()
    {
        UpdateAnnotationAppearanceColorPreview(_commandBarControl.GetAnnotationAppearanceEditorState().StrokeColorText, _annotationAppearanceStrokePreviewBrush, allowEmpty: false);
        ApplySelectedAnnotationAppearanceFromEditor();
    }

    internal void HandleAnnotationAppearanceStrokeThicknessChanged()
        => ApplySelectedAnnotationAppearanceFromEditor();

    internal void HandleAnnotationAppearanceStrokeOpacityChanged()
        => ApplySelectedAnnotationAppearanceFromEditor();

    internal void HandleAnnotationAppearanceFillToggleChanged()
    {
        var appearanceState = _commandBarControl.GetAnnotationAppearanceEditorState();
        // When fill is switched off, empty fill colour text is accepted. When fill is on, the text
        // must be a colour.
        UpdateAnnotationAppearanceColorPreview(appearanceState.FillColorText, _annotationAppearanceFillPreviewBrush, allowEmpty: !appearanceState.HasFill);
        ApplySelectedAnnotationAppearanceFromEditor();
    }

    internal void HandleAnnotationAppearanceFillColorChanged()
    {
        UpdateAnnotationAppearanceColorPreview(_commandBarControl.GetAnnotationAppearanceEditorState().FillColorText, _annotationAppearanceFillPreviewBrush, allowEmpty: true);
        ApplySelectedAnnotationAppearanceFromEditor();
    }

    internal void HandleAnnotationAppearanceFillOpacityChanged()
        => ApplySelectedAnnotationAppearanceFromEditor();

    /// <summary>
    /// The percentage is stored on the view model and then converted to a scale factor for the
    /// selection. For example, 250 percent becomes 2.5.
    /// </summary>
    internal void HandleMagnifyZoomChanged(double requestedZoomPercent)
    {
        Annotation.MagnifyZoomPercent = requestedZoomPercent;
        ApplyMagnifyZoomToSelection(requestedZoomPercent / 100d);
    }
}
