/*
 * OCR result that normalizes its inputs: null text becomes empty, a blank language tag becomes
 * und, and structured lines are copied, or left empty when none are given.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dallario.Models;

public sealed class OcrExtractionResult
{
    public OcrExtractionResult(
        string text,
        string languageTag,
        IReadOnlyList<string>? structuredLines = null)
    {
        Text = text ?? string.Empty;
        LanguageTag = string.IsNullOrWhiteSpace(languageTag) ? "und" : languageTag;
        StructuredLines = structuredLines?.ToArray() ?? [];
    }

    public string Text { get; }

    public string LanguageTag { get; }

    public IReadOnlyList<string> StructuredLines { get; }

    public bool HasText => !string.IsNullOrWhiteSpace(Text);
}
