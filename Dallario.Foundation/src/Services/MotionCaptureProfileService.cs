/*
 * Supplies motion-capture presets and resolves a stored profile key to one of them. Resolve maps a
 * blank key to the balanced default, a "custom:N" key to a generated profile, the old "compact"
 * key to "low", and any unknown key to the default. CreateCustom derives the frame interval from
 * frames per second and takes its region, session and disk limits from the preset closest in
 * cadence.
 */
using System;
using System.Globalization;
using Dallario.Models;

namespace Dallario.Services;

public sealed class MotionCaptureProfileService
{
    /// <summary>
    /// FrameIntervalMs is the gap between frames: 100, 50 and 33 ms are 10, 20 and about 30 frames
    /// per second. The byte limits are in bytes, for example 768 * 1024 * 1024 for 768 MiB.
    /// </summary>
    private static readonly IReadOnlyList<MotionCaptureProfile> Profiles =
    [
        new(
            Key: "low",
            Label: "Low",
            Description: "Smaller files and lower cadence for quick UI loops or low-change walkthroughs.",
            FrameIntervalMs: 100,
            MaxRegionPixels: 1_200_000,
            MaxSessionBytes: 768L * 1024 * 1024,
            MinFreeDiskSpaceBytes: 512L * 1024 * 1024),
        new(
            Key: "balanced",
            Label: "Balanced",
            Description: "Default motion capture for everyday software tutorials at a practical cadence.",
            FrameIntervalMs: 50,
            MaxRegionPixels: 1_800_000,
            MaxSessionBytes: 1536L * 1024 * 1024,
            MinFreeDiskSpaceBytes: 768L * 1024 * 1024),
        new(
            Key: "smooth",
            Label: "Smooth",
            Description: "Higher cadence for polished short sequences at a much larger storage cost.",
            FrameIntervalMs: 33,
            MaxRegionPixels: 1_800_000,
            MaxSessionBytes: 2048L * 1024 * 1024,
            MinFreeDiskSpaceBytes: 1024L * 1024 * 1024)
    ];

    /// <summary>
    /// Keys stored under the old name still resolve, to the low preset.
    /// </summary>
    private const string LegacyCompactProfileKey = "compact";
    private const string LowProfileKey = "low";

    private const string DefaultProfileKey = "balanced";

    private const string CustomProfilePrefix = "custom:";

    internal const int MinimumCustomFramesPerSecond = 1;

    internal const int MaximumCustomFramesPerSecond = 60;

    public IReadOnlyList<MotionCaptureProfile> GetProfiles() => Profiles;

    public MotionCaptureProfile GetDefault() => Profiles.First(profile =>
        string.Equals(profile.Key, DefaultProfileKey, StringComparison.OrdinalIgnoreCase));

    public MotionCaptureProfile Resolve(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return GetDefault();
        }
        // Custom keys are tried first. An out-of-range key such as "custom:120" fails to parse,
        // matches no preset, and resolves to the default rather than being clamped.
        if (TryParseCustomFramesPerSecond(key, out var framesPerSecond))
        {
            return CreateCustom(framesPerSecond);
        }

        if (string.Equals(key, LegacyCompactProfileKey, StringComparison.OrdinalIgnoreCase))
        {
            key = LowProfileKey;
        }

        return Profiles.FirstOrDefault(profile =>
                string.Equals(profile.Key, key, StringComparison.OrdinalIgnoreCase))
               ?? GetDefault();
    }

    public MotionCaptureProfile CreateCustom(int framesPerSecond)
    {
        // Unlike the parse path, direct calls are clamped: 0 becomes 1 and 120 becomes 60.
        var normalizedFramesPerSecond = Math.Clamp(framesPerSecond, MinimumCustomFramesPerSecond, MaximumCustomFramesPerSecond);
        var template = SelectTemplate(normalizedFramesPerSecond);
        // 24 FPS gives 1000 / 24 = 41.67, which rounds to 42 ms; 60 FPS gives 17 ms and 1 FPS
        // gives 1000 ms.
        var milliseconds = Math.Max(1, (int)Math.Round(1000d / normalizedFramesPerSecond, MidpointRounding.AwayFromZero));
        // The invariant-culture key, such as "custom:24", is the form that
        // TryParseCustomFramesPerSecond reads back.
        var key = $"{CustomProfilePrefix}{normalizedFramesPerSecond.ToString(CultureInfo.InvariantCulture)}";
        return new MotionCaptureProfile(
            key,
            $"{normalizedFramesPerSecond.ToString(CultureInfo.InvariantCulture)} FPS · Custom",
            $"User-defined motion capture cadence at {normalizedFramesPerSecond.ToString(CultureInfo.InvariantCulture)} FPS.",
            milliseconds,
            template.MaxRegionPixels,
            template.MaxSessionBytes,
            template.MinFreeDiskSpaceBytes);
    }

    internal static bool TryParseCustomFramesPerSecond(string? key, out int framesPerSecond)
    {
        framesPerSecond = 0;
        if (string.IsNullOrWhiteSpace(key) ||
            !key.StartsWith(CustomProfilePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The prefix ignores case and NumberStyles.Integer permits surrounding spaces and a sign,
        // so "CUSTOM: 24" parses to 24.
        return int.TryParse(
                   key[CustomProfilePrefix.Length..],
                   NumberStyles.Integer,
                   CultureInfo.InvariantCulture,
                   out framesPerSecond) &&
               framesPerSecond >= MinimumCustomFramesPerSecond &&
               framesPerSecond <= MaximumCustomFramesPerSecond;
    }

    /// <summary>
    /// At 10 FPS or fewer the limits come from low, at 30 or more from smooth, and in between from
    /// balanced; for example, 24 FPS gets balanced's 1,800,000-pixel cap.
    /// </summary>
    private MotionCaptureProfile SelectTemplate(int framesPerSecond)
    {
        return framesPerSecond switch
        {
            <= 10 => Profiles.First(profile =>
                string.Equals(profile.Key, LowProfileKey, StringComparison.OrdinalIgnoreCase)),
            >= 30 => Profiles.First(profile =>
                string.Equals(profile.Key, "smooth", StringComparison.OrdinalIgnoreCase)),
            _ => GetDefault()
        };
    }
}
