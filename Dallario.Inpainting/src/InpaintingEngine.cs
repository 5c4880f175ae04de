namespace Dallario.Inpainting;

using System.Buffers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Patch-based global-optimization inpainter modelled on G'MIC's
/// <c>patch_based_inpaint</c> and <c>patch_based_inpaint_het</c>.
/// Fills the target mask iteratively using a temporally-consistent source assignment,
/// a configurable deterministic fill order, and optional exponential source refinement.
/// </summary>
/// <remarks>
/// <b>Determinism contract:</b>
/// <list type="bullet">
///   <item>All RNG is <see cref="DeterministicRng"/>, seeded from <see cref="InpaintingParameters.Seed"/>.</item>
///   <item><b>Sequential mode</b> (<see cref="InpaintingParameters.MaxDegreeOfParallelism"/> == 1):
///         output is bit-for-bit reproducible across runs.</item>
///   <item><b>Parallel mode</b>: uses block-partitioned <see cref="Parallel.For"/> where each worker
///         owns a contiguous slice of the ordered target array.  Within each slice the
///         iteration order is deterministic (ordered array, forward iteration).
///         Parallel mode can differ from sequential mode due to non-deterministic
///         source-propagation order across block boundaries.</item>
/// </list>
/// </remarks>
public sealed class InpaintingEngine
{
    private static readonly PixelPoint NoSource = new(-1, -1);

    public RgbaPixel[,] Run(
        InpaintingRequest request,
        Action<int>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Run(
            request.SourcePixels,
            request.TargetMask,
            request.SourceMask,
            request.Parameters,
            progressCallback,
            cancellationToken);
    }

    public RgbaPixel[,] Run(
        RgbaPixel[,] sourcePixels,
        bool[,] targetMask,
        bool[,] sourceMask,
        InpaintingParameters parameters,
        Action<int>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePixels);
        ArgumentNullException.ThrowIfNull(targetMask);
        ArgumentNullException.ThrowIfNull(parameters);

        int height = sourcePixels.GetLength(0);
        int width = sourcePixels.GetLength(1);

        ValidateDimensions(targetMask, sourceMask, width, height);

        if (sourceMask is null && parameters.AutoSourceRadius > 0)
        {
            // The collar comes only from the target itself, so pixels far from the hole never
            // serve as sources in auto mode.
            sourceMask = ExpandTargetMask(targetMask, parameters.AutoSourceRadius, width, height);
        }

        bool[,] sourceEligible = BuildSourceEligibility(sourcePixels, targetMask, sourceMask, width, height);

        PixelPoint[] sourceCandidates = CollectList(sourceEligible, width, height);
        if (sourceCandidates.Length == 0)
        {
            // This throws before any work starts, because every random draw below indexes
            // sourceCandidates.
            throw new InvalidOperationException(
                "No usable source pixels found. Ensure the source region contains non-transparent, non-masked pixels.");
        }

        PixelPoint[] targetPoints = CollectList(targetMask, width, height);
        if (targetPoints.Length == 0)
        {
            progressCallback?.Invoke(100);
            // A clone is returned so that callers always get a fresh array, even when there is
            // nothing to fill.
            return (RgbaPixel[,])sourcePixels.Clone();
        }

        // Policy-driven deterministic fill order.
        PixelPoint[] orderedTargets = FillOrderer.Order(targetPoints, parameters.Order, parameters.Seed);

        // BuildSorted satisfies the monotonicity requirement of PatchScorer.ScoreCandidate.
        var offsets = OffsetList.BuildSorted(parameters.Radius);

        // Edits go into a copy; sourcePixels stays read-only so scoring always compares against
        // the original colors.
        RgbaPixel[,] working = (RgbaPixel[,])sourcePixels.Clone();
        bool[,] committed = BuildInitialCommitted(targetMask, width, height);

        // sourceOf[p] = the source coordinate whose color was copied into working[p].
        // Defines an implicit offset per direction: sourceOf[p] - p = (Dx, Dy).
        PixelPoint[,] sourceOf = BuildInitialSourceOf(targetMask, width, height);

        // Initial random source assignment (all target pixels start with a random seed).
        DeterministicRng seedRng = new(parameters.Seed ^ unchecked((int)0xDEAD_BEEF));
        // Every target gets a color before any pass runs, so every committed neighbor already
        // carries a valid source.
        foreach (PixelPoint p in orderedTargets)
        {
            PixelPoint source = sourceCandidates[seedRng.Next(sourceCandidates.Length)];
            working[p.Y, p.X] = sourcePixels[source.Y, source.X];
            sourceOf[p.Y, p.X] = source;
        }

        // The number of targets is the scale for the progress fraction.
        int targetCount = orderedTargets.Length;
        int baseSeed = parameters.Seed ^ unchecked((int)0xCAFE_BABE);

        // ---- Parallelism setup -------------------------------------------------------
        int degreeOfParallelism = parameters.MaxDegreeOfParallelism == 1
            ? 1
            : parameters.MaxDegreeOfParallelism <= 0
                ? Environment.ProcessorCount
                : parameters.MaxDegreeOfParallelism;

        NeighborRecord[][] neighborBuffers = new NeighborRecord[degreeOfParallelism][];
        for (int i = 0; i < degreeOfParallelism; i++)
        {
            // Rented arrays may be longer than MaxNeighbors, so each use slices them back to
            // exactly that length.
            neighborBuffers[i] = ArrayPool<NeighborRecord>.Shared.Rent(parameters.MaxNeighbors);
        }

        try
        {
            for (int pass = 0; pass < parameters.MaxPasses; pass++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // On cancellation the method returns null instead of an image, and the finally
                    // block still returns the buffers.
                    return null!;
                }

                int passImprovements = 0;

                if (degreeOfParallelism == 1)
                {
                    // Sequential path — bit-for-bit deterministic across runs.
                    DeterministicRng passRng = new(baseSeed ^ pass);
                    Span<NeighborRecord> buffer = neighborBuffers[0].AsSpan(0, parameters.MaxNeighbors);

                    // Even passes traverse forward (1st → last), odd passes backward (last → 1st).
                    int dir = (pass % 2) == 1 ? -1 : 1;

                    for (int k = 0; k < orderedTargets.Length; k++)
                    {
                        // Check for cancellation every 2048 iterations.
                        if ((k & 0x7FF) == 0)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return null!;
                            }

                            int totalTarget = parameters.MaxPasses * targetCount;
                            // Example: 5 passes, 1000 targets, pass 2, k 500 gives 2500*100/5000 =
                            // 50; the product can overflow int on very large targets.
                            int currentProgress = ((pass * targetCount) + k) * 100 / totalTarget;
                            // The result is capped at 99 so that 100 is sent only once the result
                            // is built.
                            progressCallback?.Invoke(Math.Min(currentProgress, 99));
                        }

                        int i = dir == 1 ? k : orderedTargets.Length - 1 - k;
                        inpaintOnce(i, buffer, passRng, ref passImprovements);
                    }
                }
                else
                {
                    // Parallel path — block-partitioned parallelism.
                    // Each worker owns a contiguous slice of the ordered target array.
                    int batchSize = (orderedTargets.Length + degreeOfParallelism - 1) / degreeOfParallelism;

                    // Check for cancellation before starting the batch.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return null!;
                    }

                    int[] batchImprovements = new int[degreeOfParallelism];
                    var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = degreeOfParallelism };

                    Parallel.For(0, degreeOfParallelism, parallelOptions, batchIndex =>
                    {
                        int start = batchIndex * batchSize;
                        int end = Math.Min(start + batchSize, orderedTargets.Length);
                        // When there are fewer targets than workers, the trailing batches are
                        // empty and are skipped.
                        if (start >= end) return;

                        // Each batch gets its own RNG from pass and index, so workers share no RNG
                        // state; DeterministicRng is not thread-safe.
                        DeterministicRng batchRng = new(baseSeed ^ HashCode.Combine(pass, batchIndex));
                        Span<NeighborRecord> buffer = neighborBuffers[batchIndex].AsSpan(0, parameters.MaxNeighbors);

                        int count = 0;
                        for (int k = start; k < end; k++)
                        {
                            // Slices share working, sourceOf and committed, so pixels near a slice
                            // edge may see a neighbor's old or new state.
                            inpaintOnce(k, buffer, batchRng, ref count);
                        }

                        // Each worker writes only its own slot, so the counts need no locking.
                        batchImprovements[batchIndex] = count;
                    });

                    for (int i = 0; i < degreeOfParallelism; i++)
                    {
                        passImprovements += batchImprovements[i];
                    }

                    int progress = (pass + 1) * 100 / parameters.MaxPasses;
                    progressCallback?.Invoke(Math.Min(progress, 99));
                }

                double improvementRatio = (double)passImprovements / orderedTargets.Length;
                // Example: 1000 targets, threshold 0.08; fewer than 80 changes in a pass ends the
                // loop early.
                if (improvementRatio < parameters.EarlyTerminationThreshold)
                {
                    break;
                }
            }
        }
        finally
        {
            for (int i = 0; i < degreeOfParallelism; i++)
            {
                ArrayPool<NeighborRecord>.Shared.Return(neighborBuffers[i]);
            }
        }

        // Build result: start from source, overwrite target pixels from working.
        RgbaPixel[,] result = (RgbaPixel[,])sourcePixels.Clone();
        foreach (PixelPoint p in targetPoints)
        {
            result[p.Y, p.X] = working[p.Y, p.X];
        }

        progressCallback?.Invoke(100);
        return result;

        // Attempts to improve the source assignment for the target pixel at idx
        // in the ordered target list. Marks the pixel as committed and may update it in working/sourceOf.
        void inpaintOnce(int idx, Span<NeighborRecord> neighborBuffer, DeterministicRng rng, ref int improvements)
        {
            PixelPoint pos = orderedTargets[idx];

            // Step 1 — Commit: mark this pixel as filled so its neighbors can use it.
            committed[pos.Y, pos.X] = true;

            // Step 2 — Collect committed neighbors within radius R.
            int neighborCount = FillNeighborBuffer(
                pos, working, sourceOf, committed, offsets, neighborBuffer, parameters.MaxNeighbors, width, height);
            if (neighborCount == 0)
            {
                // No committed neighbors (isolated pixel): keep its seed source.
                return;
            }

            Span<NeighborRecord> neighbors = neighborBuffer.Slice(0, neighborCount);

            PixelPoint currentSource = sourceOf[pos.Y, pos.X];
            // The current source is scored first so that candidates must beat it; NoSource makes
            // any eligible candidate win.
            int currentScore = currentSource == NoSource
                ? int.MaxValue
                : PatchScorer.ScoreCandidate(currentSource, neighbors, sourcePixels, sourceEligible, width, height, int.MaxValue);

            PixelPoint bestSource = currentSource;
            bool early = false;

            // Step 3 — Propagation: steal sourceOf assignments from each committed neighbor.
            foreach (NeighborRecord n in neighbors)
            {
                if (n.SourceOrigin == NoSource)
                {
                    continue;
                }

                // The neighbor's source, shifted back by its offset, keeps the same displacement
                // for this pixel, which is how coherent patches spread.
                PixelPoint candidate = new(n.SourceOrigin.X - n.Dx, n.SourceOrigin.Y - n.Dy);
                if (!IsEligible(candidate, sourceEligible, width, height))
                {
                    continue;
                }

                // Passing currentScore as a bound lets the scorer stop early once it can no longer
                // win.
                int score = PatchScorer.ScoreCandidate(candidate, neighbors, sourcePixels, sourceEligible, width, height, currentScore);
                if (score < currentScore)
                {
                    currentScore = score;
                    bestSource = candidate;
                }

                if (currentScore == 0)
                {
                    early = true;
                    break;
                }
            }

            // Step 4 — Random search: explore the full source region.
            if (!early)
            {
                if (parameters.ExponentialSearch)
                {
                    // Phase A: exponential descent around the current best anchor.
                    PixelPoint anchor = bestSource == NoSource
                        ? sourceCandidates[rng.Next(sourceCandidates.Length)]
                        : bestSource;

                    // The radius halves each step; for a 640-wide image it goes 320,160,…,1, which
                    // gives about 9 tries.
                    for (int radius = Math.Max(width, height) >> 1; radius >= 1; radius >>= 1)
                    {
                        int dx = rng.Next(2 * radius + 1) - radius;
                        int dy = rng.Next(2 * radius + 1) - radius;
                        PixelPoint candidate = new(anchor.X + dx, anchor.Y + dy);
                        if (!IsEligible(candidate, sourceEligible, width, height))
                        {
                            continue;
                        }

                        int score = PatchScorer.ScoreCandidate(candidate, neighbors, sourcePixels, sourceEligible, width, height, currentScore);
                        if (score < currentScore)
                        {
                            currentScore = score;
                            bestSource = candidate;
                            // The anchor moves to each better hit, so the finer radii search
                            // around the newest best.
                            anchor = candidate;
                        }

                        if (currentScore == 0)
                        {
                            break;
                        }
                    }

                    // Phase B: purely random trials to escape local minima.
                    if (currentScore > 0)
                    {
                        for (int t = 0; t < parameters.CandidateTrials; t++)
                        {
                            PixelPoint candidate = sourceCandidates[rng.Next(sourceCandidates.Length)];
                            int score = PatchScorer.ScoreCandidate(candidate, neighbors, sourcePixels, sourceEligible, width, height, currentScore);
                            if (score < currentScore)
                            {
                                currentScore = score;
                                bestSource = candidate;
                            }

                            if (currentScore == 0)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Pure random search (original patch_based_inpaint style).
                    for (int t = 0; t < parameters.CandidateTrials; t++)
                    {
                        PixelPoint candidate = sourceCandidates[rng.Next(sourceCandidates.Length)];
                        int score = PatchScorer.ScoreCandidate(candidate, neighbors, sourcePixels, sourceEligible, width, height, currentScore);
                        if (score < currentScore)
                        {
                            currentScore = score;
                            bestSource = candidate;
                        }

                        if (currentScore == 0)
                        {
                            break;
                        }
                    }
                }
            }

            // Adopt the best candidate found when it differs from the current source.
            if (bestSource != NoSource && bestSource != currentSource)
            {
                working[pos.Y, pos.X] = sourcePixels[bestSource.Y, bestSource.X];
                sourceOf[pos.Y, pos.X] = bestSource;
                improvements++;
            }
            // If stuck with the old source (bestSource == currentSource or NoSource),
            // the pixel retains its existing color from the previous pass, preserving
            // iterative refinement rather than resetting to the seed color.
        }
    }

    // ------------------------------------------------------------------ helpers

    internal static void ValidateDimensions(bool[,] targetMask, bool[,]? sourceMask, int width, int height)
    {
        if (targetMask.GetLength(0) != height || targetMask.GetLength(1) != width)
        {
            throw new ArgumentException(
                $"Target mask size ({targetMask.GetLength(1)}×{targetMask.GetLength(0)}) " +
                $"does not match source image ({width}×{height}).",
                nameof(targetMask));
        }

        if (sourceMask is not null)
        {
            if (sourceMask.GetLength(0) != height || sourceMask.GetLength(1) != width)
            {
                throw new ArgumentException(
                    $"Source mask size ({sourceMask.GetLength(1)}×{sourceMask.GetLength(0)}) " +
                    $"does not match source image ({width}×{height}).",
                    nameof(sourceMask));
            }
        }
    }

    internal static bool[,] BuildSourceEligibility(
        RgbaPixel[,] sourcePixels,
        bool[,] targetMask,
        bool[,]? sourceMask,
        int width,
        int height)
    {
        var eligible = new bool[height, width];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Fully transparent pixels and target pixels can never be sources.
                bool allowed = !targetMask[y, x] && sourcePixels[y, x].A != 0;
                if (sourceMask is not null && !sourceMask[y, x])
                {
                    allowed = false;
                }

                eligible[y, x] = allowed;
            }
        }

        return eligible;
    }

    /// <summary>
    /// Expands <paramref name="target"/> mask outward by up to <paramref name="radius"/> pixels
    /// using a multi-source BFS. Produces a soft collar around the target so that the automatic
    /// source region does not overlap the interior being filled.
    /// </summary>
    internal static bool[,] ExpandTargetMask(bool[,] target, int radius, int width, int height)
    {
        // 0 = target interior, 1..radius = collar, short.MaxValue = farther away.
        var distance = new short[height, width];
        // Initial capacity is capped at 65536 so a huge image does not allocate a full-size queue
        // up front.
        var queue = new Queue<(int X, int Y)>(Math.Min(width * height, 65536));

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (target[y, x])
                {
                    distance[y, x] = 0;
                    queue.Enqueue((x, y));
                }
                else
                {
                    distance[y, x] = short.MaxValue;
                }
            }
        }

        while (queue.Count > 0)
        {
            var (x, y) = queue.Dequeue();
            short d = distance[y, x];
            // Pixels at the radius are not expanded further, so BFS stops at the collar edge.
            if (d >= radius)
            {
                continue;
            }

            short next = (short)(d + 1);
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    if (((dx | dy) == 0))
                    {
                        continue;
                    }

                    int nx = x + dx;
                    int ny = y + dy;
                    if ((uint)nx >= (uint)width || (uint)ny >= (uint)height)
                    {
                        continue;
                    }

// Because BFS visits in distance order, the first write gives the shortest 8-connected (Chebyshev)
// distance.
if (distance[ny, nx] == short.MaxValue)
                        {
                            distance[ny, nx] = next;
                            queue.Enqueue((nx, ny));
                        }
                }
            }
        }

        // The source collar is exactly the shell of pixels [1..radius] around the target.
        var result = new bool[height, width];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                short d = distance[y, x];
                // Distance 0 is the target itself and short.MaxValue is outside, so both are
                // excluded from the collar.
                result[y, x] = d > 0 && d <= radius;
            }
        }

        return result;
    }

    internal static PixelPoint[] CollectList(bool[,] flags, int width, int height)
    {
        var list = new List<PixelPoint>();
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (flags[y, x])
                {
                    list.Add(new PixelPoint(x, y));
                }
            }
        }

        return list.ToArray();
    }

    private static bool[,] BuildInitialCommitted(bool[,] targetMask, int width, int height)
    {
        var committed = new bool[height, width];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Non-target pixels count as filled from the start, so they act as context in the
                // first pass.
                committed[y, x] = !targetMask[y, x]; // non-target pixels are always committed
            }
        }

        return committed;
    }

    private static PixelPoint[,] BuildInitialSourceOf(bool[,] targetMask, int width, int height)
    {
        var sourceOf = new PixelPoint[height, width];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Target pixels start with no source; non-target pixels are their own source.
                sourceOf[y, x] = targetMask[y, x] ? NoSource : new PixelPoint(x, y);
            }
        }

        return sourceOf;
    }

    /// <summary>
    /// Collects the (at most <paramref name="maxNeighbors"/>) committed pixels within the patch
    /// neighborhood of <paramref name="pos"/> using the provided offsets (which must be ordered
    /// nearest-first by Chebyshev distance for correct early termination in
    /// <see cref="PatchScorer"/>). Fills <paramref name="buffer"/> and returns the count.
    /// </summary>
    internal static int FillNeighborBuffer(
        PixelPoint pos,
        RgbaPixel[,] working,
        PixelPoint[,] sourceOf,
        bool[,] committed,
        (int Dx, int Dy)[] offsets,
        Span<NeighborRecord> buffer,
        int maxNeighbors,
        int width,
        int height)
    {
        int count = 0;
        // offsets must be Chebyshev-ordered so PatchScorer can early-terminate.
        for (int k = 0; k < offsets.Length && count < maxNeighbors; k++)
        {
            (int dx, int dy) = offsets[k];
            int nx = pos.X + dx;
            int ny = pos.Y + dy;
            // The uint casts treat negative coordinates as huge values, so one compare per axis
            // covers both bounds.
            if ((uint)nx >= (uint)width || (uint)ny >= (uint)height || !committed[ny, nx])
            {
                continue;
            }

            // The record stores the offset so that propagation can shift the neighbor's source
            // back onto this pixel.
            buffer[count++] = new NeighborRecord(working[ny, nx], dx, dy, sourceOf[ny, nx]);
        }

        return count;
    }

    /// <summary>Test helper that collects committed neighbors and returns them as an array.</summary>
    internal static NeighborRecord[] CollectNeighbors(
        PixelPoint pos,
        RgbaPixel[,] working,
        PixelPoint[,] sourceOf,
        bool[,] committed,
        (int Dx, int Dy)[] offsets,
        int maxNeighbors,
        int width,
        int height)
    {
        var buf = new NeighborRecord[maxNeighbors];
        int count = FillNeighborBuffer(pos, working, sourceOf, committed, offsets, buf, maxNeighbors, width, height);
        // The copy is trimmed to the filled count, so callers never see default records.
        return buf[..count];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsEligible(PixelPoint point, bool[,] eligible, int width, int height)
    {
        return (uint)point.X < (uint)width && (uint)point.Y < (uint)height && eligible[point.Y, point.X];
    }
}
