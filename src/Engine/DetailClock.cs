namespace Daltarel.Core.Engine;

/// <summary>Detail view's own estimate clock: the observed arrival of the confirmed tier's
/// preview, remembered per frame and per tier, and per tier and long edge. Until a time has
/// been observed the estimate is the fallback.</summary>
public sealed class DetailClock
{
    public const double FallbackSeconds = 2.0;

    public Dictionary<Guid, Dictionary<DetailTier, double>> ByFrame { get; } = new();
    public Dictionary<DetailTier, Dictionary<int, double>> ByLong { get; } = new();
    public double ArcT { get; private set; } = FallbackSeconds;
    public bool Pending { get; private set; }
    public DateTime? ArcStart { get; set; }
    private DetailTier _tier;
    private int _long;
    private Guid? _frame;

    public double Estimate(Guid? frame, DetailTier tier, int lng)
    {
        // Lookup order: this frame's time for the tier, then the tier's time for this long edge,
        // then the fallback.
        if (frame is { } f && ByFrame.TryGetValue(f, out var per) && per.TryGetValue(tier, out var t))
            return t;
        if (ByLong.TryGetValue(tier, out var pool) && pool.TryGetValue(lng, out var s))
            return s;
        return FallbackSeconds;
    }

    public void Begin(Guid? frame, DetailTier tier, int lng, DateTime? now = null)
    {
        _tier = tier;
        _long = lng;
        _frame = frame;
        ArcT = Estimate(frame, tier, lng);
        ArcStart = now ?? DateTime.UtcNow;
        Pending = true;
    }

    public void End(bool arrived, DateTime? now = null)
    {
        try
        {
            // Nothing is recorded for a failed fetch or when no start time is set.
            if (!arrived || ArcStart is not { } start) return;
            var dt = ((now ?? DateTime.UtcNow) - start).TotalSeconds;
            // Times at or under 0.02 s, or at or over 120 s, are not remembered.
            if (dt is <= 0.02 or >= 120) return;
            // Without a frame, only the tier's time for the long edge is kept.
            if (_frame is { } f)
            {
                if (!ByFrame.TryGetValue(f, out var per)) ByFrame[f] = per = new();
                per[_tier] = dt;
            }
            if (!ByLong.TryGetValue(_tier, out var pool)) ByLong[_tier] = pool = new();
            pool[_long] = dt;
        }
        finally
        {
            // Runs on every path, including the early returns, so the arc never stays pending.
            Pending = false;
            ArcStart = null;
        }
    }
}
