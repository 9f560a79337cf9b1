using System.Runtime.InteropServices;

namespace Daltarel.Core.Engine;

/// <summary>
/// The render outcome's 8-bit BGRA face: linear float RGB encoded to sRGB through a
/// 65536-step LUT, exact clamp, bankers' rounding.
/// </summary>
public static class Srgb8
{
    /// <summary>
    /// The table holds N + 1 entries, so index N, which an input just below 1 can round to, exists.
    /// </summary>
    const int N = 65536; // the LUT's step count

    /// <summary>The encoded byte for each i/N input, 0 ≤ i ≤ N.</summary>
    static byte[] BuildLut()
    {
        var lut = new byte[N + 1];
        for (int i = 0; i <= N; i++) lut[i] = Encode(i / (float)N);
        return lut;
    }

    /// <summary>Encoded bytes, built once through <see cref="Encode"/>.</summary>
    static readonly byte[] Lut = BuildLut();

    /// <summary>The exact sRGB encode: clamp to 0..1, piecewise transfer, round to 0..255.</summary>
    public static byte Encode(float v)
    {
        double x = Math.Clamp((double)v, 0.0, 1.0);
        double encoded = x <= 0.0031308 ? 12.92 * x : 1.055 * Math.Pow(x, 1.0 / 2.4) - 0.055;
        // Math.Round defaults to ToEven: 127.5 gives 128 and 126.5 gives 126.
        return (byte)Math.Round(encoded * 255.0); // MidpointRounding.ToEven
    }

    /// <summary>The LUT path: inputs strictly inside 0..1 read the nearest LUT entry; inputs
    /// at or above 1 encode to 255, everything else (including NaN) to 0.</summary>
    static byte Fast(float v) => v is > 0 and < 1 ? Lut[(int)(v * N + 0.5f)]
        : v >= 1 ? (byte)255 : (byte)0;

    /// <summary>The fixed sink conform (#74): float RGB (w·h·3, row-major 0..1) → non-premultiplied
    /// BGRA (alpha 255 — all product bitmaps are opaque). Rows are independent and converted
    /// in parallel.</summary>
    public static unsafe byte[] ToBgra(float* rgb, int w, int h)
    {
        // The size is multiplied in long so w·h·4 is not computed in int.
        var bgra = new byte[(long)w * h * 4];
        // Each row writes its own disjoint byte range, so the parallel writes never overlap.
        Parallel.For(0, h, y =>
        {
            var s = rgb + (long)y * w * 3;
            int d = y * w * 4;
            for (int i = 0; i < w; i++, s += 3, d += 4)
            {
                // The source is RGB and the sink is BGRA, so R and B swap places.
                bgra[d] = Fast(s[2]); bgra[d + 1] = Fast(s[1]); bgra[d + 2] = Fast(s[0]); bgra[d + 3] = 255;
            }
        });
        return bgra;
    }

    public static unsafe byte[] ToBgra(ReadOnlySpan<float> rgb, int w, int h)
    {
        // The span must hold at least w·h·3 floats. No length check is made.
        fixed (float* p = &MemoryMarshal.GetReference(rgb)) return ToBgra(p, w, h);
    }

    /// <summary>A render <see cref="KeyedRenderer.Output"/> as BGRA: the native image's data
    /// when present, the plain float buffer otherwise.</summary>
    public static unsafe byte[] ToBgra(KeyedRenderer.Output o)
    {
        var img = o.Image;
        return img is null ? ToBgra(o.Plain, o.Width, o.Height) : ToBgra(img.Data, img.Width, img.Height);
    }
}

/// <summary>One cached preview shot (#303/#304 family): the float RGB pixels under their
/// cache key. <c>Rgb</c> keeps the float convention the face conform reads.</summary>
public sealed record PShot(string Key, float[] Rgb, int Width, int Height);

/// <summary>FIFO over <see cref="PShot"/> — MRU touch, insert-evict at <see cref="Keep"/>(6).
/// Thread-safe.</summary>
public sealed class PShots
{
    /// <summary>The cache's capacity: <see cref="Put"/> evicts the oldest entries past it.</summary>
    public const int Keep = 6;

    readonly List<PShot> _list = [];
    readonly object _lock = new();

    /// <summary>The held PShot, touched to most-recent (delete + set).</summary>
    public PShot? Get(string key)
    { lock (_lock) { var i = _list.FindIndex(p => p.Key == key); if (i < 0) return null; var v = _list[i]; _list.RemoveAt(i); _list.Add(v); return v; } }

    public void Put(PShot p)
    {
        lock (_lock)
        {
            // Removing the old entry first keeps keys unique and moves a re-put key to the newest
            // position.
            _list.RemoveAll(x => x.Key == p.Key);
            _list.Add(p);
            while (_list.Count > Keep) _list.RemoveAt(0);
        }
    }

    public int Count { get { lock (_lock) return _list.Count; } }
}
