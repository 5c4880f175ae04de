/*
 * Groups OCR review text, status flags and summary into one immutable record.
 */
namespace Dallario;

internal sealed record EditorOcrReviewState(
    string ExtractedText,
    bool CanCopyExtractedText,
    bool HasOcrResult,
    bool IsOcrInProgress,
    bool IsOcrReviewVisible,
    string OcrSummary);
