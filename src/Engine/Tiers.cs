using Daltarel.Core.Model;
namespace Daltarel.Core.Engine;

public enum ShownTier { None, Proxy, Screen, Master, Full }

public enum DetailTier { Working, Master }

public static class Tiers
{
    // The proxy size — the preview stays here until a screen-worthy fetch lands.
    public const int ProxyLong = 2048;
    public const int ThumbLong = 1024;
    public const int FineLong = 4096;

    public const int FineCacheCount = 2;

    /// <summary>
    /// The working tier for a needed long edge: up to the proxy size the proxy is used; above it
    /// the need is rounded up to a 256-aligned tier, held under the cap when one is given. At or
    /// above 75 % of the source the working tier IS the source.
    /// </summary>
    public static int WorkingTier(int needed, int full, int? cap = null)
    {
        // Without a known source size the need passes through unchanged, with negatives raised to
        // 0.
        if (full <= 0) return Math.Max(needed, 0);
        if (needed <= ProxyLong) return Math.Min(ProxyLong, full);
        // Rounds up to a multiple of 256 and never past the source. For example, a need of 3000
        // becomes 3072.
        var snapped = Math.Min((needed + 255) / 256 * 256, full);
        if (cap is { } c && snapped > c)
            snapped = Math.Max(Math.Min(c / 256 * 256, full), Math.Min(ProxyLong, full));
        // For example, with a 4000 px source a snapped 3072 is at least 3000, so the whole 4000 is
        // used, unless a cap below the source holds it under.
        return snapped >= WorkingMergeShare * full && (cap ?? full) >= full ? full : snapped;
    }

    /// <summary>
    /// Fraction of the full long edge at which WorkingTier returns the source itself.
    /// </summary>
    public const double WorkingMergeShare = 0.75;

    /// <summary>
    /// Detail-card badge letters: P = Proxy, S = Screen, F = shown at the master or full size.
    /// </summary>
    public static string Badge(int shown, int cap, int full, bool isFine)
    {
        if (shown <= 0) return "";
        // Master is the smaller positive of cap and full. It is 0 when neither is positive, and
        // then "F" is never returned.
        var master = Enumerable.DefaultIfEmpty(new[] { cap, full }.Where(v => v > 0), 0).Min();
        if (master > 0 && shown >= master) return "F";
        return isFine ? "S" : "P";
    }

    /// <summary>The tier word the Detail footer shows — Proxy / Screen / Master / Full.
    /// Empty before a preview arrives.</summary>
    public static string Word(int shown, int cap, int full, bool isFine) => Of(shown, cap, full, isFine) switch
    {
        ShownTier.Proxy => Loc.T("detail.proxy"),
        ShownTier.Screen => Loc.T("detail.screen"),
        ShownTier.Master => Loc.T("detail.master"),
        ShownTier.Full => Loc.T("detail.full"),
        _ => ""
    };

    /// <summary>The refine-arc tooltip for the confirmed tier — what the shown pixels are and
    /// whether the top ones are on their way. Below the master, a cap names the ceiling inline.</summary>
    public static string Help(int shown, int cap, int full, bool isFine, bool pending)
    {
        var capTail = cap > 0 ? Loc.T("detail.help.capTail", new Dictionary<string, object> { ["cap"] = cap }) : "";
        var s = Of(shown, cap, full, isFine) switch
        {
            ShownTier.Master => Loc.T("detail.help.master", new Dictionary<string, object> { ["cap"] = cap }),
            ShownTier.Full => Loc.T("detail.help.full", new Dictionary<string, object> { ["full"] = full }),
            ShownTier.Proxy => Loc.T("detail.help.proxy", new Dictionary<string, object> { ["shown"] = shown }) + capTail,
            _ => Loc.T("detail.help.screen", new Dictionary<string, object> { ["shown"] = shown }) + capTail,
        };
        if (pending)
            s += shown >= Math.Max(cap, 1) ? Loc.T("detail.help.masterComing") : Loc.T("detail.help.coming");
        return s;
    }

    public static ShownTier Of(int shown, int cap, int full, bool isFine)
    {
        if (shown <= 0) return ShownTier.None;
        // Full is tested before the cap, so a preview reaching both reports Full rather than
        // Master.
        if (full > 0 && shown >= full) return ShownTier.Full;
        if (cap > 0 && shown >= cap) return ShownTier.Master;
        return isFine ? ShownTier.Screen : ShownTier.Proxy;
    }

    /// <summary>Apparent-detail arc sweep: a quadratic ease-out from 0° to 330° over T; a
    /// negative t is held at the start, and the full sweep is reached once t hits T.</summary>
    public static double ArcDegrees(double t, double T)
    {
        // A zero or negative T yields the full sweep, so there is no division by zero. At u = 0.5
        // the sweep is 247.5°.
        if (T <= 0 || t >= T) return 330.0;
        var u = Math.Max(t, 0) / T;
        return 330.0 * (1 - (1 - u) * (1 - u));
    }

    /// <summary>Screen decode factor for a crop: how far the crop's long span must be scaled to
    /// reach the full long edge. An uncropped frame decodes 1×.</summary>
    public static double CropDecodeFactor(Crop? crop, int fullW, int fullH)
    {
        if (crop is not Crop c) return 1.0;
        if (fullW > 0 && fullH > 0)
        {
            var (x0, y0, x1, y1) = CropRectPx(c, fullW, fullH);
            var span = Math.Max(x1 - x0, y1 - y0);
            // For example, a 6000×4000 frame with a 3000 px crop span decodes at 2×.
            return span <= 0 ? 1.0 : (double)Math.Max(fullW, fullH) / span;
        }
        // Without source dimensions the crop fractions are used. They are floored at 0.02, so the
        // factor is at most 50.
        return 1.0 / Math.Max(Math.Min(c.W, c.H), 0.02);
    }

    public static (int X0, int Y0, int X1, int Y1) CropRectPx(Crop c, int W, int H)
    {
        // Banker's rounding, so 2.5 gives 2 and 3.5 gives 4.
        static int R(double v) => (int)Math.Round(v, MidpointRounding.ToEven);
        var cx0 = Math.Min(Math.Max(R(c.X * W), 0), W - 1);
        var cy0 = Math.Min(Math.Max(R(c.Y * H), 0), H - 1);
        // Each end is at least start + 1 and each start at most size − 1, so the rectangle is
        // never empty when W and H are positive.
        var cx1 = Math.Min(Math.Max(R((c.X + c.W) * W), cx0 + 1), W);
        var cy1 = Math.Min(Math.Max(R((c.Y + c.H) * H), cy0 + 1), H);
        return (cx0, cy0, cx1, cy1);
    }
}
