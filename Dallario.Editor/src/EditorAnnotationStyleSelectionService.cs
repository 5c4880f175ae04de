/*
 * Works out which style family and which styles the annotation style picker shows, and which style
 * stays selected. Refresh falls back from the requested family to the first family when the
 * requested one shows nothing, and keeps the selected style only if it is still visible.
 * TrySyncFromSelectedStyle moves the picker to the family of the chosen style and reuses Refresh
 * for everything else.
 */
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// SelectedStyle is null whenever VisibleStyles is empty.
/// </summary>
internal sealed record EditorAnnotationStyleSelectionState(
    AnnotationStyleFamily? SelectedFamily,
    IReadOnlyList<AnnotationStyle> VisibleStyles,
    AnnotationStyle? SelectedStyle);

internal sealed class EditorAnnotationStyleSelectionService
{
    private readonly AnnotationStyleCatalogService _annotationStyleCatalogService;

    public EditorAnnotationStyleSelectionService(AnnotationStyleCatalogService annotationStyleCatalogService)
    {
        _annotationStyleCatalogService = annotationStyleCatalogService ?? throw new ArgumentNullException(nameof(annotationStyleCatalogService));
    }

    public EditorAnnotationStyleSelectionState Refresh(
        IReadOnlyList<AnnotationStyle> annotationStyles,
        IReadOnlyList<AnnotationStyleFamily> annotationStyleFamilies,
        AnnotationStyleFamily? selectedFamily,
        AnnotationStyle? selectedStyle)
    {
        ArgumentNullException.ThrowIfNull(annotationStyles);
        ArgumentNullException.ThrowIfNull(annotationStyleFamilies);

        // With no styles at all, the passed family is returned unchanged with an empty list.
        if (annotationStyles.Count == 0)
        {
            return new EditorAnnotationStyleSelectionState(selectedFamily, Array.Empty<AnnotationStyle>(), null);
        }

        // A null family resolves to the first family; with no families, both stay null and every
        // style is shown.
        var resolvedFamily = selectedFamily ?? annotationStyleFamilies.FirstOrDefault();
        var visibleStyles = ResolveVisibleStyles(annotationStyles, resolvedFamily);
        // If the family matches no style, the method retries once with the first family. If that
        // is also empty, the state carries an empty list and a null style.
        if (visibleStyles.Count == 0)
        {
            resolvedFamily = annotationStyleFamilies.FirstOrDefault();
            visibleStyles = ResolveVisibleStyles(annotationStyles, resolvedFamily);
        }

        // Keeps the caller's style only while it is in the visible list; otherwise it picks the
        // first visible style.
        var resolvedStyle = selectedStyle is not null && visibleStyles.Contains(selectedStyle)
            ? selectedStyle
            : visibleStyles.FirstOrDefault();

        return new EditorAnnotationStyleSelectionState(resolvedFamily, visibleStyles, resolvedStyle);
    }

    public EditorAnnotationStyleSelectionState? TrySyncFromSelectedStyle(
        IReadOnlyList<AnnotationStyle> annotationStyles,
        IReadOnlyList<AnnotationStyleFamily> annotationStyleFamilies,
        AnnotationStyleFamily? selectedFamily,
        AnnotationStyle? selectedStyle)
    {
        ArgumentNullException.ThrowIfNull(annotationStyles);
        ArgumentNullException.ThrowIfNull(annotationStyleFamilies);

        if (selectedStyle is null || annotationStyleFamilies.Count == 0)
        {
            return null;
        }

        // Family keys are matched against the style's FamilyKey case-insensitively.
        var matchingFamily = annotationStyleFamilies.FirstOrDefault(
            family => string.Equals(family.Key, selectedStyle.FamilyKey, StringComparison.OrdinalIgnoreCase));
        // Returning null signals that no update is needed: either the style belongs to no known
        // family, or the picker already shows that family.
        if (matchingFamily is null || Equals(selectedFamily, matchingFamily))
        {
            return null;
        }

        return Refresh(annotationStyles, annotationStyleFamilies, matchingFamily, selectedStyle);
    }

    private IReadOnlyList<AnnotationStyle> ResolveVisibleStyles(
        IReadOnlyList<AnnotationStyle> annotationStyles,
        AnnotationStyleFamily? selectedFamily)
    {
        // Without a family there is no filter, and the full style list is visible.
        return selectedFamily is null
            ? annotationStyles
            : _annotationStyleCatalogService.GetStylesForFamily(selectedFamily.Key, annotationStyles);
    }
}
