/*
 * Lists every non-zero offset within a square of the given radius, nearest first by squared
 * distance; radius below 1 throws.
 */
namespace Dallario.Inpainting;

internal static class OffsetList
{
	internal static System.ValueTuple<int, int>[] BuildSorted(int radius)
	{
		if (radius < 1)
		{
			throw new System.ArgumentOutOfRangeException(nameof(radius), "Radius must be at least 1.");
		}

		List<(int Dx, int Dy, int DistSq)> offsets = [];
		for (int dy = -radius; dy <= radius; dy++)
		{
			for (int dx = -radius; dx <= radius; dx++)
			{
				if (dx == 0 && dy == 0)
				{
					continue;
				}
				offsets.Add((dx, dy, (dx * dx) + (dy * dy)));
			}
		}

		// Sort is not stable, so equal-distance offsets such as (1,0) and (0,1) may come in either
		// order; radius 1 yields 8 offsets.
		offsets.Sort((a, b) => a.DistSq.CompareTo(b.DistSq));
		return [.. offsets.Select(offset => (offset.Dx, offset.Dy))];
	}
}
