/*
 * Turns capture, motion, hotkey, sign-in and status requests into command-line style argument
 * lists and passes each list to one dispatch delegate. The public constructor binds that delegate
 * to a new HostProcessClientService built for each call. The internal constructor accepts any
 * delegate, so the static builders and the request methods can run without that service. Each
 * request method builds its list and then awaits the delegate with CancellationToken.None, so a
 * caller cannot cancel a dispatch once it has started. Numbers are formatted with the invariant
 * culture, and capture modes go through one shared mapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Dallario.Models;

namespace Dallario.Services;

public sealed class CaptureHostClientService
{
    /// <summary>
    /// Receives the finished argument list; every public request method ends in exactly one call to
    /// it.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, CancellationToken, Task> _dispatchAsync;

    public CaptureHostClientService()
        : this(
            static (args, cancellationToken) => new HostProcessClientService(
                    "Dallario.Capture.Pipe",
                    "Dallario.Capture.exe",
                    null,
                    null).DispatchAsync(args, cancellationToken))
    {
    }

    internal CaptureHostClientService(Func<IReadOnlyList<string>, CancellationToken, Task> dispatchAsync)
    {
        // Null is rejected here so the request methods can call the delegate without checking it.
        _dispatchAsync = dispatchAsync ?? throw new ArgumentNullException(nameof(dispatchAsync));
    }

    public async Task RequestCaptureAsync(CaptureMode mode, int delaySeconds)
    {
        await _dispatchAsync(BuildCaptureArguments(mode, delaySeconds), CancellationToken.None);
    }

    public async Task RequestFixedRegionCaptureAsync(PixelSize size, int delaySeconds)
    {
        // Checked before building, so an invalid size fails with this exception and nothing is
        // dispatched.
        if (!size.IsValid)
        {
            throw new ArgumentOutOfRangeException(nameof(size), "Fixed region size must be positive.");
        }

        await _dispatchAsync(BuildFixedRegionCaptureArguments(size, delaySeconds), CancellationToken.None);
    }

    public async Task RequestPreviousRegionCaptureAsync(int delaySeconds)
    {
        await _dispatchAsync(BuildPreviousRegionCaptureArguments(delaySeconds), CancellationToken.None);
    }

    public async Task RequestRepeatLastStillCaptureAsync()
    {
        await _dispatchAsync(BuildRepeatLastStillCaptureArguments(), CancellationToken.None);
    }

    public async Task RequestMotionCaptureAsync(int delaySeconds, string? profileKey = null)
    {
        await _dispatchAsync(BuildMotionCaptureArguments(delaySeconds, profileKey), CancellationToken.None);
    }

    public async Task StopMotionCaptureAsync()
    {
        await _dispatchAsync(new[] { "--stop-motion" }, CancellationToken.None);
    }

    public async Task ReloadHotkeyAsync()
    {
        await _dispatchAsync(new[] { "--reload-hotkey" }, CancellationToken.None);
    }

    public async Task RequestHotkeyStatusAsync()
    {
        await _dispatchAsync(new[] { "--report-hotkey-status" }, CancellationToken.None);
    }

    public async Task StartSignInAsync()
    {
        await _dispatchAsync(BuildStartSignInArguments(), CancellationToken.None);
    }

    public async Task LogoutAsync()
    {
        await _dispatchAsync(BuildLogoutArguments(), CancellationToken.None);
    }

    public async Task RequestAuthStatusAsync()
    {
        await _dispatchAsync(BuildReportAuthStatusArguments(), CancellationToken.None);
    }

    public async Task RequestLicenseStatusAsync()
    {
        await _dispatchAsync(BuildReportLicenseStatusArguments(), CancellationToken.None);
    }

    public async Task RequestAccessStatusAsync()
    {
        await _dispatchAsync(BuildReportAccessStatusArguments(), CancellationToken.None);
    }

    /// <summary>
    /// Produces four entries; for example Region with a delay of 3 gives --capture, region,
    /// --delay, 3. The delay is not range-checked, so -1 is passed on as "-1".
    /// </summary>
    internal static IReadOnlyList<string> BuildCaptureArguments(CaptureMode mode, int delaySeconds)
    {
        return new[]
        {
            "--capture",
            FormatMode(mode),
            "--delay",
            delaySeconds.ToString(CultureInfo.InvariantCulture),
        };
    }

    internal static IReadOnlyList<string> BuildFixedRegionCaptureArguments(PixelSize size, int delaySeconds)
    {
        // Repeats the size check so that callers of the builder alone get the same rule as
        // RequestFixedRegionCaptureAsync.
        if (!size.IsValid)
        {
            throw new ArgumentOutOfRangeException(nameof(size), "Fixed region size must be positive.");
        }

        // Always uses the region mode string, and width and height follow the delay as two more
        // flag/value pairs, giving eight entries.
        return new[]
        {
            "--capture",
            FormatMode(CaptureMode.Region),
            "--delay",
            delaySeconds.ToString(CultureInfo.InvariantCulture),
            "--fixed-width",
            size.Width.ToString(CultureInfo.InvariantCulture),
            "--fixed-height",
            size.Height.ToString(CultureInfo.InvariantCulture),
        };
    }

    internal static IReadOnlyList<string> BuildMotionCaptureArguments(int delaySeconds, string? profileKey = null)
    {
        // Motion reuses the region mode string instead of taking a mode from the caller.
        var args = new List<string>
        {
            "--motion",
            FormatMode(CaptureMode.Region),
            "--delay",
            delaySeconds.ToString(CultureInfo.InvariantCulture),
        };

        // Null, empty or whitespace-only keys leave the profile pair out, giving four entries
        // instead of six.
        if (!string.IsNullOrWhiteSpace(profileKey))
        {
            args.Add("--profile");
            args.Add(profileKey);
        }

        return args;
    }

    internal static IReadOnlyList<string> BuildPreviousRegionCaptureArguments(int delaySeconds)
    {
        // Uses a literal mode string that FormatMode has no case for.
        return new[]
        {
            "--capture",
            "previous-region",
            "--delay",
            delaySeconds.ToString(CultureInfo.InvariantCulture),
        };
    }

    internal static IReadOnlyList<string> BuildRepeatLastStillCaptureArguments()
    {
        return new[] { "--repeat-last-still" };
    }

    internal static IReadOnlyList<string> BuildStartSignInArguments()
    {
        return new[] { "--start-sign-in" };
    }

    internal static IReadOnlyList<string> BuildLogoutArguments()
    {
        return new[] { "--logout" };
    }

    internal static IReadOnlyList<string> BuildReportAuthStatusArguments()
    {
        return new[] { "--report-auth-status" };
    }

    internal static IReadOnlyList<string> BuildReportLicenseStatusArguments()
    {
        return new[] { "--report-license-status" };
    }

    internal static IReadOnlyList<string> BuildReportAccessStatusArguments()
    {
        return new[] { "--report-access-status" };
    }

    private static string FormatMode(CaptureMode mode)
    {
        // Only four modes map to strings; ImportedStill, Motion and any other value throw, so
        // BuildCaptureArguments cannot request those modes.
        return mode switch
        {
            CaptureMode.Region => "region",
            CaptureMode.Fullscreen => "fullscreen",
            CaptureMode.ActiveWindow => "window",
            CaptureMode.Scrolling => "scrolling",
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unsupported capture mode."),
        };
    }
}
