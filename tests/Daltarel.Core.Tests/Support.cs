using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Daltarel.Core.Tests;

/// <summary>Temp folders and image files the tests write for themselves.</summary>
static class Support
{
    /// <summary>State and proxy folders of the whole run live under one temp folder.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var root = TempDir();
        Environment.SetEnvironmentVariable("DALTAREL_STATE_DIR", Path.Combine(root, "state"));
        Environment.SetEnvironmentVariable("DALTAREL_PROXY_DIR", Path.Combine(root, "proxies"));
    }

    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "daltarel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>A w×h JPEG of a gradient; seed changes its pixels.</summary>
    public static string Jpeg(string dir, string name, int w = 64, int h = 48, int seed = 0, byte[]? exif = null)
    {
        var rgb = new byte[w * h * 3];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 3;
                rgb[i] = (byte)(x * 255 / w);
                rgb[i + 1] = (byte)(y * 255 / h);
                rgb[i + 2] = (byte)(seed * 37);
            }
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, JpegEncoder.Encode(rgb, w, h, 90, exif, null));
        return path;
    }
}
