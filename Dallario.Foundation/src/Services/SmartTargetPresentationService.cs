/*
 * Builds the three hover strings for a smart-target candidate: a kind label, a size and position
 * summary, and a title. The title is dropped when it is blank, repeats the kind label or is a
 * generic word.
 */
using System.Collections.Frozen;

namespace Dallario.Services;

/// <summary>
/// Formats snip host UI strings for smart-target hover.
/// </summary>
public sealed class SmartTargetPresentationService
{
    /// <summary>
    /// Generic titles that add nothing to the kind label; matched ignoring case after trimming.
    /// </summary>
    private static readonly FrozenSet<string> LowValueTitles = new[] { "control", "window", "pane", "container" }
        .ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    public HoverTargetPresentation CreateHoverPresentation(SmartTargetCandidate candidate, string? rawTitle)
    {
        var kindLabel = candidate.Kind == SmartTargetKind.Subwindow ? "Control" : "Window";
        // For example, bounds of 800 by 600 at 10, 20 give "800 x 600 · 10, 20".
        var summaryText = $"{candidate.Bounds.Width} x {candidate.Bounds.Height} \u00b7 {candidate.Bounds.X}, {candidate.Bounds.Y}";
        var titleText = NormalizeTitle(rawTitle, kindLabel);
        return new HoverTargetPresentation(kindLabel, summaryText, titleText);
    }

    private static string? NormalizeTitle(string? rawTitle, string kindLabel)
    {
        if (string.IsNullOrWhiteSpace(rawTitle))
        {
            return null;
        }

        var normalized = rawTitle.Trim();
        // A title of " Window " for a window candidate is dropped, while "Settings" is kept
        // trimmed.
        return normalized.Equals(kindLabel, StringComparison.OrdinalIgnoreCase)
            || LowValueTitles.Contains(normalized)
            ? null
            : normalized;
    }
}

public readonly record struct HoverTargetPresentation(string KindLabel, string SummaryText, string? TitleText);
