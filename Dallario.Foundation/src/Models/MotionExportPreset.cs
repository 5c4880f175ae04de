/*
 * Immutable description of one motion export option; its format alone decides the label, file
 * extension and file-dialog filter.
 */
using System.Runtime.CompilerServices;

namespace Dallario.Models;
public sealed record MotionExportPreset(
    string Key,
    string Label,
    string Summary,
    string Description,
    MotionExportFormat Format,
    int MaxOutputPixels,
    bool IsRecommended = false,
    bool IsAvailable = true,
    string? AvailabilityMessage = null)
{
    /// <summary>
    /// Every format other than Gif falls through to the MP4 values, here and in the two properties
    /// below.
    /// </summary>
    public string FormatLabel => Format is MotionExportFormat.Gif ? "GIF" : "MP4";

    public string FileExtension => Format is MotionExportFormat.Gif ? ".gif" : ".mp4";

    public string FileFilter => Format is MotionExportFormat.Gif ? "Animated GIF (*.gif)|*.gif" : "MPEG-4 video (*.mp4)|*.mp4";

    public string RecommendationLabel => IsRecommended ? "Recommended" : string.Empty;
}
