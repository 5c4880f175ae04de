/*
 * Pins the export choices that MotionExportPresetService builds from a source width, height and
 * frame interval in milliseconds. It covers the optional GIF decision that can block the GIF
 * choice, and the timing note added when GIF cannot keep the cadence. Each test builds its own
 * service and compares keys, flags, extensions and texts.
 */
using Dallario.Models;
using Dallario.Services;

namespace Dallario.Tests.Motion;

public sealed class MotionExportPresetServiceTests
{
    [Fact]
    public void Export_choices_split_mp4_only_when_the_budgets_differ_and_always_offer_gif()
    {
        var service = new MotionExportPresetService();

        // An 800 x 600 source gives a single MP4 choice whose pixel limit equals the detail
        // budget, followed by the looping GIF.
        var small = service.BuildPresets(800, 600, 100);
        Assert.Equal(["mp4", "gif-loop"], small.Select(preset => preset.Key));
        Assert.True(small[0].IsRecommended);
        Assert.Equal(MotionExportPresetService.DetailMp4MaxPixels, small[0].MaxOutputPixels);

        var large = service.BuildPresets(2560, 1440, 100);
        Assert.Equal(["mp4-share", "mp4-detail", "gif-loop"], large.Select(preset => preset.Key));
        Assert.Equal([true, false, false], large.Select(preset => preset.IsRecommended));
        Assert.Equal([".mp4", ".mp4", ".gif"], large.Select(preset => preset.FileExtension));
        Assert.All(large, preset => Assert.True(preset.IsAvailable));
        // A 100 ms interval reads as 10 fps, and the recommended share choice is capped to 1280 x
        // 720 for the 2560 x 1440 source.
        Assert.Equal("10 fps · 1280 x 720", large[0].Summary);
    }

    [Fact]
    public void Blocked_gif_keeps_its_choice_with_the_decision_reason()
    {
        var service = new MotionExportPresetService();
        var blocked = new MotionGifExportDecision(false, "GIF is limited.", "Too large.", "Trim the range.");

        var gif = service.BuildPresets(800, 600, 100, blocked).Single(preset => preset.Format is MotionExportFormat.Gif);
        Assert.False(gif.IsAvailable);
        Assert.Equal("GIF is limited.", gif.Description);
        Assert.Equal("Trim the range.", gif.AvailabilityMessage);

        // With no next step, the blocked GIF falls back to the decision's reason as its message.
        var withoutNextStep = service.BuildPresets(800, 600, 100, blocked with { NextStep = null }).Last();
        Assert.Equal("Too large.", withoutNextStep.AvailabilityMessage);

        Assert.Null(service.BuildPresets(800, 600, 100).Last().AvailabilityMessage);
        // A zero interval or a zero width is rejected instead of producing presets.
        Assert.Throws<ArgumentOutOfRangeException>(() => service.BuildPresets(800, 600, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => service.BuildPresets(0, 600, 100));
    }

    [Fact]
    public void Gif_timing_note_warns_about_rounded_and_fast_cadences()
    {
        var service = new MotionExportPresetService();

        // GIF delays are whole hundredths of a second, so 100 ms and 450 ms store exactly as 10 cs
        // and 45 cs and need no note, while 44 ms rounds to 4 cs.
        Assert.Null(service.CreateGifTimingNote(100));
        Assert.Null(service.CreateGifTimingNote(450));
        Assert.StartsWith("GIF stores 4 cs (40 ms, about 25 fps nominal) instead of", service.CreateGifTimingNote(44));
        // 50 ms stores exactly as 5 cs yet still gets a note, because the cadence is fast.
        Assert.StartsWith("GIF stores 5 cs per frame (about 20 fps nominal)", service.CreateGifTimingNote(50));
        Assert.EndsWith(service.CreateGifTimingNote(50)!, service.BuildPresets(800, 600, 50).Last().Description);
    }
}
