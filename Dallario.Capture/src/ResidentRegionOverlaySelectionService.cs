using System.Windows;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Shows the region overlay as a modal dialog and returns what the user confirmed. The dialog is
/// always created and shown on the UI thread.
/// </summary>
internal sealed class ResidentRegionOverlaySelectionService
{
    private readonly Func<PixelSize?, IResidentRegionOverlayDialog> _createDialog;

    public ResidentRegionOverlaySelectionService(Func<PixelSize?, IResidentRegionOverlayDialog>? createDialog = null)
    {
        _createDialog = createDialog ?? (fixedRegionSize => new ResidentRegionOverlayWindow(fixedRegionSize));
    }

    /// <summary>
    /// A dialog closed any way other than by confirming (Escape, deactivation) gives an unconfirmed
    /// result.
    /// </summary>
    public RegionSelectionResult SelectRegion(PixelSize? fixedRegionSize = null)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            return dispatcher.Invoke(() => SelectRegion(fixedRegionSize));
        }

        var dialog = _createDialog(fixedRegionSize);
        bool confirmed = dialog.ShowDialog() == true;
        return new RegionSelectionResult(confirmed, confirmed ? dialog.SelectedRegion : Int32Rect.Empty);
    }
}
