/*
 * Describes a region size preset; a missing Size means free selection.
 */
using Dallario.Models;

namespace Dallario;

internal sealed record ControlFixedSizeRegionPresetOption(
    string Key,
    string DisplayLabel,
    string ToolTip,
    PixelSize? Size = null)
{
    public bool IsFreeSelection => !Size.HasValue;
}
