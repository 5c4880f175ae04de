/*
 * Holds the annotation editor's display state as bindable properties and raises PropertyChanged
 * whenever a stored value actually changes. Outside code pushes values in through the setters,
 * nearly all of which route through SetField or SetDoubleField and return early when nothing
 * changed. Several setters also raise notifications for read-only computed properties that depend
 * on them, so bindings to values such as HasAnnotationObjectDetails or HasStyleReuseActions
 * refresh. Some setters normalize input first: numeric settings are clamped, and some null lists
 * become empty arrays. Assigning SelectedAnnotations keeps the selection count, the membership
 * lookup and HasSelectedAnnotation in step with the new list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Dallario.Models;

namespace Dallario.ViewModels;

/// <summary>
/// Sealed, single notifier: every change notification, stored or derived, goes out through
/// OnPropertyChanged at the bottom of the class.
/// </summary>
public sealed class EditorAnnotationViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Shared by every instance so Annotations starts non-null; the wrapped ObservableCollection is
    /// created inline and never exposed, so this wrapper stays empty.
    /// </summary>
    private static readonly ReadOnlyObservableCollection<AnnotationElement> EmptyAnnotations = new(new ObservableCollection<AnnotationElement>());
    /// <summary>
    /// Reused whenever the selection is empty, so clearing the selection allocates no new set; the
    /// SelectedAnnotations setter swaps it in and out of _selectedAnnotationLookup.
    /// </summary>
    private static readonly IReadOnlySet<AnnotationElement> EmptySelectedAnnotationLookup = new HashSet<AnnotationElement>();

    private string _summary = "Annotations: none.";
    /// <summary>
    /// Lists start as the cached Array.Empty instances rather than null, so getters can be
    /// enumerated or counted before any assignment.
    /// </summary>
    private IReadOnlyList<AnnotationStyleFamily> _styleFamilies = Array.Empty<AnnotationStyleFamily>();
    private IReadOnlyList<AnnotationStyle> _styles = Array.Empty<AnnotationStyle>();
    private IReadOnlyList<AnnotationStyle> _visibleStyles = Array.Empty<AnnotationStyle>();
    private AnnotationStyleFamily _selectedStyleFamily;
    private AnnotationStyle _selectedStyle;
    private AnnotationVariantScope _variantScope;
    private string _annotationVariantLabel = "Variant";
    private string _annotationVariantDescription = string.Empty;
    private IReadOnlyList<AnnotationVariantOption> _annotationVariants = Array.Empty<AnnotationVariantOption>();
    private AnnotationVariantOption _selectedAnnotationVariant;
    private AnnotationTool _selectedTool;
    private ReadOnlyObservableCollection<AnnotationElement> _annotations = EmptyAnnotations;
    private IReadOnlyList<AnnotationSelectionHandle> _selectionHandles = Array.Empty<AnnotationSelectionHandle>();
    private AnnotationElement _selectedAnnotation;
    private IReadOnlyList<AnnotationElement> _selectedAnnotations = Array.Empty<AnnotationElement>();
    /// <summary>
    /// Written only by the SelectedAnnotations setter, which rebuilds it from the list; there is no
    /// setter for SelectedAnnotationLookup itself.
    /// </summary>
    private IReadOnlySet<AnnotationElement> _selectedAnnotationLookup = EmptySelectedAnnotationLookup;
    private AnnotationElement _selectionPreviewAnnotation;
    private IReadOnlyList<AnnotationElement> _structureHelperPreviewAnnotations = Array.Empty<AnnotationElement>();
    private AnnotationElement _annotationTextPreviewSource;
    private AnnotationElement _draftAnnotation;
    private bool _hasAnnotations;
    private bool _hasSelectedAnnotation;
    /// <summary>
    /// Cached copy of the selection list's count, changed only in the SelectedAnnotations setter,
    /// so SelectedAnnotationCount and HasMultipleSelectedAnnotations can notify just when the
    /// number changes.
    /// </summary>
    private int _selectedAnnotationCount;
    private bool _showSelectionHandles;
    private bool _canEditText;
    private bool _canUndo;
    private bool _canRedo;
    private bool _isSelectionDragActive;
    /// <summary>
    /// Starting tolerance; it already sits inside the 0 to 255 range that the FloodFillTolerance
    /// setter enforces.
    /// </summary>
    private int _floodFillTolerance = 28;
    private string _useSelectedStyleAsFamilyDefaultLabel = "Use as family default";
    private string _applySavedFamilyDefaultToSelectionLabel = "Apply family default";
    private bool _canUseSelectedStyleAsFamilyDefault;
    private bool _canApplySavedFamilyDefaultToSelection;
    private IReadOnlyList<AnnotationStyle> _contextualVisibleStyles = Array.Empty<AnnotationStyle>();
    private AnnotationStyle _contextualSelectedStyle;
    private bool _showContextualStyleStrip;
    private string _contextualStyleStripTitle = "Style";
    private string _contextualStyleStripSummary = string.Empty;
    private string _contextualStyleStripSelectionScopeLabel = string.Empty;
    private string _annotationPropertiesTitle = "Annotation Properties";
    private string _annotationPropertiesDescription = "Selection-scoped properties, presets, and actions for the current annotation set in one floating overlay.";
    private string _annotationPropertiesEmptyStateHint = "Annotation Properties stays open as a floating overlay. Select or create an annotation to edit it here.";
    private string _annotationContextHelpTitle = "How this works";
    private string _annotationContextHelpSummary = "Select a tool or annotation to see the current interaction contract.";
    private string _annotationContextHelpActionHint = "Tool-specific actions and keyboard behavior update here with the current editor state.";
    private string _annotationContextHelpFutureHint = "Future Ctrl+Shift frame and outline helper hints will appear here when capture metadata is available.";
    private bool _showAnnotationPropertiesEmptyState;
    private string _annotationAppearanceEditingHint = string.Empty;
    private bool _canEditAnnotationAppearance;
    private bool _showAnnotationStrokeColorEditor;
    private bool _showAnnotationStrokeThicknessEditor;
    private bool _showAnnotationStrokeOpacityEditor;
    private bool _showAnnotationFillEditor;
    private bool _showAnnotationStylePresetSection;
    private string _annotationAppearanceStrokeColorLabel = "Stroke";
    private string _annotationAppearanceStrokeThicknessLabel = "Width";
    private string _annotationAppearanceStrokeOpacityLabel = "Opacity";
    private string _annotationAppearanceFillToggleLabel = "Use fill color";
    private string _annotationAppearanceFillColorLabel = "Fill";
    private string _annotationAppearanceFillOpacityLabel = "Fill opacity";
    private string _annotationStylePresetSectionDescription = "Adjust the current selection here, then reuse or capture the result as a preset without leaving Annotation Properties.";
    private string _annotationSelectionActionsDescription = "Selection actions stay in this overlay so ordering and duplicate/delete remain next to the current properties.";
    private string _annotationTextDraft = string.Empty;
    private string _annotationTextEditingHint = string.Empty;
    private bool _canApplyAnnotationTextEdit;
    private bool _canCancelAnnotationTextEdit;
    private bool _canEditMotionAnnotationDuration;
    private string _motionAnnotationDurationHint = string.Empty;
    private IReadOnlyList<MotionAnnotationDurationOption> _motionAnnotationDurationOptions = Array.Empty<MotionAnnotationDurationOption>();
    private MotionAnnotationDurationOption _selectedMotionAnnotationDurationOption;
    private bool _canEditRedactionPixelBlockSize;
    private string _redactionPixelBlockSizeHint = string.Empty;
    private string _redactionPixelBlockSizeLabel = "Pixel size";
    /// <summary>
    /// Starting size; the setter raises any later value below 2 up to 2.
    /// </summary>
    private int _redactionPixelBlockSize = 10;
    private bool _canEditMagnifyZoom;
    private string _magnifyZoomHint = string.Empty;
    private string _magnifyZoomLabel = "Zoom";
    /// <summary>
    /// Starting zoom; it already sits inside the 125 to 400 range that the MagnifyZoomPercent
    /// setter enforces.
    /// </summary>
    private double _magnifyZoomPercent = 200d;
    /// <summary>
    /// The six frame edges and sizes are stored independently; Right and Bottom are not computed
    /// from Left plus Width or Top plus Height, so callers must set all of them consistently.
    /// </summary>
    private double _selectionFrameLeft;
    private double _selectionFrameTop;
    private double _selectionFrameWidth;
    private double _selectionFrameHeight;
    private double _selectionFrameRight;
    private double _selectionFrameBottom;

    /// <summary>
    /// Raised only by OnPropertyChanged; it carries the property's name, including names of
    /// computed properties that have no backing field.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    public string Summary
    {
        get => _summary;
        set => SetField(ref _summary, value);
    }

    public IReadOnlyList<AnnotationStyleFamily> StyleFamilies
    {
        get => _styleFamilies;
        set => SetField(ref _styleFamilies, value);
    }

    public IReadOnlyList<AnnotationStyle> Styles
    {
        get => _styles;
        set => SetField(ref _styles, value);
    }

    public IReadOnlyList<AnnotationStyle> VisibleStyles
    {
        get => _visibleStyles;
        set => SetField(ref _visibleStyles, value);
    }

    public AnnotationStyleFamily SelectedStyleFamily
    {
        get => _selectedStyleFamily;
        set => SetField(ref _selectedStyleFamily, value);
    }

    public AnnotationStyle SelectedStyle
    {
        get => _selectedStyle;
        set
        {
            // SetField returns false when the value is unchanged, so the dependent notifications
            // below are skipped as well.
            if (!SetField(ref _selectedStyle, value))
            {
                return;
            }

            // AnnotationStyleButtonLabel and AnnotationStyleDescription are computed from
            // SelectedStyle and have no setters, so raising them here is the only thing that
            // refreshes their bindings.
            OnPropertyChanged(nameof(AnnotationStyleButtonLabel));
            OnPropertyChanged(nameof(AnnotationStyleDescription));
        }
    }

    public AnnotationVariantScope AnnotationVariantScope
    {
        get => _variantScope;
        set
        {
            if (!SetField(ref _variantScope, value))
            {
                return;
            }

            // HasAnnotationVariants reads this scope, and HasAnnotationObjectDetails reads
            // HasAnnotationVariants, so both must be re-announced when the scope changes.
            OnPropertyChanged(nameof(HasAnnotationVariants));
            OnPropertyChanged(nameof(HasAnnotationObjectDetails));
        }
    }

    public string AnnotationVariantLabel
    {
        get => _annotationVariantLabel;
        set => SetField(ref _annotationVariantLabel, value);
    }

    public string AnnotationVariantDescription
    {
        get => _annotationVariantDescription;
        set => SetField(ref _annotationVariantDescription, value);
    }

    public IReadOnlyList<AnnotationVariantOption> AnnotationVariants
    {
        get => _annotationVariants;
        set
        {
            if (!SetField(ref _annotationVariants, value))
            {
                return;
            }

            // The same two computed flags also depend on the list's Count, so a new list can flip
            // them, for example from one option to none.
            OnPropertyChanged(nameof(HasAnnotationVariants));
            OnPropertyChanged(nameof(HasAnnotationObjectDetails));
        }
    }

    public AnnotationVariantOption SelectedAnnotationVariant
    {
        get => _selectedAnnotationVariant;
        set
        {
            if (!SetField(ref _selectedAnnotationVariant, value))
            {
                return;
            }

            // Assigned through the property so the description raises its own notification; a null
            // variant clears the description to an empty string. Setting
            // AnnotationVariantDescription directly later can make it differ from the selected
            // variant.
            AnnotationVariantDescription = value?.Description ?? string.Empty;
        }
    }

    /// <summary>
    /// Both conditions are needed: a scope other than None with zero variants gives false, and so
    /// does a non-empty list while the scope is None.
    /// </summary>
    public bool HasAnnotationVariants => _variantScope != AnnotationVariantScope.None && _annotationVariants.Count > 0;

    public AnnotationTool SelectedTool
    {
        get => _selectedTool;
        set
        {
            if (!SetField(ref _selectedTool, value))
            {
                return;
            }

            // ShowFloodFillQuickOptions is computed from SelectedTool, so it is re-announced on
            // every actual tool change.
            OnPropertyChanged(nameof(ShowFloodFillQuickOptions));
        }
    }

    public int FloodFillTolerance
    {
        get => _floodFillTolerance;
        set
        {
            // Clamped before comparison, so 300 becomes 255 and -5 becomes 0; setting 300 while
            // the value is already 255 then raises nothing.
            var clamped = Math.Clamp(value, 0, 255);
            if (!SetField(ref _floodFillTolerance, clamped))
            {
                return;
            }

            // FloodFillToleranceSummary is computed from the tolerance and needs this explicit
            // notification to refresh.
            OnPropertyChanged(nameof(FloodFillToleranceSummary));
        }
    }

    public bool ShowFloodFillQuickOptions => SelectedTool == AnnotationTool.FloodFill;

    public string FloodFillToleranceSummary
    {
        // A tolerance of 0 shows "Exact", while 28 shows "±28".
        get => FloodFillTolerance == 0 ? "Exact" : $"±{FloodFillTolerance}";
    }

    /// <summary>
    /// Falls back to fixed text while no style is selected; the SelectedStyle setter raises this
    /// property and the description below.
    /// </summary>
    public string AnnotationStyleButtonLabel => SelectedStyle?.ShortLabel ?? "Style";

    public string AnnotationStyleDescription => SelectedStyle?.Description ?? "Choose an annotation style.";

    public string AnnotationPropertiesTitle
    {
        get => _annotationPropertiesTitle;
        set => SetField(ref _annotationPropertiesTitle, value);
    }

    public string AnnotationPropertiesDescription
    {
        get => _annotationPropertiesDescription;
        set => SetField(ref _annotationPropertiesDescription, value);
    }

    public string AnnotationPropertiesEmptyStateHint
    {
        get => _annotationPropertiesEmptyStateHint;
        set => SetField(ref _annotationPropertiesEmptyStateHint, value);
    }

    public string AnnotationContextHelpTitle
    {
        get => _annotationContextHelpTitle;
        set => SetField(ref _annotationContextHelpTitle, value);
    }

    public string AnnotationContextHelpSummary
    {
        get => _annotationContextHelpSummary;
        set => SetField(ref _annotationContextHelpSummary, value);
    }

    public string AnnotationContextHelpActionHint
    {
        get => _annotationContextHelpActionHint;
        set => SetField(ref _annotationContextHelpActionHint, value);
    }

    public string AnnotationContextHelpFutureHint
    {
        get => _annotationContextHelpFutureHint;
        set => SetField(ref _annotationContextHelpFutureHint, value);
    }

    public bool ShowAnnotationPropertiesEmptyState
    {
        get => _showAnnotationPropertiesEmptyState;
        set => SetField(ref _showAnnotationPropertiesEmptyState, value);
    }

    public string AnnotationAppearanceEditingHint
    {
        get => _annotationAppearanceEditingHint;
        set => SetField(ref _annotationAppearanceEditingHint, value);
    }

    public string AnnotationAppearanceStrokeColorLabel
    {
        get => _annotationAppearanceStrokeColorLabel;
        set => SetField(ref _annotationAppearanceStrokeColorLabel, value);
    }

    public string AnnotationAppearanceStrokeThicknessLabel
    {
        get => _annotationAppearanceStrokeThicknessLabel;
        set => SetField(ref _annotationAppearanceStrokeThicknessLabel, value);
    }

    public string AnnotationAppearanceStrokeOpacityLabel
    {
        get => _annotationAppearanceStrokeOpacityLabel;
        set => SetField(ref _annotationAppearanceStrokeOpacityLabel, value);
    }

    public string AnnotationAppearanceFillToggleLabel
    {
        get => _annotationAppearanceFillToggleLabel;
        set => SetField(ref _annotationAppearanceFillToggleLabel, value);
    }

    public string AnnotationAppearanceFillColorLabel
    {
        get => _annotationAppearanceFillColorLabel;
        set => SetField(ref _annotationAppearanceFillColorLabel, value);
    }

    public string AnnotationAppearanceFillOpacityLabel
    {
        get => _annotationAppearanceFillOpacityLabel;
        set => SetField(ref _annotationAppearanceFillOpacityLabel, value);
    }

    /// <summary>
    /// Starts as the shared empty wrapper; assigning another collection notifies only when the
    /// reference differs, and changes inside the wrapped collection are reported by the collection
    /// itself, not here.
    /// </summary>
    public ReadOnlyObservableCollection<AnnotationElement> Annotations
    {
        get => _annotations;
        set => SetField(ref _annotations, value);
    }

    public IReadOnlyList<AnnotationSelectionHandle> SelectionHandles
    {
        get => _selectionHandles;
        set => SetField(ref _selectionHandles, value);
    }

    /// <summary>
    /// Set independently of SelectedAnnotations; assigning one does not update the other or
    /// HasSelectedAnnotation.
    /// </summary>
    public AnnotationElement SelectedAnnotation
    {
        get => _selectedAnnotation;
        set => SetField(ref _selectedAnnotation, value);
    }

    /// <summary>
    /// Membership set built from SelectedAnnotations for fast contains checks; it reflects the list
    /// as it was at assignment time.
    /// </summary>
    public IReadOnlySet<AnnotationElement> SelectedAnnotationLookup => _selectedAnnotationLookup;

    public IReadOnlyList<AnnotationElement> SelectedAnnotations
    {
        get => _selectedAnnotations;
        set
        {
            // Null is turned into the cached empty array before comparison, so assigning null
            // while the selection is already empty changes nothing and raises nothing.
            var selection = value ?? Array.Empty<AnnotationElement>();
            // The default comparer compares list references, not contents: a new list with the
            // same elements still passes and rebuilds the lookup, while editing the current list
            // in place and reassigning it returns here.
            if (!SetField(ref _selectedAnnotations, selection))
            {
                return;
            }

            var count = selection.Count;
            // Count notifications fire only when the number changes; swapping one selected element
            // for another keeps the count at 1, so only SelectedAnnotations and
            // SelectedAnnotationLookup are raised.
            if (_selectedAnnotationCount != count)
            {
                _selectedAnnotationCount = count;
                OnPropertyChanged(nameof(SelectedAnnotationCount));
                OnPropertyChanged(nameof(HasMultipleSelectedAnnotations));
            }

            // The HashSet copies the elements, and duplicates in the list collapse under
            // AnnotationElement's equality, so the lookup can hold fewer items than
            // SelectedAnnotationCount reports.
            _selectedAnnotationLookup = count == 0
                ? EmptySelectedAnnotationLookup
                : new HashSet<AnnotationElement>(selection);
            OnPropertyChanged(nameof(SelectedAnnotationLookup));
            // Goes through the property setter so CanDeleteSelectedAnnotation and
            // CanDuplicateSelectedAnnotation are re-announced when selection turns empty or
            // non-empty.
            HasSelectedAnnotation = count > 0;
        }
    }

    public AnnotationElement SelectionPreviewAnnotation
    {
        get => _selectionPreviewAnnotation;
        set => SetField(ref _selectionPreviewAnnotation, value);
    }

    public IReadOnlyList<AnnotationElement> StructureHelperPreviewAnnotations
    {
        get => _structureHelperPreviewAnnotations;
        // Null becomes the cached empty array, so bindings never see a null preview list.
        set => SetField(ref _structureHelperPreviewAnnotations, value ?? Array.Empty<AnnotationElement>());
    }

    public AnnotationElement AnnotationTextPreviewSource
    {
        get => _annotationTextPreviewSource;
        set => SetField(ref _annotationTextPreviewSource, value);
    }

    public AnnotationElement DraftAnnotation
    {
        get => _draftAnnotation;
        set => SetField(ref _draftAnnotation, value);
    }

    public bool HasAnnotations
    {
        get => _hasAnnotations;
        set => SetField(ref _hasAnnotations, value);
    }

    public bool CanUndoAnnotations
    {
        get => _canUndo;
        set => SetField(ref _canUndo, value);
    }

    public bool CanRedoAnnotations
    {
        get => _canRedo;
        set => SetField(ref _canRedo, value);
    }

    /// <summary>
    /// Also publicly settable, so callers that write it directly can leave it out of step with
    /// SelectedAnnotationCount; the SelectedAnnotations setter resets it from the count.
    /// </summary>
    public bool HasSelectedAnnotation
    {
        get => _hasSelectedAnnotation;
        set
        {
            if (!SetField(ref _hasSelectedAnnotation, value))
            {
                return;
            }

            // Both action flags are computed straight from HasSelectedAnnotation and have no
            // fields of their own.
            OnPropertyChanged(nameof(CanDeleteSelectedAnnotation));
            OnPropertyChanged(nameof(CanDuplicateSelectedAnnotation));
        }
    }

    /// <summary>
    /// Read-only view of the cached count; it changes only through the SelectedAnnotations setter.
    /// </summary>
    public int SelectedAnnotationCount => _selectedAnnotationCount;

    /// <summary>
    /// True from two selected elements upward; the SelectedAnnotations setter raises it together
    /// with the count.
    /// </summary>
    public bool HasMultipleSelectedAnnotations => _selectedAnnotationCount > 1;

    public bool CanDeleteSelectedAnnotation => HasSelectedAnnotation;

    public bool CanDuplicateSelectedAnnotation => HasSelectedAnnotation;

    public bool CanEditAnnotationText
    {
        get => _canEditText;
        set => SetField(ref _canEditText, value);
    }

    public bool CanEditAnnotationAppearance
    {
        get => _canEditAnnotationAppearance;
        set => SetField(ref _canEditAnnotationAppearance, value);
    }

    public bool ShowAnnotationStrokeColorEditor
    {
        get => _showAnnotationStrokeColorEditor;
        set => SetField(ref _showAnnotationStrokeColorEditor, value);
    }

    public bool ShowAnnotationStrokeThicknessEditor
    {
        get => _showAnnotationStrokeThicknessEditor;
        set => SetField(ref _showAnnotationStrokeThicknessEditor, value);
    }

    public bool ShowAnnotationStrokeOpacityEditor
    {
        get => _showAnnotationStrokeOpacityEditor;
        set => SetField(ref _showAnnotationStrokeOpacityEditor, value);
    }

    public bool ShowAnnotationFillEditor
    {
        get => _showAnnotationFillEditor;
        set => SetField(ref _showAnnotationFillEditor, value);
    }

    public bool ShowAnnotationStylePresetSection
    {
        get => _showAnnotationStylePresetSection;
        set => SetField(ref _showAnnotationStylePresetSection, value);
    }

    public string AnnotationStylePresetSectionDescription
    {
        get => _annotationStylePresetSectionDescription;
        set => SetField(ref _annotationStylePresetSectionDescription, value);
    }

    public string AnnotationSelectionActionsDescription
    {
        get => _annotationSelectionActionsDescription;
        set => SetField(ref _annotationSelectionActionsDescription, value);
    }

    public string AnnotationTextDraft
    {
        get => _annotationTextDraft;
        set => SetField(ref _annotationTextDraft, value);
    }

    public string AnnotationTextEditingHint
    {
        get => _annotationTextEditingHint;
        set => SetField(ref _annotationTextEditingHint, value);
    }

    public bool CanApplyAnnotationTextEdit
    {
        get => _canApplyAnnotationTextEdit;
        set => SetField(ref _canApplyAnnotationTextEdit, value);
    }

    public bool CanCancelAnnotationTextEdit
    {
        get => _canCancelAnnotationTextEdit;
        set => SetField(ref _canCancelAnnotationTextEdit, value);
    }

    public bool CanEditMotionAnnotationDuration
    {
        get => _canEditMotionAnnotationDuration;
        set => SetField(ref _canEditMotionAnnotationDuration, value);
    }

    public string MotionAnnotationDurationHint
    {
        get => _motionAnnotationDurationHint;
        set => SetField(ref _motionAnnotationDurationHint, value);
    }

    public IReadOnlyList<MotionAnnotationDurationOption> MotionAnnotationDurationOptions
    {
        get => _motionAnnotationDurationOptions;
        // Null is replaced by the cached empty array before comparison, matching the other option
        // lists.
        set => SetField(ref _motionAnnotationDurationOptions, value ?? Array.Empty<MotionAnnotationDurationOption>());
    }

    public MotionAnnotationDurationOption SelectedMotionAnnotationDurationOption
    {
        get => _selectedMotionAnnotationDurationOption;
        set => SetField(ref _selectedMotionAnnotationDurationOption, value);
    }

    public bool CanEditRedactionPixelBlockSize
    {
        get => _canEditRedactionPixelBlockSize;
        set
        {
            if (!SetField(ref _canEditRedactionPixelBlockSize, value))
            {
                return;
            }

            // HasAnnotationObjectDetails ORs this flag with the variant and magnify flags, so
            // changing it can show or hide the details group.
            OnPropertyChanged(nameof(HasAnnotationObjectDetails));
        }
    }

    public string RedactionPixelBlockSizeHint
    {
        get => _redactionPixelBlockSizeHint;
        set => SetField(ref _redactionPixelBlockSizeHint, value);
    }

    public string RedactionPixelBlockSizeLabel
    {
        get => _redactionPixelBlockSizeLabel;
        set => SetField(ref _redactionPixelBlockSizeLabel, value);
    }

    public int RedactionPixelBlockSize
    {
        get => _redactionPixelBlockSize;
        set
        {
            // Only a lower bound of 2 is applied: 1 or 0 become 2, and large values such as 50 are
            // kept as given.
            var clamped = Math.Max(2, value);
            if (!SetField(ref _redactionPixelBlockSize, clamped))
            {
                return;
            }

            OnPropertyChanged(nameof(RedactionPixelBlockSizeSummary));
        }
    }

    /// <summary>
    /// For example a block size of 10 shows "10 px"; the setter raises this after each actual
    /// change.
    /// </summary>
    public string RedactionPixelBlockSizeSummary => $"{RedactionPixelBlockSize} px";

    public bool CanEditMagnifyZoom
    {
        get => _canEditMagnifyZoom;
        set
        {
            if (!SetField(ref _canEditMagnifyZoom, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasAnnotationObjectDetails));
        }
    }

    public string MagnifyZoomHint
    {
        get => _magnifyZoomHint;
        set => SetField(ref _magnifyZoomHint, value);
    }

    public string MagnifyZoomLabel
    {
        get => _magnifyZoomLabel;
        set => SetField(ref _magnifyZoomLabel, value);
    }

    public double MagnifyZoomPercent
    {
        get => _magnifyZoomPercent;
        set
        {
            // Values are held between 125 and 400, so 100 becomes 125 and 500 becomes 400 before
            // comparison.
            var clamped = Math.Clamp(value, 125d, 400d);
            if (!SetField(ref _magnifyZoomPercent, clamped))
            {
                return;
            }

            OnPropertyChanged(nameof(MagnifyZoomSummary));
        }
    }

    /// <summary>
    /// The "0" format rounds to a whole number, so 212.6 shows "213%".
    /// </summary>
    public string MagnifyZoomSummary => $"{MagnifyZoomPercent:0}%";

    /// <summary>
    /// Has no setter; each of its three inputs, or the inputs of HasAnnotationVariants, raises this
    /// name when it changes.
    /// </summary>
    public bool HasAnnotationObjectDetails => HasAnnotationVariants || CanEditRedactionPixelBlockSize || CanEditMagnifyZoom;

    public bool ShowSelectionHandles
    {
        get => _showSelectionHandles;
        set => SetField(ref _showSelectionHandles, value);
    }

    public bool IsSelectionDragActive
    {
        get => _isSelectionDragActive;
        set => SetField(ref _isSelectionDragActive, value);
    }

    public bool CanUseSelectedStyleAsFamilyDefault
    {
        get => _canUseSelectedStyleAsFamilyDefault;
        set
        {
            if (!SetField(ref _canUseSelectedStyleAsFamilyDefault, value))
            {
                return;
            }

            // HasStyleReuseActions ORs this flag with CanApplySavedFamilyDefaultToSelection, and
            // both setters re-announce it.
            OnPropertyChanged(nameof(HasStyleReuseActions));
        }
    }

    public bool CanApplySavedFamilyDefaultToSelection
    {
        get => _canApplySavedFamilyDefaultToSelection;
        set
        {
            if (!SetField(ref _canApplySavedFamilyDefaultToSelection, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasStyleReuseActions));
        }
    }

    public bool HasStyleReuseActions => CanUseSelectedStyleAsFamilyDefault || CanApplySavedFamilyDefaultToSelection;

    public bool ShowContextualStyleStrip
    {
        get => _showContextualStyleStrip;
        set => SetField(ref _showContextualStyleStrip, value);
    }

    public IReadOnlyList<AnnotationStyle> ContextualVisibleStyles
    {
        get => _contextualVisibleStyles;
        set => SetField(ref _contextualVisibleStyles, value ?? Array.Empty<AnnotationStyle>());
    }

    public AnnotationStyle ContextualSelectedStyle
    {
        get => _contextualSelectedStyle;
        set => SetField(ref _contextualSelectedStyle, value);
    }

    public string ContextualStyleStripTitle
    {
        get => _contextualStyleStripTitle;
        set => SetField(ref _contextualStyleStripTitle, value);
    }

    public string ContextualStyleStripSummary
    {
        get => _contextualStyleStripSummary;
        set
        {
            // The old flag is read before the field changes so HasContextualStyleStripSummary is
            // raised only when it flips; going from "" to "  " changes the summary but leaves the
            // flag false.
            var hadSummary = HasContextualStyleStripSummary;
            if (!SetField(ref _contextualStyleStripSummary, value))
            {
                return;
            }

            if (hadSummary != HasContextualStyleStripSummary)
            {
                OnPropertyChanged(nameof(HasContextualStyleStripSummary));
            }
        }
    }

    public string ContextualStyleStripSelectionScopeLabel
    {
        get => _contextualStyleStripSelectionScopeLabel;
        set
        {
            // Same pattern as the summary: the scope label's presence flag is raised only when the
            // whitespace-based check changes result.
            var hadScopeLabel = HasContextualStyleStripSelectionScopeLabel;
            if (!SetField(ref _contextualStyleStripSelectionScopeLabel, value))
            {
                return;
            }

            if (hadScopeLabel != HasContextualStyleStripSelectionScopeLabel)
            {
                OnPropertyChanged(nameof(HasContextualStyleStripSelectionScopeLabel));
            }
        }
    }

    /// <summary>
    /// Whitespace-only text counts as absent, so a label of "  " is treated like an empty one.
    /// </summary>
    public bool HasContextualStyleStripSelectionScopeLabel => !string.IsNullOrWhiteSpace(_contextualStyleStripSelectionScopeLabel);

    public bool HasContextualStyleStripSummary => !string.IsNullOrWhiteSpace(_contextualStyleStripSummary);

    public string UseSelectedStyleAsFamilyDefaultLabel
    {
        get => _useSelectedStyleAsFamilyDefaultLabel;
        set => SetField(ref _useSelectedStyleAsFamilyDefaultLabel, value);
    }

    public string ApplySavedFamilyDefaultToSelectionLabel
    {
        get => _applySavedFamilyDefaultToSelectionLabel;
        set => SetField(ref _applySavedFamilyDefaultToSelectionLabel, value);
    }

    public double SelectionFrameLeft
    {
        get => _selectionFrameLeft;
        // The frame properties use the tolerant comparison below instead of exact equality, which
        // filters out tiny layout jitter.
        set => SetDoubleField(ref _selectionFrameLeft, value);
    }

    public double SelectionFrameTop
    {
        get => _selectionFrameTop;
        set => SetDoubleField(ref _selectionFrameTop, value);
    }

    public double SelectionFrameWidth
    {
        get => _selectionFrameWidth;
        set => SetDoubleField(ref _selectionFrameWidth, value);
    }

    public double SelectionFrameHeight
    {
        get => _selectionFrameHeight;
        set => SetDoubleField(ref _selectionFrameHeight, value);
    }

    public double SelectionFrameRight
    {
        get => _selectionFrameRight;
        set => SetDoubleField(ref _selectionFrameRight, value);
    }

    public double SelectionFrameBottom
    {
        get => _selectionFrameBottom;
        set => SetDoubleField(ref _selectionFrameBottom, value);
    }

    /// <summary>
    /// Changes smaller than 0.001 are ignored and keep the old value: 10.0 to 10.0004 raises
    /// nothing, while 10.0 to 10.002 stores and notifies. CallerMemberName fills in the name of the
    /// calling property.
    /// </summary>
    private bool SetDoubleField(ref double field, double value, [CallerMemberName] string propertyName = null)
    {
        if (Math.Abs(field - value) < 0.001)
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        // Uses the type's default equality, so strings compare by content and list or element
        // references compare by identity unless their type overrides Equals.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        // The field is written before the event is raised, so handlers that read the property
        // already see the new value.
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        // Raised synchronously on the caller's thread; with no subscribers the null-conditional
        // call does nothing.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
