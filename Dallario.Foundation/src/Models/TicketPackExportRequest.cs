/*
 * Gathers and checks everything a ticket-pack export needs: the current capture and its still
 * image with a required summary, an optional comparison capture, optional OCR text, and guide
 * steps with a document title. Optional text that is blank becomes null and all other text is
 * trimmed, so the Has properties can decide what the pack contains.
 */
using System.Windows.Media.Imaging;

namespace Dallario.Models;

public sealed class TicketPackExportRequest
{
    public TicketPackExportRequest(
        DateTimeOffset exportedAt,
        CaptureSnapshot currentCapture,
        BitmapSource currentStillImage,
        string currentStillSummary,
        CaptureSnapshot? comparisonCapture,
        BitmapSource? comparisonStillImage,
        string? comparisonSummary,
        string? ocrText,
        string? ocrSummary,
        IReadOnlyList<GuideExportStep> guideSteps,
        string guideDocumentTitle,
        string? guideDocumentSubtitle)
    {
        ExportedAt = exportedAt;
        // The current capture, its image and its summary are required; a null or blank value
        // throws at once.
        CurrentCapture = currentCapture ?? throw new ArgumentNullException(nameof(currentCapture));
        CurrentStillImage = currentStillImage ?? throw new ArgumentNullException(nameof(currentStillImage));
        CurrentStillSummary = string.IsNullOrWhiteSpace(currentStillSummary)
            ? throw new ArgumentException("A current still summary is required.", nameof(currentStillSummary))
            : currentStillSummary.Trim();
        ComparisonCapture = comparisonCapture;
        ComparisonStillImage = comparisonStillImage;
        ComparisonSummary = string.IsNullOrWhiteSpace(comparisonSummary) ? null : comparisonSummary.Trim();
        OcrText = string.IsNullOrWhiteSpace(ocrText) ? null : ocrText.Trim();
        OcrSummary = string.IsNullOrWhiteSpace(ocrSummary) ? null : ocrSummary.Trim();
        // A null step list becomes empty, so GuideSteps is never null.
        GuideSteps = guideSteps ?? [];
        // A blank title falls back to "Dallario Guide".
        GuideDocumentTitle = string.IsNullOrWhiteSpace(guideDocumentTitle) ? "Dallario Guide" : guideDocumentTitle.Trim();
        GuideDocumentSubtitle = string.IsNullOrWhiteSpace(guideDocumentSubtitle) ? null : guideDocumentSubtitle.Trim();

        // Runs after the fields are set: a comparison capture without its image, or an image
        // without its capture, throws.
        if ((ComparisonCapture is null) != (ComparisonStillImage is null))
        {
            throw new ArgumentException("Comparison capture and comparison still image must either both be present or both be absent.");
        }
    }

    public DateTimeOffset ExportedAt { get; }
    public CaptureSnapshot CurrentCapture { get; }
    public BitmapSource CurrentStillImage { get; }
    public string CurrentStillSummary { get; }
    public CaptureSnapshot? ComparisonCapture { get; }
    public BitmapSource? ComparisonStillImage { get; }
    public string? ComparisonSummary { get; }
    public string? OcrText { get; }
    public string? OcrSummary { get; }
    public IReadOnlyList<GuideExportStep> GuideSteps { get; }
    public string GuideDocumentTitle { get; }
    public string? GuideDocumentSubtitle { get; }
    public bool HasComparisonCapture => ComparisonCapture is not null && ComparisonStillImage is not null;
    public bool HasOcrText => !string.IsNullOrWhiteSpace(OcrText);
    /// <summary>
    /// A guide needs at least two steps; with one step HasGuide is false even though GuideSteps is
    /// not empty.
    /// </summary>
    public bool HasGuide => GuideSteps.Count >= 2;
}
