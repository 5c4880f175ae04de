/*
 * Immutable record of a finished capture that is handed on by file path rather than as an
 * in-memory bitmap. It carries the image path, mode, region, capture time and optional context,
 * and only the image path is validated.
 */
using System.Windows;

namespace Dallario.Models;

public sealed class CaptureHandoffDescriptor
{
    public CaptureHandoffDescriptor(
        string imagePath,
        CaptureMode mode,
        Int32Rect bounds,
        DateTimeOffset capturedAt,
        string? contextPath = null,
        CaptureContextMetadata? contextMetadata = null)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            throw new ArgumentException("A handoff image path is required.", nameof(imagePath));
        }

        ImagePath = imagePath;
        Mode = mode;
        Bounds = bounds;
        CapturedAt = capturedAt;
        // Blank or whitespace context paths are stored as null, so readers only need to test for
        // null.
        ContextPath = string.IsNullOrWhiteSpace(contextPath) ? null : contextPath;
        ContextMetadata = contextMetadata;
    }

    public string ImagePath { get; }

    public CaptureMode Mode { get; }

    public Int32Rect Bounds { get; }

    public DateTimeOffset CapturedAt { get; }

    public string? ContextPath { get; }

    public CaptureContextMetadata? ContextMetadata { get; }
}
