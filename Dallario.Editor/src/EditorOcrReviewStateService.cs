/*
 * Builds the three OCR review states the editor shows: pending, success and failure. Each is an
 * EditorOcrReviewState paired with a summary from the injected TextExtractionPresentationService.
 * Pending and failure carry empty text with every flag false, and differ only in which summary
 * they get. Success normalizes the extraction result first, then derives both its text and its
 * summary from that normalized text.
 */
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

internal sealed class EditorOcrReviewStateService
{
    private readonly TextExtractionPresentationService _textExtractionPresentationService;

    public EditorOcrReviewStateService(TextExtractionPresentationService textExtractionPresentationService)
    {
        _textExtractionPresentationService = textExtractionPresentationService ?? throw new ArgumentNullException(nameof(textExtractionPresentationService));
    }

    public EditorOcrReviewState CreatePending()
    {
        return new EditorOcrReviewState(string.Empty, false, false, false, false, _textExtractionPresentationService.CreatePendingSummary());
    }

    public EditorOcrReviewState CreateSuccess(OcrExtractionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        var reviewedText = _textExtractionPresentationService.Normalize(result);
        // Text that normalizes to empty still produces a success state, but with this flag false.
        var hasReviewedText = reviewedText.Length > 0;
        return new EditorOcrReviewState(
            reviewedText,
            hasReviewedText,
            true,
            false,
            true,
            _textExtractionPresentationService.CreateSummary(reviewedText, result.LanguageTag));
    }

    public EditorOcrReviewState CreateFailure()
    {
        return new EditorOcrReviewState(string.Empty, false, false, false, false, _textExtractionPresentationService.CreateFailureSummary());
    }
}
