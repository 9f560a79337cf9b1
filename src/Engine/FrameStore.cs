using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

/// <summary>
/// Decoded sources (the preview proxy, one per frame) and the detail image cache, behind a
/// size cap with LRU eviction. The cap is a fraction of physical RAM, clamped.
/// RAW proxies are decoded at half resolution; JPEG proxies at full resolution.
/// </summary>
public sealed class FrameStore
{
    /// <summary>
    /// Setting the cap evicts nothing by itself; only the next Put or Pin enforces it.
    /// </summary>
    public long Limit { get; set; } = DefaultLimit;
    private long _bytes;
    /// <summary>
    /// LRU clock: a larger stamp in _used means more recent, and a missing stamp counts as 0.
    /// </summary>
    private long _clock;
    private readonly object _lock = new();
    private readonly Dictionary<Guid, FrameSource> _sources = [];
    private readonly Dictionary<Guid, long> _used = [];
    private readonly Dictionary<Guid, SourceShape> _shapes = [];
    // A thumbnail and the previewed image may ask for the same proxy at once, and both get
    // the one finished proxy (queued, never two decodes). Keyed by frame and wb mode, so a
    // request under another mode never gets a proxy of the old one.
    private readonly Dictionary<(Guid, string), List<Action<FrameSource?, Exception?>>> _pending = [];
    private HashSet<Guid> _pinned = [];

    // Detail cache: the renders of the two most recently used frames, plus one large render.
    private CancellationTokenSource _fineCts = new();
    private readonly object _fineGate = new();
    private readonly Dictionary<Guid, LinearImage> _fine = [];
    private readonly List<Guid> _fineOrder = [];
    private (Guid, LinearImage)? _big;
    // Bumped by DropDetail: a decode that began before a drop keeps its render out of the cache.
    private int _detailDrops;
    private readonly SemaphoreSlim _loadSlots = new(2);

    public FrameStore(SynchronizationContext? ui = null)
    {
        _ui = ui ?? SynchronizationContext.Current;
    }

    /// <summary>A sixteenth of physical memory, clamped to 768 MB .. 6 GB.</summary>
    public static long DefaultLimit => Math.Clamp(PhysicalBytes / 16, 768L << 20, 6L << 30);

    /// <summary>
    /// With DefaultLimit, 32 GB here gives a 2 GB cap, while 8 GB gives 512 MB, which is raised to
    /// the 768 MB floor.
    /// </summary>
    public static long PhysicalBytes => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    /// <summary>The source for a frame, LRU-touched, or null if not loaded.</summary>
    public FrameSource? Source(Guid id)
    {
        // Reading a source counts as use and moves it to most recent.
        lock (_lock) { if (!_sources.TryGetValue(id, out var s)) return null; _used[id] = ++_clock; return s; }
    }

    /// <summary>The remembered shape of a frame, or null.</summary>
    public SourceShape? Shape(Guid id)
    {
        lock (_lock) return _shapes.GetValueOrDefault(id);
    }

    /// <summary>Image shape if the frame is known, else from the proxy cache on disk, else
    /// null (can't know without a decode). A RAW shape under another wb mode is looked up again.</summary>
    public SourceShape? ShapeOf(Frame f, string path, string wbMode)
    {
        var cached = Shape(f.Id);
        if (cached is not null && (!cached.IsRaw || cached.Wb == wbMode))
            return cached;
        // The disk key includes the wb mode, so a RAW shape is only reused under its own mode.
        var read = (f.Fingerprint ?? Fingerprint.Of(path)) is { } fp
            ? ProxyCache.ReadShape(ProxyCache.Key(fp, wbMode), wbMode)
            : null;
        if (read is null) return null;
        lock (_lock) _shapes[f.Id] = read;
        return read;
    }

    /// <summary>Stores an assembled source, supersedes any decode of it.</summary>
    public void Inject(Guid id, FrameSource s) => Put(id, s);

    private void Put(Guid id, FrameSource s)
    {
        lock (_lock)
        {
            // Subtracting the replaced source first keeps _bytes exact when an id is stored again.
            if (_sources.Remove(id, out var old)) _bytes -= old.Bytes;
            _sources[id] = s;
            _bytes += s.Bytes;
            _used[id] = ++_clock;
            _shapes[id] = s.Shape;
            // The new source has the newest stamp and goes last, but if every other source is
            // pinned it may be evicted at once.
            TrimLocked();
        }
    }

    /// <summary>Exempt from eviction until re-pinned. Shape hints persist regardless of
    /// eviction, independent of pins.</summary>
    public void Pin(IEnumerable<Guid> ids)
    {
        // This replaces the whole pin set: ids not passed lose their pin, and an empty list unpins
        // everything.
        lock (_lock) { _pinned = new(ids); TrimLocked(); }
    }

    public bool IsPinned(Guid id) { lock (_lock) return _pinned.Contains(id); }

    private void TrimLocked()
    {
        while (_bytes > Limit)
        {
            Guid? lru = null; var best = long.MaxValue;
            // There is one linear scan per eviction, and ties go to the first key enumerated.
            // _shapes is left alone so shape hints outlive eviction.
            foreach (var id in _sources.Keys)
                if (!_pinned.Contains(id) && _used.GetValueOrDefault(id) < best)
                { best = _used.GetValueOrDefault(id); lru = id; }
            if (lru is not { } evict) return; // everything pinned: over cap is fine
            _bytes -= _sources[evict].Bytes;
            _sources.Remove(evict);
            _used.Remove(evict);
        }
    }

    /// <summary>Frees a frame's proxy, shape and cached detail render.</summary>
    public void Evict(Guid id)
    {
        lock (_lock) { if (_sources.Remove(id, out var s)) _bytes -= s.Bytes; _used.Remove(id); _shapes.Remove(id); _fine.Remove(id); _fineOrder.Remove(id); }
    }

    public void EvictAll()
    {
        lock (_lock) { _sources.Clear(); _used.Clear(); _shapes.Clear(); _bytes = 0; _fine.Clear(); _fineOrder.Clear(); _big = null; }
    }

    public int Loads { get; private set; }
    /// <summary>Total proxy bytes.</summary>
    public long Bytes { get { lock (_lock) return _bytes; } }
    public int Count { get { lock (_lock) return _sources.Count; } }

    private readonly SynchronizationContext? _ui;
    private void Post(Action a)
    {
        // Without a UI context, callbacks run inline on whichever thread finished the work.
        if (_ui is null) a();
        else _ui.Post(_ => a(), null);
    }

    /// <summary>Async: decodes on the thread pool, <paramref name="done"/> on the UI context
    /// when ready.</summary>
    public void Load(Frame f, string path, string wbMode,
        Action<FrameSource?, Exception?>? done = null)
    {
        // The no-op default keeps every queued callback non-null.
        done ??= static (_, _) => { };
        var cached = Source(f.Id);
        if (cached is not null)
        {
            if (!cached.IsRaw || cached.Wb == wbMode)
            { done(cached, null); return; }
            // For the same frame under another wb mode, the old proxy and all detail renders go
            // before the new decode.
            Evict(f.Id);
            DropDetail(); // a render of the old white balance must not serve under the new one
        }
        lock (_lock)
        {
            // If a decode is already running, this callback waits for its result, so Loads counts
            // decodes started, not requests.
            if (_pending.TryGetValue((f.Id, wbMode), out var queue)) { queue.Add(done); return; }
            _pending[(f.Id, wbMode)] = [done];
            Loads++;
        }
        Task.Run(async () =>
        {
            // At most two proxy decodes run at once. The release sits in finally so a failed
            // decode still frees its slot.
            await _loadSlots.WaitAsync().ConfigureAwait(false);
            FrameSource? s = null; Exception? err = null;
            try { s = DecodeProxy(f, path, wbMode); Put(f.Id, s); }
            catch (Exception e) { err = e; }
            finally
            {
                _loadSlots.Release();
            }
            GpuWatch.Poll();
            List<Action<FrameSource?, Exception?>> calls;
            // This runs after Put, so later requests hit the stored source. Every queued callback
            // gets the same source or the same exception.
            lock (_lock) calls = _pending.Remove((f.Id, wbMode), out var q) ? q : [];
            Post(() => { foreach (var c in calls) c(s, err); });
        });
    }

    /// <summary>
    /// Detail at the requested long side (capped). Served from the cache when a cached render
    /// is at least that large or already at the source's full size; otherwise decoded on the
    /// thread pool, one at a time, a new request superseding any still waiting.
    /// </summary>
    public void LoadDetail(Frame f, string path, int requested, int capLongPx,
        string wbMode, Action<LinearImage?> done)
    {
        var longSide = DecodeLong(requested, capLongPx);
        var atFull = longSide > Tiers.FineLong;
        int drops;
        lock (_lock)
        {
            drops = _detailDrops;
            // Renders over 4096 on the long side use the single _big slot, and smaller ones use
            // the two-entry _fine list. A smaller render still serves once it has the source's
            // full long side, when that is known.
            if (!atFull && _fine.TryGetValue(f.Id, out var hit)
                && (hit.Long >= longSide || FullLong(f.Id) is > 0 and var full && hit.Long >= full))
            {
                _fineOrder.Remove(f.Id); _fineOrder.Add(f.Id); // refresh LRU recency
                // A hit calls done synchronously, on the caller's thread and inside _lock.
                done(hit);
                return;
            }
            if (atFull && _big is { Item1: var rid, Item2: { } big }
                && rid == f.Id && big.Long >= longSide)
            { done(big); return; }
        }
        // Cancelling marks any request still waiting for _fineGate as superseded; a decode already
        // running is not interrupted.
        _fineCts.Cancel();
        _fineCts = new CancellationTokenSource();
        var token = _fineCts.Token;
        Task.Run(() =>
        {
            LinearImage? img = null;
            // Only one detail decode runs at a time.
            lock (_fineGate)
            {
                // Superseded while waiting for the gate: the newer request renders instead.
                if (token.IsCancellationRequested)
                {
                    Post(() => done(null));
                    return;
                }
                // Any decode failure reaches done as null.
                try { img = DecodeDetail(path, longSide, wbMode); }
                catch { img = null; }
            }
            if (img is not null)
                lock (_lock)
                {
                    // Dropped while decoding (a new white balance): handed on, not cached.
                    if (drops != _detailDrops) { }
                    else if (img.Long > Tiers.FineLong) _big = (f.Id, img);
                    else
                    {
                        _fine[f.Id] = img;
                        _fineOrder.Remove(f.Id); _fineOrder.Add(f.Id);
                        // Only the two most recently used renders are kept, and the oldest is
                        // dropped first.
                        while (_fineOrder.Count > Tiers.FineCacheCount)
                        {
                            _fine.Remove(_fineOrder[0]);
                            _fineOrder.RemoveAt(0);
                        }
                    }
                }
            GpuWatch.Poll();
            Post(() => done(img));
        });
    }

    private int FullLong(Guid id)
    {
        var s = Shape(id);
        return s is null ? 0 : Math.Max(s.FullWidth, s.FullHeight);
    }

    /// <summary>Drops cached detail without touching sources.</summary>
    public void DropDetail()
    {
        lock (_lock) { _fine.Clear(); _fineOrder.Clear(); _big = null; _detailDrops++; }
    }

    /// <summary>Drops only the large detail render, unless it belongs to <paramref name="keeping"/>.</summary>
    public void DropBigDetail(Guid? keeping = null)
    {
        lock (_lock)
            if (_big is { } b && (keeping is null || b.Item1 != keeping.Value))
                _big = null;
    }

    /// <summary>The requested long side, capped when a cap is given.</summary>
    public static int DecodeLong(int requested, int capLongPx)
        => capLongPx > 0 ? Math.Min(requested, capLongPx) : requested;

    /// <summary>
    /// Proxy decode through the on-disk cache, keyed by the file's fingerprint and the wb mode.
    /// </summary>
    public static FrameSource DecodeProxy(Frame f, string path, string wbMode)
        => DecodeProxy(f.Fingerprint, path, wbMode);

    /// <summary>The cache-resolving decode, for a fingerprint that may not be known yet.</summary>
    public static FrameSource DecodeProxy(Fingerprint? known, string path, string wbMode)
    {
        // Without a fingerprint there is no key, so nothing is read from or written to the disk
        // cache.
        var ckey = (known ?? Fingerprint.Of(path)) is { } fp ? ProxyCache.Key(fp, wbMode) : null;
        Native.ImageInfo? info = null;
        // A failed header read is tolerated: its sizes count as 0 when matching the cache, and the
        // decode falls back to its own size.
        try { info = Native.GetImageInfo(path); } catch (Native.NativeError) { }
        // A cached proxy is restamped with the requested wb mode, which was part of its key.
        if (ckey is not null && ProxyCache.Read(ckey) is { } hit
            && ProxyCache.ShapeMatches(hit, info?.Width ?? 0, info?.Height ?? 0))
            return hit with { Wb = wbMode };
        var s = DecodeProxyUncached(path, wbMode, info);
        if (ckey is not null) ProxyCache.Store(s, ckey);
        return s;
    }

    /// <summary>The decode <see cref="DecodeProxy"/> runs on a cache miss. Synchronous, runs
    /// on the caller's thread, and never touches the cache.</summary>
    public static FrameSource DecodeProxyUncached(string path, string wbMode,
        Native.ImageInfo? info = null)
    {
        var raw = FolderScan.IsRaw(path);
        // The third argument selects a half-resolution decode, so RAW proxies come at half size
        // and JPEGs at full size.
        var lin = Native.LoadLinear(path, wbMode, raw);
        var stats = lin.IsRaw ? Native.SourceStatsOf(lin.Pixels, lin.Width, lin.Height) : null;
        var img = new LinearImage(lin.Width, lin.Height, lin.Pixels);
        // Example: a 3000x2000 RAW half decode with no header size gives a full size of 6000x4000.
        int w = info?.Width ?? 0, h = info?.Height ?? 0;
        // Without the file's own size, a RAW proxy is a half-resolution decode.
        if (w <= 0 || h <= 0)
            (w, h) = raw ? (img.Width * 2, img.Height * 2) : (img.Width, img.Height);
        (w, h) = OrientedTo((w, h), img);
        var half = ProxyCache.HalfFor(img.Long);
        var proxy = half ? img.Fit(ProxyCache.ProxyTier) : img;
        return new FrameSource(proxy.Width, proxy.Height, half ? ProxyCache.ThroughHalf(proxy.Px) : proxy.Px,
            stats, w, h, lin.IsRaw, wbMode, half);
    }

    /// <summary>
    /// Reconciles a full size with the orientation of the decoded plane: swaps it when the two
    /// disagree on which side is longer.
    /// </summary>
    public static (int, int) OrientedTo((int W, int H) full, LinearImage img)
    {
        if (full.W <= 0 || full.H <= 0 || img.Width <= 0 || img.Height <= 0) return full;
        // Example: a full size of 6000x4000 against a 2000x3000 plane becomes 4000x6000.
        // Non-positive sizes pass through unchanged.
        return (full.W > full.H) == (img.Width > img.Height) ? full : (full.H, full.W);
    }

    /// <summary>A detail decode at the request's own size. A RAW takes the half-resolution
    /// decode when the request is at most half the source's long side.</summary>
    public static LinearImage DecodeDetail(string path, int longSide, string wbMode)
    {
        var raw = FolderScan.IsRaw(path);
        var half = false;
        if (raw)
        {
            try
            {
                var info = Native.GetImageInfo(path);
                // Example: with a 6000-pixel long side, requests up to 3000 take the half decode
                // and 3001 takes the full one. An unreadable header keeps the full decode.
                half = info.Width > 0 && longSide * 2 <= Math.Max(info.Width, info.Height);
            }
            catch (Native.NativeError) { }
        }
        var lin = Native.LoadLinear(path, wbMode, half);
        return new LinearImage(lin.Width, lin.Height, lin.Pixels).Fit(longSide);
    }

    /// <summary>Full-resolution linear decode.</summary>
    public LinearImage LoadFull(Frame f, string path, string wbMode)
    {
        // This bypasses both caches and the byte cap, and nothing here keeps the result.
        var lin = Native.LoadLinear(path, wbMode, false);
        return new(lin.Width, lin.Height, lin.Pixels);
    }
}
