using System.Buffers;

namespace Daltarel.Core.Model;

public static class ProxyCache
{
    /// <summary>
    /// A file starts with twelve little-endian-per-machine uint fields (magic, version, proxy w/h,
    /// full w/h, raw flag, stats flag, stats w/h, half flag, a zero pad) at 4-byte steps, then
    /// three doubles at 48, 56 and 64.
    /// </summary>
    public const uint Version = 3, Magic = 0x5A505258;
    public const int ProxyLong = 2048;
    /// <summary>The ready tier's long edge, and its shape in the cache filename.</summary>
    public const int ProxyTier = ProxyLong;
    /// <summary>
    /// The header is 12 × 4 + 3 × 8 = 72 bytes. Encode, Header and ReadShape all depend on this
    /// figure.
    /// </summary>
    public const int HeaderBytes = 72;

    /// <summary>
    /// An empty DALTAREL_PROXY_DIR falls back to the default location.
    /// </summary>
    public static string Directory_ =>
        Environment.GetEnvironmentVariable("DALTAREL_PROXY_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Daltarel", "proxies");

    /// <summary>Filename shape: {version}-{tier}-{hash}.zproxy.</summary>
    public static string Name(string key, int tier = ProxyTier, uint v = Version) =>
        $"{v}-{tier}-{key}.zproxy";

    /// <summary>Split a cache-file name into (version, tier, key); null for anything else.</summary>
    public static (uint V, int Tier, string Key)? Parts(string name)
    {
        const string ext = ".zproxy";
        string core = name.EndsWith(ext, StringComparison.Ordinal) ? name[..^ext.Length] : name;
        string[] p = core.Split('-', 3);
        // For example, "3-2048-ab12.zproxy" gives (3, 2048, "ab12"). The split limit of 3 keeps
        // any further dashes inside the key.
        return p.Length == 3 && uint.TryParse(p[0], out uint V) && int.TryParse(p[1], out int tier)
            ? (V, tier, p[2]) : null;
    }

    /// <summary>A file the version-3 read path could serve.</summary>
    public static bool IsCurrent(string name) => ThumbCache.IsThumb(name)
        || Parts(name) is { V: Version };

    /// <summary>
    /// The tier and white-balance mode are hashed in, so changing either gives a new key rather
    /// than a reused file.
    /// </summary>
    public static string Key(Fingerprint fp, string wbMode) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(
                $"{fp.ContentKey}|{ProxyTier}|wb:{wbMode}")));

    public static string FilePath(string key) =>
        Path.Combine(Directory_, Name(key));

    /// <summary>The cached proxy's scale ratio must match the file's (32k overviews).</summary>
    public static bool ShapeMatches(FrameSource s, int fileW, int fileH)
    {
        // Raw sources and unknown file sizes always match. A proxy without dimensions never does.
        if (s.IsRaw || fileW <= 0 || fileH <= 0)
            return true;
        if (s.ProxyW <= 0 || s.ProxyH <= 0)
            return false;
        double fileAspect = (double)fileW / fileH;
        double proxyAspect = (double)s.ProxyW / s.ProxyH;
        // The tolerance is relative: within 2% of the file's aspect. For example, 6000×4000 gives
        // 1.5 ± 0.03, and a 2048×1365 proxy (≈1.5004) passes.
        return Math.Abs(fileAspect - proxyAspect) <= 0.02 * fileAspect;
    }

    /// <summary>Above the ready tier the proxy pixels are stored at half precision;
    /// at or below it they stay f32.</summary>
    public static bool HalfFor(int decodedLong) => decodedLong > ProxyTier;

    /// <summary>The exact pixels a half-precision proxy will hand back from disk — what
    /// a caller's held f32 copy is replaced by, so live and round-tripped agree bit
    /// for bit.</summary>
    public static float[] ThroughHalf(float[] px) {
        var h = new float[px.Length];
        // The cast to Half rounds to the nearest half value, so this yields exactly what Decode
        // returns for a half file.
        for (int i = 0; i < px.Length; i++) h[i] = (float)(Half)px[i];
        return h;
    }

    /// <summary>Serialise with the header's stats; the cached source must be whole.</summary>
    public static byte[] Encode(FrameSource s) {
        SourceStats st = s.Stats;
        long n = (long)s.ProxyW * s.ProxyH * 3;
        var d = new byte[HeaderBytes + n * (s.Half ? 2 : 4)];
        uint[] fields = [Magic, Version, (uint)s.ProxyW, (uint)s.ProxyH,
            (uint)s.FullWidth, (uint)s.FullHeight, s.IsRaw ? 1u : 0u, st is not null ? 1u : 0u,
            (uint)(st?.W ?? 0), (uint)(st?.H ?? 0), s.Half ? 1u : 0u, 0];
        for (int i = 0; i < fields.Length; i++)
            BitConverter.TryWriteBytes(d.AsSpan(i * 4), fields[i]);
        BitConverter.TryWriteBytes(d.AsSpan(48), st?.P10 ?? 0);
        BitConverter.TryWriteBytes(d.AsSpan(56), st?.P50 ?? 0);
        BitConverter.TryWriteBytes(d.AsSpan(64), st?.P995 ?? 0);
        if (s.Half) {
            var pix = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, Half>(d.AsSpan(HeaderBytes));
            // Samples go as Half, two bytes each, straight into the payload span.
            for (int i = 0; i < n; i++) pix[i] = (Half)s.Proxy[i];
        } else Buffer.BlockCopy(s.Proxy!, 0, d, HeaderBytes, (int)(n * 4));
        return d;
    }

    static (uint[] F, SourceStats? Stats)? Header(ReadOnlySpan<byte> d) {
        if (d.Length < HeaderBytes) return null;
        var f = new uint[12];
        for (int i = 0; i < 12; i++) f[i] = BitConverter.ToUInt32(d[(i * 4)..]);
        // Any other magic or version is refused, so files from another format version are misses
        // rather than misreads.
        if (f[0] != Magic || f[1] != Version) return null;
        SourceStats? st = f[7] != 0
            ? new SourceStats((int)f[8], (int)f[9],
                BitConverter.ToDouble(d[48..]), BitConverter.ToDouble(d[56..]), BitConverter.ToDouble(d[64..]))
            : null;
        return (f, st);
    }

    public static FrameSource? Decode(byte[] d) {
        if (Header(d) is not var (f, st)) return null;
        int w = (int)f[2], h = (int)f[3];
        bool half = f[10] != 0;
        long n = (long)w * h * 3;
        // The length must match exactly. A truncated file, trailing bytes or a half flag that
        // disagrees with the size all read as a miss. For example, 2048×1365 at f32 is 72 +
        // 8,386,560 × 4 = 33,546,312 bytes.
        if (d.Length != HeaderBytes + n * (half ? 2 : 4)) return null;
        var px = new float[n];
        if (half) {
            var src = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, Half>(d.AsSpan(HeaderBytes));
            for (int i = 0; i < n; i++) px[i] = (float)src[i];
        } else Buffer.BlockCopy(d, HeaderBytes, px, 0, (int)(n * 4));
        return new FrameSource(w, h, px, st, (int)f[4], (int)f[5],
            f[6] != 0, "film", half);
    }

    public static FrameSource? Read(string key)
    {
        try
        {
            string path = FilePath(key);
            if (!File.Exists(path))
                return null;
            var source = Decode(File.ReadAllBytes(path));
            if (source is not null)
                Used(Name(key));   // a hit is a use: recent for the trim
            return source;
        }
        catch (IOException) { return null; }
    }

    /// <summary>Just the header of a cached proxy — shape, geometry, stats — read from
    /// its first 72 bytes alone, without a proxy-sized read of the file.</summary>
    public static SourceShape? ReadShape(string key, string wbMode) {
        try {
            string path = FilePath(key);
            if (!File.Exists(path)) return null;
            var head = new byte[HeaderBytes];
            // The share flags let this read coexist with a concurrent Store's move or a Delete. A
            // file shorter than the header reads as a miss.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
                if (fs.Read(head, 0, head.Length) != head.Length) return null;
            if (Header(head) is not var (f, st)) return null;
            return new SourceShape((int)f[4], (int)f[5], f[6] != 0, st,
                wbMode, (int)f[2], (int)f[3]);
        } catch (IOException) { return null; }
    }

    /// <summary>This file was wanted by a project: recent, and the open project's now.</summary>
    public static void Used(string name) {
        // Touch marks the file recent. A binding happens only while a project is open.
        ProxyIndex.Touch(name);
        if (CurrentProject is { } p)
            ProxyIndex.Bind([name], p);
    }

    /// <summary>The project the app has open; Store binds it, so a freshly written
    /// entry lands in that project's read set. Null between projects.</summary>
    public static string? CurrentProject { get; set; }

    public static void Store(FrameSource s, string key)
    {
        try
        {
            Directory.CreateDirectory(Directory_);
            byte[] d = Encode(s);
            string path = FilePath(key);
            // Write the bytes to a side file, then move it over the target. A reader never sees a
            // half-written .zproxy, and "*.zproxy" enumeration never matches the .tmp.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, d);
            File.Move(tmp, path, overwrite: true);
            // This is seconds since the Unix epoch, the same unit as SessionStart and the trim's
            // clock.
            double now = (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
            string name = Name(key);
            // The index row is only put after the move succeeds. An IOException anywhere leaves no
            // row and is swallowed, so a failed store is just a later miss.
            ProxyIndex.Put(new(name, ProxyTier, d.LongLength, now, now,
                CurrentProject is { } p ? [p] : []));
        }
        // A side file left by a failed write or move goes too.
        catch (IOException) { try { File.Delete(FilePath(key) + ".tmp"); } catch (IOException) { } }
    }

    /// <summary>Every proxy-class file on disk — .zproxy plus .jpg thumbs — by file
    /// name, with its length in bytes; names are compared case-exact.</summary>
    public static Dictionary<string, long> OnDisk()
    {
        var m = new Dictionary<string, long>(StringComparer.Ordinal);
        if (!Directory.Exists(Directory_))
            return m;
        // Thumb names are rebuilt through ThumbCache.Name, so they match the index's naming. An
        // equal name overwrites the earlier length.
        foreach (string path in Directory.EnumerateFiles(Directory_, "*.zproxy"))
            m[Path.GetFileName(path)] = new FileInfo(path).Length;
        if (Directory.Exists(ThumbCache.Directory_))
            foreach (string path in Directory.EnumerateFiles(ThumbCache.Directory_, "*.jpg"))
                m[ThumbCache.Name(Path.GetFileNameWithoutExtension(path))] = new FileInfo(path).Length;
        return m;
    }

    /// <summary>The tier a disk name IS, for metadata a sweep met cold:
    /// previews in the tier their filename declares,
    /// thumbs and anything unparseable tierless.</summary>
    public static int TierOf(string name)
    {
        // A tier of 0 means tierless.
        if (ThumbCache.IsThumb(name))
            return 0;
        return Parts(name) is var (_, tier, _) ? tier : 0;
    }

    /// <summary>Free bytes on the cache volume, for the trim's free-floor — the same drive
    /// whether the cache is the default under LocalApplicationData or a DALTAREL_PROXY_DIR
    /// override; unreadable reports infinite room, so only the size rule trims then.</summary>
    public static long FreeBytes()
    {
        try
        {
            // A relative override is resolved against the current directory before its root is
            // taken.
            string? root = Path.GetPathRoot(Path.GetFullPath(Directory_));
            return root is null ? long.MaxValue : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        { return long.MaxValue; }
    }

    /// <summary>Size-trim the proxy cache against the configured cap and the free-space
    /// floor: the ProxyIndex ledger for metadata, the disk the truth for what exists,
    /// ProxyTrim's Plan for the choice and ProjectRegistry for the projects.</summary>
    /// <returns>Count and bytes deleted.</returns>
    public static (int Count, long Bytes) Trim(long? capBytes, long? free = null,
        double? now = null)
    {
        double current = now ?? (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
        Dictionary<string, long> disk = OnDisk();
        var entries = ProxyIndex.All();
        // This covers files on disk with no index row.
        foreach ((string name, long bytes) in disk)
            if (!entries.ContainsKey(name))
            {
                // metadata lost: synthesise a tierless-or-named-tier entry, stamped
                // with the file's last write time and owned by no project
                double mtime = (File.GetLastWriteTimeUtc(Path.Combine(Directory_, name))
                    - DateTime.UnixEpoch).TotalSeconds;
                // Both the creation and use stamps take the file's mtime, so age and recency judge
                // it by that alone.
                entries[name] = new(name, TierOf(name), bytes, mtime, mtime, []);
            }
        // index.db rows can outlive their files (a crash mid-trim, an external delete);
        // prune them first so metadata never describes the absent
        var ghosts = entries.Keys.Where(k => !disk.ContainsKey(k)).ToList();
        ProxyIndex.Remove(ghosts);
        foreach (string k in ghosts) entries.Remove(k);
        var all = entries.Values.ToList();
        var registry = ProjectRegistry.Load();
        // stale entries: names the version-3 read path can't serve
        var stale = entries.Keys.Where(k => !IsCurrent(k)).ToHashSet();
        // Delete receives the merged map, so the byte tally includes synthesised entries.
        return Delete(ProxyTrim.Plan(new ProxyTrim.Input(
            all, registry, CurrentProject, stale, capBytes, free ?? FreeBytes(), current, SessionStart)),
            entries);
    }

    /// <summary>Delete files and their register rows together; the tally counts
    /// what actually left the disk.</summary>
    public static (int Count, long Bytes) Delete(IEnumerable<string> names,
        Dictionary<string, ProxyIndex.Entry> index)
    {
        int done = 0;
        long bytes = 0;
        var list = names.ToList();
        foreach (string name in list)
        {
            try
            {
                // File.Delete does not throw for an absent file, so a name already gone still
                // counts as deleted.
                File.Delete(Path.Combine(Directory_, name));
                done++;
                // Names missing from the given index add to the count but not to the bytes.
                bytes += index.TryGetValue(name, out var e) ? e.Bytes : 0;
            }
            catch (IOException) { }
        }
        // Rows are dropped for every listed name, even where the delete threw. A file still on
        // disk gets a synthesised entry on the next Trim.
        ProxyIndex.Remove(list);
        return (done, bytes);
    }

    /// <summary>The user's cap, whole GB (default 16) — 0 disables the size trim. Shared
    /// by both caches, so it lives with the proxy cache.</summary>
    public static readonly int[] CapChoices = [4, 8, 16, 32, 64, 128];

    public static int CapGB
    {
        // A missing setting gives 16. Fractional values are truncated toward zero.
        get => (int)(new AppSettings().GetDouble("proxyCapGB") ?? 16);
        set { var s = new AppSettings(); s.Set("proxyCapGB", (double)value); s.Save(); }
    }

    /// <summary>The cap in bytes, or null for unlimited.</summary>
    public static long? CapBytes => CapGB <= 0 ? null : (long)CapGB << 30;

    /// <summary>The whole cache, recounted from disk.</summary>
    public static (int Count, long Bytes) Usage()
    {
        var m = OnDisk();
        return (m.Count, m.Values.Sum());
    }

    /// <summary>Bytes attributed to the open project's read set (its entry list) — a
    /// measure for the menu, not a limit.</summary>
    public static long OpenProjectBytes() => CurrentProject is { } p
        ? ProxyIndex.All().Values.Where(e => e.Projects.Contains(p)).Sum(e => e.Bytes)
        : 0;

    /// <summary>Delete every proxy-class file except the open project's read set, keeping the
    /// index rows of the survivors (their files still exist); none stays → an empty index.</summary>
    public static (int Count, long Bytes) ClearAll()
    {
        var m = OnDisk();
        var index = ProxyIndex.All();
        string? mine = CurrentProject;
        // With no project open, every file is deleted. The synthetic entries make the byte tally
        // use on-disk lengths.
        return Delete(m.Keys.Where(k =>
            mine is null || !(index.TryGetValue(k, out var e) && e.Projects.Contains(mine))).ToList(),
            m.ToDictionary(p => p.Key,
                p => new ProxyIndex.Entry(p.Key, 0, p.Value, 0, 0, [])));
    }

    /// <summary>Remove the cold proxy-class files: those whose temperature under the
    /// trim's model is orphan, cold or dead, at all tiers; the rest stays.</summary>
    public static (int Count, long Bytes) ClearCold(double? now = null)
    {
        double current = now ?? (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
        var index = ProxyIndex.All();
        var disk = OnDisk();
        // Passing no cap and unlimited free space means only temperature decides. Only index
        // entries whose files exist are judged.
        var until = new ProxyTrim.Input(
            index.Values.Where(e => disk.ContainsKey(e.Key)).ToList(),
            ProjectRegistry.Load(), CurrentProject,
            index.Keys.Where(k => !IsCurrent(k)).ToHashSet(), null, long.MaxValue,
            current, SessionStart);
        return Delete(until.Entries
            .Where(e => ProxyTrim.TemperatureOf(e, until) is ProxyTrim.Temperature.Orphan
                or ProxyTrim.Temperature.Cold or ProxyTrim.Temperature.Dead)
            .Select(e => e.Key), index);
    }

    /// <summary>Stamps at or after this instant are the current session's own;
    /// seconds-since-unix, set once per process.</summary>
    public static double SessionStart { get; set; } =
        (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
}
