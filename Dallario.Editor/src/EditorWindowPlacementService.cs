/*
 * Persists the editor window's position, size and maximized flag as indented JSON, and turns a
 * saved placement into one that fits the current desktop. Capture reads a live window, Save writes
 * the result and Load reads it back. At startup, ResolveStartupPlacement takes Load's result and
 * keeps it if TryNormalizePlacement can fit it to a work area; otherwise it builds a centered
 * default. Screen geometry comes only from the DesktopBoundsService held by the instance. The
 * settings folder is chosen from the per-call argument first, then the constructor's, then an
 * app-named folder under roaming application data.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// As Capture fills it, the bounds are the normal-state rectangle even when StartMaximized is true,
/// so a maximized window still restores to a sensible size.
/// </summary>
internal sealed record EditorWindowPlacement(double Left, double Top, double Width, double Height, bool StartMaximized);

internal sealed class EditorWindowPlacementService
{
    private const string SettingsFileName = "editor-window-placement.json";
    /// <summary>
    /// The default size is a share of the primary work area (82% wide, 84% tall), capped at 1400 by
    /// 960 and raised to 1040 by 720 where the area allows. The useful minimums also regrow saved
    /// sizes that sit at the caller's minimum.
    /// </summary>
    private const double DefaultWidthFactor = 0.82;
    private const double DefaultHeightFactor = 0.84;
    private const double DefaultMaxWidth = 1400.0;
    private const double DefaultMaxHeight = 960.0;
    private const double DefaultMinimumUsefulWidth = 1040.0;
    private const double DefaultMinimumUsefulHeight = 720.0;
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };
    /// <summary>
    /// A non-blank per-call argument overrides this value; when both are null or blank, the
    /// application-data folder is used.
    /// </summary>
    private readonly string? _settingsDirectory;
    private readonly DesktopBoundsService _desktopBoundsService;

    public EditorWindowPlacementService(string? settingsDirectory = null)
        : this(settingsDirectory, null)
    {
    }

    /// <summary>
    /// Lets a caller supply its own desktop bounds source; the public constructor passes null,
    /// which creates a default DesktopBoundsService.
    /// </summary>
    internal EditorWindowPlacementService(string? settingsDirectory, DesktopBoundsService? desktopBoundsService)
    {
        _settingsDirectory = settingsDirectory;
        _desktopBoundsService = desktopBoundsService ?? new DesktopBoundsService();
    }

    /// <summary>
    /// Returns null when no file exists and also when reading or parsing fails for any reason, so
    /// ResolveStartupPlacement treats a corrupt file like a missing one.
    /// </summary>
    public EditorWindowPlacement? Load(string? settingsDirectory = null)
    {
        var settingsFilePath = GetSettingsFilePath(ResolveRequestedSettingsDirectory(settingsDirectory));
        if (!File.Exists(settingsFilePath))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(settingsFilePath);
            return JsonSerializer.Deserialize<EditorWindowPlacement>(json, SerializerOptions);
        }
        catch
        {
            return null;
        }
    }

    public void Save(EditorWindowPlacement placement, string? settingsDirectory = null)
    {
        var requestedSettingsDirectory = ResolveRequestedSettingsDirectory(settingsDirectory);
        // The folder is created first because File.WriteAllText does not create missing
        // directories.
        Directory.CreateDirectory(ResolveSettingsDirectory(requestedSettingsDirectory));
        var filePath = GetSettingsFilePath(requestedSettingsDirectory);
        // Writing to a uniquely named sibling file and then moving it over the target means a
        // write that fails partway leaves the previous settings file untouched rather than
        // truncated.
        var temporaryPath = $"{filePath}.{Guid.NewGuid():N}.tmp";
        var json = JsonSerializer.Serialize(placement, SerializerOptions);
        File.WriteAllText(temporaryPath, json);
        File.Move(temporaryPath, filePath, overwrite: true);
    }

    public EditorWindowPlacement Capture(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        // When maximized or minimized, the live Left/Top/Width/Height describe that state, so
        // RestoreBounds supplies the rectangle the window returns to.
        var bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.Width, window.Height)
            : window.RestoreBounds;

        return new EditorWindowPlacement(
            bounds.Left,
            bounds.Top,
            bounds.Width,
            bounds.Height,
            window.WindowState == WindowState.Maximized);
    }

    public EditorWindowPlacement ResolveStartupPlacement(
        EditorWindowPlacement? persistedPlacement,
        double minimumWidth,
        double minimumHeight)
    {
        // The null-forgiving operator holds because TryNormalizePlacement sets its out value
        // whenever it returns true.
        return TryNormalizePlacement(persistedPlacement, minimumWidth, minimumHeight, out var normalizedPlacement)
            ? normalizedPlacement!
            : CreateDefaultPlacement(minimumWidth, minimumHeight);
    }

    internal string GetSettingsFilePath(string? settingsDirectory = null)
    {
        return Path.Combine(
            ResolveSettingsDirectory(ResolveRequestedSettingsDirectory(settingsDirectory)),
            SettingsFileName);
    }

    internal EditorWindowPlacement CreateDefaultPlacement(double minimumWidth, double minimumHeight)
    {
        // Example: a 1920x1040 work area at the origin gives width min(1400, round(1574.4)) = 1400
        // and height round(873.6) = 874. It is then centered at Left 260, Top 83.
        var primaryWorkArea = _desktopBoundsService.GetPrimaryWorkArea();
        var defaultWidth = DetermineDefaultDimension(
            primaryWorkArea.Width,
            minimumWidth,
            DefaultMinimumUsefulWidth,
            DefaultWidthFactor,
            DefaultMaxWidth);
        var defaultHeight = DetermineDefaultDimension(
            primaryWorkArea.Height,
            minimumHeight,
            DefaultMinimumUsefulHeight,
            DefaultHeightFactor,
            DefaultMaxHeight);
        var left = primaryWorkArea.X + ((primaryWorkArea.Width - defaultWidth) / 2.0);
        var top = primaryWorkArea.Y + ((primaryWorkArea.Height - defaultHeight) / 2.0);
        return new EditorWindowPlacement(left, top, defaultWidth, defaultHeight, false);
    }

    internal bool TryNormalizePlacement(
        EditorWindowPlacement? placement,
        double minimumWidth,
        double minimumHeight,
        out EditorWindowPlacement? normalizedPlacement)
    {
        normalizedPlacement = null;
        if (placement is null)
        {
            return false;
        }

        // An empty virtual screen leaves nothing to fit into, so the caller falls back to the
        // default placement.
        var virtualScreenBounds = _desktopBoundsService.GetVirtualScreenBounds();
        if (virtualScreenBounds.Width <= 0 || virtualScreenBounds.Height <= 0)
        {
            return false;
        }

        var width = placement.Width;
        var height = placement.Height;

        // NaN, infinite or non-positive saved sizes are rejected outright rather than repaired.
        if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0
            || double.IsNaN(height) || double.IsInfinity(height) || height <= 0)
        {
            return false;
        }

        // The size is grown to the caller's minimum first and then capped at the whole virtual
        // screen, so the cap wins when the minimum is larger than the desktop.
        width = Math.Max(minimumWidth, width);
        height = Math.Max(minimumHeight, height);
        width = Math.Min(width, virtualScreenBounds.Width);
        height = Math.Min(height, virtualScreenBounds.Height);

        if (width <= 0 || height <= 0)
        {
            return false;
        }

        var candidateBounds = ToInt32Rect(placement.Left, placement.Top, width, height);
        // Takes the first returned work area that the saved rectangle overlaps with positive area.
        // If none does, FirstOrDefault yields a zero-sized Int32Rect and the check below rejects
        // the placement.
        var matchingWorkArea = _desktopBoundsService
            .GetPreferredWorkAreas(candidateBounds)
            .FirstOrDefault(area => Intersects(area, placement.Left, placement.Top, width, height));

        if (matchingWorkArea.Width <= 0 || matchingWorkArea.Height <= 0)
        {
            return false;
        }

        // The size is capped again to the chosen work area, which can be smaller than the virtual
        // screen.
        width = Math.Min(width, matchingWorkArea.Width);
        height = Math.Min(height, matchingWorkArea.Height);
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        // If the saved rect is no larger than the minimum size,
        // expand it back to a useful size that fits the work area.
        var minimumUsefulWidth = Math.Min(matchingWorkArea.Width, Math.Max(minimumWidth, DefaultMinimumUsefulWidth));
        var minimumUsefulHeight = Math.Min(matchingWorkArea.Height, Math.Max(minimumHeight, DefaultMinimumUsefulHeight));
        // Example: with minimumWidth 800, a saved width of 800 and a 1920-wide area,
        // minimumUsefulWidth = min(1920, max(800, 1040)) = 1040, so the width grows to 1040. A
        // saved width of 900 is above the minimum and is kept.
        if (width <= minimumWidth)
        {
            width = Math.Max(width, minimumUsefulWidth);
        }

        if (height <= minimumHeight)
        {
            height = Math.Max(height, minimumUsefulHeight);
        }

        // Keeps the whole window inside the work area. With area X 0, area width 1920 and window
        // width 1040, Left is held between 0 and 880, so a saved Left of 1500 becomes 880.
        var left = Clamp(
            placement.Left,
            matchingWorkArea.X,
            matchingWorkArea.X + matchingWorkArea.Width - width);
        var top = Clamp(
            placement.Top,
            matchingWorkArea.Y,
            matchingWorkArea.Y + matchingWorkArea.Height - height);

        normalizedPlacement = new EditorWindowPlacement(
            left,
            top,
            width,
            height,
            placement.StartMaximized);
        return true;
    }

    /// <summary>
    /// The strict comparisons mean rectangles that only share an edge do not count. A window whose
    /// Left equals the area's right edge gives equal intersection left and right, so it does not
    /// match.
    /// </summary>
    private static bool Intersects(Int32Rect workArea, double left, double top, double width, double height)
    {
        var intersectionLeft = Math.Max(workArea.X, left);
        var intersectionTop = Math.Max(workArea.Y, top);
        var intersectionRight = Math.Min(workArea.X + workArea.Width, left + width);
        var intersectionBottom = Math.Min(workArea.Y + workArea.Height, top + height);

        return intersectionRight > intersectionLeft && intersectionBottom > intersectionTop;
    }

    /// <summary>
    /// Math.Round rounds halves to even by default, so 2.5 becomes 2; the width and height are
    /// floored at zero.
    /// </summary>
    private static Int32Rect ToInt32Rect(double left, double top, double width, double height)
    {
        return new Int32Rect(
            (int)Math.Round(left),
            (int)Math.Round(top),
            Math.Max(0, (int)Math.Round(width)),
            Math.Max(0, (int)Math.Round(height)));
    }

    /// <summary>
    /// Example on a 1000-pixel-wide area: round(820) = 820 is under the 1400 cap, is raised to the
    /// useful 1040, then is capped back to the available 1000. A non-positive area skips the ratio
    /// and returns the larger minimum.
    /// </summary>
    private static double DetermineDefaultDimension(
        int availablePixels,
        double minimumPixels,
        double minimumUsefulPixels,
        double factor,
        double maxPixels)
    {
        if (availablePixels <= 0)
        {
            return Math.Max(minimumPixels, minimumUsefulPixels);
        }

        var workAreaRelativeSize = Math.Round(availablePixels * factor);
        var preferredSize = Math.Min(maxPixels, workAreaRelativeSize);
        preferredSize = Math.Max(minimumPixels, preferredSize);
        preferredSize = Math.Max(minimumUsefulPixels, preferredSize);
        return Math.Min(availablePixels, preferredSize);
    }

    private static double Clamp(double value, double minimum, double maximum)
    {
        // An inverted range, meaning the window is larger than the area, pins the value to the
        // lower bound, i.e. the area's left or top edge.
        if (maximum < minimum)
        {
            return minimum;
        }

        return Math.Min(Math.Max(value, minimum), maximum);
    }

    private static string ResolveSettingsDirectory(string? settingsDirectory)
    {
        // Blank or whitespace-only paths count as absent.
        if (!string.IsNullOrWhiteSpace(settingsDirectory))
        {
            return settingsDirectory;
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Dallario");
    }

    /// <summary>
    /// Per-call argument first, then the constructor value; the result may still be null, which
    /// ResolveSettingsDirectory turns into the application-data folder.
    /// </summary>
    private string? ResolveRequestedSettingsDirectory(string? settingsDirectory)
    {
        if (!string.IsNullOrWhiteSpace(settingsDirectory))
        {
            return settingsDirectory;
        }

        return _settingsDirectory;
    }
}
