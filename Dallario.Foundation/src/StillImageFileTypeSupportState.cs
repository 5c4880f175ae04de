/*
 * Grades a still-image file type as supported, deferred or out of scope.
 */
namespace Dallario;

public enum StillImageFileTypeSupportState
{
    Supported,
    Deferred,
    OutOfScope
}
