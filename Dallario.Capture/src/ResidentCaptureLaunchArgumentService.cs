/*
 * Turns a resident-host argument list into a ResidentCaptureLaunchCommand record. Parse tries the
 * motion form first, then the capture form, and only then matches the first argument against fixed
 * flag words; anything unmatched, including an empty list, yields the None kind. Both option loops
 * read name/value pairs from index 2 onward, skip unknown names, and ignore a trailing name that
 * has no value. A bad fixed-size value rejects the whole capture form, which then falls through to
 * the flag switch and ends as None, because "--capture" is not one of its flags.
 */
using System.Collections.Generic;
using System.Globalization;
using Dallario.Models;

namespace Dallario;

/// <summary>
/// Parses resident-host launch arguments into typed capture commands.
/// </summary>
internal readonly record struct ResidentCaptureLaunchCommand(
    ResidentCaptureLaunchCommandKind Kind,
    CaptureMode CaptureMode = CaptureMode.Region,
    int DelaySeconds = 0,
    string? ProfileKey = null,
    PixelSize? FixedRegionSize = null);

/// <summary>
/// Translates raw resident-host launch argv into a typed internal command.
/// </summary>
internal sealed class ResidentCaptureLaunchArgumentService
{
    /// <summary>
    /// Parses raw launch arguments into a typed resident-host command.
    /// </summary>
    /// <param name="args">Current process arguments.</param>
    /// <returns>Typed resident-host command.</returns>
    public ResidentCaptureLaunchCommand Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);

        // A null list throws above, but an empty list is a normal case and maps to None rather
        // than an error.
        if (args.Count == 0)
        {
            return new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.None);
        }

        // Motion is checked before capture; the two forms cannot both match, since each demands a
        // different first argument.
        if (TryParseMotionCommand(args, out var motionDelaySeconds, out var profileKey))
        {
            return new ResidentCaptureLaunchCommand(
                ResidentCaptureLaunchCommandKind.StartMotion,
                CaptureMode.Motion,
                motionDelaySeconds,
                profileKey);
        }

        // For ["--capture", "previous-region", "--delay", "3"], the parser yields Region mode with
        // a delay of 3. The kind test below then turns this into CapturePreviousRegion instead of
        // Capture.
        if (TryParseCaptureCommand(args, out var mode, out var captureDelaySeconds, out var fixedRegionSize))
        {
            return new ResidentCaptureLaunchCommand(
                mode == CaptureMode.Region && IsPreviousRegionCommand(args)
                    ? ResidentCaptureLaunchCommandKind.CapturePreviousRegion
                    : ResidentCaptureLaunchCommandKind.Capture,
                mode,
                captureDelaySeconds,
                FixedRegionSize: fixedRegionSize);
        }

        // Unlike "--motion" and "--capture", these flags use the switch's exact, case-sensitive
        // comparison, and any arguments after the flag are ignored.
        return args[0] switch
        {
            "--repeat-last-still" => new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.RepeatLastStillCapture),
            "--stop-motion" => new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.StopMotion),
            "--reload-hotkey" => new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.ReloadHotkey),
            "--report-hotkey-status" => new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.ReportHotkeyStatus),
            "--start-sign-in" => new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.StartSignIn),
            "--logout" => new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.Logout),
            "--report-auth-status" => new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.ReportAuthStatus),
            "--report-license-status" => new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.ReportLicenseStatus),
            "--report-access-status" => new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.ReportAccessStatus),
            "--shutdown" => new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.Shutdown),
            _ => new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.None),
        };
    }

    private static bool TryParseMotionCommand(IReadOnlyList<string> args, out int delaySeconds, out string? profileKey)
    {
        delaySeconds = 0;
        profileKey = null;

        if (args.Count < 2
            || !string.Equals(args[0], "--motion", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Region is the only motion target accepted; "--motion fullscreen" returns false here and
        // ends as None in Parse.
        if (!string.Equals(args[1], "region", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Stopping at Count - 1 guarantees args[index + 1] exists. For ["--motion", "region",
        // "--delay"], the loop never runs and the delay stays 0. A repeated option is read each
        // time, so its last usable value wins.
        for (var index = 2; index < args.Count - 1; index += 2)
        {
            if (string.Equals(args[index], "--delay", StringComparison.OrdinalIgnoreCase))
            {
                if (int.TryParse(
                    args[index + 1],
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var parsedDelay))
                {
                    // Negative delays clamp to zero: "-5" gives 0. An unparsable value such as
                    // "abc" leaves any earlier delay in place.
                    delaySeconds = Math.Max(0, parsedDelay);
                }

                // Skipping ahead keeps the value slot from being read as an option name on this
                // pass.
                continue;
            }

            if (string.Equals(args[index], "--profile", StringComparison.OrdinalIgnoreCase))
            {
                // The profile key is taken verbatim, with no validation; an empty string is kept
                // as given.
                profileKey = args[index + 1];
            }
        }

        return true;
    }

    private static bool TryParseCaptureCommand(
        IReadOnlyList<string> args,
        out CaptureMode mode,
        out int delaySeconds,
        out PixelSize? fixedRegionSize)
    {
        mode = CaptureMode.Region;
        delaySeconds = 0;
        fixedRegionSize = null;
        if (args.Count < 2
            || !string.Equals(args[0], "--capture", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Lowercasing with the invariant culture makes the mode word case-insensitive without
        // locale-specific casing. An unknown word returns false.
        switch (args[1].ToLowerInvariant())
        {
            case "region":
                mode = CaptureMode.Region;
                break;
            case "previous-region":
                // `previous-region` resolves to the region mode; Parse tells
                // the two apart through IsPreviousRegionCommand.
                mode = CaptureMode.Region;
                break;
            case "fullscreen":
                mode = CaptureMode.Fullscreen;
                break;
            case "window":
                mode = CaptureMode.ActiveWindow;
                break;
            case "scrolling":
                mode = CaptureMode.Scrolling;
                break;
            default:
                return false;
        }

        var hasFixedWidth = false;
        var hasFixedHeight = false;
        var fixedWidth = 0;
        var fixedHeight = 0;
        // This loop has the same pairing and last-wins rules as the motion loop, plus the
        // fixed-size options.
        for (var index = 2; index < args.Count - 1; index += 2)
        {
            if (string.Equals(args[index], "--delay", StringComparison.OrdinalIgnoreCase))
            {
                if (int.TryParse(
                    args[index + 1],
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var parsedDelay))
                {
                    delaySeconds = Math.Max(0, parsedDelay);
                }

                continue;
            }

            if (string.Equals(args[index], "--fixed-width", StringComparison.OrdinalIgnoreCase))
            {
                // A zero, negative or unparsable width fails the whole capture form at once,
                // rather than being ignored like a bad delay.
                if (!int.TryParse(
                    args[index + 1],
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out fixedWidth)
                    || fixedWidth <= 0)
                {
                    return false;
                }

                // The flags record that a size was given, since a width of 0 cannot mean "absent"
                // once it has passed validation.
                hasFixedWidth = true;
                continue;
            }

            if (string.Equals(args[index], "--fixed-height", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(
                    args[index + 1],
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out fixedHeight)
                    || fixedHeight <= 0)
                {
                    return false;
                }

                hasFixedHeight = true;
            }
        }

        if (hasFixedWidth || hasFixedHeight)
        {
            // Fixed-size capture pins a plain region selection, so it is
            // invalid for fullscreen/window/scrolling and demands both
            // dimensions — a half-specified size has no sensible meaning.
            if (mode != CaptureMode.Region || IsPreviousRegionCommand(args) || !hasFixedWidth || !hasFixedHeight)
            {
                return false;
            }

            // "--capture region --fixed-width 800 --fixed-height 600" produces PixelSize(800,
            // 600); the same options with "previous-region" are rejected.
            fixedRegionSize = new PixelSize(fixedWidth, fixedHeight);
        }

        return true;
    }

    /// <summary>
    /// Only the first two arguments are inspected, so this check is cheap enough to call both from
    /// Parse and from the fixed-size check.
    /// </summary>
    private static bool IsPreviousRegionCommand(IReadOnlyList<string> args)
    {
        return args.Count >= 2
            && string.Equals(args[0], "--capture", StringComparison.OrdinalIgnoreCase)
            && string.Equals(args[1], "previous-region", StringComparison.OrdinalIgnoreCase);
    }
}
