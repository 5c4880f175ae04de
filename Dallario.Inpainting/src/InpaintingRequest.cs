/*
 * Groups the source pixels, a target mask, a source mask and parameters into one value.
 */
namespace Dallario.Inpainting;

public sealed record InpaintingRequest(
	RgbaPixel[,] SourcePixels,
	bool[,] TargetMask,
	bool[,] SourceMask,
	InpaintingParameters Parameters);
