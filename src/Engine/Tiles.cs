using System;
using System.Threading.Tasks;

namespace Daltarel.Core.Engine;

/// <summary>The sRGB byte display tiles. <see cref="Tile(PShot)" /> and <see cref="Tile(float[],int,int)" /> give a tile fitted into 1024 px; <see cref="Whole(PShot)" /> gives the source at its own resolution.</summary>
public static class Tiles
{
    /// <summary>A <c>BGRA</c> pixel buffer with its width and height.</summary>
    public sealed record Bgra(byte[] Px, int Width, int Height);

    /// <summary>The 1024-px sRGB <c>BGRA</c> display tile for a decoded shot.</summary>
    public static Bgra Tile(PShot p) => Tile(p.Rgb, p.Width, p.Height);

    /// <summary>The source's full-resolution <c>BGRA</c> tile — no resize, just the sRGB encode of <see cref="PShot.Rgb"/> — at its own width × height.</summary>
    public static Bgra Whole(PShot p) =>
        new(Srgb8.ToBgra(p.Rgb, p.Width, p.Height), p.Width, p.Height);

    /// <summary>The 1024-px display tile from linear RGB rows at their own resolution: the source is fitted with <see cref="LinearImage.FitSize"/>, area-mean resized with <see cref="Downscale"/> when the size changes, then encoded to sRGB.</summary>
    public static Bgra Tile(float[] rgb, int w, int h)
    {
        var (tw, th) = LinearImage.FitSize(w, h, Tiers.ThumbLong);
        // At full size the caller's own array is encoded, with no copy.
        var src = tw == w && th == h ? rgb : Downscale(rgb, w, h, tw, th); // full size: the tile is already there
        return new(Srgb8.ToBgra(src, tw, th), tw, th);
    }

    /// <summary>The tile resize: an exact box mean. Output pixel <c>(x, y)</c> covers source rectangle <c>[x·sx, (x+1)·sx) × [y·sy, (y+1)·sy)</c>, where <c>sx</c> and <c>sy</c> are the source side over the target side; each source pixel is weighted by its exact overlap with that rectangle. Output rows are computed in parallel, each writing only its own row.</summary>
    public static float[] Downscale(float[] rgb, int w, int h, int tw, int th)
    {
        var o = new float[tw * th * 3];
        double sx = (double)w / tw, sy = (double)h / th;
        // Each iteration writes only indices y·tw·3 onward for one row, so the rows share no
        // output slots.
        Parallel.For(0, th, y =>
        {
            double y0 = y * sy, y1 = y0 + sy;
            // Ceiling of a rounded y1 can land past h on the last output row, so the clamp keeps
            // reads inside the source.
            int ys = (int)y0, ye = Math.Min((int)Math.Ceiling(y1), h);
            for (int x = 0; x < tw; x++)
            {
                double x0 = x * sx, x1 = x0 + sx;
                int xs = (int)x0, xe = Math.Min((int)Math.Ceiling(x1), w);
                double r = 0, g = 0, b = 0, A = 0;
                for (int sy2 = ys; sy2 < ye; sy2++) // source rows the output pixel's row overlaps
                {
                    // Example: with sy = 2.93 and y0 = 2.93, source row 2 gets wy = 3 − 2.93 =
                    // 0.07.
                    double wy = Math.Min(sy2 + 1, y1) - Math.Max(sy2, y0); // the row's exact coverage of this output pixel
                    int row = sy2 * w;
                    for (int sx2 = xs; sx2 < xe; sx2++) // the source columns the output pixel overlaps
                    {
                        double wgt = wy * (Math.Min(sx2 + 1, x1) - Math.Max(sx2, x0));
                        int s = (row + sx2) * 3;
                        r += rgb[s] * wgt; g += rgb[s + 1] * wgt; b += rgb[s + 2] * wgt;
                        A += wgt;
                    }
                }
                int p = (y * tw + x) * 3; // A > 0: every output pixel overlaps at least one source pixel
                // Dividing by the summed weight A rather than sx·sy keeps the mean normalised when
                // a clamp trims the edge coverage.
                o[p] = (float)(r / A); o[p + 1] = (float)(g / A); o[p + 2] = (float)(b / A);
            }
        });
        return o;
    }
}
