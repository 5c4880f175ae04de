/*
 * Pins how ResidentCaptureLaunchArgumentService turns command-line arguments into a
 * ResidentCaptureLaunchCommand. Expected values are whole records, so record equality checks every
 * field at once, and omitted constructor arguments stand for the defaults. Invalid or unknown
 * input gives kind None rather than an exception.
 */
using Dallario.Models;

namespace Dallario.Tests.Capture;

public sealed class LaunchArgumentTests
{
    private readonly ResidentCaptureLaunchArgumentService _service = new();

    [Fact]
    public void Capture_commands_parse_mode_delay_and_fixed_size()
    {
        Assert.Equal(new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.Capture, CaptureMode.Region, 3), Parse("--capture", "region", "--delay", "3"));
        // "--CAPTURE" and "Fullscreen" are accepted regardless of case. A delay of -4 gives the
        // same command as one built with no delay.
        Assert.Equal(new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.Capture, CaptureMode.Fullscreen), Parse("--CAPTURE", "Fullscreen", "--delay", "-4"));
        // "window" maps to ActiveWindow, and a non-numeric delay is treated like an omitted one.
        Assert.Equal(new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.Capture, CaptureMode.ActiveWindow), Parse("--capture", "window", "--delay", "x"));
        Assert.Equal(new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.Capture, CaptureMode.Scrolling), Parse("--capture", "scrolling"));
        // Flags can come in any order: here the delay follows the two size flags.
        Assert.Equal(
            new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.Capture, CaptureMode.Region, 5, FixedRegionSize: new PixelSize(800, 600)),
            Parse("--capture", "region", "--fixed-width", "800", "--fixed-height", "600", "--delay", "5"));
        // "previous-region" is its own command kind, while the mode stays Region.
        Assert.Equal(new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.CapturePreviousRegion, CaptureMode.Region, 2), Parse("--capture", "previous-region", "--delay", "2"));
        // "--motion region" yields StartMotion in Motion mode, and the profile name fills the
        // fourth field.
        Assert.Equal(new ResidentCaptureLaunchCommand(ResidentCaptureLaunchCommandKind.StartMotion, CaptureMode.Motion, 3, "balanced"), Parse("--motion", "region", "--delay", "3", "--profile", "balanced"));
    }

    [Fact]
    public void Single_flags_map_to_their_commands()
    {
        Assert.Equal(ResidentCaptureLaunchCommandKind.RepeatLastStillCapture, Parse("--repeat-last-still").Kind);
        Assert.Equal(ResidentCaptureLaunchCommandKind.StopMotion, Parse("--stop-motion").Kind);
        Assert.Equal(ResidentCaptureLaunchCommandKind.ReloadHotkey, Parse("--reload-hotkey").Kind);
        Assert.Equal(ResidentCaptureLaunchCommandKind.ReportHotkeyStatus, Parse("--report-hotkey-status").Kind);
        Assert.Equal(ResidentCaptureLaunchCommandKind.StartSignIn, Parse("--start-sign-in").Kind);
        Assert.Equal(ResidentCaptureLaunchCommandKind.Logout, Parse("--logout").Kind);
        Assert.Equal(ResidentCaptureLaunchCommandKind.ReportAuthStatus, Parse("--report-auth-status").Kind);
        Assert.Equal(ResidentCaptureLaunchCommandKind.ReportLicenseStatus, Parse("--report-license-status").Kind);
        Assert.Equal(ResidentCaptureLaunchCommandKind.ReportAccessStatus, Parse("--report-access-status").Kind);
        Assert.Equal(ResidentCaptureLaunchCommandKind.Shutdown, Parse("--shutdown").Kind);
    }

    [Fact]
    public void Malformed_or_unknown_arguments_are_no_command()
    {
        Assert.Equal(ResidentCaptureLaunchCommandKind.None, Parse().Kind);
        // Single flags are matched exactly: "--SHUTDOWN" is no command, unlike "--CAPTURE" above.
        Assert.Equal(ResidentCaptureLaunchCommandKind.None, Parse("--SHUTDOWN").Kind);
        // A fixed size needs both dimensions, each above zero, and is accepted only for a plain
        // region capture. Previous-region and fullscreen with a size are refused.
        Assert.Equal(ResidentCaptureLaunchCommandKind.None, Parse("--capture", "region", "--fixed-width", "800").Kind);
        Assert.Equal(ResidentCaptureLaunchCommandKind.None, Parse("--capture", "region", "--fixed-width", "0", "--fixed-height", "600").Kind);
        Assert.Equal(ResidentCaptureLaunchCommandKind.None, Parse("--capture", "previous-region", "--fixed-width", "800", "--fixed-height", "600").Kind);
        Assert.Equal(ResidentCaptureLaunchCommandKind.None, Parse("--capture", "fullscreen", "--fixed-width", "800", "--fixed-height", "600").Kind);
        // Motion accepts only region.
        Assert.Equal(ResidentCaptureLaunchCommandKind.None, Parse("--motion", "fullscreen").Kind);
        Assert.Equal(ResidentCaptureLaunchCommandKind.None, Parse("--capture", "everything").Kind);
    }

    private ResidentCaptureLaunchCommand Parse(params string[] args) => _service.Parse(args);
}
