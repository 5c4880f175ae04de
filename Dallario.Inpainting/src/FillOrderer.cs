namespace Dallario.Inpainting;

/// <summary>
/// Produces a deterministic, policy-driven ordering of target pixels for the fill loop.
/// </summary>
internal static class FillOrderer
{
    /// <summary>
    /// Returns a new array containing <paramref name="targetPoints"/> in the
    /// traversal order dictated by <paramref name="policy"/>.
    /// The caller's input array is never mutated.
    /// </summary>
    /// <param name="targetPoints">Unordered list of target pixel coordinates.</param>
    /// <param name="policy">Ordering policy to apply.</param>
    /// <param name="seed">Deterministic seed.</param>
    /// <returns>A new <see cref="PixelPoint"/> array in fill-traversal order.</returns>
    internal static PixelPoint[] Order(PixelPoint[] targetPoints, InpaintingFillOrder policy, int seed)
    {
        if (targetPoints.Length == 0)
        {
            return Array.Empty<PixelPoint>();
        }

        // A clone is taken so that the caller's array stays untouched when a policy reorders
        // points in place.
        PixelPoint[] ordered = (PixelPoint[])targetPoints.Clone();
        // The seed is XORed with a constant so the order stream differs from the other streams the
        // engine derives from the same seed.
        DeterministicRng rng = new(seed ^ unchecked((int)0x9E3779B9));

        switch (policy)
        {
            case InpaintingFillOrder.Random:
                FullShuffle(ordered, rng);
                break;

            case InpaintingFillOrder.Inward:
                // Farthest from centroid first → center fills last (best context for center).
                SortByDistanceFromCentroid(ordered, descending: true);
                // A sort by distance alone gives the same order for every seed; the band shuffle
                // lets the seed matter while keeping the ring layout.
                BandShuffle(ordered, rng);
                break;

            case InpaintingFillOrder.Outward:
                // Closest to centroid first → center fills first (good when surrounding context is strong).
                SortByDistanceFromCentroid(ordered, descending: false);
                BandShuffle(ordered, rng);
                break;
        }

        return ordered;
    }

    // ----------------------------------------------------------------- helpers

    /// <summary>Fisher-Yates (Knuth) shuffle of the entire array.</summary>
    internal static void FullShuffle(PixelPoint[] points, DeterministicRng rng)
    {
        for (int i = points.Length - 1; i > 0; i--)
        {
            // j runs over 0..i inclusive, which is what gives every permutation equal odds;
            // Next(i) would leave no element in place.
            int j = rng.Next(i + 1);
            (points[i], points[j]) = (points[j], points[i]);
        }
    }

    /// <summary>
    /// Sorts points by squared Euclidean distance from their centroid.
    /// <paramref name="descending"/> = true puts farthest first.
    /// </summary>
    internal static void SortByDistanceFromCentroid(PixelPoint[] points, bool descending)
    {
        double cx = 0, cy = 0;
        foreach (PixelPoint p in points) { cx += p.X; cy += p.Y; }
        // The divisions are safe here because Order returns before this point when the array is
        // empty.
        cx /= points.Length;
        cy /= points.Length;

        int sign = descending ? -1 : 1;
        Array.Sort(points, (a, b) =>
        {
            double da = (a.X - cx) * (a.X - cx) + (a.Y - cy) * (a.Y - cy);
            double db = (b.X - cx) * (b.X - cx) + (b.Y - cy) * (b.Y - cy);
            // Flipping the sign of the comparison reverses the order without a second comparer;
            // points at equal distance keep no set order.
            return sign * da.CompareTo(db);
        });
    }

    /// <summary>
    /// Light local shuffle: each element may swap with an element at most length/16
    /// positions away (minimum 1). This adds mild randomness while preserving the general ring order.
    /// </summary>
    internal static void BandShuffle(PixelPoint[] points, DeterministicRng rng)
    {
        int n = points.Length;
        if (n < 2) return;
        // For example n = 100 gives a window of 6, so a point moves at most 6 places per swap; n
        // below 32 still gets a window of 1.
        int window = Math.Max(1, n / 16);
        for (int i = 0; i < n; i++)
        {
            int lo = Math.Max(0, i - window);
            int hi = Math.Min(n - 1, i + window);
            // An element already swapped forward can move again later, so the total drift can go
            // past one window.
            int j = lo + rng.Next(hi - lo + 1);
            (points[i], points[j]) = (points[j], points[i]);
        }
    }
}
