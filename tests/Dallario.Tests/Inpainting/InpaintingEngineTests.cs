/*
 * Exercises InpaintingEngine on a 24x24 image of vertical stripes that repeat every four columns,
 * so any pixel's colour follows from x mod 4. A square hole is blacked out, and the engine must
 * restore each pixel to its column's stripe colour. A fixed seed and a single worker make two runs
 * give equal output. The second test covers a mismatched mask, a mask covering everything, an
 * empty mask and a token cancelled in advance.
 */
using Dallario.Inpainting;

namespace Dallario.Tests.Inpainting;

public sealed class InpaintingEngineTests
{
    private const int Size = 24;

    /// <summary>
    /// For example, x = 13 gives 13 mod 4 = 1, the green stripe.
    /// </summary>
    private static RgbaPixel StripeColor(int x) => (x % 4) switch
    {
        0 => new RgbaPixel(200, 30, 30, 255),
        1 => new RgbaPixel(30, 200, 30, 255),
        2 => new RgbaPixel(30, 30, 200, 255),
        _ => new RgbaPixel(240, 240, 240, 255),
    };

    private static RgbaPixel[,] StripedImage()
    {
        var pixels = new RgbaPixel[Size, Size];
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                pixels[y, x] = StripeColor(x);
            }
        }

        return pixels;
    }

    /// <summary>
    /// Marks a width-by-height rectangle. The arrays are indexed [y, x], so the row comes first.
    /// </summary>
    private static bool[,] Hole(int left, int top, int width, int height)
    {
        var mask = new bool[Size, Size];
        for (int y = top; y < top + height; y++)
        {
            for (int x = left; x < left + width; x++)
            {
                mask[y, x] = true;
            }
        }

        return mask;
    }

    private static RgbaPixel[,] WithHoleErased(RgbaPixel[,] pixels, bool[,] hole)
    {
        // Works on a clone so the input array is not modified.
        var copy = (RgbaPixel[,])pixels.Clone();
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                if (hole[y, x])
                {
                    copy[y, x] = new RgbaPixel(0, 0, 0, 255);
                }
            }
        }

        return copy;
    }

    [Fact]
    public void Repair_fills_hole_from_pattern_and_sequential_runs_repeat()
    {
        // The hole covers columns 9 to 13, more than one full stripe period, so the fill has to
        // continue the pattern rather than copy a single neighbouring column.
        var hole = Hole(9, 9, 5, 5);
        var damaged = WithHoleErased(StripedImage(), hole);
        var parameters = new InpaintingParameters { Radius = 3, MaxDegreeOfParallelism = 1, Seed = 77 };
        var engine = new InpaintingEngine();

        var first = engine.Run(new InpaintingRequest(damaged, hole, null!, parameters));
        var second = engine.Run(new InpaintingRequest(damaged, hole, null!, parameters));

        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                Assert.Equal(StripeColor(x), first[y, x]);
            }
        }

        Assert.Equal(first.Cast<RgbaPixel>(), second.Cast<RgbaPixel>());
    }

    [Fact]
    public void Run_refuses_bad_input_and_handles_empty_target_and_cancellation()
    {
        var engine = new InpaintingEngine();
        var pixels = StripedImage();
        var parameters = new InpaintingParameters { Radius = 2 };

        // The mask is one row shorter than the image.
        Assert.ThrowsAny<ArgumentException>(() => engine.Run(pixels, new bool[Size - 1, Size], null!, parameters));

        var everything = Hole(0, 0, Size, Size);
        // With every pixel masked there is nothing left to copy from, so the engine throws.
        Assert.Throws<InvalidOperationException>(() => engine.Run(pixels, everything, null!, parameters));

        // An empty mask still returns a new array, with pixels equal to the input.
        var unchanged = engine.Run(pixels, new bool[Size, Size], null!, parameters);
        Assert.NotSame(pixels, unchanged);
        Assert.Equal(pixels.Cast<RgbaPixel>(), unchanged.Cast<RgbaPixel>());

        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // A token cancelled before the run makes Run return null instead of throwing.
        Assert.Null(engine.Run(pixels, Hole(5, 5, 3, 3), null!, parameters, cancellationToken: cancelled.Token));
    }
}
