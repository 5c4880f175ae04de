namespace Dallario.Models;

/// <summary>
/// One mark drawn at a fade opacity of 0..1, e.g. on a motion frame; an entry at zero or less is
/// not drawn.
/// </summary>
public sealed record AnnotationRenderEntry(AnnotationElement Annotation, double Opacity);
