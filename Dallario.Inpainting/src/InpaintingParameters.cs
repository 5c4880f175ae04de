namespace Dallario.Inpainting;

/// <summary>
/// Tunable parameters controlling the patch-based inpainting algorithm.
/// </summary>
public sealed record InpaintingParameters
{
    /// <summary>Patch search radius in pixels — the largest Chebyshev neighborhood scanned for context (must be ≥ 1). Defaults to 5.</summary>
    public int Radius { get; init; } = 5;

    /// <summary>Maximum number of passes over the target pixels (must be ≥ 1). Defaults to 5.</summary>
    public int MaxPasses { get; init; } = 5;

    /// <summary>Seed for the PRNG driving candidate selection. Same seed → same result. Defaults to 1234.</summary>
    public int Seed { get; init; } = 1234;

    /// <summary>Deterministic fill order applied to target pixels each pass. Defaults to <see cref="InpaintingFillOrder.Inward"/>.</summary>
    public InpaintingFillOrder Order { get; init; } = InpaintingFillOrder.Inward;

    /// <summary>Number of random candidate trials per target pixel (must be ≥ 0). Defaults to 200.</summary>
    public int CandidateTrials { get; init; } = 200;

    /// <summary>Maximum number of committed neighbors scored per candidate (must be ≥ 1). Defaults to 24.</summary>
    public int MaxNeighbors { get; init; } = 24;

    /// <summary>Early-termination threshold (0–1). When a pass changes fewer target pixels than this fraction, the inpainter stops. 0 disables early termination. Defaults to 0.08.</summary>
    public double EarlyTerminationThreshold { get; init; } = 0.08;

    /// <summary>Maximum degree of parallelism. -1 uses all cores, 1 disables parallelism. Defaults to 1 for bit-for-bit determinism; parallel mode uses batch-local RNG but may differ from sequential output.</summary>
    public int MaxDegreeOfParallelism { get; init; } = 1;

    /// <summary>
    /// Automatically expands the target outward by this many pixels to form a source collar.
    /// Zero keeps the classic behavior of requiring an explicit source mask.
    /// Defaults to 0.
    /// </summary>
    public int AutoSourceRadius { get; init; } = 0;

    /// <summary>
    /// Enables <c>patch_based_inpaint_het</c>-style exponentially-refining global source search at each
    /// target pixel. When <c>true</c>, after comparing neighbor sources the algorithm runs a
    /// multi-scale random search around the best anchor before falling back to pure random trials.
    /// When <c>false</c>, uses the simple random-search from the original <c>patch_based_inpaint</c>.
    /// Defaults to <c>true</c>.
    /// </summary>
    public bool ExponentialSearch { get; init; } = true;
}
