namespace Daltarel.Core.Model;

/// <summary>
/// The disk cache of rendered view tiles, as JPEG files beside the proxies, one per view key.
/// The proxy ledger keeps their rows, so the cache's trim and clear cover them.
/// </summary>
public static class ThumbCache
{
    /// <summary>Folded into every view key: a new build of the tile pipeline gives new keys.</summary>
    public const int Build = 1;

    public const int Quality = 85;

    public static string Directory_ => ProxyCache.Directory_;

    /// <summary>The tile's file name in <see cref="Directory_"/>.</summary>
    public static string Name(string key) => key + ".jpg";

    public static bool IsThumb(string name) => name.EndsWith(".jpg", StringComparison.Ordinal);

    public static string FilePath(string key) => Path.Combine(Directory_, Name(key));

    /// <summary>Writes a BGRA tile as JPEG (a side file, then moved in) and its ledger row.</summary>
    public static void Store(string key, byte[] bgra, int w, int h)
    {
        var rgb = new byte[w * h * 3];
        for (int i = 0, j = 0; j < rgb.Length; i += 4, j += 3)
        {
            rgb[j] = bgra[i + 2];
            rgb[j + 1] = bgra[i + 1];
            rgb[j + 2] = bgra[i];
        }
        var jpg = JpegEncoder.Encode(rgb, w, h, Quality, null, null);
        Directory.CreateDirectory(Directory_);
        var path = FilePath(key);
        File.WriteAllBytes(path + ".tmp", jpg);
        File.Move(path + ".tmp", path, overwrite: true);
        double now = (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
        ProxyIndex.Put(new(Name(key), 0, jpg.LongLength, now, now,
            ProxyCache.CurrentProject is { } p ? [p] : []));
    }

    public static void Remove(string key)
    {
        File.Delete(FilePath(key));
        ProxyIndex.Remove([Name(key)]);
    }
}
