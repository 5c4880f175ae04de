/*
 * Four-byte colour; PatchScorer scores only R, G and B, never A.
 */
namespace Dallario.Inpainting;

public readonly record struct RgbaPixel(byte R, byte G, byte B, byte A);
