/*
 * Holds the optional title, process name and class name of a captured window.
 */
namespace Dallario.Models;

public sealed record CaptureWindowContext(
    string? Title,
    string? ProcessName,
    string? ClassName);
