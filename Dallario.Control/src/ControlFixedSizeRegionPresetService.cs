using System.Linq;
using Dallario.Models;

namespace Dallario;

/// <summary>
/// Provides fixed-size region presets that can seed the control-owned region
/// selection surface instead of forcing every capture through free-form drag input.
/// </summary>
internal sealed class ControlFixedSizeRegionPresetService
{
    private readonly RegionSizePresetConfigurationService _regionSizePresetConfigurationService;

    /// <summary>
    /// Initializes the preset service.
    /// </summary>
    /// <param name="regionSizePresetConfigurationService">Preset configuration service.</param>
    public ControlFixedSizeRegionPresetService(RegionSizePresetConfigurationService? regionSizePresetConfigurationService = null)
    {
        _regionSizePresetConfigurationService = regionSizePresetConfigurationService ?? new RegionSizePresetConfigurationService();
    }

    /// <summary>
    /// Creates the selectable list shown by the control overlay.
    /// </summary>
    /// <returns>Selectable preset options.</returns>
    public IReadOnlyList<ControlFixedSizeRegionPresetOption> CreateOptions()
    {
        // The free-selection entry is always first and carries no size, so the list is never empty
        // even when no presets are configured.
        var options = new List<ControlFixedSizeRegionPresetOption>
        {
            new(
                "free",
                "Free selection",
                "Drag any custom region.")
        };

        // Configured presets follow in the order the configuration service returns them; an empty
        // load leaves only free selection.
        options.AddRange(_regionSizePresetConfigurationService.Load().Select(CreatePresetOption));
        return options;
    }

    /// <summary>
    /// Selects the default option for the current session. Free selection remains
    /// the default so existing region-selection behavior stays unchanged until the
    /// user explicitly opts into a fixed preset.
    /// </summary>
    /// <param name="options">Available options.</param>
    /// <returns>Default selection.</returns>
    public ControlFixedSizeRegionPresetOption SelectDefaultOption(IEnumerable<ControlFixedSizeRegionPresetOption> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Falls back to a fresh free-selection option when the caller passes a list without one,
        // so the default is never null.
        return options.FirstOrDefault(option => option.IsFreeSelection)
               ?? new ControlFixedSizeRegionPresetOption("free", "Free selection", "Drag any custom region.");
    }

    /// <summary>
    /// Resolves the active pixel size for the current selection.
    /// </summary>
    /// <param name="option">Selected option.</param>
    /// <returns>Pixel size, or <see langword="null"/> for free selection.</returns>
    public PixelSize? ResolveSelectedPreset(ControlFixedSizeRegionPresetOption? option)
    {
        // Free selection has no size, so a null option and the free option both resolve to null
        // and mean drag input.
        return option?.Size;
    }

    /// <summary>
    /// Creates the compact label shown beside the buttons during region selection.
    /// </summary>
    /// <param name="option">Selected option.</param>
    /// <returns>Compact status label.</returns>
    public string CreateStatusLabel(ControlFixedSizeRegionPresetOption? option)
    {
        // A null option is treated like free selection and gets the generic label.
        if (option is null || option.IsFreeSelection)
        {
            return "Region";
        }

        return option.DisplayLabel;
    }

    private static ControlFixedSizeRegionPresetOption CreatePresetOption(RegionSizePresetDefinition preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        // The display label joins name and size, for example a preset 1280 wide and 720 high shows
        // as its name followed by "· 1280 x 720".
        return new ControlFixedSizeRegionPresetOption(
            preset.Id,
            $"{preset.DisplayName} · {preset.Width} x {preset.Height}",
            $"Use a bounded {preset.Width} x {preset.Height} region.",
            new PixelSize(preset.Width, preset.Height));
    }
}
