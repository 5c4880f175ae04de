namespace Dallario.Models;

/// <summary>
/// Centre of one resize grip (a box corner or a line end) in capture coordinates. Holds no WPF
/// type, so the selection view models that list these stay free of WPF.
/// </summary>
public sealed record AnnotationSelectionHandle(AnnotationResizeHandle Handle, double X, double Y);
