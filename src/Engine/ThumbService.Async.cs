using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

public partial class ThumbService
{
    // The key each frame currently wants; a settled render for any other key is dropped.
    private readonly Dictionary<Guid, string> _wanted = [];

    // Limits concurrent disk-cache reads.
    private readonly SemaphoreSlim _diskSlots = new(4);

    /// <summary>A tile already resident is touched and kept, one already wanted is left alone;
    /// else the disk tile is read on the pool and shown if still wanted, falling back to a
    /// render; else a render. Called under _gate.</summary>
    private void EnsureLocked(Frame f)
    {
        var key = Key(f);
        bool big = NeedsP, orig = OriginalFamily(f);
        if (_mem.TryGetValue(f.Id, out var t) && t.Key == key && (t.IsP || !big))
        {
            _used[f.Id] = ++_clock;
            return;
        }
        if (_wanted.GetValueOrDefault(f.Id) == key) return;
        _wanted[f.Id] = key;
        bool disk = f.Fingerprint.HasValue;
        if (big || !File.Exists(ThumbCache.FilePath(key)))
        {
            RenderP(f, key, key, big, disk, orig);
            return;
        }
        Task.Run(async () =>
        {
            Tiles.Bgra? tile = null;
            await _diskSlots.WaitAsync().ConfigureAwait(false);
            try
            {
                var (w, h, px) = Native.DecodeBgra8(await File.ReadAllBytesAsync(ThumbCache.FilePath(key)).ConfigureAwait(false));
                tile = new Tiles.Bgra(px, w, h);
            }
            catch (Exception e) when (e is IOException or Native.NativeError) { }
            finally { _diskSlots.Release(); }
            Post(() =>
            {
                lock (_gate)
                {
                    if (_wanted.GetValueOrDefault(f.Id) != key) return;
                    if (tile is null) { RenderP(f, key, key, big, disk, orig); return; }
                    DiskReads++;
                    _onDisk[(f.Id, orig)] = key;
                    Show(f.Id, key, tile, isP: false);
                }
            });
        });
    }

    /// <summary>
    /// Want is the frame's wanted key at queue time; the job stays live only while it still
    /// matches.
    /// </summary>
    private sealed record Job(Frame F, string Key, string Want, bool Big, bool Disk, bool Orig);
}
