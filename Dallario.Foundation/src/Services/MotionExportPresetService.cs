/*
 * Turns a session's frame size and frame delay into the export choices offered to the user. It
 * validates the inputs, gets MP4 and GIF output bounds under three fixed pixel caps from the
 * export services, and labels each preset with its cadence and bounds. The GIF preset's text and
 * availability follow a MotionGifExportDecision, and its text gains a timing note from
 * CreateGifTimingNote when GIF cannot keep the requested delay. Numbers use the invariant culture,
 * so decimals always print with a period.
 */
using System.Globalization;
using Dallario.Models;

namespace Dallario.Services;

public sealed class MotionExportPresetService
{
    /// <summary>
    /// Caps passed to the bounds helpers and stored on the presets that use them.
    /// </summary>
    internal const int ShareMp4MaxPixels = 921_600;
    internal const int DetailMp4MaxPixels = 2_073_600;
    internal const int ShortGifMaxPixels = 518_400;

    /// <summary>
    /// Returns either one combined MP4 preset or separate share and detail presets, always followed
    /// by the GIF preset. A non-positive width, height or delay throws before any bounds are
    /// computed.
    /// </summary>
    public IReadOnlyList<MotionExportPreset> BuildPresets(
        int pixelWidth,
        int pixelHeight,
        int frameDelayMs,
        MotionGifExportDecision? gifDecision = null)
    {
        if (pixelWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pixelWidth), "The pixel width must be greater than zero.");
        }

        if (pixelHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pixelHeight), "The pixel height must be greater than zero.");
        }

        if (frameDelayMs <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frameDelayMs), "The frame delay must be greater than zero.");
        }

        // With no decision, the GIF preset is offered as available.
        gifDecision ??= MotionGifExportDecision.Available;

        var shareBounds = MotionMp4ExportService.DetermineOutputBounds(pixelWidth, pixelHeight, ShareMp4MaxPixels);
        var detailBounds = MotionMp4ExportService.DetermineOutputBounds(pixelWidth, pixelHeight, DetailMp4MaxPixels);
        var gifBounds = AnimatedGifExportService.DetermineOutputBounds(pixelWidth, pixelHeight, ShortGifMaxPixels);
        var cadenceText = FormatCadence(frameDelayMs);
        var gifTimingNote = CreateGifTimingNote(frameDelayMs);
        var presets = new List<MotionExportPreset>(3);

        // When both caps give identical bounds, two MP4 choices would be the same export. One
        // preset carrying the detail cap replaces them.
        if (shareBounds.PixelWidth == detailBounds.PixelWidth &&
            shareBounds.PixelHeight == detailBounds.PixelHeight)
        {
            presets.Add(new MotionExportPreset(
                "mp4",
                "MP4",
                $"{cadenceText} · {FormatBounds(detailBounds.PixelWidth, detailBounds.PixelHeight)}",
                "Recommended for this session. Share and detail would export the same frame bounds.",
                MotionExportFormat.Mp4,
                DetailMp4MaxPixels,
                true));
        }
        else
        {
            presets.Add(new MotionExportPreset(
                "mp4-share",
                "MP4 Share",
                $"{cadenceText} · {FormatBounds(shareBounds.PixelWidth, shareBounds.PixelHeight)}",
                "Recommended for most motion sessions and longer recordings.",
                MotionExportFormat.Mp4,
                ShareMp4MaxPixels,
                true));
            presets.Add(new MotionExportPreset(
                "mp4-detail",
                "MP4 Detail",
                $"{cadenceText} · {FormatBounds(detailBounds.PixelWidth, detailBounds.PixelHeight)}",
                "Larger frame bounds for local playback or short polished demos.",
                MotionExportFormat.Mp4,
                DetailMp4MaxPixels));
        }

        // When GIF is unavailable, the decision's Description replaces the usual text and the
        // timing note is dropped. The availability message prefers NextStep over
        // AvailabilityMessage.
        presets.Add(new MotionExportPreset(
            "gif-loop",
            "GIF Loop",
            $"{cadenceText} · {FormatBounds(gifBounds.PixelWidth, gifBounds.PixelHeight)}",
            gifDecision.IsAvailable
                ? gifTimingNote is null
                    ? "Short looping artifact for quick sharing at lower cadence."
                    : $"Short looping artifact for quick sharing at lower cadence. {gifTimingNote}"
                : gifDecision.Description,
            MotionExportFormat.Gif,
            ShortGifMaxPixels,
            IsAvailable: gifDecision.IsAvailable,
            AvailabilityMessage: gifDecision.IsAvailable ? null : gifDecision.NextStep ?? gifDecision.AvailabilityMessage));

        return presets;
    }

    /// <summary>
    /// The rounded-delay case is checked first, so its message is used when both flags are set.
    /// Null means no note is needed. The fps figure comes from the stored delay, so a stored 60 ms
    /// reads as about 16.7 fps.
    /// </summary>
    public string? CreateGifTimingNote(int frameDelayMs)
    {
        var timingInfo = AnimatedGifExportService.ResolveTiming(frameDelayMs);
        var effectiveFrameRate = 1000d / timingInfo.StoredFrameDelayMs;

        if (timingInfo.UsesRoundedDelay)
        {
            return string.Create(
                CultureInfo.InvariantCulture,
                $"GIF stores {timingInfo.StoredDelayCentiseconds} cs ({timingInfo.StoredFrameDelayMs} ms, about {effectiveFrameRate:0.#} fps nominal) instead of the requested cadence; viewer playback can vary, so use MP4 when timing matters.");
        }

        if (timingInfo.IsHigherCadence)
        {
            return string.Create(
                CultureInfo.InvariantCulture,
                $"GIF stores {timingInfo.StoredDelayCentiseconds} cs per frame (about {effectiveFrameRate:0.#} fps nominal), but higher-cadence playback still varies by viewer; use MP4 when timing matters.");
        }

        return null;
    }

    /// <summary>
    /// Shows at most one decimal: 33 ms gives 1000/33 = 30.30… and prints "30.3 fps", while 50 ms
    /// prints "20 fps".
    /// </summary>
    private static string FormatCadence(int frameDelayMs)
    {
        var frameRate = 1000d / frameDelayMs;
        return string.Create(CultureInfo.InvariantCulture, $"{frameRate:0.#} fps");
    }

    private static string FormatBounds(int pixelWidth, int pixelHeight)
    {
        return string.Create(CultureInfo.InvariantCulture, $"{pixelWidth} x {pixelHeight}");
    }
}
