/*
 * Lists the connected monitors as CaptureDisplayOption entries. The primary monitor comes first,
 * and the others follow in left-to-right, then top-to-bottom order of their bounds. Each entry
 * gets a one-based ordinal, taken from the digits after "DISPLAY" in the device name when they
 * parse to a positive number. When they don't, the entry's one-based position in the sorted list
 * is used instead. Sources come from Windows Forms screens by default, or from a delegate supplied
 * through the internal constructor.
 */
using Dallario.Models;
using System.Globalization;
using System.Windows;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace Dallario.Services;

/// <summary>
/// Enumerates the live Windows monitor topology and exposes a stable one-based overview of the
/// available displays.
/// </summary>
public sealed class DisplaySelectionService
{
    private readonly Func<IReadOnlyList<DisplaySelectionSource>> _getSources;

    public DisplaySelectionService()
        : this(GetSystemSources)
    {
    }

    /// <summary>
    /// The delegate is called afresh on each GetDisplays call, so the list reflects the topology at
    /// that moment rather than at construction.
    /// </summary>
    internal DisplaySelectionService(Func<IReadOnlyList<DisplaySelectionSource>> getSources)
    {
        ArgumentNullException.ThrowIfNull(getSources);
        _getSources = getSources;
    }

    public IReadOnlyList<CaptureDisplayOption> GetDisplays()
    {
        var sources = _getSources();
        if (sources.Count == 0)
        {
            return [];
        }

        // Descending on a bool puts true first. For example, a secondary monitor at X = -1920 and
        // the primary at X = 0 come out as primary, then secondary.
        return sources
            .OrderByDescending(static source => source.IsPrimary)
            .ThenBy(static source => source.Bounds.X)
            .ThenBy(static source => source.Bounds.Y)
            .Select((source, index) => new CaptureDisplayOption(
                ResolveDisplayOrdinal(source.DeviceName, index + 1),
                source.DeviceName,
                source.Bounds,
                source.IsPrimary))
            .ToArray();
    }

    private static IReadOnlyList<DisplaySelectionSource> GetSystemSources()
    {
        // WinForms Rectangle bounds are copied into a WPF Int32Rect, so the rest of the service
        // uses WPF types only.
        return WinFormsScreen.AllScreens
            .Select(static screen => new DisplaySelectionSource(
                screen.DeviceName,
                new Int32Rect(screen.Bounds.X, screen.Bounds.Y, screen.Bounds.Width, screen.Bounds.Height),
                screen.Primary))
            .ToArray();
    }

    /// <summary>
    /// For example, "\\.\DISPLAY3" gives 3. "\\.\DISPLAY", "\\.\DISPLAYx" or "\\.\DISPLAY0" fall
    /// back to the given position.
    /// </summary>
    private static int ResolveDisplayOrdinal(string? deviceName, int fallbackOrdinal)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return fallbackOrdinal;
        }

        // LastIndexOf finds the last "DISPLAY" in any letter case, so only the digits right after
        // it are read.
        var displayMarkerIndex = deviceName.LastIndexOf("DISPLAY", StringComparison.OrdinalIgnoreCase);
        if (displayMarkerIndex < 0)
        {
            return fallbackOrdinal;
        }

        var digitsStartIndex = displayMarkerIndex + "DISPLAY".Length;
        if (digitsStartIndex >= deviceName.Length)
        {
            return fallbackOrdinal;
        }

        var digitsLength = 0;
        // Only the unbroken run of digits is taken. "DISPLAY12abc" reads as 12.
        while (digitsStartIndex + digitsLength < deviceName.Length &&
               char.IsDigit(deviceName[digitsStartIndex + digitsLength]))
        {
            digitsLength++;
        }

        if (digitsLength == 0)
        {
            return fallbackOrdinal;
        }

        // NumberStyles.None allows digits only. A run too long to fit an int makes TryParse fail,
        // and the fallback is used.
        return int.TryParse(
            deviceName.AsSpan(digitsStartIndex, digitsLength),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var parsedOrdinal) && parsedOrdinal > 0
            ? parsedOrdinal
            : fallbackOrdinal;
    }
}

/// <summary>
/// The bounds are in the same coordinates that Windows Forms reports for the screen.
/// </summary>
internal readonly record struct DisplaySelectionSource(string? DeviceName, Int32Rect Bounds, bool IsPrimary);
