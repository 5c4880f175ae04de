using System.Windows;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Applies overlay selection and hover decisions without depending on live window handles.
/// </summary>
internal sealed class OverlayWindowInteractionService
{
    /// <summary>
    /// A drag smaller than 3 pixels on either axis counts as a click, so a 2x40 drag still defers
    /// to hover hit-testing.
    /// </summary>
    private const int HoverActivationThreshold = 3;

    private readonly SmartTargetSelectionService _smartTargetSelectionService;

    /// <summary>
    /// Initializes the overlay interaction decisions.
    /// </summary>
    public OverlayWindowInteractionService(SmartTargetSelectionService? smartTargetSelectionService = null)
    {
        _smartTargetSelectionService = smartTargetSelectionService ?? new SmartTargetSelectionService();
    }

    /// <summary>
    /// Returns whether the overlay should keep a hovered target visible.
    /// </summary>
    public bool ShouldPresentHoverTarget(SmartTargetCandidate? hoveredTarget)
    {
        // A hovered target with zero or negative width or height is not presented, so a collapsed
        // candidate never shows an outline.
        return hoveredTarget is { Bounds.Width: > 0, Bounds.Height: > 0 };
    }

    /// <summary>
    /// Returns whether a zero-drag click needs a fresh hover hit-test.
    /// </summary>
    public bool ShouldRefreshHoverTargetAfterClick(Int32Rect dragRegion, SmartTargetCandidate? hoveredTarget)
    {
        // Only a click with no hover target asks for a refresh; an existing hover target is kept
        // as is.
        return dragRegion.Width < HoverActivationThreshold
            && dragRegion.Height < HoverActivationThreshold
            && hoveredTarget is null;
    }

    /// <summary>
    /// Resolves either the drag region or the hovered smart target.
    /// </summary>
    public Int32Rect? ResolveSelection(Int32Rect dragRegion, SmartTargetCandidate? hoveredTarget)
    {
        // The choice between drag and hover is delegated; a missing hover target passes null
        // bounds.
        return _smartTargetSelectionService.ResolveSelection(dragRegion, hoveredTarget?.Bounds);
    }
}
