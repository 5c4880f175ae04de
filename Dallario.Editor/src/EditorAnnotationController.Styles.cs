/*
 * Keeps the annotation toolbar's style family, style and variant pickers in step with the active
 * tool and the current selection of annotations. Remembered per-family styles live in
 * _preferredStyleKeysByFamily and drive the default actions and the contextual style strip.
 * Programmatic writes to SelectedStyle, SelectedStyleFamily and SelectedAnnotationVariant are
 * wrapped so that a matching suppression flag is set only while the write runs. Variant changes
 * never mutate an annotation: new instances go through the session service's ReplaceRange, and the
 * selection is then remapped onto them.
 */
using Dallario.Editor.Controls;
using Dallario.Models;
using Dallario.Services;
using Dallario.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Dallario;

internal sealed partial class EditorAnnotationController : IEditorViewportAnnotationInteractionHost, IEditorMotionAnnotationSink
{
    /// <summary>
    /// Picks the preview colour in three cases, and each case resets Opacity to 1. Blank or
    /// whitespace text gives Transparent when allowEmpty is true and White otherwise, so an empty
    /// required field previews as White. Text the style service parses as hex shows that colour.
    /// Unparseable text shows Transparent.
    /// </summary>
    private void UpdateCustomStyleColorPreview(string text, SolidColorBrush previewBrush, bool allowEmpty = false)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            previewBrush.Color = allowEmpty ? Colors.Transparent : Colors.White;
            previewBrush.Opacity = 1.0;
            return;
        }

        if (_customAnnotationStyleService.TryParseHexColor(text, out var color))
        {
            previewBrush.Color = color;
            previewBrush.Opacity = 1.0;
            return;
        }

        previewBrush.Color = Colors.Transparent;
        previewBrush.Opacity = 1.0;
    }

    /// <summary>
    /// Forwards every argument unchanged, so appearance previews follow the custom-style preview
    /// rules exactly.
    /// </summary>
    private void UpdateAnnotationAppearanceColorPreview(string text, SolidColorBrush previewBrush, bool allowEmpty = false)
        => UpdateCustomStyleColorPreview(text, previewBrush, allowEmpty);

    /// <summary>
    /// The error flag only chooses between the two brushes; the message text goes through as given.
    /// </summary>
    private void SetCustomStyleEditorStatus(string message, bool isError = false)
        => _commandBarControl.SetCustomStyleStatus(message, isError ? CustomStyleErrorBrush : CustomStyleStatusBrush);

    private void SyncAnnotationToolButtons()
        => _commandBarControl.ApplySelectedAnnotationTool(Annotation.SelectedTool);

    /// <summary>
    /// Returns early when the tool has no preferred family key or that key matches no family
    /// (compared case-insensitively). When a family is found, the remembered style for the current
    /// family is applied even if the family was already selected.
    /// </summary>
    private void ApplyPreferredStyleFamilyForSelectedTool()
    {
        var preferredFamilyKey = ResolvePreferredStyleFamilyKey(Annotation.SelectedTool);
        if (preferredFamilyKey == null)
        {
            return;
        }

        var preferredFamily = Annotation.StyleFamilies.FirstOrDefault(family => string.Equals(family.Key, preferredFamilyKey, StringComparison.OrdinalIgnoreCase));
        if (preferredFamily == null)
        {
            return;
        }

        // A match needs both the family object and the selected style's FamilyKey to agree,
        // because the selected family can be correct while the selected style still belongs to
        // another family.
        var selectedFamilyAlreadyMatches = Equals(Annotation.SelectedStyleFamily, preferredFamily) &&
            string.Equals(Annotation.SelectedStyle?.FamilyKey, preferredFamilyKey, StringComparison.OrdinalIgnoreCase);

        if (!selectedFamilyAlreadyMatches)
        {
            // The family is set under the family suppression flag, then the visible styles are
            // recomputed for it before the family text is updated.
            UpdateSelectedAnnotationStyleFamily(() =>
            {
                Annotation.SelectedStyleFamily = preferredFamily;
            });
            RefreshVisibleAnnotationStyles();
            UpdateCustomStyleFamilyText();
        }

        ApplyRememberedStyleForCurrentFamily();
    }

    /// <summary>
    /// Hands the current catalog and selection to the selection service and writes the returned
    /// family, visible list and style back through ApplyAnnotationStyleSelectionState.
    /// </summary>
    private void RefreshVisibleAnnotationStyles()
    {
        var styleState = _annotationStyleSelectionService.Refresh(
            Annotation.Styles,
            Annotation.StyleFamilies,
            Annotation.SelectedStyleFamily,
            Annotation.SelectedStyle);
        ApplyAnnotationStyleSelectionState(styleState);
    }

    /// <summary>
    /// A null result from the service leaves all state untouched and returns false. Otherwise the
    /// new state is applied, the family text is updated and RefreshState runs before returning
    /// true.
    /// </summary>
    private bool SyncStyleFamilyFromSelection()
    {
        var styleState = _annotationStyleSelectionService.TrySyncFromSelectedStyle(
            Annotation.Styles,
            Annotation.StyleFamilies,
            Annotation.SelectedStyleFamily,
            Annotation.SelectedStyle);
        if (styleState == null)
        {
            return false;
        }

        ApplyAnnotationStyleSelectionState(styleState);
        UpdateCustomStyleFamilyText();
        RefreshState();
        return true;
    }

    /// <summary>
    /// Works only under the Select tool with a primary annotation and a non-empty selection. It
    /// returns false when the primary's family key matches no catalog family, or when nothing would
    /// change. Unlike SyncStyleFamilyFromSelection, it does not call RefreshState.
    /// </summary>
    private bool SyncStyleFromPrimarySelection()
    {
        if (Annotation.SelectedTool != AnnotationTool.Select || _selectedAnnotation == null || _selectedAnnotations.Count == 0)
        {
            return false;
        }

        var selectedStyle = _selectedAnnotation.Style;
        var selectedFamily = Annotation.StyleFamilies.FirstOrDefault(family => string.Equals(family.Key, selectedStyle.FamilyKey, StringComparison.OrdinalIgnoreCase));
        if (selectedFamily == null)
        {
            return false;
        }

        // Style identity is checked by reference, so an annotation style with the same key but a
        // different instance still counts as a change.
        if (ReferenceEquals(Annotation.SelectedStyle, selectedStyle) &&
            string.Equals(Annotation.SelectedStyleFamily?.Key, selectedFamily.Key, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The visible list is computed from the catalog instance found by key, but SelectedStyle
        // is then set to the annotation's own style instance.
        var selectedCatalogStyle = ResolveCatalogStyle(selectedStyle);
        var styleState = _annotationStyleSelectionService.Refresh(
            Annotation.Styles,
            Annotation.StyleFamilies,
            selectedFamily,
            selectedCatalogStyle);
        ApplyAnnotationStyleSelectionState(styleState);
        UpdateSelectedAnnotationStyle(() => Annotation.SelectedStyle = selectedStyle);
        UpdateCustomStyleFamilyText();
        return true;
    }

    /// <summary>
    /// The flag is cleared in finally, so it cannot stay set if the action throws.
    /// </summary>
    private void UpdateSelectedAnnotationStyle(Action action)
    {
        _suppressAnnotationStylePresetSelectionHandling = true;
        try
        {
            action();
        }
        finally
        {
            _suppressAnnotationStylePresetSelectionHandling = false;
        }
    }

    private void UpdateSelectedAnnotationStyleFamily(Action action)
    {
        _suppressAnnotationStyleFamilySelectionHandling = true;
        try
        {
            action();
        }
        finally
        {
            _suppressAnnotationStyleFamilySelectionHandling = false;
        }
    }

    /// <summary>
    /// The family is written first, then the visible list, then the style, so the style is assigned
    /// after the list that should contain it. Each selection write sits under its own suppression
    /// flag.
    /// </summary>
    private void ApplyAnnotationStyleSelectionState(EditorAnnotationStyleSelectionState state)
    {
        UpdateSelectedAnnotationStyleFamily(() => Annotation.SelectedStyleFamily = state.SelectedFamily);
        Annotation.VisibleStyles = state.VisibleStyles;
        UpdateSelectedAnnotationStyle(() => Annotation.SelectedStyle = state.SelectedStyle);
    }

    /// <summary>
    /// A null style throws. A later call for the same family overwrites the earlier key, so the
    /// most recent choice per family wins.
    /// </summary>
    private void RememberPreferredStyle(AnnotationStyle style)
    {
        ArgumentNullException.ThrowIfNull(style);
        _preferredStyleKeysByFamily[style.FamilyKey] = style.Key;
    }

    /// <summary>
    /// Returns false for a blank family key or when nothing is remembered for it. A remembered key
    /// whose style has left the catalog, or now belongs to another family, is removed and reported
    /// as false. For example, a style remembered for family "arrows" whose FamilyKey is now "lines"
    /// drops the "arrows" entry.
    /// </summary>
    private bool TryResolvePreferredStyleForFamily(string familyKey, out AnnotationStyle preferredStyle)
    {
        preferredStyle = null;

        if (string.IsNullOrWhiteSpace(familyKey) ||
            !_preferredStyleKeysByFamily.TryGetValue(familyKey, out var preferredStyleKey))
        {
            return false;
        }

        var resolvedStyle = Annotation.Styles.FirstOrDefault(
            style => string.Equals(style.Key, preferredStyleKey, StringComparison.OrdinalIgnoreCase));
        if (resolvedStyle == null ||
            !string.Equals(resolvedStyle.FamilyKey, familyKey, StringComparison.OrdinalIgnoreCase))
        {
            _preferredStyleKeysByFamily.Remove(familyKey);
            return false;
        }

        preferredStyle = resolvedStyle;
        return true;
    }

    /// <summary>
    /// Does nothing when there is no current family, no valid remembered style, or the remembered
    /// style is already selected by key.
    /// </summary>
    private void ApplyRememberedStyleForCurrentFamily()
    {
        var selectedFamily = GetCurrentAnnotationStyleFamily();
        if (selectedFamily == null)
        {
            return;
        }

        if (!TryResolvePreferredStyleForFamily(selectedFamily.Key, out var preferredStyle) ||
            StyleKeysEqual(Annotation.SelectedStyle, preferredStyle))
        {
            return;
        }

        UpdateSelectedAnnotationStyle(() => Annotation.SelectedStyle = preferredStyle);
    }

    /// <summary>
    /// Both labels and both Can flags are reset on every call, so a selection that no longer
    /// qualifies always ends up with both actions disabled. The contextual strip is refreshed
    /// before the early returns. With no current family, the labels read "family", as in "Use as
    /// family default".
    /// </summary>
    private void RefreshStyleReuseActions()
    {
        var currentFamilyLabel = GetCurrentAnnotationStyleFamily()?.Label ?? "family";
        Annotation.UseSelectedStyleAsFamilyDefaultLabel = "Use as " + currentFamilyLabel + " default";
        Annotation.ApplySavedFamilyDefaultToSelectionLabel = "Apply " + currentFamilyLabel + " default to selection";
        Annotation.CanUseSelectedStyleAsFamilyDefault = false;
        Annotation.CanApplySavedFamilyDefaultToSelection = false;

        RefreshContextualStyleStrip();

        if (Annotation.SelectedTool != AnnotationTool.Select || _selectedAnnotation == null || _selectedAnnotations.Count == 0)
        {
            return;
        }

        // This is null when the primary annotation's style key is not in the catalog, and the
        // labels then keep the current-family wording.
        var selectedCatalogStyle = ResolveSelectedAnnotationCatalogStyle();
        if (selectedCatalogStyle == null)
        {
            return;
        }

        Annotation.UseSelectedStyleAsFamilyDefaultLabel = "Use as " + selectedCatalogStyle.FamilyLabel + " default";
        Annotation.ApplySavedFamilyDefaultToSelectionLabel = BuildApplySavedFamilyDefaultToSelectionLabel(selectedCatalogStyle.FamilyLabel);

        var hasPreferredStyleForFamily = TryResolvePreferredStyleForFamily(selectedCatalogStyle.FamilyKey, out var preferredStyle);
        // Saving as default is allowed when nothing is remembered for the family or the remembered
        // style differs by key from the selected one.
        Annotation.CanUseSelectedStyleAsFamilyDefault = !hasPreferredStyleForFamily || !StyleKeysEqual(preferredStyle, selectedCatalogStyle);

        if (!hasPreferredStyleForFamily || !SelectedAnnotationsShareFamily(selectedCatalogStyle.FamilyKey))
        {
            return;
        }

        // Requires every selected annotation to share the family and at least one to differ from
        // the remembered style. For example, with three selected arrows where two already use the
        // remembered key and one does not, the action is enabled.
        Annotation.CanApplySavedFamilyDefaultToSelection = _selectedAnnotations.Any(annotation => !StyleKeysEqual(annotation.Style, preferredStyle));
    }

    /// <summary>
    /// The strip is reset to hidden and empty first. It is shown only under the Select tool when
    /// every selected annotation shares the primary annotation's family. The family lookup can
    /// yield null here and is still passed to the service.
    /// </summary>
    private void RefreshContextualStyleStrip()
    {
        Annotation.ShowContextualStyleStrip = false;
        Annotation.ContextualVisibleStyles = Array.Empty<AnnotationStyle>();
        Annotation.ContextualSelectedStyle = null;
        Annotation.ContextualStyleStripTitle = "Style";
        Annotation.ContextualStyleStripSummary = string.Empty;
        Annotation.ContextualStyleStripSelectionScopeLabel = string.Empty;

        if (Annotation.SelectedTool != AnnotationTool.Select || _selectedAnnotation == null || _selectedAnnotations.Count == 0)
        {
            return;
        }

        var selectedStyle = _selectedAnnotation.Style;
        if (!SelectedAnnotationsShareFamily(selectedStyle.FamilyKey))
        {
            return;
        }

        var family = Annotation.StyleFamilies.FirstOrDefault(item => string.Equals(item.Key, selectedStyle.FamilyKey, StringComparison.OrdinalIgnoreCase));
        var selectedCatalogStyle = ResolveCatalogStyle(selectedStyle);
        var styleState = _annotationStyleSelectionService.Refresh(
            Annotation.Styles,
            Annotation.StyleFamilies,
            family,
            selectedCatalogStyle);
        Annotation.ContextualVisibleStyles = styleState.VisibleStyles;
        Annotation.ContextualSelectedStyle = selectedCatalogStyle;
        Annotation.ContextualStyleStripTitle = "Style";
        Annotation.ContextualStyleStripSummary = "Current: " + selectedStyle.ShortLabel;
        // The scope label appears only for multi-selection. With 4 objects it reads "Applies to 4
        // selected objects"; with one it is empty.
        Annotation.ContextualStyleStripSelectionScopeLabel = _selectedAnnotations.Count > 1
            ? $"Applies to {_selectedAnnotations.Count} selected objects"
            : string.Empty;
        Annotation.ShowContextualStyleStrip = true;
    }

    /// <summary>
    /// The explicit count check matters because All returns true on an empty sequence. Family keys
    /// are compared case-insensitively.
    /// </summary>
    private bool SelectedAnnotationsShareFamily(string familyKey)
        => _selectedAnnotations.Count > 0 &&
           _selectedAnnotations.All(annotation => string.Equals(annotation.Style.FamilyKey, familyKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The wording follows the selection count. With 3 objects in family "Arrow" the result is
    /// "Apply Arrow default to selection (3 objects)", and with 1 it is "Apply Arrow default to
    /// selected object".
    /// </summary>
    private string BuildApplySavedFamilyDefaultToSelectionLabel(string familyLabel)
    {
        var selectedCount = _selectedAnnotations.Count;
        return selectedCount switch
        {
            <= 0 => "Apply " + familyLabel + " default to selection",
            1 => "Apply " + familyLabel + " default to selected object",
            _ => $"Apply {familyLabel} default to selection ({_selectedAnnotations.Count} objects)"
        };
    }

    private AnnotationStyle ResolveSelectedAnnotationCatalogStyle()
        => ResolveCatalogStyle(_selectedAnnotation?.Style);

    /// <summary>
    /// Maps any style to the catalog entry with the same key (case-insensitive), which may be a
    /// different instance from the one an annotation holds. It returns null for a null style or an
    /// unknown key.
    /// </summary>
    private AnnotationStyle ResolveCatalogStyle(AnnotationStyle style)
    {
        if (style == null)
        {
            return null;
        }

        return Annotation.Styles.FirstOrDefault(candidate => string.Equals(candidate.Key, style.Key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Two nulls compare equal through ReferenceEquals, one null compares unequal, and otherwise
    /// only the keys are compared, ignoring case.
    /// </summary>
    private static bool StyleKeysEqual(AnnotationStyle left, AnnotationStyle right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left == null || right == null)
        {
            return false;
        }

        return string.Equals(left.Key, right.Key, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drawing tools show their stored variant. Under Select, a selection made up only of callouts,
    /// only of steps or only of glyph stamps copies the primary's variant into the stored field, so
    /// the stored choice tracks the selection. Mixed selections and other tools get scope None with
    /// no options.
    /// </summary>
    private void RefreshAnnotationVariantPresentation()
    {
        if (Annotation.SelectedTool == AnnotationTool.Callout)
        {
            ApplyAnnotationVariantPresentation(
                AnnotationVariantScope.Callout,
                "Callout variant",
                CalloutVariantOptions,
                ResolveAnnotationVariantOption(CalloutVariantOptions, _selectedCalloutVariant == CalloutVariant.PointerFlag ? "pointer-flag" : "box"));
            return;
        }

        if (Annotation.SelectedTool == AnnotationTool.NumberedStep)
        {
            ApplyAnnotationVariantPresentation(
                AnnotationVariantScope.Step,
                "Step variant",
                StepVariantOptions,
                ResolveAnnotationVariantOption(StepVariantOptions, _selectedStepVariant == StepMarkerVariant.Letter ? "letter" : "number"));
            return;
        }

        if (Annotation.SelectedTool == AnnotationTool.GlyphStamp)
        {
            ApplyAnnotationVariantPresentation(
                AnnotationVariantScope.GlyphStamp,
                "Glyph stamp",
                GlyphStampVariantOptions,
                ResolveAnnotationVariantOption(GlyphStampVariantOptions, _selectedGlyphStampDefinition.Key));
            return;
        }

        if (Annotation.SelectedTool == AnnotationTool.Select &&
            _selectedAnnotations.Count > 0 &&
            _selectedAnnotations.All(annotation => annotation is CalloutAnnotation))
        {
            // If the primary annotation is null or not a callout, the last selected annotation is
            // used instead. The cast holds because every selected item passed the All check.
            var selectedCallout = _selectedAnnotation as CalloutAnnotation ?? (CalloutAnnotation)_selectedAnnotations[^1];
            _selectedCalloutVariant = selectedCallout.Variant;
            ApplyAnnotationVariantPresentation(
                AnnotationVariantScope.Callout,
                "Callout variant",
                CalloutVariantOptions,
                ResolveAnnotationVariantOption(CalloutVariantOptions, _selectedCalloutVariant == CalloutVariant.PointerFlag ? "pointer-flag" : "box"));
            return;
        }

        if (Annotation.SelectedTool == AnnotationTool.Select &&
            _selectedAnnotations.Count > 0 &&
            _selectedAnnotations.All(annotation => annotation is NumberedStepAnnotation))
        {
            var selectedStep = _selectedAnnotation as NumberedStepAnnotation ?? (NumberedStepAnnotation)_selectedAnnotations[^1];
            _selectedStepVariant = selectedStep.Variant;
            ApplyAnnotationVariantPresentation(
                AnnotationVariantScope.Step,
                "Step variant",
                StepVariantOptions,
                ResolveAnnotationVariantOption(StepVariantOptions, _selectedStepVariant == StepMarkerVariant.Letter ? "letter" : "number"));
            return;
        }

        if (Annotation.SelectedTool == AnnotationTool.Select &&
            _selectedAnnotations.Count > 0 &&
            _selectedAnnotations.All(annotation => annotation is GlyphStampAnnotation))
        {
            var selectedGlyphStamp = _selectedAnnotation as GlyphStampAnnotation ?? (GlyphStampAnnotation)_selectedAnnotations[^1];
            // The catalog resolves a definition from the stamp's key and glyph, and its Key then
            // selects the matching option.
            _selectedGlyphStampDefinition = GlyphStampCatalog.ResolveDefinition(selectedGlyphStamp.GlyphKey, selectedGlyphStamp.Glyph);
            ApplyAnnotationVariantPresentation(
                AnnotationVariantScope.GlyphStamp,
                "Glyph stamp",
                GlyphStampVariantOptions,
                ResolveAnnotationVariantOption(GlyphStampVariantOptions, _selectedGlyphStampDefinition.Key));
            return;
        }

        // An empty option list with a null selection clears the variant picker.
        ApplyAnnotationVariantPresentation(AnnotationVariantScope.None, "Variant", Array.Empty<AnnotationVariantOption>(), null);
    }

    /// <summary>
    /// Scope, label and options are assigned before the selected option, so the selection is set
    /// against the new option list under the variant suppression flag.
    /// </summary>
    private void ApplyAnnotationVariantPresentation(
        AnnotationVariantScope scope,
        string label,
        IReadOnlyList<AnnotationVariantOption> options,
        AnnotationVariantOption selectedOption)
    {
        Annotation.AnnotationVariantScope = scope;
        Annotation.AnnotationVariantLabel = label;
        Annotation.AnnotationVariants = options;

        _suppressAnnotationVariantSelectionHandling = true;
        try
        {
            Annotation.SelectedAnnotationVariant = selectedOption;
        }
        finally
        {
            _suppressAnnotationVariantSelectionHandling = false;
        }
    }

    /// <summary>
    /// Only callouts whose variant differs are replaced. Each replacement copies style, position,
    /// size and text and changes only the variant. If ReplaceRange reports failure, the selection,
    /// dirty state and status are left unchanged.
    /// </summary>
    private void ApplyCalloutVariantToSelection(CalloutVariant variant)
    {
        var callouts = _selectedAnnotations
            .OfType<CalloutAnnotation>()
            .Where(callout => callout.Variant != variant)
            .ToArray();
        if (callouts.Length == 0)
        {
            return;
        }

        var replacements = callouts
            .Select(callout => (
                Source: (AnnotationElement)callout,
                Replacement: (AnnotationElement)new CalloutAnnotation(callout.Style, callout.Left, callout.Top, callout.Width, callout.Height, callout.Text, variant)))
            .ToArray();
        if (!_annotationSessionService.ReplaceRange(replacements))
        {
            return;
        }

        // Keys are matched by reference identity, so two distinct annotations that compare equal
        // by value still map to their own replacements.
        var replacementMap = new Dictionary<AnnotationElement, AnnotationElement>(ReferenceEqualityComparer.Instance);
        foreach (var replacement in replacements)
        {
            replacementMap[replacement.Source] = replacement.Replacement;
        }

        // Selection order is preserved, unreplaced annotations stay as they are, and the primary
        // is swapped for its replacement when it was replaced.
        var selectedGroup = _selectedAnnotations
            .Select(annotation => replacementMap.TryGetValue(annotation, out var replacement) ? replacement : annotation)
            .ToArray();
        var primarySelectedAnnotation = _selectedAnnotation != null && replacementMap.TryGetValue(_selectedAnnotation, out var primaryReplacement)
            ? primaryReplacement
            : _selectedAnnotation;
        SetSelectedAnnotations(selectedGroup, primarySelectedAnnotation);
        RefreshState();
        _host.MarkStillSessionDirty();
        // The singular or plural wording depends on the size of the whole selection, not on how
        // many callouts were actually replaced.
        _host.ApplyWorkflowStatus(new WorkflowStatus("Markup", selectedGroup.Length == 1 ? "Updated the selected callout variant." : "Updated the selected callout variants."));
    }

    /// <summary>
    /// Follows the same replace-and-remap steps as the callout version, copying style, position,
    /// Size and Number so that only the marker variant changes.
    /// </summary>
    private void ApplyStepVariantToSelection(StepMarkerVariant variant)
    {
        var steps = _selectedAnnotations
            .OfType<NumberedStepAnnotation>()
            .Where(step => step.Variant != variant)
            .ToArray();
        if (steps.Length == 0)
        {
            return;
        }

        var replacements = steps
            .Select(step => (
                Source: (AnnotationElement)step,
                Replacement: (AnnotationElement)new NumberedStepAnnotation(step.Style, step.Left, step.Top, step.Size, step.Number, variant)))
            .ToArray();
        if (!_annotationSessionService.ReplaceRange(replacements))
        {
            return;
        }

        // Reference identity keeps each replaced step paired with its own new instance when the
        // selection is remapped.
        var replacementMap = new Dictionary<AnnotationElement, AnnotationElement>(ReferenceEqualityComparer.Instance);
        foreach (var replacement in replacements)
        {
            replacementMap[replacement.Source] = replacement.Replacement;
        }

        var selectedGroup = _selectedAnnotations
            .Select(annotation => replacementMap.TryGetValue(annotation, out var replacement) ? replacement : annotation)
            .ToArray();
        var primarySelectedAnnotation = _selectedAnnotation != null && replacementMap.TryGetValue(_selectedAnnotation, out var primaryReplacement)
            ? primaryReplacement
            : _selectedAnnotation;
        // The remapped group and primary are installed before RefreshState, the dirty mark and the
        // status message.
        SetSelectedAnnotations(selectedGroup, primarySelectedAnnotation);
        RefreshState();
        _host.MarkStillSessionDirty();
        _host.ApplyWorkflowStatus(new WorkflowStatus("Markup", selectedGroup.Length == 1 ? "Updated the selected step variant." : "Updated the selected step variants."));
    }
}
