/*
 * Holds one neighbour's colour, its offset and a source origin; PatchScorer adds the offset to a
 * candidate position and compares the colour.
 */
namespace Dallario.Inpainting;

internal readonly struct NeighborRecord
{
	internal readonly RgbaPixel Color;
	internal readonly int Dx;
	internal readonly int Dy;
	internal readonly PixelPoint SourceOrigin;

	internal NeighborRecord(RgbaPixel color, int dx, int dy, PixelPoint sourceOrigin)
	{
		this.Color = color;
		this.Dx = dx;
		this.Dy = dy;
		this.SourceOrigin = sourceOrigin;
	}
}
