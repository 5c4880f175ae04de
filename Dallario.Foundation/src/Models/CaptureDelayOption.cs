/*
 * Pairs a display label with a delay in seconds; a null label throws, and seconds is not checked.
 */
namespace Dallario.Models;

public sealed class CaptureDelayOption
{
    public CaptureDelayOption(string label, int seconds)
    {
        Label = label ?? throw new ArgumentNullException(nameof(label));
        Seconds = seconds;
    }

    public string Label { get; }

    public int Seconds { get; }
}
