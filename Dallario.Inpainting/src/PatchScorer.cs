using System.Runtime.CompilerServices;

namespace Dallario.Inpainting;

/// <summary>
/// Scores channel differences with a log curve from a precomputed table.
/// </summary>
internal static class PatchScorer
{
	private const double Sigma = 28.0;
	private const int ScoreUnit = 1000;
	internal const int OobPenalty = 3000;

	/// <summary>
	/// Indexed by difference plus 255, so differences from -255 to 255 map to slots 0 through 510.
	/// </summary>
	private static readonly int[] Table = BuildTable();

	private static int[] BuildTable()
	{
		int[] table = new int[2 * 255 + 1];
		double maxScaled = 255 / Sigma;
		// Normalizes so a full 255 difference scores ScoreUnit; a difference of 28 gives
		// log(2)/log(84) of that, about 156.
		double logDivisor = double.Log((maxScaled * maxScaled) + 1.0);

		for (int diff = -255; diff <= 255; diff++)
		{
			double scaled = diff / Sigma;
			double logterm = double.Log((scaled * scaled) + 1.0);
			double normalized = logterm / logDivisor;
			double scoreReal = normalized * ScoreUnit;
			table[diff + 255] = (int)double.Round(scoreReal);
		}

		return table;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	internal static int ChannelScore(int targetChannel, int sourceChannel)
	{
		// Both channels must lie in 0..255, otherwise the index falls outside the table.
		int diff = targetChannel - sourceChannel;
		return Table[diff + 255];
	}

	/// <summary>
	/// Sums the R, G and B channel scores of every neighbour against the source pixel at the same
	/// offset from the candidate; a neighbour whose source position is outside the image or not
	/// eligible costs <see cref="OobPenalty"/>. Every term is non-negative, so the sum stops as
	/// soon as it reaches <paramref name="bestSoFar"/>.
	/// </summary>
	internal static int ScoreCandidate(
		PixelPoint candidate,
		ReadOnlySpan<NeighborRecord> neighbors,
		RgbaPixel[,] sourcePixels,
		bool[,] sourceEligible,
		int width,
		int height,
		int bestSoFar)
	{
		int total = 0;
		foreach (ref readonly NeighborRecord neighbor in neighbors)
		{
			int sx = candidate.X + neighbor.Dx;
			int sy = candidate.Y + neighbor.Dy;
			if ((uint)sx >= (uint)width || (uint)sy >= (uint)height || !sourceEligible[sy, sx])
			{
				total += OobPenalty;
			}
			else
			{
				RgbaPixel source = sourcePixels[sy, sx];
				total += ChannelScore(neighbor.Color.R, source.R)
					+ ChannelScore(neighbor.Color.G, source.G)
					+ ChannelScore(neighbor.Color.B, source.B);
			}

			if (total >= bestSoFar)
			{
				return total;
			}
		}

		return total;
	}
}
