using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using static Daltarel.Core.Native;

namespace Daltarel.Core.Engine;

/// <summary>
/// Keyed render replacement. One worker drains the queue; a submit for an
/// existing key overwrites the request in place and bumps the key toward the
/// tail, so every live image yields ONE completion. A render whose key was
/// submitted again while it ran is dropped at the verdict and its native
/// buffer freed.
///
/// Completions post to the captured synchronization context (inline when
/// there is none). Within one key, completion order equals submit order, so a
/// cached small-then-full (or small-then-stock) pair can never land reversed.
/// </summary>
public sealed class KeyedRenderer : IDisposable {
    public sealed record Request(float[] Image, int Width, int Height, string OptionsJson,
                                 string Stock = "", string Lens = "", string Paper = "");
    public sealed record Output(NativeImage? Image, float[]? Plain, int Width, int Height,
                                double Seconds) {
        /// <summary>
        /// The larger side, e.g. 6000x4000 gives 6000.
        /// </summary>
        public int Long => Math.Max(Width, Height);
    }
    public abstract record Outcome {
        public sealed record Done(Output Output) : Outcome;
        public sealed record Stale : Outcome;
        public sealed record Failed(Exception Error) : Outcome;
    }

    private readonly object _lock = new();
    /// <summary>
    /// Invariant under _lock: the keys of _pending and _order are the same set, each key once, and
    /// _order runs oldest first.
    /// </summary>
    private readonly Dictionary<string, (Request r, Action<Outcome> done)> _pending = new();
    private readonly List<string> _order = [];
    private readonly AutoResetEvent _wake = new(false);
    private readonly SynchronizationContext? _ui;
    private readonly Thread _thread;
    private readonly unsafe int* _cancel;
    private string? _running;
    private bool _stop;

    /// <summary>Replaces the native render (tests: no DLL, deterministic).
    /// Receives the engine cancel pointer; returns a finished Output.</summary>
    public Func<Request, nint, Output>? RenderOverride { get; set; }

    public unsafe KeyedRenderer(SynchronizationContext? ui = null) {
        _ui = ui ?? SynchronizationContext.Current;
        _cancel = (int*)NativeMemory.AllocZeroed((nuint)sizeof(int));
        _thread = new Thread(Drain) { IsBackground = true, Name = "daltarel.render",
                                      Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    private void Post(Action a) {
        // No context (some test threads): run inline rather than drop
        // completions.
        if (_ui is null) { a(); return; }
        _ui.Post(_ => a(), null);
    }

    /// <inheritdoc cref="Submit(string,Request,Action{Outcome})"/>
    public void Submit(string key, Request r, Action<Output?> done) =>
        Submit(key, r, o => done(
            (o as Outcome.Done)?.Output));

    /// <summary>Queues a render under <paramref name="key"/>; a newer submit for
    /// the key replaces the request and bumps it to the tail, done fires once
    /// per key with the verdict (Done output, Stale, or Failed).</summary>
    public void Submit(string key, Request r, Action<Outcome> done) {
        lock (_lock) {
            // Removing the key and adding it again at the end moves it to the tail, so a
            // repeatedly edited image waits behind the other keys.
            if (_pending.ContainsKey(key)) _order.Remove(key); // refresh position, once
            else if (_pending.Count >= 256) {
                // Bounded: a drag storm over many keys must not become an OOM.
                var evicted = _pending[_order[0]].done;
                _pending.Remove(_order[0]);
                _order.RemoveAt(0);
                Post(() => evicted(new Outcome.Stale()));
            }
            _pending[key] = (r, done);
            _order.Add(key);
        }
        _wake.Set();
    }

    /// <summary>Drops the pending request of <paramref name="key"/> and posts its Stale
    /// verdict; a render of the key already in flight delivers its own.</summary>
    public void Cancel(string key) {
        lock (_lock) {
            if (!_pending.Remove(key, out var p)) return;
            _order.Remove(key);
            Post(() => p.done(new Outcome.Stale()));
        }
    }

    private (string key, Request r, Action<Outcome> done)? Next() {
        lock (_lock) {
            if (_order.Count == 0) return null;
            var key = _order[0]; _order.RemoveAt(0);
            var (r, done) = _pending[key]; _pending.Remove(key);
            _running = key;
            return (key, r, done);
        }
    }

    private void Drain() {
        while (true) {
            // One Set can stand for several submits, so the inner loop drains until the queue is
            // empty rather than taking one item per wake.
            _wake.WaitOne();
            while (true) {
                // Checked before each item, so Dispose takes effect after at most the render in
                // progress. The worker frees the cancel flag on its way out, once no render reads it.
                if (Volatile.Read(ref _stop)) { lock (_lock) unsafe { NativeMemory.Free(_cancel); } return; }
                var item = Next();
                if (item is null) break;
                var (key, r, done) = item.Value;
                Outcome result;
                try { result = new Outcome.Done(Render(r)); }
                catch (NativeError e) when (e.Status == Cancelled) {
                    result = new Outcome.Stale(); // engine cooperative-cancel verdict
                }
                catch (Exception e) { result = IsStale(key) ? new Outcome.Stale() : new Outcome.Failed(e); }
                lock (_lock) _running = null;
                // Test doubles skip the native GPU poll.
                if (RenderOverride is null) GpuWatch.Poll();
                // Checked after the render rather than before delivery, because a submit that
                // arrives mid-render makes the key pending again. Posting this output would then
                // give the caller an image older than the one it is waiting for.
                if (result is Outcome.Done d && IsStale(key)) {
                    d.Output.Image?.Dispose(); // verdict: drop + free
                    result = new Outcome.Stale();
                }
                Post(() => done(result));
            }
        }
    }

    // A newer request for the key arrived mid-render (it is pending again).
    private bool IsStale(string key) { lock (_lock) return _pending.ContainsKey(key); }

    private unsafe Output Render(Request r) {
        if (RenderOverride != null) return RenderOverride(r, (nint)_cancel);
        var sw = Stopwatch.StartNew();
        if (r.OptionsJson is null) {  // pristine RAW display, color-managed by the caller
            // Three floats per pixel. For example, 4x3 gives 36 floats, and Image must hold at
            // least that many.
            var clamped = new float[r.Width * r.Height * 3];
            for (int i = 0; i < clamped.Length; i++) clamped[i] = Math.Clamp(r.Image[i], 0f, 1f);
            return new Output(null, clamped, r.Width, r.Height, sw.Elapsed.TotalSeconds);
        }
        var img = Native.Render(r.Image, r.Width, r.Height, r.OptionsJson,
                                       r.Stock, r.Lens, r.Paper, _cancel);
        // Size is taken from the native result, not from the request.
        return new Output(img, null, img.Width, img.Height, sw.Elapsed.TotalSeconds);
    }

    public void Dispose() {
        lock (_lock) {
            // A second Dispose does nothing: the flag may be freed already.
            if (_stop) return;
            Volatile.Write(ref _stop, true);
            // A native render that polls this flag can stop early. The flag is never reset.
            unsafe { *_cancel = 1; }
            // Queued requests get their Stale verdict, so every key still completes once.
            var queued = _order.Select(k => _pending[k].done).ToList();
            _pending.Clear(); _order.Clear();
            foreach (var done in queued) Post(() => done(new Outcome.Stale()));
        }
        _wake.Set();
    }
}
