using System.Globalization;
using System.Windows;

namespace Dallario;

/// <summary>
/// Immutable description of one instruction from the capture host; only the fields that match Kind
/// are filled, the rest keep their defaults.
/// </summary>
internal sealed record ControlWindowLaunchCommand(
    ControlWindowLaunchCommandKind Kind,
    Int32Rect? Region = null,
    string? ProfileLabel = null,
    int FrameCount = 0,
    TimeSpan Elapsed = default,
    string? State = null,
    string? Message = null,
    string? AccountLabel = null)
{
    /// <summary>
    /// Shared instances for kinds that carry no data, so parsing a flag allocates nothing.
    /// </summary>
    public static ControlWindowLaunchCommand None { get; } = new(ControlWindowLaunchCommandKind.None);

    public static ControlWindowLaunchCommand RestoreAndActivate { get; } = new(ControlWindowLaunchCommandKind.RestoreAndActivate);

    public static ControlWindowLaunchCommand HideForCapture { get; } = new(ControlWindowLaunchCommandKind.HideForCapture);

    public static ControlWindowLaunchCommand RestoreAfterCapture { get; } = new(ControlWindowLaunchCommandKind.RestoreAfterCapture);

    public static ControlWindowLaunchCommand Shutdown { get; } = new(ControlWindowLaunchCommandKind.Shutdown);

    public static ControlWindowLaunchCommand PrepareWarmStart { get; } = new(ControlWindowLaunchCommandKind.PrepareWarmStart);
}

/// <summary>
/// Turns host command lines into launch commands; malformed or unknown input becomes None rather
/// than throwing.
/// </summary>
internal sealed class ControlWindowLaunchArgumentService
{
    private const string DefaultStoppedState = "completed";
    private const string DefaultStoppedMessage = "Motion capture finished.";
    private readonly string _defaultMotionProfileLabel;

    public ControlWindowLaunchArgumentService(string defaultMotionProfileLabel)
    {
        // A blank label falls back to "Balanced" so started commands always carry a non-empty
        // profile label.
        _defaultMotionProfileLabel = string.IsNullOrWhiteSpace(defaultMotionProfileLabel)
            ? "Balanced"
            : defaultMotionProfileLabel;
    }

    public ControlWindowLaunchCommand Parse(IReadOnlyList<string>? args)
    {
        // A null list throws, but an empty list is a plain launch and restores the window.
        ArgumentNullException.ThrowIfNull(args);

        if (args.Count == 0)
        {
            return ControlWindowLaunchCommand.RestoreAndActivate;
        }

        // Only the first argument selects the command; later ones are positional data, and unknown
        // flags map to None.
        return args[0] switch
        {
            "--hide-for-capture" => ControlWindowLaunchCommand.HideForCapture,
            "--restore-after-capture" => ControlWindowLaunchCommand.RestoreAfterCapture,
            "--motion-recording-started" when TryParseMotionStarted(args, out var startedCommand) => startedCommand,
            "--motion-recording-started" => ControlWindowLaunchCommand.None,
            "--motion-recording-progress" when TryParseMotionProgress(args, out var progressCommand) => progressCommand,
            "--motion-recording-progress" => ControlWindowLaunchCommand.None,
            "--motion-recording-stopped" => new ControlWindowLaunchCommand(
                ControlWindowLaunchCommandKind.MotionStopped,
                State: args.Count > 1 ? args[1] : DefaultStoppedState,
                Message: args.Count > 2 ? args[2] : DefaultStoppedMessage),
            "--auth-status" => new ControlWindowLaunchCommand(
                ControlWindowLaunchCommandKind.AuthStatus,
                State: args.Count > 1 ? args[1] : "unknown",
                Message: args.Count > 3 ? args[3] : "The capture host reported that auth status is unavailable.",
                AccountLabel: args.Count > 2 ? args[2] : null),
            "--license-status" => new ControlWindowLaunchCommand(
                ControlWindowLaunchCommandKind.LicenseStatus,
                State: args.Count > 1 ? args[1] : "unknown",
                Message: args.Count > 2 ? args[2] : null),
            "--access-status" => new ControlWindowLaunchCommand(
                ControlWindowLaunchCommandKind.AccessStatus,
                State: args.Count > 1 ? args[1] : "unknown",
                Message: args.Count > 2 ? args[2] : null),
            "--shutdown" => ControlWindowLaunchCommand.Shutdown,
            "--prepare-launch" => ControlWindowLaunchCommand.PrepareWarmStart,
            _ => ControlWindowLaunchCommand.None
        };
    }

    /// <summary>
    /// Builds the user-facing text; known states add a hint, "failed" adds none, and any other
    /// state gets the general review hint.
    /// </summary>
    public string CreateMotionStoppedStatusText(string? state, string? message)
    {
        var normalizedState = string.IsNullOrWhiteSpace(state)
            ? DefaultStoppedState
            : state;
        var normalizedMessage = string.IsNullOrWhiteSpace(message)
            ? DefaultStoppedMessage
            : message;

        return normalizedState switch
        {
            "limited" => normalizedMessage + " Open the editor to export the bounded motion session.",
            "low-space" => normalizedMessage + " Open the editor to export or review the partial session.",
            "interrupted" => normalizedMessage + " Review the partial session in the editor.",
            "failed" => normalizedMessage,
            _ => normalizedMessage + " Open the editor to review or export it."
        };
    }

    /// <summary>
    /// Expects flag, x, y, width, height, then an optional profile label at index 5; fails if the
    /// region does not parse.
    /// </summary>
    private bool TryParseMotionStarted(
        IReadOnlyList<string> args,
        out ControlWindowLaunchCommand command)
    {
        command = ControlWindowLaunchCommand.None;
        if (!TryParseRegion(args, out var region))
        {
            return false;
        }

        var profileLabel = args.Count > 5 && !string.IsNullOrWhiteSpace(args[5])
            ? args[5]
            : _defaultMotionProfileLabel;
        command = new ControlWindowLaunchCommand(
            ControlWindowLaunchCommandKind.MotionStarted,
            Region: region,
            ProfileLabel: profileLabel);
        return true;
    }

    /// <summary>
    /// Expects flag, frame count, elapsed milliseconds; both parse with the invariant culture, so
    /// host locale cannot change the digits accepted.
    /// </summary>
    private static bool TryParseMotionProgress(
        IReadOnlyList<string> args,
        out ControlWindowLaunchCommand command)
    {
        command = ControlWindowLaunchCommand.None;
        if (args.Count < 3
            || !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var frameCount)
            || !long.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var elapsedMs))
        {
            return false;
        }

        command = new ControlWindowLaunchCommand(
            ControlWindowLaunchCommandKind.MotionProgress,
            FrameCount: frameCount,
            Elapsed: TimeSpan.FromMilliseconds(Math.Max(0L, elapsedMs)));
        return true;
    }

    /// <summary>
    /// Width and height are not range-checked here; zero or negative sizes pass through as given.
    /// </summary>
    private static bool TryParseRegion(
        IReadOnlyList<string> args,
        out Int32Rect region)
    {
        region = Int32Rect.Empty;
        if (args.Count < 5
            || !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var x)
            || !int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var y)
            || !int.TryParse(args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var width)
            || !int.TryParse(args[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var height))
        {
            return false;
        }

        region = new Int32Rect(x, y, width, height);
        return true;
    }
}

/// <summary>
/// Places the window inside a work area with a fixed margin, 16 by default, on every side.
/// </summary>
internal sealed class ControlWindowPositioningService
{
    private readonly double _workAreaMargin;

    public ControlWindowPositioningService(double workAreaMargin = 16)
    {
        _workAreaMargin = workAreaMargin;
    }

    public Point ResolveInitialPosition(Int32Rect workAreaBounds, Size windowSize)
    {
        // Index 1 is the top-right candidate, which gives the default starting corner.
        return GetCandidateAnchorPoints(workAreaBounds, windowSize).ElementAt(1);
    }

    /// <summary>
    /// Returns corners in a fixed order: top-left, top-right, bottom-left, bottom-right. With
    /// bounds 0,0,1920,1080, size 300x200 and margin 16, top-right is (1604,16).
    /// </summary>
    public IReadOnlyList<Point> GetCandidateAnchorPoints(Int32Rect workAreaBounds, Size windowSize)
    {
        if (windowSize.Width < 0 || windowSize.Height < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(windowSize), "Window size must not be negative.");
        }

        var bounds = ToRect(workAreaBounds);
        return
        [
            new Point(bounds.Left + _workAreaMargin, bounds.Top + _workAreaMargin),
            new Point(
                Math.Max(bounds.Left + _workAreaMargin, bounds.Right - windowSize.Width - _workAreaMargin),
                bounds.Top + _workAreaMargin),
            new Point(
                bounds.Left + _workAreaMargin,
                Math.Max(bounds.Top + _workAreaMargin, bounds.Bottom - windowSize.Height - _workAreaMargin)),
            new Point(
                Math.Max(bounds.Left + _workAreaMargin, bounds.Right - windowSize.Width - _workAreaMargin),
                Math.Max(bounds.Top + _workAreaMargin, bounds.Bottom - windowSize.Height - _workAreaMargin))
        ];
    }

    /// <summary>
    /// Returns null when no move is needed or no corner fits. Work areas are tried in list order,
    /// and each area's corners in anchor order.
    /// </summary>
    public Point? TryResolveNonIntersectingPosition(
        Rect currentWindowRect,
        Int32Rect region,
        IReadOnlyList<Int32Rect> preferredWorkAreas,
        Size windowSize)
    {
        ArgumentNullException.ThrowIfNull(preferredWorkAreas);

        var regionRect = ToRect(region);
        // A window already clear of the capture region stays where it is.
        if (!currentWindowRect.IntersectsWith(regionRect))
        {
            return null;
        }

        foreach (var candidateAnchorPoint in preferredWorkAreas.SelectMany(workArea =>
                     GetCandidateAnchorPoints(workArea, windowSize)))
        {
            var candidateRect = new Rect(candidateAnchorPoint.X, candidateAnchorPoint.Y, windowSize.Width, windowSize.Height);
            if (!candidateRect.IntersectsWith(regionRect))
            {
                return candidateAnchorPoint;
            }
        }

        return null;
    }

    public Point? TryResolveVisiblePosition(
        Rect currentWindowRect,
        IReadOnlyList<Int32Rect> preferredWorkAreas)
    {
        ArgumentNullException.ThrowIfNull(preferredWorkAreas);

        // Requires a positive size, since an empty rect could not be measured against the work
        // areas.
        if (currentWindowRect.Width <= 0 || currentWindowRect.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(currentWindowRect), "Window bounds must be positive.");
        }

        // A window that lies fully inside any work area is left alone.
        if (preferredWorkAreas.Any(workArea => ContainsRect(ToRect(workArea), currentWindowRect)))
        {
            return null;
        }

        foreach (var workArea in preferredWorkAreas)
        {
            var clampedLocation = ClampToWorkArea(currentWindowRect, ToRect(workArea));
            // A clamp that would not move it by more than 0.001 is treated as no change, and the
            // next work area is tried.
            if (!AreEquivalent(clampedLocation, currentWindowRect.Location))
            {
                return clampedLocation;
            }
        }

        return null;
    }

    private static Rect ToRect(Int32Rect bounds)
    {
        return new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height);
    }

    /// <summary>
    /// When the window is larger than the area, maxX falls back to the minimum, so Math.Clamp never
    /// sees min greater than max.
    /// </summary>
    private Point ClampToWorkArea(Rect currentWindowRect, Rect workArea)
    {
        var maxX = Math.Max(
            workArea.Left + _workAreaMargin,
            workArea.Right - currentWindowRect.Width - _workAreaMargin);
        var maxY = Math.Max(
            workArea.Top + _workAreaMargin,
            workArea.Bottom - currentWindowRect.Height - _workAreaMargin);
        var clampedX = Math.Clamp(currentWindowRect.Left, workArea.Left + _workAreaMargin, maxX);
        var clampedY = Math.Clamp(currentWindowRect.Top, workArea.Top + _workAreaMargin, maxY);

        return new Point(clampedX, clampedY);
    }

    private static bool ContainsRect(Rect container, Rect candidate)
    {
        return candidate.Left >= container.Left
               && candidate.Top >= container.Top
               && candidate.Right <= container.Right
               && candidate.Bottom <= container.Bottom;
    }

    private static bool AreEquivalent(Point first, Point second)
    {
        return Math.Abs(first.X - second.X) < 0.001
               && Math.Abs(first.Y - second.Y) < 0.001;
    }
}

/// <summary>
/// Keeps the capture-hide flag and the warm-start flag consistent, and makes each transition
/// idempotent.
/// </summary>
internal sealed class ControlWindowShellLifecycleService
{
    private readonly IControlWindowShellLifecycleHost _host;

    public ControlWindowShellLifecycleService(IControlWindowShellLifecycleHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    public void HideForCapture()
    {
        // A warm-start window that is already hidden is not marked as hidden for capture, so a
        // later restore cannot show it by accident.
        if (_host.IsWarmStartPrepared && !_host.IsWindowVisible)
        {
            return;
        }

        if (_host.IsHiddenForCapture)
        {
            return;
        }

        // The flag is set before hiding so a repeated hide request returns early.
        _host.IsHiddenForCapture = true;
        _host.HideWindow();
    }

    public void RestoreFromCapture()
    {
        if (!_host.IsHiddenForCapture)
        {
            return;
        }

        _host.IsHiddenForCapture = false;
        // Warm-start presentation is cleared first so placement and showing act on the normal
        // visible window.
        RevealWarmStartWindowIfNeeded();
        _host.EnsureVisiblePlacement();
        _host.ShowNormalWindow();
        _host.RefreshRepeatableCaptureUi();
    }

    public void ActivateControlWindow()
    {
        RevealWarmStartWindowIfNeeded();
        _host.EnsureVisiblePlacement();
        _host.EnsureForegroundActivation();
    }

    public void PrepareWarmStartLaunch()
    {
        if (_host.IsWarmStartPrepared)
        {
            return;
        }

        _host.IsWarmStartPrepared = true;
        _host.ApplyWarmStartPreparedPresentation();
    }

    public void FinalizeWarmStartLaunch()
    {
        if (!_host.IsWarmStartPrepared)
        {
            return;
        }

        // The prepared flag stays set, so a later activation or restore still switches to the
        // visible presentation.
        _host.HideWindow();
        _host.LogWarmStartPreparationCompleted();
    }

    private void RevealWarmStartWindowIfNeeded()
    {
        if (!_host.IsWarmStartPrepared)
        {
            return;
        }

        // Cleared first so the reveal runs only once per prepared launch.
        _host.IsWarmStartPrepared = false;
        _host.ApplyWarmStartVisiblePresentation();
        _host.LogWarmStartActivationReused();
    }
}
