namespace Dallario.Models;

/// <summary>
/// Defines the capture handoff descriptor.
/// </summary>
public sealed record MotionCaptureHandoffDescriptor(
    string ManifestPath);
