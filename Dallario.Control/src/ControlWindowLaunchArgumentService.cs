/*
 * Turns the control window's command-line arguments into a launch command record. The first
 * argument picks the kind, and the arguments after it are read by position. Kinds without extra
 * data reuse shared instances, while the motion, auth, license and access kinds carry parsed
 * fields. Unknown flags and malformed motion-start or progress arguments give None, and an empty
 * list restores the window. CreateMotionStoppedStatusText builds status text from a stopped state
 * and message, using the same defaults as parsing.
 */
using System.Globalization;
using System.Windows;

namespace Dallario;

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
    /// Shared instances for the kinds that carry no extra data; record value equality makes them
    /// equal to any new instance with the same kind and default fields.
    /// </summary>
    public static ControlWindowLaunchCommand None { get; } = new(ControlWindowLaunchCommandKind.None);

    public static ControlWindowLaunchCommand RestoreAndActivate { get; } = new(ControlWindowLaunchCommandKind.RestoreAndActivate);

    public static ControlWindowLaunchCommand HideForCapture { get; } = new(ControlWindowLaunchCommandKind.HideForCapture);

    public static ControlWindowLaunchCommand RestoreAfterCapture { get; } = new(ControlWindowLaunchCommandKind.RestoreAfterCapture);

    public static ControlWindowLaunchCommand Shutdown { get; } = new(ControlWindowLaunchCommandKind.Shutdown);

    public static ControlWindowLaunchCommand PrepareWarmStart { get; } = new(ControlWindowLaunchCommandKind.PrepareWarmStart);
}

internal sealed class ControlWindowLaunchArgumentService
{
    /// <summary>
    /// Shared by the stopped branch of Parse and by CreateMotionStoppedStatusText, so both fall
    /// back to the same state and message.
    /// </summary>
    private const string DefaultStoppedState = "completed";
    private const string DefaultStoppedMessage = "Motion capture finished.";
    /// <summary>
    /// Never blank after construction; used when motion-start arguments omit the profile or leave
    /// it blank.
    /// </summary>
    private readonly string _defaultMotionProfileLabel;

    public ControlWindowLaunchArgumentService(string defaultMotionProfileLabel)
    {
        // A null, empty or whitespace label falls back to "Balanced".
        _defaultMotionProfileLabel = string.IsNullOrWhiteSpace(defaultMotionProfileLabel)
            ? "Balanced"
            : defaultMotionProfileLabel;
    }

    public ControlWindowLaunchCommand Parse(IReadOnlyList<string>? args)
    {
        // A null list throws ArgumentNullException rather than producing None.
        ArgumentNullException.ThrowIfNull(args);

        if (args.Count == 0)
        {
            return ControlWindowLaunchCommand.RestoreAndActivate;
        }

        // Only args[0] chooses the arm, matched exactly and case-sensitively. Each guarded arm
        // runs its Try parser, and on failure the unguarded arm for the same flag returns None, so
        // each pair must stay in this order.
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
    /// Blank inputs are replaced by the stopped defaults and then a hint for the state is appended,
    /// for example state "interrupted" with message "Stopped." gives "Stopped. Review the partial
    /// session in the editor."
    /// </summary>
    public string CreateMotionStoppedStatusText(string? state, string? message)
    {
        var normalizedState = string.IsNullOrWhiteSpace(state)
            ? DefaultStoppedState
            : state;
        var normalizedMessage = string.IsNullOrWhiteSpace(message)
            ? DefaultStoppedMessage
            : message;

        // "failed" gets no hint; any other unlisted state, including the default "completed", gets
        // the general review-or-export hint.
        return normalizedState switch
        {
            "limited" => normalizedMessage + " Open the editor to export the bounded motion session.",
            "low-space" => normalizedMessage + " Open the editor to export or review the partial session.",
            "interrupted" => normalizedMessage + " Review the partial session in the editor.",
            "failed" => normalizedMessage,
            _ => normalizedMessage + " Open the editor to review or export it."
        };
    }

    private bool TryParseMotionStarted(
        IReadOnlyList<string> args,
        out ControlWindowLaunchCommand command)
    {
        command = ControlWindowLaunchCommand.None;
        if (!TryParseRegion(args, out var region))
        {
            return false;
        }

        // The profile is the optional sixth argument;
        // ["--motion-recording-started","0","0","1920","1080"] uses the default label.
        var profileLabel = args.Count > 5 && !string.IsNullOrWhiteSpace(args[5])
            ? args[5]
            : _defaultMotionProfileLabel;
        command = new ControlWindowLaunchCommand(
            ControlWindowLaunchCommandKind.MotionStarted,
            Region: region,
            ProfileLabel: profileLabel);
        return true;
    }

    private static bool TryParseMotionProgress(
        IReadOnlyList<string> args,
        out ControlWindowLaunchCommand command)
    {
        command = ControlWindowLaunchCommand.None;
        // Parsing uses the invariant culture so results do not depend on the machine's locale; the
        // frame count is not range-checked.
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

    private static bool TryParseRegion(
        IReadOnlyList<string> args,
        out Int32Rect region)
    {
        region = Int32Rect.Empty;
        // Needs the flag plus four integers read in x, y, width, height order; their sizes and
        // signs are not checked here.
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
