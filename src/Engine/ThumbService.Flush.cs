using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

/// <summary>Write-behind of settled tiles to the disk cache.</summary>
public partial class ThumbService
{
    /// <summary>Queues a settled tile for writing; the batch is flushed once no new tile
    /// has arrived for QuietSeconds.</summary>
    private void Persist(Guid id, bool orig, string key, Func<Tiles.Bgra> tile)
    {
        // A repeated key replaces its pending entry, so it is written once. The tile is built only
        // at write time.
        lock (_gate) _pending[key] = (id, orig, tile);
        _quiet?.Cancel();
        // Debounce: each new tile cancels the previous timer and restarts the quiet period.
        var cts = _quiet = new CancellationTokenSource();
        Task.Delay(TimeSpan.FromSeconds(QuietSeconds), cts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled)
                Post(() => { if (!cts.IsCancellationRequested) Flush(wait: false); });
        }, TaskScheduler.Default);
    }

    public int PendingWrites
    {
        get { lock (_gate) return _pending.Count; }
    }

    public void Flush(bool wait = true)
    {
        Task prev, mine;
        List<KeyValuePair<string, (Guid Id, bool Orig, Func<Tiles.Bgra> Tile)>> batch;
        _quiet?.Cancel();
        // Stale keys to remove once the replacements are written.
        var doomed = new List<string>();
        lock (_gate)
        {
            // The batch is taken and cleared under the lock, so tiles arriving later go into the
            // next batch.
            batch = [.. _pending];
            _pending.Clear();
            // A stale key is removed only when no frame of the project still uses it.
            HashSet<string>? keep = null;
            foreach (var (key, (id, orig, _)) in batch)
            {
                if (_onDisk.TryGetValue((id, orig), out var prevKey) && prevKey != key)
                {
                    // Built lazily, at most once per flush, from both view keys of every project
                    // frame.
                    keep ??= _model.Project.Frames.SelectMany(g => new[]
                    {
                        _render.ViewKeyOf(g, originals: false),
                        _render.ViewKeyOf(g, originals: true),
                    }).ToHashSet();
                    if (!keep.Contains(prevKey)) doomed.Add(prevKey);
                }
                // Recorded before the write completes.
                _onDisk[(id, orig)] = key;
            }
            prev = _writing;
            // Chained under the lock, so two flushes at once still write their batches in turn.
            _writing = mine = Task.Run(async () =>
            {
                // Batches are written in order. Removals follow the stores, so a replacement exists
                // before the old key goes. A batch that failed does not stop the ones after it.
                await prev.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                foreach (var (key, (_, _, makeTile)) in batch)
                {
                    var tile = makeTile();
                    ThumbCache.Store(key, tile.Px, tile.Width, tile.Height);
                }
                foreach (var key in doomed) ThumbCache.Remove(key);
            });
        }
        // Blocks the caller until this batch and all earlier ones are written.
        if (wait) mine.Wait();
    }
}
