/*
 * Immutable record of a capture's source summary and virtual-screen bounds, with optional display,
 * window and structure details.
 */
namespace Dallario.Models;

public sealed record CaptureContextMetadata(
    string SourceSummary,
    System.Windows.Int32Rect VirtualScreenBounds,
    CaptureDisplayContext? Display = null,
    CaptureWindowContext? Window = null,
    CaptureStructureMetadata? Structure = null);
