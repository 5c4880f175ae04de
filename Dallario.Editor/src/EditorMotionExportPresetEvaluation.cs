/*
 * Says whether a chosen preset is blocked, with a message and suggested next step.
 */
namespace Dallario
{
    internal sealed record EditorMotionExportPresetEvaluation(
        bool IsBlocked,
        string Message,
        string NextStep);
}
