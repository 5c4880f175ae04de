/*
 * Builds the metadata record kept with recent-workspace artifacts: still images, still projects,
 * guide documents and handoff exports. Each public method picks text from the view model, the
 * capture snapshot or an export request and sends it through the same helpers. NormalizeText
 * collapses whitespace and turns blank input into null. JoinDistinct normalizes a list, drops
 * empty entries and case-insensitive duplicates, joins the rest with " | ", and returns null when
 * nothing remains. The title, summary, annotation, OCR, tag and case texts therefore each end up
 * either null or as a single trimmed line.
 */
using Dallario.Models;
using Dallario.ViewModels;

namespace Dallario;

internal static class RecentWorkspaceMetadataFactory
{
    public static RecentWorkspaceArtifactMetadata CreateStillImageMetadata(
        MainViewModel viewModel,
        CaptureSnapshot? captureSnapshot,
        IReadOnlyList<AnnotationElement> annotations,
        RecentWorkspaceArtifactRole role = RecentWorkspaceArtifactRole.Standard,
        string? relatedRawArtifactPath = null,
        string? relatedEditedArtifactPath = null)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(annotations);

        var title = NormalizeText(viewModel.SessionContext.Title);
        var detail = NormalizeText(viewModel.Workspace.LastCaptureSummary);
        var sourceTitle = ResolveWindowTitle(captureSnapshot);
        var annotationText = BuildAnnotationText(annotations);
        // OCR text is included only when the OCR view model reports it can be copied; otherwise
        // the field is null even if ExtractedText has content.
        var extractedText = viewModel.Ocr.CanCopyExtractedText
            ? NormalizeText(viewModel.Ocr.ExtractedText)
            : null;
        // The same summary feeds both SummaryText and the first tag; JoinDistinct normalizes it
        // when building the tag.
        var captureSummaryTag = viewModel.Workspace.LastCaptureSummary;
        var captureContextTag = BuildCaptureContextTagText(captureSnapshot);
        // The role names the artifact in the tags; Standard and any other unlisted role fall back
        // to "still image".
        var artifactTag = role switch
        {
            RecentWorkspaceArtifactRole.RawEvidence => "raw evidence",
            RecentWorkspaceArtifactRole.EditedDerivative => "edited still",
            _ => "still image"
        };

        return new RecentWorkspaceArtifactMetadata(
            TitleText: title,
            SummaryText: detail,
            WindowTitle: sourceTitle,
            AnnotationText: annotationText,
            OcrText: extractedText,
            TagText: BuildTagText(captureSummaryTag, captureContextTag, artifactTag),
            CaseText: null,
            Role: role,
            RelatedRawArtifactPath: relatedRawArtifactPath,
            RelatedEditedArtifactPath: relatedEditedArtifactPath);
    }

    public static RecentWorkspaceArtifactMetadata CreateStillProjectMetadata(
        MainViewModel viewModel,
        CaptureSnapshot? currentCapture,
        IReadOnlyList<AnnotationElement> annotations,
        IReadOnlyList<GuideDraftStateEntry> guideSteps)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(annotations);
        ArgumentNullException.ThrowIfNull(guideSteps);

        var title = NormalizeText(viewModel.SessionContext.Title);
        var detail = NormalizeText(viewModel.Workspace.LastCaptureSummary);
        // Guide step titles and notes are added after the annotation texts, so a project's
        // annotation text also covers its guide draft.
        var extraAnnotationText = guideSteps
            .SelectMany(step => new[] { step.Title, step.Notes });

        // The guide document title serves as both a tag and the case text; if it repeats another
        // tag ignoring case, JoinDistinct keeps only one copy.
        return new RecentWorkspaceArtifactMetadata(
            TitleText: title,
            SummaryText: detail,
            WindowTitle: ResolveWindowTitle(currentCapture),
            AnnotationText: BuildAnnotationText(annotations, extraAnnotationText),
            OcrText: viewModel.Ocr.CanCopyExtractedText
                ? NormalizeText(viewModel.Ocr.ExtractedText)
                : null,
            TagText: BuildTagText("still project", viewModel.Workspace.GuideDocumentTitle, BuildCaptureContextTagText(currentCapture)),
            CaseText: NormalizeText(viewModel.Workspace.GuideDocumentTitle));
    }

    public static RecentWorkspaceArtifactMetadata CreateGuideDocumentMetadata(
        MainViewModel viewModel,
        CaptureSnapshot? currentCapture,
        IReadOnlyList<GuideExportStep> steps,
        string artifactTag)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(steps);

        return new RecentWorkspaceArtifactMetadata(
            TitleText: NormalizeText(viewModel.Workspace.GuideDocumentTitle),
            SummaryText: NormalizeText(viewModel.Workspace.GuideDocumentSubtitle),
            WindowTitle: ResolveWindowTitle(currentCapture),
            AnnotationText: BuildGuideStepText(steps),
            OcrText: viewModel.Ocr.CanCopyExtractedText
                ? NormalizeText(viewModel.Ocr.ExtractedText)
                : null,
            TagText: BuildTagText("guide", artifactTag, BuildCaptureContextTagText(currentCapture)),
            CaseText: NormalizeText(viewModel.Workspace.GuideDocumentTitle));
    }

    public static RecentWorkspaceArtifactMetadata CreateHandoffMetadata(
        TicketPackExportRequest request,
        string artifactTag,
        string? caseText = null)
    {
        ArgumentNullException.ThrowIfNull(request);

        // An explicit caseText is used unless it is null or blank; in that case the guide document
        // title is used instead.
        return new RecentWorkspaceArtifactMetadata(
            TitleText: NormalizeText(request.GuideDocumentTitle),
            SummaryText: NormalizeText(request.CurrentStillSummary),
            WindowTitle: ResolveWindowTitle(request.CurrentCapture),
            AnnotationText: BuildGuideStepText(request.GuideSteps),
            OcrText: NormalizeText(request.OcrText),
            TagText: BuildTagText(artifactTag, request.ComparisonSummary, BuildCaptureContextTagText(request.CurrentCapture)),
            CaseText: NormalizeText(caseText) ?? NormalizeText(request.GuideDocumentTitle));
    }

    private static string? BuildCaptureContextTagText(CaptureSnapshot? captureSnapshot)
    {
        // A missing snapshot or missing context metadata gives null; missing display or window
        // details only drop those parts.
        var contextMetadata = captureSnapshot?.ContextMetadata;
        if (contextMetadata is null)
        {
            return null;
        }

        return JoinDistinct([contextMetadata.SourceSummary,
            contextMetadata.Display?.DisplayLabel,
            contextMetadata.Window?.ProcessName,
            contextMetadata.Window?.ClassName]);
    }

    private static string? BuildAnnotationText(IReadOnlyList<AnnotationElement> annotations, IEnumerable<string?>? additionalText = null)
    {
        var values = new List<string?>();

        // Only text and callout annotations contribute text; other annotation kinds are skipped.
        foreach (var annotation in annotations)
        {
            switch (annotation)
            {
                case TextAnnotation textAnnotation:
                    values.Add(textAnnotation.Text);
                    break;
                case CalloutAnnotation calloutAnnotation:
                    values.Add(calloutAnnotation.Text);
                    break;
            }
        }

        if (additionalText is not null)
        {
            values.AddRange(additionalText.Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        return JoinDistinct(values);
    }

    private static string? BuildGuideStepText(IEnumerable<GuideExportStep> steps)
    {
        var values = new List<string?>();
        // Each step adds its title, summary and details in that order; blank and repeated values
        // are removed later in JoinDistinct.
        foreach (var step in steps)
        {
            values.Add(step.Title);
            values.Add(step.Summary);
            values.Add(step.Details);
        }

        return JoinDistinct(values);
    }

    private static string? BuildTagText(params string?[] values)
    {
        return JoinDistinct(values);
    }

    private static string? JoinDistinct(IEnumerable<string?> values)
    {
        // Example: "Notepad", " notepad ", null and "Main  window" become "Notepad | Main window":
        // whitespace is collapsed, the null is dropped and the second Notepad is removed as a
        // case-insensitive duplicate.
        var distinct = values
            .Select(NormalizeText)
            .Where(value => value is not null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return distinct.Length == 0
            ? null
            : string.Join(" | ", distinct);
    }

    private static string? NormalizeText(string? value)
    {
        // Null, empty and whitespace-only input all map to null, so a non-null result always has
        // at least one visible character.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Collapse each run of whitespace (spaces, tabs, newlines, carriage returns)
        // into a single ASCII space.
        var result = new System.Text.StringBuilder(value.Length);
        // Example: two spaces, "Step", a tab, "1", two newlines, "Done" and a trailing space
        // become " Step 1 Done " here, then "Step 1 Done" after the final trim.
        var previousWasWhiteSpace = false;
        foreach (var c in value)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!previousWasWhiteSpace)
                {
                    result.Append(' ');
                    previousWasWhiteSpace = true;
                }
            }
            else
            {
                result.Append(c);
                previousWasWhiteSpace = false;
            }
        }

        // Trim any leading/trailing space introduced by the loop above.
        return result.ToString().Trim();
    }

    private static string? ResolveWindowTitle(CaptureSnapshot? captureSnapshot)
    {
        // A missing link anywhere from the snapshot to the window title yields null.
        return NormalizeText(captureSnapshot?.ContextMetadata?.Window?.Title);
    }
}
