using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

/// Memory-budgeted medium-render queue for the filmstrip.
/// Renderings are kept in memory under a byte budget with LRU eviction; at most MaxInFlight
/// renders run at once, newest request first; settled tiles are written to the disk cache
/// in quiet-time batches.
public sealed partial class ThumbService
{
    /// <summary>A settled filmstrip rendering.</summary>
    public sealed record Thumb(string Key, int Width, int Height, byte[] Bgra, bool IsP);

    private readonly AppModel _model;
    private readonly FrameRender _render;
    private readonly SynchronizationContext? _ui;
    // Default memory budget: a share of physical RAM, clamped to 256 MB–2 GB.
    public static long DefaultLimit =>
        Math.Clamp(FrameStore.PhysicalBytes / 48, 256L * 1024 * 1024, 2048L * 1024 * 1024);

    /// Memory budget for resident renderings; enforced when a rendering is shown.
    public long Limit { get; set; } = DefaultLimit;

    // Bytes held by resident renderings.
    private long _bytes;
    /// <summary>
    /// Monotonic stamp source for LRU order; bumped only under _gate, so a larger stamp always
    /// means more recent use.
    /// </summary>
    private long _clock;
    // Last disk-cache key known per (frame, family).
    private readonly Dictionary<(Guid, bool Orig), string> _onDisk = [];

    /// <summary>Display scale the filmstrip is shown at.</summary>
    public double DisplayScale { get; set; } = 1;

    /// <summary>Whether the thumbnail size at the current display scale needs full P renders.</summary>
    public bool NeedsP => _model.Project.ThumbSize * Math.Max(DisplayScale, 1) > Tiers.ThumbLong;

    /// <summary>The cache key of the image the filmstrip shows for one frame.</summary>
    public string Key(Frame f) => _render.ViewKeyOf(f, _model.ShowOriginals);

    /// <summary>Whether this frame's shown image is the camera original: in original mode or
    /// for a frame without a process chain.</summary>
    private bool OriginalFamily(Frame f) => _model.ShowOriginals || f.Process is null;

    /// <summary>Failure reasons by frame id.</summary>
    public Dictionary<Guid, string> Failed { get; } = [];
    /// <summary>
    /// Holds the first non-null failure message; later failures never replace it.
    /// </summary>
    public string? FirstFailure { get; private set; }

    /// <summary>A rendering settled (or failed) for one frame.</summary>
    public event Action<Guid>? Ready;

    /// <summary>Renderings the memory budget evicted.</summary>
    public event Action<Guid>? Evicted;

    /// <summary>Thumb-queue renders kicked off.</summary>
    public int Renders { get; private set; }
    public int DiskReads { get; private set; }

    /// <summary>Bytes held by resident renderings.</summary>
    public long Bytes => _bytes;

    /// <summary>
    /// Guards the queue, slot count, wants, resident tiles, byte count, pending writes and disk
    /// keys; the load and render callbacks take it before touching them.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Job> _queue = [];
    private int _inFlight;
    public const int MaxInFlight = 2;
    /// <summary>
    /// Quiet-time timer for the current write batch; every Persist replaces it.
    /// </summary>
    private CancellationTokenSource? _quiet;
    public const double QuietSeconds = 3;

    // Settled tiles awaiting a disk write, by cache key.
    private readonly Dictionary<string, (Guid Id, bool Orig, Func<Tiles.Bgra> Tile)> _pending = [];
    // The write-behind chain; each batch runs after the previous one.
    private Task _writing = Task.CompletedTask;

    public ThumbService(AppModel model, FrameRender render, SynchronizationContext? ui = null)
    {
        _model = model;
        _render = render;
        // Callbacks are marshalled to this context; without one they run inline.
        _ui = ui ?? SynchronizationContext.Current;
        // The scanner's P render becomes the frame's persisted tile as soon as it arrives.
        render.PShotArrived += (f, p) =>
        {
            if (!f.Fingerprint.HasValue) return;  // unsaved frames have nothing to persist
            // A frame without a process chain files its P shot under the original family, matching
            // OriginalFamily.
            Persist(f.Id, f.Process is null, p.Key, () => Tiles.Tile(p));
        };
    }

    private void Post(Action a)
    {
        // With no context, callbacks run on whichever thread calls Post, possibly a thread-pool
        // thread.
        if (_ui is null)
        {
            a();
            return;
        }
        _ui.Post(_ => a(), null);
    }

    /// <summary>Makes sure a rendering for this frame is resident or on its way.</summary>
    public void Ensure(Frame f)
    {
        lock (_gate) EnsureLocked(f);
    }

    /// Highest number of renders running at once.
    public int PeakInFlight { get; private set; }

    /// <summary>Queues a full-pipeline medium render; at most MaxInFlight run at once.</summary>
    private void RenderP(Frame f, string key, string want, bool big, bool disk, bool orig)
    {
        // One queued job per frame, newest last, taken LIFO: the frame the user is
        // dwelling on is rendered next.
        _queue.RemoveAll(j => j.F.Id == f.Id);
        // Jobs for other frames keep their order; this frame's job moves to the end and is taken
        // first.
        _queue.Add(new Job(f, key, want, big, disk, orig));
        Pump();
    }

    private void Pump()
    {
        while (_inFlight < MaxInFlight && _queue.Count > 0)
        {
            // Taken from the end: LIFO, so the latest request is rendered first.
            var j = _queue[^1];
            _queue.RemoveAt(_queue.Count - 1);
            // A discarded job takes no slot, so the loop goes on to the next one.
            if (_wanted.GetValueOrDefault(j.F.Id) != j.Want) continue;   // gone cold before its turn
            _inFlight++;
            PeakInFlight = Math.Max(PeakInFlight, _inFlight);
            var src = FileResolver.Resolve(j.F, _model.ProjectDir).Path;
            _render.Store.Load(j.F, src, _render.DecodeWb(j.F),
                (s, err) => { lock (_gate) Loaded(j, s, err); });
        }
    }

    /// <summary>Frees a render slot and starts the next queued job. Called once per job
    /// on every terminal path.</summary>
    private void Finished()
    {
        // Must run exactly once per started job, or the slot count drifts and Pump stalls or
        // overshoots MaxInFlight.
        _inFlight--;
        Pump();
    }

    private void Loaded(Job j, FrameSource? src, Exception? err)
    {
        // A file the store cannot load becomes a failed tile with its reason; it is never persisted.
        var f = j.F;
        if (src is null)
        {
            // A null error records an empty reason and leaves FirstFailure unset.
            Failed[f.Id] = err?.Message ?? "";
            _model.MarkUnreadable(f.Id);
            FirstFailure ??= err?.Message;
            // Dropping the want keeps the frame from being queued again at once.
            _wanted.Remove(f.Id);
            // The slot is freed before Ready, so handlers that request more renders can start
            // them.
            Finished();
            Ready?.Invoke(f.Id);
            return;
        }
        else Failed.Remove(f.Id);
        // The want changed while loading: free the slot and drop the result.
        if (_wanted.GetValueOrDefault(f.Id) != j.Want) { Finished(); return; }
        var global = new LinearImage(src.ProxyW, src.ProxyH, src.Proxy);
        // Original mode renders the original view; otherwise the frame's processed state.
        LinearImage img;
        KeyedRenderer.Request req;
        if (_model.ShowOriginals)
        {
            img = FrameRender.OriginalView(f, global, _render.OriginalGain(f), crop: true);
            req = new KeyedRenderer.Request(img.Px, img.Width, img.Height,
                null, "", "", "");
        }
        else req = _render.RequestFor(f, global, fullRaster: false);
        // Counts submissions, not finished renders.
        Renders++;
        // A submit replaces the frame's pending request without its verdict, so that request is
        // cancelled first: its Stale verdict frees its slot.
        _render.Renderer.Cancel($"thumb:{f.Id}");
        _render.Renderer.Submit($"thumb:{f.Id}", req, o =>
        {
            if (o is null)
            {
                lock (_gate)
                {
                    // Clears the want only if it is still this job's, so a newer request survives.
                    if (_wanted.GetValueOrDefault(f.Id) == j.Want) _wanted.Remove(f.Id);
                    Finished();
                }
                return;
            }
            // The readback is copied before it is disposed, so the tile never aliases it.
            float[]? plain = o.Image?.ToArray() ?? o.Plain;
            var p = new PShot(j.Key, plain!, o.Width, o.Height);
            o.Image?.Dispose();
            _render.Ps.Put(p);
            var tile = Tiles.Tile(p);
            // Big jobs show the whole rendering; the disk always receives the tile.
            var big = j.Big ? Tiles.Whole(p) : tile;
            lock (_gate)
            {
                // The slot is freed before the staleness check, so dropped results still release
                // it.
                Finished();
                if (_wanted.GetValueOrDefault(f.Id) != j.Want) return;
                // Aligning the want with the rendered key lets Show clear it.
                _wanted[f.Id] = j.Key;
                Show(f.Id, j.Key, big, isP: j.Big);
                if (j.Disk) Persist(f.Id, j.Orig, j.Key, () => tile);
            }
        });
    }
}
