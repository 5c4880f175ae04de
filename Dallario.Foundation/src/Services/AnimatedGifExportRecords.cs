/*
 * Two immutable records carry animated GIF export results: the output pixel size with a flag for
 * scaling down, and requested versus stored frame timing.
 */
using System.Windows;
using Dallario.Models;

namespace Dallario.Services;

internal sealed record AnimatedGifOutputBounds(
    int PixelWidth,
    int PixelHeight,
    bool WasScaledDown);

internal sealed record AnimatedGifTimingInfo(
    int RequestedFrameDelayMs,
    ushort StoredDelayCentiseconds,
    int StoredFrameDelayMs,
    bool UsesRoundedDelay,
    bool IsHigherCadence);
