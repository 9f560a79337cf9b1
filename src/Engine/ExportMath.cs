/*
 * Converts linear float image buffers to 8-bit sRGB and writes them as JPEG files, builds output
 * file names from the processing settings, and sizes resized social copies. WriteJpeg runs each
 * sample through ToSrgbBytes and SrgbByte, then hands the bytes to JpegEncoder. For a resized
 * copy, SocialFactor picks the factor and Scaled turns it into pixel dimensions.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

public static partial class ExportMath
{
    public const int JpegQuality = 95; public const int SocialJpegQuality = 98; public const string SocialDir = "social";
    public static string OutputStem(Frame f, ProcessSettings s)
    {
        var parts = new List<string>{ s.Stock, s.Lens };
        // A zero push is left out of the name; a nonzero one keeps its sign, so 1.5 gives
        // "push+1.5" and -0.333 gives "push-0.33".
        var push = s.Options.D("push"); if (push != 0) parts.Add("push" + push.ToString("+0.##;-0.##", CultureInfo.InvariantCulture));
        var dev = s.Options.S("dev") ?? "standard"; if (dev != "standard") parts.Add(dev);
        return f.Stem + "_" + string.Join("_", parts);
    }

    // ===== low-level primitives + whole-buffer writers =====

    public static void WriteJpeg(string path, ReadOnlySpan<float> lin, int w, int h, int quality, OutputMetadata? meta)
    {
        var j = JpegEncoder.Encode(ToSrgbBytes(lin, w, h), w, h, quality, meta?.Exif(), meta?.Xmp());
        // Creates the destination folder first so the write cannot fail on a missing folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, j);
    }

    public static readonly double[] Scales = [1.0, 0.5, 0.25];
    /// <summary>
    /// Clamps the input to 0..1, uses the linear segment at or below 0.0031308 and the power curve
    /// above it, then rounds by adding .5, so 1.0 gives 255.
    /// </summary>
    public static byte SrgbByte(float v) { var x = Math.Clamp(v, 0f, 1f); return (byte)(Math.Clamp(x <= 0.0031308f ? 12.92f * x : 1.055f * MathF.Pow(x, 1f / 2.4f) - 0.055f, 0f, 1f) * 255 + .5f); }

    public static byte[] ToSrgbBytes(ReadOnlySpan<float> lin, int w, int h)
    {
        var b = new byte[w * h * 3];
        // Reads three interleaved samples per pixel, so lin needs at least w*h*3 values.
        for (int i = 0; i < b.Length; i++) b[i] = SrgbByte(lin[i]);
        return b;
    }

    /// Target sizes for the social copy: a width mode, plus a long-edge mode.
    public static readonly (int px, string by)[] SocialTargets = [(1080, "width"), (2048, "long")];
    public static string SocialOutputPath(string master, string suffix = "_social", string ext = ".jpg") => Path.Combine(Path.GetDirectoryName(master)!, SocialDir, Path.GetFileNameWithoutExtension(master) + suffix + ext);

    // Scale factor & destination size for resized copies.
    public static double SocialFactor(int w, int h, int px, string by) { var m = by == "width" ? w : Math.Max(w, h); return m > px ? (double)px / m : 1; }
    /// <summary>
    /// Caps the factor at 1 and keeps each side at least 1 pixel; 4000x3000 at 0.512 gives
    /// 2048x1536.
    /// </summary>
    public static (int w, int h) Scaled(int w, int h, double f) { f = Math.Min(f, 1); return (Math.Max((int)Math.Round(w * f, MidpointRounding.ToEven), 1), Math.Max((int)Math.Round(h * f, MidpointRounding.ToEven), 1)); }
}
