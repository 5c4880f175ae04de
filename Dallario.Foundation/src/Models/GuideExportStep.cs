using System.Windows.Media.Imaging;

namespace Dallario.Models;

/// <summary>
/// Represents an immutable output-ready guide step.
/// </summary>
public sealed class GuideExportStep
{
    /// <summary>
    /// Initializes a new export step.
    /// </summary>
    /// <param name="title">The authored or auto-generated step title.</param>
    /// <param name="summary">The helper summary captured for the step.</param>
    /// <param name="details">The optional user notes.</param>
    /// <param name="image">The editable preview image shown in the app.</param>
    /// <param name="capturedAt">The timestamp from the underlying capture.</param>
    public GuideExportStep(
        string title,
        string summary,
        string details,
        BitmapSource image,
        DateTimeOffset capturedAt)
    {
        // Blank titles and summaries are rejected; details may be empty, and null details are
        // stored as an empty string.
        if (string.IsNullOrWhiteSpace(title))
        {
            throw new ArgumentException("A step title is required.", nameof(title));
        }

        if (string.IsNullOrWhiteSpace(summary))
        {
            throw new ArgumentException("A step summary is required.", nameof(summary));
        }

        Title = title;
        Summary = summary;
        Details = details ?? string.Empty;
        Image = image ?? throw new ArgumentNullException(nameof(image));
        CapturedAt = capturedAt;
    }

    /// <summary>
    /// Gets the step title.
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// Gets the helper summary describing the step.
    /// </summary>
    public string Summary { get; }

    /// <summary>
    /// Gets the optional longer-form notes.
    /// </summary>
    public string Details { get; }

    /// <summary>
    /// Gets the captured preview image.
    /// </summary>
    public BitmapSource Image { get; }

    /// <summary>
    /// Gets the capture timestamp.
    /// </summary>
    public DateTimeOffset CapturedAt { get; }
}
