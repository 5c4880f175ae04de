/*
 * Handles the Annotation Properties side of the editor: it copies the current selection into the
 * command-bar editors (style preset section, redaction pixel block size, magnify zoom, appearance,
 * custom preset editor) and applies user edits back to the annotation session. The selection lives
 * in `_selectedAnnotations` plus the primary `_selectedAnnotation`, and most methods read or
 * replace these two fields. Each Sync method raises a suppress flag while it writes into the
 * panel, and the matching change handler returns early while that flag is set, so a value shown in
 * the panel is not applied back to the annotation. A committed edit usually follows the same
 * order: mutate through a service, reselect the result with `SetSelectedAnnotation(s)`, then
 * `RefreshState`, mark the still session dirty and post a workflow status. Text-edit preview,
 * custom preset saving, cursor resolution, capture-surface clamping and thin test and interface
 * forwarders complete the file.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Dallario.Editor.Controls;
using Dallario.Models;
using Dallario.Services;
using Dallario.ViewModels;

namespace Dallario;

internal sealed partial class EditorAnnotationController : IEditorViewportAnnotationInteractionHost, IEditorMotionAnnotationSink
{
        /// <summary>
        /// Always shows the preset section and names the family from the selected annotation's
        /// style first, then the selected style family, then the literal word "current" when
        /// neither exists.
        /// </summary>
        private void SyncAnnotationStylePresetSectionState()
        {
            Annotation.ShowAnnotationStylePresetSection = true;
            var familyLabel = _selectedAnnotation?.Style.FamilyLabel
                ?? Annotation.SelectedStyleFamily?.Label
                ?? "current";
            Annotation.AnnotationStylePresetSectionDescription =
                $"Adjust the current {familyLabel} selection here, then reuse or capture the result as a preset without leaving Annotation Properties.";
        }

        /// <summary>
        /// The pixel block size editor is enabled only when the selection is non-empty, every
        /// selected item is a redaction, and each uses the pixelate effect; a single non-redaction
        /// or a blur-style redaction in the selection disables it.
        /// </summary>
        private void SyncRedactionPixelBlockSizeEditingState()
        {
            var redactions = _selectedAnnotations.OfType<RedactionAnnotation>().ToArray();
            var supportsRedactionSize = redactions.Length > 0
                && redactions.Length == _selectedAnnotations.Count
                && redactions.All(redaction => redaction.Style.RedactionEffectKind.GetValueOrDefault() == RedactionEffectKind.Pixelate);
            Annotation.CanEditRedactionPixelBlockSize = supportsRedactionSize;
            if (!supportsRedactionSize)
            {
                return;
            }

            // The primary annotation supplies the shown size when it is a redaction; otherwise the
            // last redaction in selection order does.
            var referenceRedaction = _selectedAnnotation as RedactionAnnotation ?? redactions[^1];
            // While this flag is set, `HandleRedactionPixelBlockSizeChanged` ignores the change
            // event raised by the property write below; the `finally` block clears the flag even
            // if the setter throws.
            _suppressRedactionPixelBlockSizeHandling = true;
            try
            {
                Annotation.RedactionPixelBlockSize = referenceRedaction.PixelBlockSize;
            }
            finally
            {
                _suppressRedactionPixelBlockSizeHandling = false;
            }
        }

        /// <summary>
        /// Magnify zoom can be edited only when exactly one annotation is selected and it is a
        /// magnify annotation.
        /// </summary>
        private void SyncMagnifyZoomEditingState()
        {
            var magnifySelection = _selectedAnnotations.Count == 1
                ? _selectedAnnotation as MagnifyAnnotation
                : null;

            Annotation.CanEditMagnifyZoom = magnifySelection is not null;
            if (magnifySelection is null)
            {
                return;
            }

            // The panel works in percent, so a resolved scale of 2 is shown as 200.
            var resolvedZoomPercent = ResolveMagnifyAnnotationScale(magnifySelection) * 100d;
            _suppressMagnifyZoomHandling = true;
            try
            {
                // Two guards cover the write: the command bar is told to skip the next change
                // carrying this exact value, and the flag makes `ApplyMagnifyZoomToSelection`
                // return early.
                _commandBarControl.SuppressNextMagnifyZoomChangedValue(resolvedZoomPercent);
                Annotation.MagnifyZoomPercent = resolvedZoomPercent;
            }
            finally
            {
                _suppressMagnifyZoomHandling = false;
            }
        }

        /// <summary>
        /// Every non-null annotation exposes a stroke colour; null means no single annotation is
        /// being edited.
        /// </summary>
        private static bool SupportsAnnotationStrokeColorEditing(AnnotationElement? annotation) => annotation is not null;

        /// <summary>
        /// Only the listed kinds expose a thickness editor; other kinds keep their current
        /// thickness when appearance edits are applied.
        /// </summary>
        private static bool SupportsAnnotationStrokeThicknessEditing(AnnotationElement? annotation) =>
            annotation is RectangleAnnotation or CalloutAnnotation or ArrowAnnotation or StrokeAnnotation
                or MagnifyAnnotation or NumberedStepAnnotation or SpotlightAnnotation or RedactionAnnotation;

        private static bool SupportsAnnotationStrokeOpacityEditing(AnnotationElement? annotation) => annotation is not null;

        /// <summary>
        /// Kinds with a fill editor. Flood fill is on this list but not on the thickness list, so
        /// its fill can be edited while its thickness cannot.
        /// </summary>
        private static bool SupportsAnnotationFillEditing(AnnotationElement? annotation) =>
            annotation is RectangleAnnotation or CalloutAnnotation or NumberedStepAnnotation or SpotlightAnnotation or RedactionAnnotation or FloodFillAnnotation;

        /// <summary>
        /// Fills the appearance panel from the single selected annotation's style and shows the
        /// sub-editors its kind supports. The suppress flag keeps the panel's change events from
        /// applying the values back.
        /// </summary>
        private void SyncAnnotationAppearanceEditingState()
        {
            // With zero or several selected annotations, null is passed to every support check, so
            // all sub-editors are hidden and the method stops before touching the editor values.
            var annotation = _selectedAnnotations.Count == 1 ? _selectedAnnotation : null;
            Annotation.CanEditAnnotationAppearance = annotation is not null;
            Annotation.ShowAnnotationStrokeColorEditor = SupportsAnnotationStrokeColorEditing(annotation);
            Annotation.ShowAnnotationStrokeThicknessEditor = SupportsAnnotationStrokeThicknessEditing(annotation);
            Annotation.ShowAnnotationStrokeOpacityEditor = SupportsAnnotationStrokeOpacityEditing(annotation);
            Annotation.ShowAnnotationFillEditor = SupportsAnnotationFillEditing(annotation);
            if (annotation is null)
            {
                return;
            }

            var style = annotation.Style;
            // Opacities are stored as fractions from 0 to 1 and shown as percentages, so 0.5
            // appears as 50. A missing fill becomes an empty colour text with `HasFill` set to
            // false.
            var appearanceState = new EditorCommandBarControl.AnnotationAppearanceEditorState(
                _customAnnotationStyleService.FormatHexColor(style.StrokeColor),
                style.StrokeThickness,
                style.StrokeOpacity * 100d,
                style.FillColor is not null,
                style.FillColor is { } fillColor ? _customAnnotationStyleService.FormatHexColor(fillColor) : string.Empty,
                style.FillOpacity * 100d);
            _suppressAnnotationAppearanceEditorHandling = true;
            try
            {
                _commandBarControl.ApplyAnnotationAppearanceEditorState(appearanceState);
                UpdateAnnotationAppearanceColorPreview(appearanceState.StrokeColorText, _annotationAppearanceStrokePreviewBrush, allowEmpty: false);
                // The fill preview may be empty only when there is no fill; the stroke preview
                // always needs a colour.
                UpdateAnnotationAppearanceColorPreview(appearanceState.FillColorText, _annotationAppearanceFillPreviewBrush, allowEmpty: !appearanceState.HasFill);
            }
            finally
            {
                _suppressAnnotationAppearanceEditorHandling = false;
            }
        }

        /// <summary>
        /// Reads the whole appearance editor back and applies it to the single selected annotation.
        /// It returns without change while the Sync method is writing, when the selection is not
        /// exactly one item, or when a colour text does not parse.
        /// </summary>
        private void ApplySelectedAnnotationAppearanceFromEditor()
        {
            if (_suppressAnnotationAppearanceEditorHandling || _selectedAnnotations.Count != 1 || _selectedAnnotation is null)
            {
                return;
            }

            var selectedAnnotation = _selectedAnnotation;
            var appearanceState = _commandBarControl.GetAnnotationAppearanceEditorState();

            var currentStyle = selectedAnnotation.Style;
            if (!_customAnnotationStyleService.TryParseHexColor(appearanceState.StrokeColorText, out var strokeColor))
            {
                return;
            }

            // Thickness is clamped to the range 1 to 28, so an entry of 40 becomes 28 and 0.5
            // becomes 1.
            var strokeThickness = SupportsAnnotationStrokeThicknessEditing(selectedAnnotation)
                ? Math.Clamp(appearanceState.StrokeThickness, 1d, 28d)
                : currentStyle.StrokeThickness;
            // An opacity entry of 150 percent becomes 1.0 and -10 percent becomes 0.
            var strokeOpacity = SupportsAnnotationStrokeOpacityEditing(selectedAnnotation)
                ? Math.Clamp(appearanceState.StrokeOpacityPercent / 100d, 0d, 1d)
                : currentStyle.StrokeOpacity;
            var fillColor = currentStyle.FillColor;
            var fillOpacity = currentStyle.FillOpacity;
            if (SupportsAnnotationFillEditing(selectedAnnotation))
            {
                // Turning fill off clears the colour and also sets fill opacity to 0. When fill is
                // on, an unparsable fill colour abandons the whole edit, including any valid
                // stroke changes.
                if (!appearanceState.HasFill)
                {
                    fillColor = null;
                    fillOpacity = 0d;
                }
                else
                {
                    if (!_customAnnotationStyleService.TryParseHexColor(appearanceState.FillColorText, out var parsedFillColor))
                    {
                        return;
                    }

                    fillColor = parsedFillColor;
                    fillOpacity = Math.Clamp(appearanceState.FillOpacityPercent / 100d, 0d, 1d);
                }
            }

            // Prefers an existing catalog style with identical visuals; otherwise an ad-hoc style
            // is built.
            var adjustedStyle = ResolveAdjustedAnnotationStyle(currentStyle, strokeColor, strokeThickness, strokeOpacity, fillColor, fillOpacity);
            // When nothing visible changed, the method stops here, so the session is not marked
            // dirty and no new style is applied.
            if (StyleVisualPropertiesEqual(currentStyle, adjustedStyle))
            {
                return;
            }

            // No status is reported for these frequent edits. On success the editor is re-synced
            // so it shows the stored values, for example a thickness of 40 returning as 28.
            if (TryApplySelectedAnnotationStyle(adjustedStyle, reportStatus: false))
            {
                SyncAnnotationAppearanceEditingState();
            }
        }

        /// <summary>
        /// Changes the zoom of the single selected magnify annotation. While a slider gesture is
        /// active, the change is only previewed; otherwise the annotation is replaced in the
        /// session.
        /// </summary>
        private void ApplyMagnifyZoomToSelection(double requestedScale)
        {
            if (_suppressMagnifyZoomHandling
                || _selectedAnnotations.Count != 1
                || _selectedAnnotation is not MagnifyAnnotation previousAnnotation)
            {
                return;
            }

            var adjustedAnnotation = CreateAdjustedMagnifyAnnotation(previousAnnotation, requestedScale);
            if (_annotationPropertySliderGestureActive)
            {
                // A request that leaves the source rectangle unchanged, such as one clamped to the
                // same limit, removes any gesture preview rather than keeping a stale one.
                if (adjustedAnnotation.SourceBounds == previousAnnotation.SourceBounds)
                {
                    _magnifyZoomGesturePreviewAnnotation = null;
                    Annotation.SelectionPreviewAnnotation = null;
                    return;
                }

                _magnifyZoomGesturePreviewAnnotation = adjustedAnnotation;
                Annotation.SelectionPreviewAnnotation = adjustedAnnotation;
                return;
            }

            // Outside a gesture, an unchanged source rectangle means there is nothing to commit.
            if (adjustedAnnotation.SourceBounds == previousAnnotation.SourceBounds)
            {
                return;
            }

            // When the session does not replace the annotation, the method exits before the
            // selection, dirty flag or status are changed.
            if (!_annotationSessionService.Replace(previousAnnotation, adjustedAnnotation))
            {
                return;
            }

            // The new instance must be selected before `RefreshState`, because the previous
            // instance is no longer in the session.
            SetSelectedAnnotation(adjustedAnnotation);
            RefreshState();
            _host.MarkStillSessionDirty();
            _host.ApplyWorkflowStatus(new WorkflowStatus("Markup", "Updated the selected magnify zoom level."));
        }

        private MagnifyAnnotation CreateAdjustedMagnifyAnnotation(MagnifyAnnotation annotation, double requestedScale)
        {
            // Zoom is limited to the range MinimumMagnifyScale to MaximumMagnifyScale. The display
            // rectangle never changes; only the source rectangle shrinks or grows around its current
            // centre.
            // Example: a 200x100 display at 2x samples a 100x50 source.
            var clampedScale = Math.Clamp(requestedScale, MinimumMagnifyScale, MaximumMagnifyScale);
            // A lower bound of 1 keeps the source clamps valid when the capture surface has zero
            // size.
            var captureSurfaceWidth = Math.Max(1d, _viewModel.Workspace.CaptureSurfaceWidth);
            var captureSurfaceHeight = Math.Max(1d, _viewModel.Workspace.CaptureSurfaceHeight);
            // Source size is the display size divided by the scale, clamped to at least 1 and at
            // most the surface. For example, a 200x100 display at 4x gives a 50x25 source, and on
            // a surface 40 wide the width stays at 40.
            var sourceWidth = Math.Clamp(annotation.DisplayWidth / clampedScale, 1d, captureSurfaceWidth);
            var sourceHeight = Math.Clamp(annotation.DisplayHeight / clampedScale, 1d, captureSurfaceHeight);
            // The centre comes from the current source rectangle, so zooming keeps the same point
            // of interest.
            var sourceCenterX = annotation.SourceLeft + (annotation.SourceWidth / 2d);
            var sourceCenterY = annotation.SourceTop + (annotation.SourceHeight / 2d);
            // The rectangle is shifted to stay inside the surface. On a 1000-wide surface, a
            // 100-wide source centred at 980 would start at 930 and is clamped to 900. The
            // `Math.Max(0, ...)` keeps the clamp's upper bound from going below its lower bound.
            var sourceLeft = Math.Clamp(sourceCenterX - (sourceWidth / 2d), 0d, Math.Max(0d, captureSurfaceWidth - sourceWidth));
            var sourceTop = Math.Clamp(sourceCenterY - (sourceHeight / 2d), 0d, Math.Max(0d, captureSurfaceHeight - sourceHeight));

            return new MagnifyAnnotation(
                annotation.Style,
                sourceLeft,
                sourceTop,
                sourceWidth,
                sourceHeight,
                annotation.DisplayLeft,
                annotation.DisplayTop,
                annotation.DisplayWidth,
                annotation.DisplayHeight);
        }

        /// <summary>
        /// Derives the current zoom from display size over source size, taking the smaller axis. A
        /// 200x100 display over a 100x40 source gives 2 and 2.5, so the result is 2. A source with
        /// zero or negative size returns 2 directly, without clamping.
        /// </summary>
        private static double ResolveMagnifyAnnotationScale(MagnifyAnnotation annotation)
        {
            if (annotation.SourceWidth <= 0d || annotation.SourceHeight <= 0d)
            {
                return 2d;
            }

            var widthScale = annotation.DisplayWidth / annotation.SourceWidth;
            var heightScale = annotation.DisplayHeight / annotation.SourceHeight;
            return Math.Clamp(
                Math.Min(widthScale, heightScale),
                MinimumMagnifyScale,
                MaximumMagnifyScale);
        }

        /// <summary>
        /// Returns the first catalog style whose stroke, fill, dash array and redaction settings
        /// all match, taking the dash array and redaction settings from `baseStyle`. Only when no
        /// style matches is a new style built.
        /// </summary>
        private AnnotationStyle ResolveAdjustedAnnotationStyle(
            AnnotationStyle baseStyle,
            Color strokeColor,
            double strokeThickness,
            double strokeOpacity,
            Color? fillColor,
            double fillOpacity)
        {
            var matchingStyle = Annotation.Styles.FirstOrDefault(candidate =>
                StyleVisualPropertiesEqual(
                    candidate,
                    strokeColor,
                    strokeThickness,
                    strokeOpacity,
                    fillColor,
                    fillOpacity,
                    baseStyle.StrokeDashArray,
                    baseStyle.RedactionEffectKind,
                    baseStyle.RedactionEffectStrength));
            if (matchingStyle is not null)
            {
                return matchingStyle;
            }

            // The fill part of the key is the RGB hex plus the opacity, or "none". Alpha channels
            // are not written into the key, and numbers keep at most three decimals, so a
            // thickness of 3.0001 is written as 3.
            var fillToken = fillColor.HasValue
                ? $"{fillColor.Value.R:X2}{fillColor.Value.G:X2}{fillColor.Value.B:X2}:{fillOpacity:0.###}"
                : "none";
            // The ad-hoc key combines the family key with the stroke RGB, thickness, opacity and
            // fill token, so identical adjustments within a family produce the same key; for
            // example, red stroke, thickness 3, opacity 1 and no fill ends in "FF0000:3:1:none".
            return new AnnotationStyle(
                $"adhoc::{baseStyle.FamilyKey}::{strokeColor.R:X2}{strokeColor.G:X2}{strokeColor.B:X2}:{strokeThickness:0.###}:{strokeOpacity:0.###}:{fillToken}",
                "Adjusted",
                strokeColor,
                strokeThickness,
                fillColor,
                fillOpacity,
                baseStyle.StrokeDashArray,
                strokeOpacity,
                baseStyle.FamilyKey,
                baseStyle.FamilyLabel,
                "Adjusted",
                $"Adjusted {baseStyle.FamilyLabel.ToLowerInvariant()} appearance for the current selection.",
                false,
                redactionEffectKind: baseStyle.RedactionEffectKind,
                redactionEffectStrength: baseStyle.RedactionEffectStrength);
        }

        /// <summary>
        /// Compares the visual properties of `right` against `left`; it throws when either style is
        /// null.
        /// </summary>
        private static bool StyleVisualPropertiesEqual(AnnotationStyle left, AnnotationStyle right)
        {
            ArgumentNullException.ThrowIfNull(left);
            ArgumentNullException.ThrowIfNull(right);

            return StyleVisualPropertiesEqual(
                left,
                right.StrokeColor,
                right.StrokeThickness,
                right.StrokeOpacity,
                right.FillColor,
                right.FillOpacity,
                right.StrokeDashArray,
                right.RedactionEffectKind,
                right.RedactionEffectStrength);
        }

        /// <summary>
        /// Colours, including alpha, must match exactly, and so must the redaction kind and
        /// strength. Thickness and the two opacities may differ by less than 0.001, so 3.0004 and 3
        /// count as equal. Dash arrays must match element by element in the same order.
        /// </summary>
        private static bool StyleVisualPropertiesEqual(
            AnnotationStyle style,
            Color strokeColor,
            double strokeThickness,
            double strokeOpacity,
            Color? fillColor,
            double fillOpacity,
            IReadOnlyList<double> strokeDashArray,
            RedactionEffectKind? redactionEffectKind,
            int? redactionEffectStrength)
        {
            ArgumentNullException.ThrowIfNull(style);
            ArgumentNullException.ThrowIfNull(strokeDashArray);

            return style.StrokeColor.Equals(strokeColor)
                && Math.Abs(style.StrokeThickness - strokeThickness) < 0.001d
                && Math.Abs(style.StrokeOpacity - strokeOpacity) < 0.001d
                && Nullable.Equals(style.FillColor, fillColor)
                && Math.Abs(style.FillOpacity - fillOpacity) < 0.001d
                && style.StrokeDashArray.SequenceEqual(strokeDashArray)
                && style.RedactionEffectKind == redactionEffectKind
                && style.RedactionEffectStrength == redactionEffectStrength;
        }

        /// <summary>
        /// Applies the chosen visible duration to the selected annotation in the active motion
        /// frame. It does nothing without an active motion session, a selection and a chosen
        /// option, or while suppressed. The status text uses the option's label in lower case.
        /// </summary>
        internal void HandleMotionAnnotationDurationSelectionChanged()
        {
            if (_suppressMotionAnnotationDurationSelectionHandling
                || _host.ActiveMotionSession is null
                || _selectedAnnotation is null
                || Annotation.SelectedMotionAnnotationDurationOption is null)
            {
                return;
            }

            if (!_motionMarkupSessionService.TrySetFrameAnnotationVisibleDurationSeconds(
                    _host.ActiveMotionFrameIndex,
                    _selectedAnnotation,
                    Annotation.SelectedMotionAnnotationDurationOption.Seconds))
            {
                return;
            }

            _host.RefreshMotionMarkupState();
            _host.ApplyWorkflowStatus(new WorkflowStatus(
                "Markup",
                $"Updated motion visibility to {Annotation.SelectedMotionAnnotationDurationOption.Label.ToLowerInvariant()} for the selected annotation."));
        }

        /// <summary>
        /// Applies the pixel block size with a minimum of 2, so an entry of 1 becomes 2. Nothing is
        /// applied when the current selection does not qualify for block-size editing.
        /// </summary>
        internal void HandleRedactionPixelBlockSizeChanged()
        {
            if (_suppressRedactionPixelBlockSizeHandling || !Annotation.CanEditRedactionPixelBlockSize)
            {
                return;
            }

            ApplyRedactionPixelBlockSizeToSelection(Math.Max(2, Annotation.RedactionPixelBlockSize));
        }

        /// <summary>
        /// Two selections are equivalent only when they hold the same instances in the same order,
        /// so the same items in a different order are not equivalent.
        /// </summary>
        private static bool AreEquivalentSelections(IReadOnlyList<AnnotationElement> left, IReadOnlyList<AnnotationElement> right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left.Count != right.Count)
            {
                return false;
            }

            for (var index = 0; index < left.Count; index++)
            {
                if (!ReferenceEquals(left[index], right[index]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Opens the custom preset editor for the current family, seeded from the selected preset
        /// when it belongs to that family; saving over a custom base updates that preset.
        /// </summary>
        internal void OpenCustomAnnotationStyleEditor()
        {
            var styleFamily = GetCurrentAnnotationStyleFamily();
            if (styleFamily is null)
            {
                SetCustomStyleEditorStatus("Choose a style family before creating a custom preset.", isError: true);
                return;
            }

            // A selected preset seeds the editor only when its family key matches the current
            // family, ignoring case; a preset from another family is ignored.
            var baseStyle = Annotation.SelectedStyle is { } selectedStyle
                && string.Equals(selectedStyle.FamilyKey, styleFamily.Key, StringComparison.OrdinalIgnoreCase)
                    ? selectedStyle
                    : null;
            // This stored base is passed to `CreateCustomStyle` on save, which is how saving from
            // a custom base becomes an update.
            _customAnnotationStyleBaseStyle = baseStyle;
            // Without a base, the editor starts with a white stroke, thickness 3, 100 percent
            // opacity, no fill and 0 percent fill opacity, and the name "Custom <family label>". A
            // custom base keeps its own label and shows the "Edit" title.
            _commandBarControl.ApplyCustomStyleEditorState(new EditorCommandBarControl.CustomStyleEditorState(
                baseStyle?.IsCustom == true ? "Edit custom preset" : "New custom preset",
                $"Family: {styleFamily.Label}",
                baseStyle?.IsCustom == true ? baseStyle.Label : $"Custom {styleFamily.Label}",
                _customAnnotationStyleService.FormatHexColor(baseStyle?.StrokeColor ?? Colors.White),
                baseStyle?.StrokeThickness ?? 3d,
                (baseStyle?.StrokeOpacity ?? 1d) * 100d,
                baseStyle?.FillColor is not null,
                baseStyle?.FillColor is { } fillColor ? _customAnnotationStyleService.FormatHexColor(fillColor) : string.Empty,
                (baseStyle?.FillOpacity ?? 0d) * 100d));
            SetCustomStyleEditorStatus("Create a reusable preset for the current family.", isError: false);
            // Runs the stroke-colour handler and the fill-editor update once after seeding, as a
            // user edit would, before focusing the name field.
            HandleCustomStyleStrokeColorChanged();
            UpdateCustomStyleFillEditorState();
            FocusCustomStyleNameEditor();
        }

        /// <summary>
        /// Passing false keeps the stored base preset, so a later reopen or save still refers to
        /// it.
        /// </summary>
        internal void CloseCustomAnnotationStyleEditor(bool resetBaseStyle)
        {
            _commandBarControl.HideCustomStyleEditor();
            if (resetBaseStyle)
            {
                _customAnnotationStyleBaseStyle = null;
            }

            SetCustomStyleEditorStatus("Create a reusable preset for the current family.", isError: false);
        }

        /// <summary>
        /// Checks the inputs in this order: family, non-blank name, stroke colour, then fill colour
        /// only when fill is on. The first failure is shown in the editor, and the editor stays
        /// open.
        /// </summary>
        internal void SaveCustomAnnotationStyle()
        {
            var draft = _commandBarControl.GetCustomStyleEditorDraft();
            var styleFamily = GetCurrentAnnotationStyleFamily();
            if (styleFamily is null)
            {
                SetCustomStyleEditorStatus("Choose a style family before saving a custom preset.", isError: true);
                _host.ApplyWorkflowStatus(new WorkflowStatus("Preset", "No annotation style family is selected."));
                return;
            }

            if (string.IsNullOrWhiteSpace(draft.Name))
            {
                SetCustomStyleEditorStatus("Enter a preset name before saving.", isError: true);
                return;
            }

            if (!_customAnnotationStyleService.TryParseHexColor(draft.StrokeColorText, out var strokeColor))
            {
                SetCustomStyleEditorStatus("Use a valid stroke color in #RRGGBB format.", isError: true);
                return;
            }

            Color? fillColor = null;
            if (draft.HasFill)
            {
                if (!_customAnnotationStyleService.TryParseHexColor(draft.FillColorText, out var parsedFillColor))
                {
                    SetCustomStyleEditorStatus("Use a valid fill color in #RRGGBB format.", isError: true);
                    return;
                }

                fillColor = parsedFillColor;
            }

            try
            {
                // Opacity percentages are converted to fractions here without clamping, so 50
                // becomes 0.5.
                var createdStyle = _customAnnotationStyleService.CreateCustomStyle(
                    _customAnnotationStyleBaseStyle,
                    draft.Name,
                    styleFamily,
                    strokeColor,
                    draft.StrokeThickness,
                    draft.StrokeOpacityPercent / 100d,
                    fillColor,
                    draft.FillOpacityPercent / 100d);
                // The preset is inserted into or updated in the in-memory list first, and the
                // whole list is then written out, using the directory override when it is set.
                _customAnnotationStyles = _customAnnotationStyleService.Upsert(_customAnnotationStyles, createdStyle);
                _customAnnotationStyleService.Save(_customAnnotationStyles, _customAnnotationStyleDirectoryOverride);

                // Rebuilds the catalog with the new preset's key and its family as the selection,
                // then records it as the preferred style.
                RefreshAnnotationStyleCatalog(createdStyle.Key, styleFamily.Key);
                RememberPreferredStyle(createdStyle);
                // The new preset is applied to the selection only while the Select tool is active
                // and an annotation is selected; otherwise the editor state is just refreshed.
                if (Annotation.SelectedTool == AnnotationTool.Select && _selectedAnnotation is not null)
                {
                    TryApplySelectedAnnotationStyle(createdStyle);
                }
                else
                {
                    RefreshState();
                }

                _host.ApplyWorkflowStatus(new WorkflowStatus("Markup", "Annotation preset saved."));
                SetCustomStyleEditorStatus("Preset saved.", isError: false);
                _customAnnotationStyleBaseStyle = createdStyle;
                CloseCustomAnnotationStyleEditor(resetBaseStyle: true);
            }
            catch (Exception ex)
            {
                RunLog.Error("EditorAnnotationController", "Saving a custom annotation style failed.", ex);
                SetCustomStyleEditorStatus($"Could not save the custom preset: {ex.Message}", isError: true);
                _host.ApplyWorkflowStatus(new WorkflowStatus("Preset", ex.Message));
            }
        }

        /// <summary>
        /// Replaces the selection with this single annotation as the primary.
        /// </summary>
        internal void SetSelectedAnnotation(AnnotationElement annotation)
        {
            SetSelectedAnnotations([annotation], annotation);
        }

        /// <summary>
        /// Prepares the selection for a context action at `point`. A miss clears the selection and
        /// returns false. A hit on an already selected annotation keeps the multi-selection and
        /// makes the hit the primary. A hit on anything else selects only that annotation.
        /// </summary>
        internal bool PrepareContextSelection(Point point)
        {
            // Any unfinished draft annotation is cancelled before hit testing.
            CancelDraftAnnotation();

            var hitAnnotation = _annotationSelectionService.HitTest(_annotationSessionService.Annotations, point);
            if (hitAnnotation is null)
            {
                ClearSelection();
                UpdateSelectionHoverCursor(point);
                return false;
            }

            if (_selectedAnnotations.Any(annotation => ReferenceEquals(annotation, hitAnnotation)))
            {
                // When the properties popup is closed and its recorded dismissal matches the
                // current selection, the record is cleared before the selection is set again.
                if (!_commandBarControl.IsAnnotationPropertiesPopupOpen
                    && AreEquivalentSelections(_annotationPropertiesPopupDismissedSelection, _selectedAnnotations))
                {
                    _annotationPropertiesPopupDismissedSelection = Array.Empty<AnnotationElement>();
                }

                SetSelectedAnnotations(_selectedAnnotations, hitAnnotation);
            }
            else
            {
                SetSelectedAnnotation(hitAnnotation);
            }

            RefreshState();
            UpdateSelectionHoverCursor(point);
            return true;
        }

        /// <summary>
        /// Replaces the selection and pushes it to the view, variant, style-reuse and properties
        /// state. An empty list clears the selection. The primary is kept only when that same
        /// instance is in the list; otherwise the last item becomes the primary.
        /// </summary>
        internal void SetSelectedAnnotations(IReadOnlyList<AnnotationElement> annotations, AnnotationElement? primaryAnnotation = null)
        {
            ArgumentNullException.ThrowIfNull(annotations);

            if (annotations.Count == 0)
            {
                ClearSelection();
                return;
            }

            // A copy of the old selection is passed to the popup sync at the end, so the popup can
            // compare old and new selections.
            var previousSelection = _selectedAnnotations.ToArray();
            // Copying the list keeps later changes to the caller's list from altering the stored
            // selection.
            _selectedAnnotations = annotations.ToArray();
            _selectedAnnotation = primaryAnnotation is not null && _selectedAnnotations.Any(annotation => ReferenceEquals(annotation, primaryAnnotation))
                ? primaryAnnotation
                : _selectedAnnotations[^1];
            ApplyAnnotationSelectionViewState(_annotationInteractionService.CreateSelectionState(_selectedAnnotations, _selectedAnnotation, Annotation.SelectedTool));
            RefreshAnnotationVariantPresentation();
            RefreshStyleReuseActions();
            UpdateAnnotationPropertiesPresentation();
            SyncAnnotationPropertiesPopupForSelection(previousSelection);
        }

        /// <summary>
        /// Besides emptying the selection, this resets drag and resize state, the selection
        /// preview, the popup dismissal record and the viewport's pointer capture, so no
        /// half-finished gesture outlives the selection.
        /// </summary>
        internal void ClearSelection()
        {
            _selectedAnnotations = Array.Empty<AnnotationElement>();
            _selectedAnnotation = null;
            _selectionDragOriginAnnotation = null;
            _isSelectionDragActive = false;
            _selectionInteractionMode = EditorAnnotationSelectionInteractionMode.None;
            _activeResizeHandle = AnnotationResizeHandle.None;
            Annotation.SelectionPreviewAnnotation = null;
            Annotation.IsSelectionDragActive = false;
            ApplyAnnotationSelectionViewState(_annotationInteractionService.CreateSelectionState(Array.Empty<AnnotationElement>(), null, Annotation.SelectedTool));
            RefreshAnnotationVariantPresentation();
            RefreshStyleReuseActions();
            UpdateAnnotationPropertiesPresentation();
            _annotationPropertiesPopupDismissedSelection = Array.Empty<AnnotationElement>();
            _viewportShell.ReleaseAnnotationPointerCapture();
        }

        /// <summary>
        /// Adds a helper annotation only when it passes the meaningful check, then marks the
        /// session dirty and runs the shared post-commit handling. Returns whether it was added.
        /// </summary>
        internal bool TryCommitStructureHelperAnnotation(AnnotationElement? annotation)
        {
            if (!IsMeaningfulAnnotation(annotation))
            {
                return false;
            }

            // The null-forgiving operator relies on `IsMeaningfulAnnotation` having rejected null.
            _annotationSessionService.Add(annotation!);
            _host.MarkStillSessionDirty();
            HandleCommittedAnnotationCore(annotation!);
            return true;
        }

        /// <summary>
        /// Explicit interface members so the motion side can call these operations; both forward to
        /// the controller's own methods.
        /// </summary>
        void IEditorMotionAnnotationSink.CancelDraftAnnotation()
        {
            CancelDraftAnnotation();
        }

        void IEditorMotionAnnotationSink.ClearSelection()
        {
            ClearSelection();
        }

        /// <summary>
        /// Shows a text preview only when the annotation being text-edited is still the selected
        /// one, supports text, and the draft differs from its text; otherwise any preview is
        /// removed. Both paths refresh the text-editing actions.
        /// </summary>
        internal void UpdateAnnotationTextPreview()
        {
            if (_suppressAnnotationTextDraftSync)
            {
                return;
            }

            if (_annotationTextEditCommittedAnnotation is null
                || !ReferenceEquals(_annotationTextEditCommittedAnnotation, _selectedAnnotation)
                || !_annotationInteractionService.SupportsAnnotationTextEditing(_annotationTextEditCommittedAnnotation))
            {
                ClearAnnotationTextPreview();
                UpdateAnnotationTextEditingActions();
                return;
            }

            if (!HasPendingAnnotationTextEdit())
            {
                ClearAnnotationTextPreview();
                UpdateAnnotationTextEditingActions();
                return;
            }

            Annotation.SelectionPreviewAnnotation = _annotationInteractionService.CreateAnnotationTextPreview(
                _annotationTextEditCommittedAnnotation,
                Annotation.AnnotationTextDraft);
            Annotation.AnnotationTextPreviewSource = _annotationTextEditCommittedAnnotation;
            UpdateAnnotationTextEditingActions();
        }

        /// <summary>
        /// Returns false when there is no pending edit. Otherwise it removes the preview and resets
        /// the draft to the annotation's stored text.
        /// </summary>
        internal bool CancelPendingAnnotationTextEdit(bool reportStatus = true)
        {
            if (_annotationTextEditCommittedAnnotation is null || !HasPendingAnnotationTextEdit())
            {
                return false;
            }

            ClearAnnotationTextPreview();
            SetAnnotationTextDraft(_annotationInteractionService.GetAnnotationText(_annotationTextEditCommittedAnnotation));
            UpdateAnnotationTextEditingActions();
            if (reportStatus)
            {
                _host.ApplyWorkflowStatus(new WorkflowStatus("Markup", "Canceled the pending annotation text changes."));
            }

            return true;
        }

        internal void ApplyAnnotationTextEdit()
        {
            if (_annotationTextEditCommittedAnnotation is null
                || !_annotationInteractionService.SupportsAnnotationTextEditing(_annotationTextEditCommittedAnnotation))
            {
                return;
            }

            // An empty or whitespace draft falls back to the text-label default for text
            // annotations and to the callout default for everything else.
            var fallbackText = _selectedAnnotation is TextAnnotation
                ? DefaultTextLabelText
                : DefaultCalloutText;
            // The draft is trimmed before comparison, so "  Hi " is compared as "Hi".
            var normalizedText = string.IsNullOrWhiteSpace(Annotation.AnnotationTextDraft)
                ? fallbackText
                : Annotation.AnnotationTextDraft.Trim();
            var currentText = _annotationInteractionService.GetAnnotationText(_annotationTextEditCommittedAnnotation);
            // When the normalized draft equals the stored text, the method only resets the draft
            // and preview, and no mutation or dirty marking happens.
            if (string.Equals(normalizedText, currentText, StringComparison.Ordinal))
            {
                ClearAnnotationTextPreview();
                SetAnnotationTextDraft(currentText);
                UpdateAnnotationTextEditingActions();
                return;
            }

            // The service receives the raw draft together with the fallback text.
            var mutationResult = _annotationInteractionService.ApplyAnnotationTextEdit(
                _annotationTextEditCommittedAnnotation,
                Annotation.AnnotationTextDraft,
                fallbackText);
            // When the result lacks the applied flag, the new annotation or the status, the
            // selection and session are left untouched.
            if (!mutationResult.WasApplied || mutationResult.SelectedAnnotation is null || mutationResult.WorkflowStatus is null)
            {
                return;
            }

            ClearAnnotationTextPreview();
            SetSelectedAnnotation(mutationResult.SelectedAnnotation);
            RefreshState();
            _host.MarkStillSessionDirty();
            _host.ApplyWorkflowStatus(mutationResult.WorkflowStatus);
        }

        /// <summary>
        /// Image area selection, repair and crop get a null annotation cursor; every other tool
        /// gets the cursor resolved from tool availability and the selected tool.
        /// </summary>
        internal void UpdateAnnotationInputCursor()
        {
            if (Annotation.SelectedTool == AnnotationTool.ImageAreaSelection
                || Annotation.SelectedTool == AnnotationTool.Repair
                || Annotation.SelectedTool == AnnotationTool.Crop)
            {
                _viewportShell.SetAnnotationCursor(cursor: null);
                return;
            }

            _viewportShell.SetAnnotationCursor(
                ResolveCursor(_annotationInteractionService.ResolveInputCursor(
                    _viewModel.CanUseAnnotationTools,
                    Annotation.SelectedTool)));
        }

        /// <summary>
        /// Overload that always reports the resulting status.
        /// </summary>
        internal bool TryApplySelectedAnnotationStyle(AnnotationStyle style)
        {
            return TryApplySelectedAnnotationStyle(style, reportStatus: true);
        }

        /// <summary>
        /// Applies the style to every selected annotation and reselects the result's annotations
        /// and primary. Status reporting is optional, but the session is marked dirty on every
        /// success.
        /// </summary>
        internal bool TryApplySelectedAnnotationStyle(AnnotationStyle style, bool reportStatus)
        {
            var mutationResult = _annotationInteractionService.ApplySelectedStyle(_selectedAnnotations, style);
            if (!mutationResult.WasApplied || mutationResult.SelectedAnnotation is null || mutationResult.WorkflowStatus is null)
            {
                return false;
            }

            SetSelectedAnnotations(mutationResult.SelectedAnnotations, mutationResult.SelectedAnnotation);
            RefreshState();
            _host.MarkStillSessionDirty();
            if (reportStatus)
            {
                _host.ApplyWorkflowStatus(mutationResult.WorkflowStatus);
            }

            return true;
        }

        internal void UpdateSelectionHoverCursor(Point point)
        {
            // The resize flag and the handle come from the current interaction. Only a single
            // selection is passed for handle hit testing.
            var hoverCursor = _annotationInteractionService.ResolveHoverCursor(
                Annotation.SelectedTool,
                _isSelectionDragActive,
                _selectionInteractionMode == EditorAnnotationSelectionInteractionMode.Resize,
                _activeResizeHandle,
                _selectedAnnotations.Count == 1 ? _selectedAnnotation : null,
                point);
            // With no hover cursor, the tool's normal input cursor is used instead.
            if (!hoverCursor.HasValue)
            {
                UpdateAnnotationInputCursor();
                return;
            }

            _viewportShell.SetAnnotationCursor(ResolveCursor(hoverCursor.Value));
        }

        /// <summary>
        /// Test hooks that forward directly to the private annotation factories, with no extra
        /// checks.
        /// </summary>
        internal CalloutAnnotation CreateCalloutAnnotationForTesting(AnnotationStyle style, Point start, Point end)
        {
            return CreateCalloutAnnotation(style, start, end);
        }

        internal TextAnnotation CreateTextAnnotationForTesting(AnnotationStyle style, Point start, Point end)
        {
            return CreateTextAnnotation(style, start, end);
        }

        internal GlyphStampAnnotation CreateGlyphStampAnnotationForTesting(AnnotationStyle style, Point start, Point end)
        {
            return CreateGlyphStampAnnotation(style, start, end);
        }

        internal NumberedStepAnnotation CreateNumberedStepAnnotationForTesting(AnnotationStyle style, Point start, Point end)
        {
            return CreateNumberedStepAnnotation(style, start, end);
        }

        internal SpotlightAnnotation CreateSpotlightAnnotationForTesting(AnnotationStyle style, Point start, Point end)
        {
            return CreateSpotlightAnnotation(style, start, end);
        }

        /// <summary>
        /// Mouse positions are resolved by the host.
        /// </summary>
        Point IEditorViewportAnnotationInteractionHost.ResolveMousePosition(MouseEventArgs mouseEventArgs, IInputElement relativeTo)
        {
            return _host.ResolveMousePosition(mouseEventArgs, relativeTo);
        }

        /// <summary>
        /// Clamps a point into the range 0 to the surface width and 0 to the surface height, so
        /// (-5, 1200) on an 800x600 surface becomes (0, 600). Unlike the magnify sizing, a
        /// zero-size surface is allowed here and clamps every point to the origin.
        /// </summary>
        Point IEditorViewportAnnotationInteractionHost.ClampToCaptureSurface(Point point)
        {
            var maxX = Math.Max(0d, _viewModel.Workspace.CaptureSurfaceWidth);
            var maxY = Math.Max(0d, _viewModel.Workspace.CaptureSurfaceHeight);
            return new Point(
                Math.Max(0d, Math.Min(maxX, point.X)),
                Math.Max(0d, Math.Min(maxY, point.Y)));
        }
}
