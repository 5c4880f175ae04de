/*
 * Builds the window title, heading, metadata line and badges the editor shows for its current
 * session. An active motion session takes precedence over any still capture, and with neither a
 * fixed empty-state presentation is returned. For a still capture, the heading comes from the
 * project file name or the capture mode. The metadata joins size, position in the capture list and
 * timestamp, and badges mark project, import, compare and unsaved state.
 */
using System.Globalization;
using Dallario.Models;

namespace Dallario;

internal sealed class EditorSessionContextPresentationService
{
    private const string EditorTitle = "Dallario Editor";

    public EditorSessionContextPresentation Create(
        CaptureSnapshot? currentCapture,
        int currentCaptureIndex,
        int captureCount,
        bool includeCaptureDate,
        string? currentStillProjectPath,
        bool hasUnsavedStillSessionChanges,
        bool isCompareMode,
        bool hasComparisonCapture,
        MotionCaptureSession? activeMotionSession,
        bool isMotionTrimmed,
        string? motionSummary)
    {
        if (activeMotionSession is not null)
        {
            return CreateMotionPresentation(activeMotionSession, isMotionTrimmed, motionSummary);
        }

        if (currentCapture is null)
        {
            return new EditorSessionContextPresentation(
                EditorTitle,
                "No still session",
                "Take a capture or open a supported still image to start reviewing.",
                Array.Empty<EditorSessionContextBadge>());
        }

        // A saved project shows its file name; without one, imported images and fresh captures get
        // generic headings.
        var title = string.IsNullOrWhiteSpace(currentStillProjectPath)
            ? currentCapture.Mode == CaptureMode.ImportedStill ? "Imported image" : "Still session"
            : Path.GetFileName(currentStillProjectPath);

        var metadataParts = new List<string>
        {
            string.Create(CultureInfo.InvariantCulture, $"{currentCapture.Bounds.Width} x {currentCapture.Bounds.Height} px")
        };

        // The position appears only with more than one capture; the zero-based index is clamped,
        // so index 5 of 3 captures reads Capture 3 of 3 and a negative index reads Capture 1.
        if (captureCount > 1)
        {
            metadataParts.Add(string.Create(CultureInfo.InvariantCulture, $"Capture {Math.Clamp(currentCaptureIndex + 1, 1, captureCount)} of {captureCount}"));
        }

        metadataParts.Add(EditorCaptureTimestampPresentation.Format(currentCapture.CapturedAt, includeCaptureDate));

        // Badges are added in a fixed order: Project, Imported, Compare, then the unsaved warning.
        var badges = new List<EditorSessionContextBadge>();
        if (!string.IsNullOrWhiteSpace(currentStillProjectPath))
        {
            badges.Add(new EditorSessionContextBadge("Project", EditorSessionBadgeTone.Neutral));
        }

        if (currentCapture.Mode == CaptureMode.ImportedStill)
        {
            badges.Add(new EditorSessionContextBadge("Imported", EditorSessionBadgeTone.Neutral));
        }

        // Compare needs both the mode and an actual comparison capture.
        if (isCompareMode && hasComparisonCapture)
        {
            badges.Add(new EditorSessionContextBadge("Compare", EditorSessionBadgeTone.Accent));
        }

        if (hasUnsavedStillSessionChanges)
        {
            // Without a project file the whole session is unsaved, so the wording differs from a
            // project that has pending edits.
            badges.Add(new EditorSessionContextBadge(
                string.IsNullOrWhiteSpace(currentStillProjectPath) ? "Unsaved session" : "Unsaved changes",
                EditorSessionBadgeTone.Warning));
        }

        return new EditorSessionContextPresentation(
            BuildWindowTitle(title, hasUnsavedStillSessionChanges),
            title,
            string.Join(" · ", metadataParts),
            badges);
    }

    private static EditorSessionContextPresentation CreateMotionPresentation(
        MotionCaptureSession session,
        bool isMotionTrimmed,
        string? motionSummary)
    {
        var badges = new List<EditorSessionContextBadge>
        {
            new("Motion", EditorSessionBadgeTone.Neutral)
        };

        if (isMotionTrimmed)
        {
            badges.Add(new EditorSessionContextBadge("Trimmed", EditorSessionBadgeTone.Accent));
        }

        // A supplied summary wins; otherwise the frame count and profile label are joined, such as
        // 120 frames followed by the label.
        var metadata = string.IsNullOrWhiteSpace(motionSummary)
            ? string.Create(CultureInfo.InvariantCulture, $"{session.FrameCount} frames · {session.ProfileLabel}")
            : motionSummary;

        // Motion titles never carry the unsaved marker.
        return new EditorSessionContextPresentation(
            BuildWindowTitle("Motion review", false),
            "Motion review",
            metadata,
            badges);
    }

    private static string BuildWindowTitle(string title, bool hasUnsavedChanges)
    {
        // An empty title or one equal to the app name yields just the app name, avoiding a doubled
        // name such as "Dallario Editor - Dallario Editor".
        if (string.IsNullOrWhiteSpace(title) || string.Equals(title, EditorTitle, StringComparison.Ordinal))
        {
            return EditorTitle;
        }

        // Example: heading Still session with unsaved changes gives Dallario Editor - Still
        // session *.
        return hasUnsavedChanges
            ? string.Create(CultureInfo.InvariantCulture, $"{EditorTitle} - {title} *")
            : string.Create(CultureInfo.InvariantCulture, $"{EditorTitle} - {title}");
    }
}
