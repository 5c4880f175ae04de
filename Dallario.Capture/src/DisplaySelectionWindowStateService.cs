using System;
using System.Collections.Generic;
using System.Linq;
using Dallario.Models;

namespace Dallario;

/// <summary>
/// Resolves selection invariants for the display selector.
/// </summary>
internal sealed class DisplaySelectionWindowStateService
{
    /// <summary>
    /// Resolves the initial explicit selection for the display selector.
    /// </summary>
    /// <param name="displays">The selectable display inventory in service order.</param>
    /// <returns>The preferred primary display, otherwise the first inventory entry.</returns>
    public CaptureDisplayOption SelectInitialDisplay(IReadOnlyList<CaptureDisplayOption> displays)
    {
        ArgumentNullException.ThrowIfNull(displays);

        if (displays.Count == 0)
        {
            throw new ArgumentException("At least one display option is required.", nameof(displays));
        }

        // The first display marked primary wins; if none is marked, the first entry is used. The
        // empty check above guarantees index 0 exists.
        return displays.FirstOrDefault(display => display.IsPrimary) ?? displays[0];
    }

    /// <summary>
    /// Resolves the secondary hardware label for the selected display.
    /// </summary>
    /// <param name="selectedDisplay">The currently selected display option.</param>
    /// <returns>The hardware label, or an empty string when no display is selected.</returns>
    public string GetDetailLabel(CaptureDisplayOption? selectedDisplay) =>
        selectedDisplay is null ? string.Empty : $"System name {selectedDisplay.DeviceLabel}";
}
