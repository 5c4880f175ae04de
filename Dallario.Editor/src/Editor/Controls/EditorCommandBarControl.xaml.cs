/*
 * Code-behind for the editor's WPF command bar. It relays the events of its named XAML controls to
 * internal events and exposes those controls through accessors, so a host can react without
 * touching the XAML. It also writes tool and editor state back into the controls. A size-driven
 * pass moves up to four command buttons into an adaptive overflow group when the bar is too wide
 * for its layout root. The annotation properties popup is placed, clamped and dragged inside a
 * resolved placement target. Shared flags keep the popup and its toggle button in step and stop
 * the layout pass from re-entering itself.
 */
using System.Buffers;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Dallario.Models;
using Point = System.Windows.Point;

namespace Dallario.Editor.Controls;

public partial class EditorCommandBarControl : UserControl
{
    /// <summary>
    /// Pairs a command bar button with its duplicate in the adaptive overflow group. After each
    /// layout pass exactly one of the two is visible.
    /// </summary>
    private sealed record AdaptiveOverflowCandidate(
        FrameworkElement PrimaryElement,
        FrameworkElement OverflowElement);

    /// <summary>
    /// Gap in device-independent units kept between the popup and each edge of its placement
    /// target. It is also the smallest horizontal or vertical offset the popup is ever clamped to.
    /// </summary>
    private const double AnnotationPropertiesPopupViewportMargin = 24.0;
    /// <summary>
    /// Used as the scroll viewer's MaxHeight when the target has no usable height. It is also the
    /// floor for that MaxHeight, so the popup never gets shorter than this even in a small target.
    /// </summary>
    private const double AnnotationPropertiesPopupFallbackMaxHeight = 460.0;

    /// <summary>
    /// Order matters: the layout pass moves candidates into overflow from first to last, stopping
    /// as soon as the bar fits. Save therefore moves first and Open Control last.
    /// </summary>
    private readonly IReadOnlyList<AdaptiveOverflowCandidate> _adaptiveOverflowCandidates;
    /// <summary>
    /// One-shot value set by SuppressNextMagnifyZoomChangedValue. The next MagnifyZoomSlider change
    /// consumes and clears it, whether or not it matches.
    /// </summary>
    private double? _suppressedMagnifyZoomChangedValue;

    public EditorCommandBarControl()
    {
        // Must run first: the named elements used below are only assigned by InitializeComponent.
        InitializeComponent();
        _adaptiveOverflowCandidates = new[]
        {
            new AdaptiveOverflowCandidate(SaveButton, OverflowSaveButton),
            new AdaptiveOverflowCandidate(OpenImageButton, OverflowOpenImageButton),
            new AdaptiveOverflowCandidate(QuickCaptureButton, OverflowQuickCaptureButton),
            new AdaptiveOverflowCandidate(OpenControlButton, OverflowOpenControlButton)
        };
        // Only these five sliders report drag start and completion. The repair brush, flood fill
        // and custom style sliders are not registered.
        RegisterAnnotationPropertySliderHistoryCoalescing(
            RedactionPixelBlockSizeSlider,
            MagnifyZoomSlider,
            AnnotationAppearanceStrokeThicknessSlider,
            AnnotationAppearanceStrokeOpacitySlider,
            AnnotationAppearanceFillOpacitySlider);
        // The queue method returns early while IsLoaded is false, so size changes before loading
        // are dropped. The Loaded subscription makes sure the first real pass still happens.
        Loaded += OnAdaptiveOverflowLayoutInvalidated;
        EditorCommandBarLayoutRoot.SizeChanged += OnAdaptiveOverflowLayoutInvalidated;
    }

    /// <summary>
    /// Each of these events is raised by one private handler below, usually passing the original
    /// sender and event args through unchanged.
    /// </summary>
    internal event RoutedEventHandler? AnnotationStyleButtonChecked;
    internal event EventHandler? AnnotationPropertiesPopupClosed;
    internal event EventHandler? RepairRectangleSelectionModeRequested;
    internal event EventHandler? RepairBrushSelectionModeRequested;
    internal event SelectionChangedEventHandler? AnnotationStyleFamilySelectionChanged;
    internal event SelectionChangedEventHandler? AnnotationVariantSelectionChanged;
    internal event SelectionChangedEventHandler? AnnotationStylePresetSelectionChanged;
    internal event RoutedEventHandler? UseSelectedStyleAsFamilyDefaultClicked;
    internal event RoutedEventHandler? ApplySavedFamilyDefaultToSelectionClicked;
    internal event TextChangedEventHandler? CustomStyleStrokeColorChanged;
    internal event TextChangedEventHandler? CustomStyleFillColorChanged;
    internal event RoutedEventHandler? CustomStyleFillToggleChanged;
    internal event TextChangedEventHandler? AnnotationTextEditorTextChanged;
    internal event RoutedEventHandler? ApplyAnnotationTextEditClicked;
    internal event RoutedEventHandler? CancelAnnotationTextEditClicked;
    internal event System.Windows.Input.KeyEventHandler? AnnotationTextEditorKeyDown;
    internal event SelectionChangedEventHandler? MotionAnnotationDurationSelectionChanged;
    internal event RoutedPropertyChangedEventHandler<double>? RedactionPixelBlockSizeChanged;
    internal event RoutedPropertyChangedEventHandler<double>? MagnifyZoomChanged;
    internal event TextChangedEventHandler? AnnotationAppearanceStrokeColorChanged;
    internal event TextChangedEventHandler? AnnotationAppearanceFillColorChanged;
    internal event RoutedEventHandler? AnnotationAppearanceStrokeColorPickerClicked;
    internal event RoutedEventHandler? AnnotationAppearanceFillColorPickerClicked;
    internal event RoutedEventHandler? AnnotationAppearanceFillToggleChanged;
    internal event RoutedPropertyChangedEventHandler<double>? AnnotationAppearanceStrokeThicknessChanged;
    internal event RoutedPropertyChangedEventHandler<double>? AnnotationAppearanceStrokeOpacityChanged;
    internal event RoutedPropertyChangedEventHandler<double>? AnnotationAppearanceFillOpacityChanged;
    internal event EventHandler? AnnotationPropertySliderGestureStarted;
    internal event EventHandler? AnnotationPropertySliderGestureCompleted;
    internal event RoutedEventHandler? CustomStyleStrokeColorPickerClicked;
    internal event RoutedEventHandler? CustomStyleFillColorPickerClicked;
    internal event EventHandler? HotkeyEditorPopupClosed;
    internal event System.Windows.Input.KeyEventHandler? HotkeyRecorderPreviewKeyDown;
    internal event System.Windows.Input.KeyEventHandler? HotkeyRecorderPreviewKeyUp;
    internal event KeyboardFocusChangedEventHandler? HotkeyRecorderPreviewLostKeyboardFocus;

    /// <summary>
    /// Read-only accessors that hand the host the named XAML elements so it can read or set their
    /// state directly.
    /// </summary>
    internal Grid CommandBarLayoutRootElement => EditorCommandBarLayoutRoot;
    internal Grid CommandBarGridElement => EditorCommandBar;
    internal StackPanel LeftCommandGroupsElement => LeftCommandGroups;
    internal StackPanel RightCommandGroupsElement => RightCommandGroups;
    internal StackPanel PrimaryCommandGroupsElement => PrimaryCommandGroups;
    internal StackPanel CaptureCommandGroupElement => CaptureCommandGroup;
    internal StackPanel FileCommandGroupElement => FileCommandGroup;
    internal StackPanel MoreCommandGroupElement => MoreCommandGroup;
    internal StackPanel ToolsCommandGroupElement => ToolsCommandGroup;
    internal Button OpenControlButtonElement => OpenControlButton;
    internal Button QuickCaptureButtonElement => QuickCaptureButton;
    internal Button OpenImageButtonElement => OpenImageButton;
    internal Button SaveButtonElement => SaveButton;
    internal ToggleButton CompareModeButtonElement => MoreCompareButton;
    internal Button MoreWorkspaceButtonElement => MoreWorkspaceButton;
    internal Button MorePinToScreenButtonElement => MorePinToScreenButton;
    internal Button MoreSettingsButtonElement => MoreSettingsButton;
    internal Button MoreHotkeySettingsButtonElement => MoreHotkeySettingsButton;
    internal ToggleButton ToolbarOverflowButtonElement => ToolbarOverflowButton;
    internal StackPanel AdaptiveOverflowCommandGroupElement => AdaptiveOverflowCommandGroup;
    internal ToggleButton AdaptiveOverflowButtonElement => AdaptiveOverflowButton;
    internal StackPanel AdaptiveOverflowItemsHostElement => AdaptiveOverflowItemsHost;
    internal ToggleButton SelectToolButtonElement => SelectToolButton;
    internal ToggleButton CopySelectionToolButtonElement => CopySelectionToolButton;
    internal ToggleButton PenToolButtonElement => PenToolButton;
    internal ToggleButton RectangleToolButtonElement => RectangleToolButton;
    internal ToggleButton ArrowToolButtonElement => ArrowToolButton;
    internal ToggleButton TextToolButtonElement => TextToolButton;
    internal ToggleButton GlyphStampToolButtonElement => GlyphStampToolButton;
    internal ToggleButton CropToolButtonElement => CropToolButton;
    internal ToggleButton RepairToolButtonElement => RepairToolButton;
    internal ToggleButton CalloutToolButtonElement => CalloutToolButton;
    internal ToggleButton MagnifyToolButtonElement => MagnifyToolButton;
    internal ToggleButton NumberedStepToolButtonElement => NumberedStepToolButton;
    internal ToggleButton RedactionToolButtonElement => RedactionToolButton;
    internal ToggleButton SpotlightToolButtonElement => SpotlightToolButton;
    internal ToggleButton FloodFillToolButtonElement => FloodFillToolButton;
    internal ToggleButton EraserToolButtonElement => EraserToolButton;
    internal ToggleButton AnnotationStyleButtonElement => AnnotationStyleButton;
    internal Button DuplicateSelectedAnnotationButtonElement => DuplicateSelectedAnnotationButton;
    internal Popup AnnotationStylePopupElement => AnnotationStylePopup;
    internal Border AnnotationStylePopupBorderElement => AnnotationStylePopupBorder;
    internal ScrollViewer AnnotationStylePopupScrollViewerElement => AnnotationStylePopupScrollViewer;
    internal TextBlock AnnotationPropertiesTitleTextElement => AnnotationPropertiesTitleText;
    internal TextBlock AnnotationPropertiesSummaryTextElement => AnnotationPropertiesSummaryText;
    internal Border AnnotationContextHelpPanelElement => AnnotationContextHelpPanel;
    internal TextBlock AnnotationContextHelpTitleTextElement => AnnotationContextHelpTitleText;
    internal TextBlock AnnotationContextHelpSummaryTextElement => AnnotationContextHelpSummaryText;
    internal TextBlock AnnotationContextHelpActionHintTextElement => AnnotationContextHelpActionHintText;
    internal TextBlock AnnotationContextHelpFutureHintTextElement => AnnotationContextHelpFutureHintText;
    /// <summary>
    /// Null when the popup has no placement target or the target is not a FrameworkElement.
    /// </summary>
    internal FrameworkElement? AnnotationStylePopupPlacementTargetElement => AnnotationStylePopup.PlacementTarget as FrameworkElement;
    internal double AnnotationStylePopupHorizontalOffset => AnnotationStylePopup.HorizontalOffset;
    internal double AnnotationStylePopupVerticalOffset => AnnotationStylePopup.VerticalOffset;
    internal double AnnotationStylePopupScrollViewerMaxHeight => AnnotationStylePopupScrollViewer.MaxHeight;
    internal Border AnnotationPropertiesEmptyStatePanelElement => AnnotationPropertiesEmptyStatePanel;
    internal Border RepairPropertiesPanelElement => RepairPropertiesPanel;
    internal ToggleButton RepairRectangleSelectionModeButtonElement => RepairRectangleSelectionModeButton;
    internal ToggleButton RepairBrushSelectionModeButtonElement => RepairBrushSelectionModeButton;
    internal Grid RepairBrushSizeEditorPanelElement => RepairBrushSizeEditorPanel;
    internal Slider RepairBrushSizeSliderElement => RepairBrushSizeSlider;
    internal TextBlock RepairBrushSizeValueTextElement => RepairBrushSizeValueText;
    internal Border AnnotationTextEditorPanelElement => AnnotationTextEditorPanel;
    internal TextBox AnnotationTextEditorElement => AnnotationTextEditorTextBox;
    internal Button ApplyAnnotationTextButtonElement => ApplyAnnotationTextButton;
    internal Button CancelAnnotationTextButtonElement => CancelAnnotationTextButton;
    internal Button CloseAnnotationPropertiesButtonElement => CloseAnnotationPropertiesButton;
    internal Border MotionAnnotationDurationPanelElement => MotionAnnotationDurationPanel;
    internal ComboBox MotionAnnotationDurationComboBoxElement => MotionAnnotationDurationComboBox;
    internal Border AnnotationVariantEditorPanelElement => AnnotationVariantEditorPanel;
    internal Grid RedactionPixelBlockSizeEditorPanelElement => RedactionPixelBlockSizeEditorPanel;
    internal Slider RedactionPixelBlockSizeSliderElement => RedactionPixelBlockSizeSlider;
    internal Grid MagnifyZoomEditorPanelElement => MagnifyZoomEditorPanel;
    internal Slider MagnifyZoomSliderElement => MagnifyZoomSlider;
    internal Border AnnotationAppearanceEditorPanelElement => AnnotationAppearanceEditorPanel;
    internal Border AnnotationStylePresetSectionElement => AnnotationStylePresetSection;
    internal TextBlock AnnotationStylePresetSectionSummaryTextElement => AnnotationStylePresetSectionSummaryText;
    internal Border AnnotationStylePresetSelectionScopeBadgeElement => AnnotationStylePresetSelectionScopeBadge;
    internal TextBlock AnnotationStylePresetSelectionScopeTextElement => AnnotationStylePresetSelectionScopeText;
    internal TextBox AnnotationAppearanceStrokeColorTextBoxElement => AnnotationAppearanceStrokeColorTextBox;
    internal Button AnnotationAppearanceStrokeColorPickerButtonElement => AnnotationAppearanceStrokeColorPickerButton;
    internal Slider AnnotationAppearanceStrokeThicknessSliderElement => AnnotationAppearanceStrokeThicknessSlider;
    internal Slider AnnotationAppearanceStrokeOpacitySliderElement => AnnotationAppearanceStrokeOpacitySlider;
    internal CheckBox AnnotationAppearanceFillToggleElement => AnnotationAppearanceFillToggle;
    internal TextBox AnnotationAppearanceFillColorTextBoxElement => AnnotationAppearanceFillColorTextBox;
    internal Button AnnotationAppearanceFillColorPickerButtonElement => AnnotationAppearanceFillColorPickerButton;
    internal Slider AnnotationAppearanceFillOpacitySliderElement => AnnotationAppearanceFillOpacitySlider;
    internal ComboBox AnnotationStyleFamilyComboBoxElement => AnnotationStyleFamilyComboBox;
    internal ComboBox AnnotationVariantComboBoxElement => AnnotationVariantComboBox;
    internal Grid FloodFillOptionsPanelElement => FloodFillOptionsPanel;
    internal Slider FloodFillToleranceSliderElement => FloodFillToleranceSlider;
    internal TextBlock FloodFillToleranceValueTextElement => FloodFillToleranceValueText;
    internal WrapPanel StyleReuseButtonPanelElement => StyleReuseButtonPanel;
    internal Button UseSelectedStyleAsFamilyDefaultButtonElement => UseSelectedStyleAsFamilyDefaultButton;
    internal Button ApplySavedFamilyDefaultToSelectionButtonElement => ApplySavedFamilyDefaultToSelectionButton;
    internal ListBox AnnotationStylePresetListElement => AnnotationStylePresetList;
    internal TextBlock CustomAnnotationStyleEditorStatusTextElement => CustomAnnotationStyleEditorStatusText;
    internal Border CustomAnnotationStyleEditorPanelElement => CustomAnnotationStyleEditorPanel;
    internal TextBlock CustomAnnotationStyleEditorTitleTextElement => CustomAnnotationStyleEditorTitleText;
    internal TextBlock CustomStyleFamilyTextElement => CustomStyleFamilyText;
    internal TextBox CustomStyleNameTextBoxElement => CustomStyleNameTextBox;
    internal TextBox CustomStyleStrokeColorTextBoxElement => CustomStyleStrokeColorTextBox;
    internal Button CustomStyleStrokeColorPickerButtonElement => CustomStyleStrokeColorPickerButton;
    internal Border CustomStyleStrokeColorPreviewElement => CustomStyleStrokeColorPreview;
    internal Slider CustomStyleStrokeThicknessSliderElement => CustomStyleStrokeThicknessSlider;
    internal Slider CustomStyleStrokeOpacitySliderElement => CustomStyleStrokeOpacitySlider;
    internal CheckBox CustomStyleFillToggleElement => CustomStyleFillToggle;
    internal Grid CustomStyleFillEditorGridElement => CustomStyleFillEditorGrid;
    internal TextBox CustomStyleFillColorTextBoxElement => CustomStyleFillColorTextBox;
    internal Button CustomStyleFillColorPickerButtonElement => CustomStyleFillColorPickerButton;
    internal Border CustomStyleFillColorPreviewElement => CustomStyleFillColorPreview;
    internal Slider CustomStyleFillOpacitySliderElement => CustomStyleFillOpacitySlider;
    internal Popup MotionExportPopupElement => MotionExportPopup;
    internal Border MotionExportPopupBorderElement => MotionExportPopupBorder;
    internal ScrollViewer MotionExportPopupScrollViewerElement => MotionExportPopupScrollViewer;
    internal TextBlock MotionExportSummaryTextElement => MotionExportSummaryText;
    internal ItemsControl MotionExportPresetListElement => MotionExportPresetList;
    internal Popup HotkeyEditorPopupElement => HotkeyEditorPopup;
    internal Border HotkeyRecorderHostElement => HotkeyRecorderHost;
    internal Button AnnotationPropertiesCopyStyleButtonElement => AnnotationPropertiesCopyStyleButton;
    internal Button AnnotationPropertiesPasteStyleButtonElement => AnnotationPropertiesPasteStyleButton;
    internal Button AnnotationPropertiesBringSelectionToFrontButtonElement => AnnotationPropertiesBringSelectionToFrontButton;
    internal Button AnnotationPropertiesSendSelectionToBackButtonElement => AnnotationPropertiesSendSelectionToBackButton;
    internal Button AnnotationPropertiesDuplicateSelectionButtonElement => AnnotationPropertiesDuplicateSelectionButton;
    internal Button AnnotationPropertiesDeleteSelectionButtonElement => AnnotationPropertiesDeleteSelectionButton;
    /// <summary>
    /// Comparing with true makes an indeterminate (null) IsChecked count as not checked.
    /// </summary>
    internal bool IsCompareModeChecked => MoreCompareButton.IsChecked == true;
    /// <summary>
    /// This and IsAnnotationStylePopupOpen read the same popup, so they always agree.
    /// </summary>
    internal bool IsAnnotationPropertiesPopupOpen => AnnotationStylePopup.IsOpen;
    internal bool IsAnnotationStylePopupOpen => AnnotationStylePopup.IsOpen;

    /// <summary>
    /// Only these four groups are switched. FileCommandGroup, MoreCommandGroup and the adaptive
    /// overflow group are not set here.
    /// </summary>
    internal void SetCommandGroupsEnabled(bool enabled)
    {
        CaptureCommandGroup.IsEnabled = enabled;
        PrimaryCommandGroups.IsEnabled = enabled;
        ToolsCommandGroup.IsEnabled = enabled;
        RightCommandGroups.IsEnabled = enabled;
    }

    /// <summary>
    /// Only unchecks the toggle; no popup is touched directly.
    /// </summary>
    internal void CloseMoreSurface()
    {
        ToolbarOverflowButton.IsChecked = false;
    }

    internal void CloseAdaptiveOverflowSurface()
    {
        AdaptiveOverflowButton.IsChecked = false;
    }

    /// <summary>
    /// The drag is stopped first so the header drag host releases mouse capture before the popup
    /// goes away. The flag makes OpenAnnotationStyleButton_Unchecked return early, so unchecking
    /// the button here does not call back into this method. The finally block clears the flag even
    /// if a setter throws.
    /// </summary>
    internal void CloseAnnotationPropertiesPopup()
    {
        StopAnnotationPropertiesPopupDrag();
        _suppressAnnotationStyleButtonToggleHandling = true;
        try
        {
            AnnotationStylePopup.IsOpen = false;
            AnnotationStyleButton.IsChecked = false;
        }
        finally
        {
            _suppressAnnotationStyleButtonToggleHandling = false;
        }
    }

    internal void OpenAnnotationPropertiesPopup()
    {
        // Offsets are reset only on the first open. Later opens keep the previous, possibly
        // dragged, position and just clamp it, unless the placement target has changed.
        PrepareAnnotationPropertiesPopupPlacement(resetToDefault: !_annotationPropertiesPopupPlacementInitialized);
        // Only the Unchecked handler reads this flag. Checking the button here still raises
        // Checked, so AnnotationStyleButtonChecked is fired to the host.
        _suppressAnnotationStyleButtonToggleHandling = true;
        try
        {
            AnnotationStyleButton.IsChecked = true;
            AnnotationStylePopup.IsOpen = true;
        }
        finally
        {
            _suppressAnnotationStyleButtonToggleHandling = false;
        }

        // Clamps again at Loaded priority, after pending layout, so the opened popup and its
        // target are measured with settled sizes.
        Dispatcher.BeginInvoke(
            new Action(ClampAnnotationPropertiesPopupToPlacementTarget),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Alias kept alongside the properties popup name; both close the same popup.
    /// </summary>
    internal void CloseAnnotationStylePopup()
    {
        CloseAnnotationPropertiesPopup();
    }

    /// <summary>
    /// Alias for OpenAnnotationPropertiesPopup.
    /// </summary>
    internal void OpenAnnotationStylePopup()
    {
        OpenAnnotationPropertiesPopup();
    }

    /// <summary>
    /// Opens the popup synchronously, then defers focus and selection to Input priority. By then
    /// the just-opened popup content can accept keyboard focus.
    /// </summary>
    internal void FocusAnnotationTextEditor()
    {
        OpenAnnotationPropertiesPopup();
        Dispatcher.BeginInvoke(() =>
        {
            AnnotationTextEditorTextBox.Focus();
            AnnotationTextEditorTextBox.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    internal void OpenHotkeyEditor()
    {
        HotkeyEditorPopup.IsOpen = true;
    }

    internal void CloseHotkeyEditor()
    {
        HotkeyEditorPopup.IsOpen = false;
    }

    /// <summary>
    /// Closes the motion export popup, both overflow toggles and the hotkey editor. The annotation
    /// properties popup stays as it is.
    /// </summary>
    internal void CloseTransientSurfaces()
    {
        MotionExportPopup.IsOpen = false;
        ToolbarOverflowButton.IsChecked = false;
        AdaptiveOverflowButton.IsChecked = false;
        HotkeyEditorPopup.IsOpen = false;
    }

    /// <summary>
    /// Assigns only on a real change, so no Checked or Unchecked event is raised for a no-op. A
    /// null IsChecked counts as different from false and gets overwritten.
    /// </summary>
    internal void SetCompareMode(bool enabled)
    {
        if (MoreCompareButton.IsChecked != enabled)
        {
            MoreCompareButton.IsChecked = enabled;
        }
    }

    /// <summary>
    /// Every tool toggle is written, so at most one stays checked. A tool with no button here
    /// leaves all of them unchecked.
    /// </summary>
    internal void ApplySelectedAnnotationTool(AnnotationTool tool)
    {
        SelectToolButton.IsChecked = tool == AnnotationTool.Select;
        CopySelectionToolButton.IsChecked = tool == AnnotationTool.ImageAreaSelection;
        PenToolButton.IsChecked = tool == AnnotationTool.Pen;
        RectangleToolButton.IsChecked = tool == AnnotationTool.Rectangle;
        ArrowToolButton.IsChecked = tool == AnnotationTool.Arrow;
        TextToolButton.IsChecked = tool == AnnotationTool.Text;
        GlyphStampToolButton.IsChecked = tool == AnnotationTool.GlyphStamp;
        CropToolButton.IsChecked = tool == AnnotationTool.Crop;
        RepairToolButton.IsChecked = tool == AnnotationTool.Repair;
        CalloutToolButton.IsChecked = tool == AnnotationTool.Callout;
        MagnifyToolButton.IsChecked = tool == AnnotationTool.Magnify;
        NumberedStepToolButton.IsChecked = tool == AnnotationTool.NumberedStep;
        RedactionToolButton.IsChecked = tool == AnnotationTool.Redaction;
        SpotlightToolButton.IsChecked = tool == AnnotationTool.Spotlight;
        FloodFillToolButton.IsChecked = tool == AnnotationTool.FloodFill;
        EraserToolButton.IsChecked = tool == AnnotationTool.Eraser;
    }

    internal void SetCustomStylePreviewBrushes(System.Windows.Media.Brush strokeBrush, System.Windows.Media.Brush fillBrush)
    {
        CustomStyleStrokeColorPreview.Background = strokeBrush;
        CustomStyleFillColorPreview.Background = fillBrush;
    }

    internal void SetAnnotationAppearancePreviewBrushes(System.Windows.Media.Brush strokeBrush, System.Windows.Media.Brush fillBrush)
    {
        AnnotationAppearanceStrokeColorPreview.Background = strokeBrush;
        AnnotationAppearanceFillColorPreview.Background = fillBrush;
    }

    /// <summary>
    /// Setting slider values raises their ValueChanged handlers. The appearance sliders therefore
    /// relay change events to the host during this call. Slider values are coerced into each
    /// slider's Minimum–Maximum range, so a later Get can return a different number than was
    /// applied.
    /// </summary>
    internal void ApplyAnnotationAppearanceEditorState(AnnotationAppearanceEditorState state)
    {
        AnnotationAppearanceStrokeColorTextBox.Text = state.StrokeColorText;
        AnnotationAppearanceStrokeThicknessSlider.Value = state.StrokeThickness;
        AnnotationAppearanceStrokeOpacitySlider.Value = state.StrokeOpacityPercent;
        AnnotationAppearanceFillToggle.IsChecked = state.HasFill;
        AnnotationAppearanceFillColorTextBox.Text = state.FillColorText;
        AnnotationAppearanceFillOpacitySlider.Value = state.FillOpacityPercent;
    }

    /// <summary>
    /// Reads the current control values back. An indeterminate fill toggle is reported as no fill.
    /// </summary>
    internal AnnotationAppearanceEditorState GetAnnotationAppearanceEditorState()
    {
        return new AnnotationAppearanceEditorState(
            AnnotationAppearanceStrokeColorTextBox.Text,
            AnnotationAppearanceStrokeThicknessSlider.Value,
            AnnotationAppearanceStrokeOpacitySlider.Value,
            AnnotationAppearanceFillToggle.IsChecked == true,
            AnnotationAppearanceFillColorTextBox.Text,
            AnnotationAppearanceFillOpacitySlider.Value);
    }

    /// <summary>
    /// Fills the custom style editor, including title and family label, and makes its panel
    /// visible. Text and slider assignments raise the matching change events.
    /// </summary>
    internal void ApplyCustomStyleEditorState(CustomStyleEditorState state)
    {
        CustomAnnotationStyleEditorTitleText.Text = state.Title;
        CustomStyleFamilyText.Text = state.FamilyLabel;
        CustomStyleNameTextBox.Text = state.Name;
        CustomStyleStrokeColorTextBox.Text = state.StrokeColorText;
        CustomStyleStrokeThicknessSlider.Value = state.StrokeThickness;
        CustomStyleStrokeOpacitySlider.Value = state.StrokeOpacityPercent;
        CustomStyleFillToggle.IsChecked = state.HasFill;
        CustomStyleFillColorTextBox.Text = state.FillColorText;
        CustomStyleFillOpacitySlider.Value = state.FillOpacityPercent;
        CustomAnnotationStyleEditorPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Unlike CustomStyleEditorState, the draft has no title or family label, only the fields the
    /// user can edit.
    /// </summary>
    internal CustomStyleEditorDraft GetCustomStyleEditorDraft()
    {
        return new CustomStyleEditorDraft(
            CustomStyleNameTextBox.Text,
            CustomStyleStrokeColorTextBox.Text,
            CustomStyleStrokeThicknessSlider.Value,
            CustomStyleStrokeOpacitySlider.Value,
            CustomStyleFillToggle.IsChecked == true,
            CustomStyleFillColorTextBox.Text,
            CustomStyleFillOpacitySlider.Value);
    }

    internal void HideCustomStyleEditor()
    {
        CustomAnnotationStyleEditorPanel.Visibility = Visibility.Collapsed;
    }

    internal void FocusCustomStyleNameEditor()
    {
        CustomStyleNameTextBox.Focus();
        CustomStyleNameTextBox.SelectAll();
    }

    internal void SetCustomStyleStatus(string message, System.Windows.Media.Brush foreground)
    {
        CustomAnnotationStyleEditorStatusText.Text = message;
        CustomAnnotationStyleEditorStatusText.Foreground = foreground;
    }

    internal void SetCustomStyleFamilyLabel(string text)
    {
        CustomStyleFamilyText.Text = text;
    }

    /// <summary>
    /// Besides disabling input, the fill grid is dimmed to 0.55 opacity so the off state is
    /// visible.
    /// </summary>
    internal void SetCustomStyleFillEditorEnabled(bool enabled)
    {
        CustomStyleFillEditorGrid.IsEnabled = enabled;
        CustomStyleFillEditorGrid.Opacity = enabled ? 1.0 : 0.55;
    }

    internal string GetCustomStyleStrokeColorText()
    {
        return CustomStyleStrokeColorTextBox.Text;
    }

    internal string GetCustomStyleFillColorText()
    {
        return CustomStyleFillColorTextBox.Text;
    }

    /// <summary>
    /// The presets sequence is set as ItemsSource as given, replacing the previous list on each
    /// call.
    /// </summary>
    internal void SetMotionExportPresentation(string summary, IEnumerable<MotionExportPreset> presets)
    {
        MotionExportSummaryText.Text = summary;
        MotionExportPresetList.ItemsSource = presets;
    }

    internal void SetMotionExportPopupOpen(bool isOpen)
    {
        MotionExportPopup.IsOpen = isOpen;
    }

    /// <summary>
    /// Input for ApplyCustomStyleEditorState. Opacities are percentages written straight to their
    /// sliders.
    /// </summary>
    internal sealed record CustomStyleEditorState(
        string Title,
        string FamilyLabel,
        string Name,
        string StrokeColorText,
        double StrokeThickness,
        double StrokeOpacityPercent,
        bool HasFill,
        string FillColorText,
        double FillOpacityPercent);

    /// <summary>
    /// Snapshot returned by GetCustomStyleEditorDraft, in the same field order as the editor
    /// controls.
    /// </summary>
    internal sealed record CustomStyleEditorDraft(
        string Name,
        string StrokeColorText,
        double StrokeThickness,
        double StrokeOpacityPercent,
        bool HasFill,
        string FillColorText,
        double FillOpacityPercent);

    /// <summary>
    /// Used both to write and read the appearance editor through
    /// ApplyAnnotationAppearanceEditorState and GetAnnotationAppearanceEditorState.
    /// </summary>
    internal sealed record AnnotationAppearanceEditorState(
        string StrokeColorText,
        double StrokeThickness,
        double StrokeOpacityPercent,
        bool HasFill,
        string FillColorText,
        double FillOpacityPercent);

    /// <summary>
    /// Calls both logical Focus and Keyboard.Focus on the recorder host so it receives key events.
    /// </summary>
    internal void FocusHotkeyRecorder()
    {
        HotkeyRecorderHost.Focus();
        System.Windows.Input.Keyboard.Focus(HotkeyRecorderHost);
    }

    /// <summary>
    /// Shared by Loaded and the layout root's SizeChanged; it only schedules a pass and never lays
    /// out directly.
    /// </summary>
    private void OnAdaptiveOverflowLayoutInvalidated(object? sender, EventArgs e)
    {
        QueueAdaptiveOverflowLayoutStable();
    }

    /// <summary>
    /// True while a layout pass is waiting on the dispatcher, so a burst of size changes produces
    /// only one pass.
    /// </summary>
    private bool _adaptiveOverflowLayoutQueued;
    /// <summary>
    /// Re-entrancy guard: UpdateLayout inside the pass can raise SizeChanged, which would otherwise
    /// queue another pass while one is running.
    /// </summary>
    private bool _isApplyingAdaptiveOverflowLayout;
    /// <summary>
    /// Set once the popup offsets have been reset, clamped or set by drag. Until then, opening
    /// resets to the default corner.
    /// </summary>
    private bool _annotationPropertiesPopupPlacementInitialized;
    /// <summary>
    /// Drag state: the start point is in placement target coordinates, and the two start offsets
    /// are the popup offsets at mouse down.
    /// </summary>
    private bool _isAnnotationPropertiesPopupDragging;
    private bool _suppressAnnotationStyleButtonToggleHandling;
    private System.Windows.Point _annotationPropertiesPopupDragStartPoint;
    private double _annotationPropertiesPopupDragStartHorizontalOffset;
    private double _annotationPropertiesPopupDragStartVerticalOffset;

    /// <summary>
    /// Schedules nothing if a pass is already queued, a pass is running, or the control is not
    /// loaded yet.
    /// </summary>
    private void QueueAdaptiveOverflowLayoutStable()
    {
        if (_adaptiveOverflowLayoutQueued
            || _isApplyingAdaptiveOverflowLayout
            || IsLoaded == false)
        {
            return;
        }

        _adaptiveOverflowLayoutQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is cleared before the pass runs. Invalidations raised during the pass are
            // blocked by _isApplyingAdaptiveOverflowLayout instead, and later ones queue normally.
            _adaptiveOverflowLayoutQueued = false;
            ApplyAdaptiveOverflowLayoutStable();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// First shows every primary button and hides the overflow group, then measures. If the bar is
    /// too wide, it shows the overflow group and moves candidates into it one by one until the bar
    /// fits. For example, with viewport 800 and desired 900, showing the group might give 930;
    /// moving Save (say 90 wide) gives 840; moving Open Image (say 60) gives 780, which fits, so
    /// the loop stops.
    /// </summary>
    private void ApplyAdaptiveOverflowLayoutStable()
    {
        if (_isApplyingAdaptiveOverflowLayout || IsLoaded == false)
        {
            return;
        }

        _isApplyingAdaptiveOverflowLayout = true;
        try
        {
            foreach (var candidate in _adaptiveOverflowCandidates)
            {
                candidate.PrimaryElement.Visibility = Visibility.Visible;
                candidate.OverflowElement.Visibility = Visibility.Collapsed;
            }

            AdaptiveOverflowCommandGroup.Visibility = Visibility.Collapsed;
            // Unchecking closes any open overflow menu, since its contents may change in this
            // pass.
            AdaptiveOverflowButton.IsChecked = false;
            // Forces a synchronous measure so DesiredSize reflects the visibility changes just
            // made before widths are compared.
            UpdateLayout();

            var viewportWidth = EditorCommandBarLayoutRoot.ActualWidth;
            // An ActualWidth of 0, such as before the first layout, skips overflow entirely and
            // leaves all primary buttons visible.
            if (viewportWidth > 0 && GetDesiredCommandBarWidth() > viewportWidth)
            {
                // The overflow group is shown before anything is moved, because it takes up bar
                // width that the fit check must include.
                AdaptiveOverflowCommandGroup.Visibility = Visibility.Visible;
                UpdateLayout();
                foreach (var candidate in _adaptiveOverflowCandidates)
                {
                    // Checked before each move. If the bar is still too wide after all four moves,
                    // the loop simply ends with every candidate in overflow.
                    if (GetDesiredCommandBarWidth() <= viewportWidth)
                    {
                        break;
                    }

                    candidate.PrimaryElement.Visibility = Visibility.Collapsed;
                    candidate.OverflowElement.Visibility = Visibility.Visible;
                    UpdateLayout();
                }
            }
        }
        finally
        {
            _isApplyingAdaptiveOverflowLayout = false;
        }

        // The bar's layout may have changed the placement target's size, so an open popup is
        // clamped again after layout settles.
        if (IsAnnotationStylePopupOpen)
        {
            Dispatcher.BeginInvoke(
                new Action(ClampAnnotationPropertiesPopupToPlacementTarget),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Sums the desired widths of the three top-level groups. The adaptive overflow group counts
    /// only through whichever of these contains it.
    /// </summary>
    private double GetDesiredCommandBarWidth()
    {
        return LeftCommandGroups.DesiredSize.Width
            + ToolsCommandGroup.DesiredSize.Width
            + RightCommandGroups.DesiredSize.Width;
    }

    /// <summary>
    /// Also refreshes the scroll viewer's MaxHeight, so the measurements used by the reset or clamp
    /// below use the current target height.
    /// </summary>
    private void PrepareAnnotationPropertiesPopupPlacement(bool resetToDefault)
    {
        var placementTarget = ResolveAnnotationPropertiesPopupPlacementTarget();
        UpdateAnnotationPropertiesPopupScrollViewerMaxHeight(placementTarget);
        // Offsets are relative to the placement target, so switching to a different target forces
        // a reset to the default corner.
        if (ReferenceEquals(AnnotationStylePopup.PlacementTarget, placementTarget) == false)
        {
            AnnotationStylePopup.PlacementTarget = placementTarget;
            resetToDefault = true;
        }

        if (resetToDefault)
        {
            ResetAnnotationPropertiesPopupPlacement();
        }
        else
        {
            ClampAnnotationPropertiesPopupToPlacementTarget();
        }
    }

    /// <summary>
    /// Prefers the window's element named ViewportShellControl. Without it, the window is used, and
    /// if the control is not hosted in a window, the control itself.
    /// </summary>
    private FrameworkElement ResolveAnnotationPropertiesPopupPlacementTarget()
    {
        var window = System.Windows.Window.GetWindow(this);
        var viewportShell = window?.FindName("ViewportShellControl") as FrameworkElement;
        if (viewportShell != null)
        {
            return viewportShell;
        }

        if (window == null)
        {
            return this;
        }

        return window;
    }

    /// <summary>
    /// Default spot is the top-right corner, inset by the margin. For a target 1000 wide and a
    /// popup 320 wide, the horizontal offset is max(24, 1000 − 320 − 24) = 656, and the vertical
    /// offset is 24.
    /// </summary>
    private void ResetAnnotationPropertiesPopupPlacement()
    {
        var placementTarget = ResolveAnnotationPropertiesPopupPlacementTarget();
        UpdateAnnotationPropertiesPopupScrollViewerMaxHeight(placementTarget);
        var popupSize = MeasureAnnotationPropertiesPopup();
        // Widening to at least popup width plus both margins keeps the formula below from going
        // under the margin. A target 300 wide with a 320 popup gives targetWidth 368 and an offset
        // of 24.
        var targetWidth = Math.Max(placementTarget.ActualWidth, popupSize.Width + (AnnotationPropertiesPopupViewportMargin * 2.0));
        var defaultHorizontalOffset = Math.Max(
            AnnotationPropertiesPopupViewportMargin,
            targetWidth - popupSize.Width - AnnotationPropertiesPopupViewportMargin);

        AnnotationStylePopup.HorizontalOffset = defaultHorizontalOffset;
        AnnotationStylePopup.VerticalOffset = AnnotationPropertiesPopupViewportMargin;
        _annotationPropertiesPopupPlacementInitialized = true;
    }

    /// <summary>
    /// Keeps the current offsets inside the target with the margin on every side. Each maximum is
    /// at least the margin, so Math.Clamp always gets min ≤ max. For a target 600×500 and a popup
    /// 320×400, the maximums are 256 and max(24, 76) = 76; a horizontal offset of 400 becomes 256.
    /// </summary>
    private void ClampAnnotationPropertiesPopupToPlacementTarget()
    {
        // With no FrameworkElement target there is nothing to clamp against, and the offsets stay
        // unchanged.
        if (AnnotationStylePopup.PlacementTarget is not FrameworkElement placementTarget)
        {
            return;
        }

        UpdateAnnotationPropertiesPopupScrollViewerMaxHeight(placementTarget);
        var popupSize = MeasureAnnotationPropertiesPopup();
        var maxHorizontalOffset = Math.Max(
            AnnotationPropertiesPopupViewportMargin,
            placementTarget.ActualWidth - popupSize.Width - AnnotationPropertiesPopupViewportMargin);
        var maxVerticalOffset = Math.Max(
            AnnotationPropertiesPopupViewportMargin,
            placementTarget.ActualHeight - popupSize.Height - AnnotationPropertiesPopupViewportMargin);

        AnnotationStylePopup.HorizontalOffset = Math.Clamp(
            AnnotationStylePopup.HorizontalOffset,
            AnnotationPropertiesPopupViewportMargin,
            maxHorizontalOffset);
        AnnotationStylePopup.VerticalOffset = Math.Clamp(
            AnnotationStylePopup.VerticalOffset,
            AnnotationPropertiesPopupViewportMargin,
            maxVerticalOffset);
        _annotationPropertiesPopupPlacementInitialized = true;
    }

    /// <summary>
    /// Measures the overlay root with unlimited space to get its natural size. Its height is still
    /// limited by the scroll viewer's MaxHeight set beforehand.
    /// </summary>
    private System.Windows.Size MeasureAnnotationPropertiesPopup()
    {
        AnnotationPropertiesOverlayRoot.Measure(
            new System.Windows.Size(
                double.PositiveInfinity,
                double.PositiveInfinity));
        return AnnotationPropertiesOverlayRoot.DesiredSize;
    }

    /// <summary>
    /// MaxHeight is the target height minus both margins, but never less than 460. A target 1000
    /// tall gives 952, while a target 400 tall gives 460, which is taller than the target. A
    /// missing target or a zero height also gives 460.
    /// </summary>
    private void UpdateAnnotationPropertiesPopupScrollViewerMaxHeight(FrameworkElement? placementTarget)
    {
        if (placementTarget == null || placementTarget.ActualHeight <= 0)
        {
            AnnotationStylePopupScrollViewer.MaxHeight = AnnotationPropertiesPopupFallbackMaxHeight;
            return;
        }

        var desiredMaxHeight = placementTarget.ActualHeight - (AnnotationPropertiesPopupViewportMargin * 2.0);
        AnnotationStylePopupScrollViewer.MaxHeight = Math.Max(
            AnnotationPropertiesPopupFallbackMaxHeight,
            desiredMaxHeight);
    }

    /// <summary>
    /// Releases mouse capture only when the header drag host holds it, so capture taken by any
    /// other element is left alone.
    /// </summary>
    private void StopAnnotationPropertiesPopupDrag()
    {
        _isAnnotationPropertiesPopupDragging = false;
        if (System.Windows.Input.Mouse.Captured is UIElement captured
            && ReferenceEquals(captured, AnnotationPropertiesHeaderDragHost))
        {
            System.Windows.Input.Mouse.Capture(null);
        }
    }

    /// <summary>
    /// Does nothing without a window. Routed commands are queried and executed with the window as
    /// target, so command routing starts there. Other commands use plain CanExecute and Execute. In
    /// both cases, a false CanExecute skips execution.
    /// </summary>
    private void ExecuteWindowCommand(System.Windows.Input.ICommand command, object? parameter = null)
    {
        var window = System.Windows.Window.GetWindow(this);
        if (window == null)
        {
            return;
        }

        if (command is System.Windows.Input.RoutedCommand routedCommand)
        {
            if (!routedCommand.CanExecute(parameter, window))
            {
                return;
            }

            routedCommand.Execute(parameter, window);
            return;
        }

        if (!command.CanExecute(parameter))
        {
            return;
        }

        command.Execute(parameter);
    }

    /// <summary>
    /// Only relays the event; deciding what to open is left to the host.
    /// </summary>
    private void OpenAnnotationStyleButton_Checked(object sender, RoutedEventArgs e)
    {
        AnnotationStyleButtonChecked?.Invoke(sender, e);
    }

    /// <summary>
    /// A user unchecking the button closes the open popup. Programmatic unchecks from this class
    /// set the suppression flag and are ignored here.
    /// </summary>
    private void OpenAnnotationStyleButton_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_suppressAnnotationStyleButtonToggleHandling)
        {
            return;
        }

        if (AnnotationStylePopup.IsOpen)
        {
            CloseAnnotationPropertiesPopup();
        }
    }

    /// <summary>
    /// Runs however the popup closed. It ends any drag and unchecks the toggle without re-entering
    /// the Unchecked handler, then notifies the host.
    /// </summary>
    private void AnnotationPropertiesPopup_Closed(object? sender, EventArgs e)
    {
        StopAnnotationPropertiesPopupDrag();
        _suppressAnnotationStyleButtonToggleHandling = true;
        try
        {
            AnnotationStyleButton.IsChecked = false;
        }
        finally
        {
            _suppressAnnotationStyleButtonToggleHandling = false;
        }

        AnnotationPropertiesPopupClosed?.Invoke(sender, e);
    }

    private void AnnotationStyleFamilyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        AnnotationStyleFamilySelectionChanged?.Invoke(sender, e);
    }

    private void AnnotationVariantComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        AnnotationVariantSelectionChanged?.Invoke(sender, e);
    }

    private void AnnotationStylePresetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        AnnotationStylePresetSelectionChanged?.Invoke(sender, e);
    }

    private void UseSelectedStyleAsFamilyDefaultButton_Click(object sender, RoutedEventArgs e)
    {
        UseSelectedStyleAsFamilyDefaultClicked?.Invoke(sender, e);
    }

    private void ApplySavedFamilyDefaultToSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        ApplySavedFamilyDefaultToSelectionClicked?.Invoke(sender, e);
    }

    private void CustomStyleStrokeColorTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        CustomStyleStrokeColorChanged?.Invoke(sender, e);
    }

    private void CustomStyleFillColorTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        CustomStyleFillColorChanged?.Invoke(sender, e);
    }

    private void CustomStyleStrokeColorPickerButton_Click(object sender, RoutedEventArgs e)
    {
        CustomStyleStrokeColorPickerClicked?.Invoke(sender, e);
    }

    private void CustomStyleFillColorPickerButton_Click(object sender, RoutedEventArgs e)
    {
        CustomStyleFillColorPickerClicked?.Invoke(sender, e);
    }

    private void CustomStyleFillToggle_Changed(object sender, RoutedEventArgs e)
    {
        CustomStyleFillToggleChanged?.Invoke(sender, e);
    }

    private void AnnotationTextEditorTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        AnnotationTextEditorTextChanged?.Invoke(sender, e);
    }

    private void ApplyAnnotationTextButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyAnnotationTextEditClicked?.Invoke(sender, e);
    }

    private void CancelAnnotationTextButton_Click(object sender, RoutedEventArgs e)
    {
        CancelAnnotationTextEditClicked?.Invoke(sender, e);
    }

    private void CloseAnnotationPropertiesButton_Click(object sender, RoutedEventArgs e)
    {
        CloseAnnotationPropertiesPopup();
    }

    private void RepairRectangleSelectionModeButton_Click(object sender, RoutedEventArgs e)
    {
        RepairRectangleSelectionModeRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RepairBrushSelectionModeButton_Click(object sender, RoutedEventArgs e)
    {
        RepairBrushSelectionModeRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RedactionPixelBlockSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        RedactionPixelBlockSizeChanged?.Invoke(sender, e);
    }

    /// <summary>
    /// Called before writing a zoom value in code, so the change it causes is not reported back as
    /// a user change.
    /// </summary>
    internal void SuppressNextMagnifyZoomChangedValue(double value)
    {
        _suppressedMagnifyZoomChangedValue = value;
    }

    /// <summary>
    /// A pending suppressed value is always consumed by the next change. It swallows the change
    /// only if the new value is within 0.05; for example, 2.0 swallows 2.03 but not 2.5. Changes
    /// that get through are relayed only if the slider has keyboard focus or mouse capture, so
    /// other programmatic changes are not relayed either.
    /// </summary>
    private void MagnifyZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (sender is not Slider slider)
        {
            return;
        }

        if (_suppressedMagnifyZoomChangedValue is { } suppressedMagnifyZoomChangedValue)
        {
            _suppressedMagnifyZoomChangedValue = null;
            if (Math.Abs(suppressedMagnifyZoomChangedValue - e.NewValue) <= 0.05)
            {
                return;
            }
        }

        if (slider.IsKeyboardFocusWithin == false
            && slider.IsKeyboardFocused == false
            && slider.IsMouseCaptureWithin == false)
        {
            return;
        }

        MagnifyZoomChanged?.Invoke(sender, e);
    }

    private void AnnotationAppearanceStrokeColorTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        AnnotationAppearanceStrokeColorChanged?.Invoke(sender, e);
    }

    private void AnnotationAppearanceStrokeColorPickerButton_Click(object sender, RoutedEventArgs e)
    {
        AnnotationAppearanceStrokeColorPickerClicked?.Invoke(sender, e);
    }

    private void AnnotationAppearanceStrokeThicknessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        AnnotationAppearanceStrokeThicknessChanged?.Invoke(sender, e);
    }

    private void AnnotationAppearanceStrokeOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        AnnotationAppearanceStrokeOpacityChanged?.Invoke(sender, e);
    }

    private void AnnotationAppearanceFillToggle_Changed(object sender, RoutedEventArgs e)
    {
        AnnotationAppearanceFillToggleChanged?.Invoke(sender, e);
    }

    private void AnnotationAppearanceFillColorTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        AnnotationAppearanceFillColorChanged?.Invoke(sender, e);
    }

    private void AnnotationAppearanceFillColorPickerButton_Click(object sender, RoutedEventArgs e)
    {
        AnnotationAppearanceFillColorPickerClicked?.Invoke(sender, e);
    }

    private void AnnotationAppearanceFillOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        AnnotationAppearanceFillOpacityChanged?.Invoke(sender, e);
    }

    /// <summary>
    /// Presses on the close button, or anything inside it, do not start a drag. A drag records the
    /// start point relative to the placement target and the current offsets, then captures the
    /// mouse so moves outside the header keep tracking. Marking the event handled keeps the press
    /// from reaching the header's children.
    /// </summary>
    private void AnnotationPropertiesHeaderDragHost_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source
            && IsDescendantOf(source, CloseAnnotationPropertiesButton))
        {
            return;
        }

        if (AnnotationStylePopup.PlacementTarget is not System.Windows.IInputElement placementTarget
            || sender is not System.Windows.UIElement dragHost)
        {
            return;
        }

        _isAnnotationPropertiesPopupDragging = true;
        _annotationPropertiesPopupDragStartPoint = e.GetPosition(placementTarget);
        _annotationPropertiesPopupDragStartHorizontalOffset = AnnotationStylePopup.HorizontalOffset;
        _annotationPropertiesPopupDragStartVerticalOffset = AnnotationStylePopup.VerticalOffset;
        System.Windows.Input.Mouse.Capture(dragHost);
        e.Handled = true;
    }

    /// <summary>
    /// New offset is start offset plus pointer travel. With a start offset of (656, 24) and the
    /// pointer moved by (−100, 50), the request is (556, 74), which is then clamped to the target.
    /// </summary>
    private void AnnotationPropertiesHeaderDragHost_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_isAnnotationPropertiesPopupDragging == false
            || AnnotationStylePopup.PlacementTarget is not System.Windows.IInputElement placementTarget)
        {
            return;
        }

        var currentPoint = e.GetPosition(placementTarget);
        var deltaX = currentPoint.X - _annotationPropertiesPopupDragStartPoint.X;
        var deltaY = currentPoint.Y - _annotationPropertiesPopupDragStartPoint.Y;
        SetClampedAnnotationPropertiesPopupOffsets(
            _annotationPropertiesPopupDragStartHorizontalOffset + deltaX,
            _annotationPropertiesPopupDragStartVerticalOffset + deltaY);
        e.Handled = true;
    }

    /// <summary>
    /// Ignored unless a drag is in progress, so ordinary clicks in the header pass through
    /// unhandled.
    /// </summary>
    private void AnnotationPropertiesHeaderDragHost_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_isAnnotationPropertiesPopupDragging == false)
        {
            return;
        }

        StopAnnotationPropertiesPopupDrag();
        e.Handled = true;
    }

    /// <summary>
    /// Covers capture taken away by something else, such as another element capturing the mouse, so
    /// the drag flag does not stay set.
    /// </summary>
    private void AnnotationPropertiesHeaderDragHost_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_isAnnotationPropertiesPopupDragging)
        {
            StopAnnotationPropertiesPopupDrag();
        }
    }

    /// <summary>
    /// These popup buttons carry no logic of their own; they raise commands through
    /// ExecuteWindowCommand so the window's command bindings decide what happens.
    /// </summary>
    private void AnnotationPropertiesCopyStyleButton_Click(object sender, RoutedEventArgs e)
    {
        ExecuteWindowCommand(EditorCommandBarCommands.CopySelectedAnnotationStyle);
    }

    private void AnnotationPropertiesPasteStyleButton_Click(object sender, RoutedEventArgs e)
    {
        ExecuteWindowCommand(EditorCommandBarCommands.ApplyCopiedAnnotationStyle);
    }

    private void AnnotationPropertiesBringSelectionToFrontButton_Click(object sender, RoutedEventArgs e)
    {
        ExecuteWindowCommand(EditorCommandBarCommands.BringSelectedAnnotationsForward);
    }

    private void AnnotationPropertiesSendSelectionToBackButton_Click(object sender, RoutedEventArgs e)
    {
        ExecuteWindowCommand(EditorCommandBarCommands.SendSelectedAnnotationsBackward);
    }

    private void AnnotationPropertiesDuplicateSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        ExecuteWindowCommand(EditorCommandBarCommands.DuplicateSelectedAnnotation);
    }

    private void AnnotationPropertiesDeleteSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        // Delete uses the standard ApplicationCommands.Delete routed command, with the window as
        // target.
        ExecuteWindowCommand(System.Windows.Input.ApplicationCommands.Delete);
    }

    private void AnnotationTextEditorTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        AnnotationTextEditorKeyDown?.Invoke(sender, e);
    }

    /// <summary>
    /// Walks visual parents starting from the child itself, so an element counts as its own
    /// descendant. It returns false once the root's parent is null.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject child, DependencyObject ancestor)
    {
        DependencyObject? current = child;
        while (current != null)
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }

            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    private void MotionAnnotationDurationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        MotionAnnotationDurationSelectionChanged?.Invoke(sender, e);
    }

    private void HotkeyEditorPopup_Closed(object? sender, EventArgs e)
    {
        HotkeyEditorPopupClosed?.Invoke(sender, e);
    }

    private void HotkeyRecorderHost_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        HotkeyRecorderPreviewKeyDown?.Invoke(sender, e);
    }

    private void HotkeyRecorderHost_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        HotkeyRecorderPreviewKeyUp?.Invoke(sender, e);
    }

    private void HotkeyRecorderHost_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        HotkeyRecorderPreviewLostKeyboardFocus?.Invoke(sender, e);
    }

    /// <summary>
    /// Thumb drag events bubble out of each slider's thumb, so handlers added on the slider see
    /// them. They bracket a thumb drag for the host. Value changes from the keyboard or track
    /// clicks raise no drag events.
    /// </summary>
    private void RegisterAnnotationPropertySliderHistoryCoalescing(params Slider[] sliders)
    {
        foreach (var slider in sliders)
        {
            slider.AddHandler(
                Thumb.DragStartedEvent,
                new DragStartedEventHandler(AnnotationPropertySlider_DragStarted));
            slider.AddHandler(
                Thumb.DragCompletedEvent,
                new DragCompletedEventHandler(AnnotationPropertySlider_DragCompleted));
        }
    }

    /// <summary>
    /// Only the sender is passed on; the drag event args are replaced with EventArgs.Empty.
    /// </summary>
    private void AnnotationPropertySlider_DragStarted(object sender, DragStartedEventArgs e)
    {
        AnnotationPropertySliderGestureStarted?.Invoke(sender, EventArgs.Empty);
    }

    private void AnnotationPropertySlider_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        AnnotationPropertySliderGestureCompleted?.Invoke(sender, EventArgs.Empty);
    }

    /// <summary>
    /// Same bounds as ClampAnnotationPropertiesPopupToPlacementTarget, but applied to the given
    /// offsets. Without a FrameworkElement target, the offsets are set unclamped. For a target 800
    /// wide and a popup 320 wide, a requested horizontal offset of −10 becomes 24, and 600 becomes
    /// 456.
    /// </summary>
    private void SetClampedAnnotationPropertiesPopupOffsets(double horizontalOffset, double verticalOffset)
    {
        if (AnnotationStylePopup.PlacementTarget is not FrameworkElement placementTarget)
        {
            AnnotationStylePopup.HorizontalOffset = horizontalOffset;
            AnnotationStylePopup.VerticalOffset = verticalOffset;
            return;
        }

        UpdateAnnotationPropertiesPopupScrollViewerMaxHeight(placementTarget);
        var popupSize = MeasureAnnotationPropertiesPopup();
        var maxHorizontalOffset = Math.Max(
            AnnotationPropertiesPopupViewportMargin,
            placementTarget.ActualWidth - popupSize.Width - AnnotationPropertiesPopupViewportMargin);
        var maxVerticalOffset = Math.Max(
            AnnotationPropertiesPopupViewportMargin,
            placementTarget.ActualHeight - popupSize.Height - AnnotationPropertiesPopupViewportMargin);

        AnnotationStylePopup.HorizontalOffset = Math.Clamp(
            horizontalOffset,
            AnnotationPropertiesPopupViewportMargin,
            maxHorizontalOffset);
        AnnotationStylePopup.VerticalOffset = Math.Clamp(
            verticalOffset,
            AnnotationPropertiesPopupViewportMargin,
            maxVerticalOffset);
        _annotationPropertiesPopupPlacementInitialized = true;
    }
}
