/*
 * Holds the checkpoint setting that CaptureReviewCheckpointPreferenceService reads and writes as
 * JSON.
 */
namespace Dallario;

public sealed record CaptureReviewCheckpointPreferences(
    bool PreviewBeforeEditingEnabled);
