using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

/// <summary>
/// Linear working image, interleaved RGB, row-major, length = width*height*3.
/// </summary>
public sealed record LinearImage(int Width, int Height, float[] Px)
{
    /// <summary>Long side in pixels.</summary>
    public int Long => Math.Max(Width, Height);

    /// <summary>D4 permutation (mirror first, then CW steps).</summary>
    public LinearImage Oriented(Orient o)
    {
        // Default returns this same instance, sharing Px; every other path writes fresh arrays and
        // leaves Px untouched.
        if (o.IsDefault) return this;
        var w = Width; var h = Height; var px = Px;
        if (o.Mirror)
        {
            var f = new float[px.Length];
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    // Horizontal mirror: column x of the result takes source column w-1-x.
                    int s = (y * w + x) * 3, d = (y * w + (w - 1 - x)) * 3;
                    f[s] = px[d]; f[s + 1] = px[d + 1]; f[s + 2] = px[d + 2];
                }
            px = f;
        }
        // Any Rot is normalised to 0..3 clockwise quarter turns, e.g. Rot -1 gives 3 steps; each
        // step swaps width and height.
        for (var i = ((o.Rot % 4) + 4) % 4; i > 0; i--)
        {
            var r = new float[px.Length];
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    // Source (x, y) lands in row x, column h-1-y of the h-wide result, which is
                    // one clockwise quarter turn.
                    int s = (y * w + x) * 3, d = (x * h + (h - 1 - y)) * 3;
                    r[d] = px[s]; r[d + 1] = px[s + 1]; r[d + 2] = px[s + 2];
                }
            px = r;
            (w, h) = (h, w);
        }
        return new(w, h, px);
    }

    /// <summary>Downscale the long side to at most <paramref name="longSide"/> (unchanged when it fits).</summary>
    public LinearImage Fit(int longSide)
    {
        if (Long <= longSide) return this;
        var (w, h) = FitSize(Width, Height, longSide);
        var (rw, rh, px) = Native.Resize(Px, Width, Height, w, h);
        return new(rw, rh, px);
    }

    /// <summary>The size <see cref="Fit"/> would produce for a frame (long side at most
    /// <paramref name="longSide"/>, ratio preserved) without decoding or resampling.</summary>
    public static (int Width, int Height) FitSize(int width, int height, int longSide)
    {
        var l = Math.Max(width, height);
        if (l <= longSide) return (width, height);
        var s = (double)longSide / l;
        // Example: 6000x4000 fitted to 2048 scales by 0.3413, giving 2048x1365; the floor of 1
        // keeps a thin strip from reaching zero.
        return (Math.Max((int)Math.Round(width * s), 1), Math.Max((int)Math.Round(height * s), 1));
    }
}
