/*
 * Names three fill orders: random, inward and outward.
 */
namespace Dallario.Inpainting;

public enum InpaintingFillOrder
{
	Random,

	Inward,

	Outward
}
