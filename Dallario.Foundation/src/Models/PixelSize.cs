/*
 * Integer width and height; valid only when both are positive.
 */
using System.Runtime.CompilerServices;

namespace Dallario.Models;

public readonly record struct PixelSize(int Width, int Height)
{
    public bool IsValid => Width > 0 && Height > 0;
}
