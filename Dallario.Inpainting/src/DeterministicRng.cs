namespace Dallario.Inpainting;

using System.Runtime.CompilerServices;

/// <summary>
/// XorShift64-based PRNG with deterministic seeding for reproducible results.
/// </summary>
internal sealed class DeterministicRng
{
    private ulong _state;

    /// <summary>
    /// Initializes the RNG with the given integer seed, hashed and pre-advanced.
    /// </summary>
    internal DeterministicRng(int seed)
    {
        // Negative seeds fold onto their absolute value, so seed and -seed give the same sequence;
        // int.MinValue negates to itself and becomes 2^63 through the cast.
        ulong seedMagnitude = unchecked((ulong)(seed >= 0 ? seed : -seed));
        // Multiply-add spreads small seeds across all 64 bits, so seeds 0 and 1 start far apart.
        _state = seedMagnitude * 0xBF58476D1CE4E5B9UL + 0x94D049BB133111EBUL;

        // Ensure state is never zero (XorShift requires non-zero).
        if (_state == 0) _state = 0x1234_5678_9ABC_DEF0UL;

        // Pre-advance to shuffle low bits.
        Advance();
        // Two discarded steps keep the first value returned by Next from mirroring the raw mixed
        // seed.
        Advance();
    }

    /// <summary>
    /// Advances the internal state using XorShift64 and returns the new value.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private ulong Advance()
    {
        _state ^= _state << 13;
        _state ^= _state >> 7;
        _state ^= _state << 17;
        return _state;
    }

    /// <summary>
    /// Returns a non-negative pseudo-random <see cref="int"/> in <c>[0, maxExclusive)</c>.
    /// The modulo-reduction bias is bounded by <c>maxExclusive / 2^64</c>, which is
    /// negligible for the candidate-pool sizes this engine works with.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal int Next(int maxExclusive)
    {
        if (maxExclusive <= 1) return 0;
        // Taking the remainder on the full 64-bit value before the cast keeps the result inside
        // [0, maxExclusive), so it fits an int.
        return unchecked((int)(Advance() % (uint)maxExclusive));
    }
}
