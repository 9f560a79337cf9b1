using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

/// <summary>Tile ownership, LRU eviction, and settlement.</summary>
public partial class ThumbService
{
    /// <summary>
    /// Last-use stamp per resident tile; the smallest stamp is the least recently used.
    /// </summary>
    private readonly Dictionary<Guid, long> _used = [];

    public Thumb? Get(Guid id)
    {
        lock (_gate)
        {
            if (!_mem.TryGetValue(id, out var t)) return null;
            _used[id] = ++_clock;            // reading marks the tile as recently used
            return t;
        }
    }

    /// <summary>Removes a frame's memory tile and its need. The disk cache is untouched.</summary>
    public void Forget(Guid id)
    {
        lock (_gate) { Drop(id); _wanted.Remove(id); }
    }

    private void Drop(Guid id)
    {
        if (!_mem.Remove(id, out var old)) return;
        // Keeps _bytes equal to the sum of resident tile sizes.
        _bytes -= old.Bgra.Length;
        _used.Remove(id);
    }

    private readonly Dictionary<Guid, Thumb> _mem = [];

    /// <summary>Makes a settled rendering resident, then evicts the least recently used
    /// others until the budget holds, keeping at least the new one.</summary>
    private void Show(Guid id, string key, Tiles.Bgra img, bool isP)
    {
        // Replacing a frame's tile first subtracts the old one, so its bytes are not counted
        // twice.
        Drop(id);
        _mem[id] = new Thumb(key, img.Width, img.Height, img.Px, isP);
        _bytes += img.Px.Length;
        _used[id] = ++_clock;
        // The wanted key is now shown; the frame no longer waits for it.
        if (_wanted.GetValueOrDefault(id) == key) _wanted.Remove(id);
        var victims = new List<Guid>();
        // A lone tile stays even over budget. With Limit 256 MB, a 300 MB tile evicts every other
        // tile and remains.
        while (_bytes > Limit && _mem.Count > 1)
        {
            var old = _used.Where(p => p.Key != id).MinBy(p => p.Value).Key;
            Drop(old);
            victims.Add(old);
        }
        // Events fire after eviction finishes, still inside _gate, so handlers run under the lock.
        foreach (var v in victims) Evicted?.Invoke(v);
        Ready?.Invoke(id);
    }
}
