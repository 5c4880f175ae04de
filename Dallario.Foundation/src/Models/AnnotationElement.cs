namespace Dallario.Models;

/// <summary>
/// Immutable base of every mark; an edit always builds a new instance. Marks compare by reference
/// (no Equals override), so two marks with equal values stay two items in a session, a selection
/// or a motion frame.
/// </summary>
public abstract class AnnotationElement
{
    protected AnnotationElement(AnnotationStyle style)
    {
        Style = style ?? throw new ArgumentNullException(nameof(style));
    }

    public AnnotationStyle Style { get; }
}
