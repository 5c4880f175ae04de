/*
 * Integer position; PatchScorer indexes arrays as [Y, X], so X is the column.
 */
namespace Dallario.Inpainting;

public readonly record struct PixelPoint(int X, int Y);
