/*
 * Turns OCR text into a normalized form and into short one-line status summaries. Normalization
 * collapses the whitespace inside each line, keeps at most one blank line between text lines, and
 * drops blank lines at the start and end. The overload that takes a result prefers structured
 * lines and falls back to the raw text. CreateSummary normalizes first and then counts the lines
 * and characters of that cleaned text.
 */
using System.Globalization;
using Dallario.Models;

namespace Dallario.Services;

public sealed class TextExtractionPresentationService
{
    public string CreatePendingSummary()
    {
        return "OCR: no text extracted yet.";
    }

    public string CreateFailureSummary()
    {
        return "OCR: extraction failed.";
    }

    public string CreateSummary(string? text, string? languageTag)
    {
        // The counts come from the normalized text, so a kept blank separator counts as a line and
        // each newline counts as a character: "a b", blank, "c" gives 3 lines and 6 characters.
        var normalized = Normalize(text);
        var recognizerProfileSuffix = CreateRecognizerProfileSuffix(languageTag);
        if (normalized.Length == 0)
        {
            return string.Create(CultureInfo.InvariantCulture, $"OCR: no text detected{recognizerProfileSuffix}.");
        }

        var lines = normalized.Split('\n', StringSplitOptions.None);
        var characterCount = normalized.Length;
        return string.Create(
            CultureInfo.InvariantCulture,
            $"OCR: {lines.Length} line{(lines.Length == 1 ? string.Empty : "s")}, {characterCount} characters{recognizerProfileSuffix}.");
    }

    public string Normalize(OcrExtractionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return Normalize(result.StructuredLines, result.Text);
    }

    public string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Only CRLF pairs become LF; a lone CR stays inside its line and turns into a space when
        // NormalizeLine splits on whitespace.
        var rawLines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n', StringSplitOptions.None);
        return NormalizeLines(rawLines);
    }

    internal string Normalize(IReadOnlyList<string>? structuredLines, string? fallbackText)
    {
        // Structured lines are used only when they normalize to non-empty text; a list that is
        // empty or all blank falls back to the raw text.
        if (structuredLines is not null && structuredLines.Count > 0)
        {
            var normalizedStructuredText = NormalizeLines(structuredLines);
            if (normalizedStructuredText.Length > 0)
            {
                return normalizedStructuredText;
            }
        }

        return Normalize(fallbackText);
    }

    private static string NormalizeLines(IEnumerable<string> lines)
    {
        // Example: the lines "  a   b", "", "", " c ", "" become "a b", "", "c". The Count check
        // skips leading blanks, previousLineWasBlank skips repeated blanks, and the loop below
        // removes the trailing blank.
        var normalizedLines = new List<string>();
        var previousLineWasBlank = false;

        foreach (var rawLine in lines)
        {
            var normalizedLine = NormalizeLine(rawLine);
            if (normalizedLine.Length == 0)
            {
                if (normalizedLines.Count > 0 && !previousLineWasBlank)
                {
                    normalizedLines.Add(string.Empty);
                    previousLineWasBlank = true;
                }

                continue;
            }

            normalizedLines.Add(normalizedLine);
            previousLineWasBlank = false;
        }

        while (normalizedLines.Count > 0 && normalizedLines[^1].Length == 0)
        {
            normalizedLines.RemoveAt(normalizedLines.Count - 1);
        }

        return string.Join('\n', normalizedLines);
    }

    private static string NormalizeLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // A null separator array splits on any whitespace, so tabs and runs of spaces become
        // single spaces and both ends are trimmed.
        return string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    private static string CreateRecognizerProfileSuffix(string? languageTag)
    {
        // A missing tag, or "und" in any casing, adds no suffix; any other tag is appended just
        // before the summary's final period.
        return string.IsNullOrWhiteSpace(languageTag) || string.Equals(languageTag, "und", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : string.Create(CultureInfo.InvariantCulture, $". OCR profile: {languageTag}");
    }
}
