/*
 * Data holder pairing a dispatch decision with its status text.
 */
namespace Dallario;

internal sealed record ControlCaptureDispatchPlan(
    bool ShouldDispatch,
    string StatusText);
