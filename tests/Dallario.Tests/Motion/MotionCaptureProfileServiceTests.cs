/*
 * Checks that MotionCaptureProfileService resolves each key the Control window can send back to a
 * profile for the Capture host. Built-in keys return the very same instances. Custom keys are
 * rebuilt as equal values, and anything unknown or out of range falls back to the default.
 * CreateCustom clamps the rate and borrows its limits from a built-in profile.
 */
using Dallario.Services;

namespace Dallario.Tests.Motion;

public sealed class MotionCaptureProfileServiceTests
{
    [Fact]
    public void Picker_profiles_and_stored_keys_resolve_back_to_their_profiles()
    {
        var service = new MotionCaptureProfileService();

        var profiles = service.GetProfiles();
        Assert.Equal(["low", "balanced", "smooth"], profiles.Select(profile => profile.Key));
        // Intervals are whole milliseconds per frame: 1000 / 10 = 100, 1000 / 20 = 50, and 1000 /
        // 30 = 33.3, which becomes 33.
        Assert.Equal([100, 50, 33], profiles.Select(profile => profile.FrameIntervalMs));
        Assert.Equal("20 FPS · Balanced", service.GetDefault().PickerLabel);
        foreach (var profile in profiles)
        {
            Assert.Same(profile, service.Resolve(profile.Key));
        }

        // The Control window sends a custom rate as its key; the Capture host resolves it back.
        var custom = service.CreateCustom(24);
        Assert.Equal("custom:24", custom.Key);
        Assert.Equal("24 FPS · Custom", custom.PickerLabel);
        // At 24 FPS, 1000 / 24 = 41.67, which rounds to 42.
        Assert.Equal(42, custom.FrameIntervalMs);
        Assert.Equal(service.GetDefault().MaxSessionBytes, custom.MaxSessionBytes);
        // A custom profile is rebuilt on resolve, so it is equal to the original rather than the
        // same instance.
        Assert.Equal(custom, service.Resolve(custom.Key));

        Assert.Same(service.GetDefault(), service.Resolve("ultra"));
    }

    [Fact]
    public void Resolve_and_custom_rates_follow_the_key_rules()
    {
        var service = new MotionCaptureProfileService();
        var low = service.Resolve("low");
        var smooth = service.Resolve("smooth");

        Assert.Same(smooth, service.Resolve("SMOOTH"));
        // "compact" resolves to the low profile.
        Assert.Same(low, service.Resolve("compact"));
        Assert.Same(service.GetDefault(), service.Resolve(null));
        Assert.Same(service.GetDefault(), service.Resolve("  "));
        // Rates outside 1 to 60, or a rate that is not a number, fall back to the default instead
        // of being clamped.
        Assert.Same(service.GetDefault(), service.Resolve("custom:0"));
        Assert.Same(service.GetDefault(), service.Resolve("custom:61"));
        Assert.Same(service.GetDefault(), service.Resolve("custom:fast"));
        Assert.Equal("custom:7", service.Resolve("CUSTOM:7").Key);

        // CreateCustom clamps instead of falling back: 0 becomes 1 FPS at 1000 ms, and 120 becomes
        // 60 FPS at 1000 / 60 = 16.67, rounded to 17.
        var slowest = service.CreateCustom(0);
        Assert.Equal(("custom:1", 1000, low.MaxRegionPixels), (slowest.Key, slowest.FrameIntervalMs, slowest.MaxRegionPixels));
        var fastest = service.CreateCustom(120);
        Assert.Equal(("custom:60", 17, smooth.MaxSessionBytes), (fastest.Key, fastest.FrameIntervalMs, fastest.MaxSessionBytes));
        // The limits checked here follow the rate: 1 and 10 FPS take low's values, 24 takes the
        // default's, and 30 and 60 take smooth's.
        Assert.Equal(low.MaxSessionBytes, service.CreateCustom(10).MaxSessionBytes);
        Assert.Equal(smooth.MaxSessionBytes, service.CreateCustom(30).MaxSessionBytes);
    }
}
