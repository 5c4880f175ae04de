/*
 * Each test builds a status plan with ControlWindowWorkflowService and makes the matching request
 * through CaptureHostClientService. The client's send delegate only records the joined arguments
 * in _sent, so the tests can compare the status text with the exact command line. Settings that
 * presets and profiles need go to a temporary directory, which Dispose deletes.
 */
using Dallario.Models;
using Dallario.Services;

namespace Dallario.Tests.Control;

/// <summary>
/// Each test follows the window's own path: the workflow service gives the status line and the
/// capture client builds the request that goes to Dallario.Capture.
/// </summary>
public sealed class ControlCaptureRequestTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own directory and an
    /// empty _sent.
    /// </summary>
    private readonly string _settingsDirectory = Directory.CreateTempSubdirectory("dallario-control-").FullName;
    private readonly List<string> _sent = [];
    private readonly CaptureHostClientService _captureHostClient;
    private readonly ControlWindowWorkflowService _workflowService = new(
        new MotionCaptureProfileService(),
        new MotionRecordingPresentationService(),
        new RepeatableStillCaptureRequestService());

    public ControlCaptureRequestTests()
    {
        // Nothing is launched: each request becomes one space-joined entry in _sent.
        _captureHostClient = new CaptureHostClientService((args, _) =>
        {
            _sent.Add(string.Join(' ', args));
            return Task.CompletedTask;
        });
    }

    public void Dispose() => Directory.Delete(_settingsDirectory, recursive: true);

    [Fact]
    public async Task Still_capture_buttons_send_mode_delay_and_fixed_size()
    {
        var plan = _workflowService.CreateStillCapturePlan(CaptureMode.Fullscreen, 5, null);
        await _captureHostClient.RequestCaptureAsync(CaptureMode.Fullscreen, 5);
        Assert.True(plan.ShouldDispatch);
        // A positive delay adds the " in 5 s" suffix. With delay 0 the suffix is left out (next
        // plan), yet "--delay 0" is still sent.
        Assert.Equal("Requesting fullscreen capture from Dallario.Capture in 5 s...", plan.StatusText);

        plan = _workflowService.CreateStillCapturePlan(CaptureMode.ActiveWindow, 0, null);
        await _captureHostClient.RequestCaptureAsync(CaptureMode.ActiveWindow, 0);
        Assert.Equal("Requesting window capture from Dallario.Capture...", plan.StatusText);

        // A fixed-size preset picked in the combo box turns the region request into a bounded one.
        var presetService = new ControlFixedSizeRegionPresetService(new RegionSizePresetConfigurationService(_settingsDirectory));
        // Found among the options built from the fresh settings directory.
        var widescreen = presetService.CreateOptions().Single(option => option.Key == "wide-1280x720");
        plan = _workflowService.CreateStillCapturePlan(CaptureMode.Region, 3, presetService.CreateStatusLabel(widescreen));
        // ResolveSelectedPreset returns a nullable size. The widescreen option has one, so the
        // fixed-region request carries width 1280 and height 720.
        await _captureHostClient.RequestFixedRegionCaptureAsync(presetService.ResolveSelectedPreset(widescreen)!.Value, 3);
        // The preset's status label appears in parentheses right after the mode.
        Assert.Equal("Requesting region capture (Widescreen · 1280 x 720) from Dallario.Capture in 3 s...", plan.StatusText);

        // Free selection has no size, so the plain region request is sent.
        Assert.Null(presetService.ResolveSelectedPreset(presetService.SelectDefaultOption(presetService.CreateOptions())));
        await _captureHostClient.RequestCaptureAsync(CaptureMode.Region, 3);

        Assert.Equal(
            [
                "--capture fullscreen --delay 5",
                "--capture window --delay 0",
                "--capture region --delay 3 --fixed-width 1280 --fixed-height 720",
                "--capture region --delay 3",
            ],
            _sent);
    }

    [Fact]
    public async Task Saved_profile_runs_with_its_own_mode_and_delay()
    {
        var profileService = new StillCaptureProfileService(_settingsDirectory);
        var profileWorkflow = new ControlStillCaptureProfileWorkflowService(
            profileService,
            new RepeatableStillCaptureStateService(_settingsDirectory));
        profileWorkflow.SaveProfile(new ControlStillCaptureProfileDialogResult("Docs", CaptureMode.Fullscreen, 10));
        // Single also checks that the one saved profile is the only apply entry.
        var profile = Assert.Single(profileWorkflow.CreateMenuState().ApplyEntries).Profile;

        var plan = _workflowService.CreateStillCaptureProfilePlan(profile);
        // The request uses the saved profile's own mode and delay.
        await _captureHostClient.RequestCaptureAsync(profile.Mode, profile.DelaySeconds);

        Assert.Equal("Requesting fullscreen capture for profile 'Docs' from Dallario.Capture in 10 s...", plan.StatusText);
        Assert.Equal(["--capture fullscreen --delay 10"], _sent);
    }

    [Fact]
    public async Task Record_button_sends_the_selected_motion_profile()
    {
        var picker = new ControlMotionProfilePickerService(new MotionCaptureProfileService());
        var custom = picker.CreateOptions().Single(option => option.IsCustom);
        var fps = picker.GetCustomFramesPerSecondOptions().Single(option => option.FramesPerSecond == 24);

        var plan = _workflowService.CreateMotionCapturePlan(3, picker.GetSelectedDisplayLabel(custom, fps));
        // The custom option at 24 FPS resolves to the profile key "custom:24". Motion requests
        // always send region here.
        await _captureHostClient.RequestMotionCaptureAsync(3, picker.ResolveCaptureProfile(custom, fps).Key);

        Assert.Equal("Requesting 24 FPS · Custom motion capture from Dallario.Capture in 3 s...", plan.StatusText);
        Assert.Equal(["--motion region --delay 3 --profile custom:24"], _sent);
    }
}
