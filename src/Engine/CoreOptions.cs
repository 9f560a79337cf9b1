using System.Text.Json.Nodes;
using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

/// The options the native core understands. Built once, then only read.
public static class CoreOptions
{
    static IReadOnlySet<string>? _known;
    /// <summary>
    /// Asked of the native core on first use, then reused.
    /// </summary>
    public static IReadOnlySet<string> Known => _known ??= Native.OptionKeys();

    /// The process's options for one frame's develop: the frame's own seed, orientation and crop,
    /// the crop gate, source gain from the exposure, plus the project's raster mode (full = full
    /// raster). NULL when the application gave no process to this frame. The key set is the known
    /// keys intersected with the process's own keys. `baseProcess` lets the caller substitute the
    /// option set; the seed still comes from the frame.
    public static JsonObject? For(Project project, Frame f, string? cropGate, bool fullRaster, ProcessSettings? baseProcess = null,
        IReadOnlySet<string>? known = null, SourceShape? source = null)
    {
        // A given baseProcess replaces the project's effective process entirely. With neither,
        // there is nothing to send and the result is null.
        if ((baseProcess ?? project.EffectiveProcess(f)) is not { } proc) return null;
        known ??= Known;
        var o = new JsonObject();
        foreach (var (k, v) in proc.Options.O)
            if (k != "crop" && known.Contains(k)) o[k] = v?.DeepClone();
        // Written after the copy, so it replaces any copied seed. It is computed from both the
        // process seed and the frame's own.
        o["seed"] = Crc32.PerFrame((long)proc.Options.D("seed"), f.SeedOrLegacy);
        o["rotate"] = f.Orient.Degrees;
        o["mirror"] = f.Orient.Mirror;
        // A zero angle leaves crop_angle out.
        if (f.Crop is { } c) { o["crop"] = new JsonArray(c.X, c.Y, c.W, c.H); if (c.Angle != 0) o["crop_angle"] = c.Angle; }
        // Always present; a null gate is written as a JSON null.
        o["crop_gate"] = cropGate;
        // With full raster nothing is added, so any repro_raster copied from the process stays.
        if (!fullRaster) o["repro_raster"] = "off";
        // Only present when a source shape is given and its gain is not exactly 1.
        if (source?.Gain(proc.Options.S("src_exposure")) is { } g && g != 1) o["_source_gain"] = g;
        return o;
    }
}

/// An axis-aligned rectangle.
public readonly record struct Rect(double X, double Y, double W, double H)
{
    public double Right => X + W;
    public double Bottom => Y + H;
    public double MidX => X + W / 2;
    public double MidY => Y + H / 2;
}

/// Crop-handle rules: which handles are corners and which sides of the rectangle a handle moves.
public static class CropHandles
{
    public static bool IsCorner(this CropHandle h) => h is CropHandle.TopLeft or CropHandle.TopRight or CropHandle.BottomRight or CropHandle.BottomLeft;

    /// Whether the handle can change that side of the rectangle.
    public static bool MovesX(this CropHandle h) => h is not (CropHandle.Body or CropHandle.Top or CropHandle.Bottom);
    public static bool MovesY(this CropHandle h) => h is not (CropHandle.Body or CropHandle.Right or CropHandle.Left);

    static bool LeftSide(this CropHandle h) => h is CropHandle.TopLeft or CropHandle.Left or CropHandle.BottomLeft;
    static bool TopSide(this CropHandle h) => h is CropHandle.TopLeft or CropHandle.Top or CropHandle.TopRight;

    /// Whether the handle sits on the left or the top side.
    internal static bool IsLeft(CropHandle h) => LeftSide(h);
    internal static bool IsTop(CropHandle h) => TopSide(h);
}

/// The crop rectangle's rules inside the original image: the size stays
/// in [min; the size], the whole rectangle inside the image; the aspect ratio, the transpose,
/// axis growth and dragging from the corners and the centre.
public static class CropGeometry
{
    /// The size in the range [min; the image], the rectangle inside the image.
    public static Rect Clamped(Rect r, double bw, double bh, double minSide)
    {
        // The minimum cannot exceed the image: with minSide 64 in a 50-wide image, the width floor
        // is 50.
        var mw = Math.Min(minSide, bw); var mh = Math.Min(minSide, bh);
        var w = Math.Min(Math.Max(r.W, mw), bw);
        var h = Math.Min(Math.Max(r.H, mh), bh);
        // A NaN size stays NaN through Min and Max and is replaced by the full image side here.
        if (!double.IsFinite(w) || w <= 0) w = bw;
        if (!double.IsFinite(h) || h <= 0) h = bh;
        var x = Math.Min(Math.Max(r.X, 0), bw - w);
        var y = Math.Min(Math.Max(r.Y, 0), bh - h);
        return new(x, y, w, h);
    }

    /// The rectangle moved by a delta, within the image; the size kept.
    public static Rect Moved(Rect r, double dx, double dy, double bw, double bh) =>
        new(Math.Min(Math.Max(r.X + dx, 0), Math.Max(bw - r.W, 0)), Math.Min(Math.Max(r.Y + dy, 0), Math.Max(bh - r.H, 0)), r.W, r.H);

    /// The rectangle at one aspect ratio with the same centre and area, within the image.
    public static Rect FitAspect(Rect r, double asp, double bw, double bh, double minSide)
    {
        if (asp <= 0 || bw <= 0 || bh <= 0) return r;
        // Keeps the area of r, but at least minSide². For example, 200×50 at aspect 1 becomes
        // 100×100 about the same centre.
        var h = Math.Sqrt(Math.Max(r.W * r.H, minSide * minSide) / asp);
        var w = h * asp;
        if (h < minSide) { h = minSide; w = h * asp; }
        if (w < minSide) { w = minSide; h = w / asp; }
        // The image caps come after the minimum, so they win; Clamped below still enforces the
        // minimum.
        if (w > bw) { w = bw; h = w / asp; }
        if (h > bh) { h = bh; w = h * asp; }
        return Clamped(new(r.MidX - w / 2, r.MidY - h / 2, w, h), bw, bh, minSide);
    }

    /// The rectangle with its sides swapped about the centre:
    /// width and height exchanged from the centre, within the image and the minimum size.
    public static Rect Transposed(Rect r, double bw, double bh, double minSide)
    {
        if (r.W <= 0 || r.H <= 0 || bw <= 0 || bh <= 0) return r;
        var w = r.H; var h = r.W;
        // Both sides shrink by one factor so the swapped ratio survives. For example, 400×100 in a
        // 300×300 image swaps to 100×400, then becomes 75×300.
        if (w > bw) { var k = bw / w; w *= k; h *= k; }
        if (h > bh) { var k = bh / h; w *= k; h *= k; }
        return Clamped(new(r.MidX - w / 2, r.MidY - h / 2, w, h), bw, bh, minSide);
    }

    /// Result: dragging one handle by a delta — corner: free/locked aspect ratio; edge: length
    /// from the centre, own size; centre: moves.
    public static Rect Resized(Rect r0, CropHandle handle, double dx, double dy, double bw, double bh, double? aspect, bool fromCentre, double minSide)
    {
        double x0 = r0.X, x1 = r0.Right, y0 = r0.Y, y1 = r0.Bottom;
        switch (handle)
        {
            case CropHandle.TopLeft: x0 += dx; y0 += dy; break;
            case CropHandle.Top: y0 += dy; break;
            case CropHandle.TopRight: x1 += dx; y0 += dy; break;
            case CropHandle.Right: x1 += dx; break;
            case CropHandle.BottomRight: x1 += dx; y1 += dy; break;
            case CropHandle.Bottom: y1 += dy; break;
            case CropHandle.BottomLeft: x0 += dx; y1 += dy; break;
            case CropHandle.Left: x0 += dx; break;
            case CropHandle.Body: return Moved(r0, dx, dy, bw, bh);
        }
        var left = CropHandles.IsLeft(handle); var top = CropHandles.IsTop(handle);
        if (fromCentre)
        {
            // From the centre, the opposite side moves the other way: Right with dx 10 widens by
            // 20.
            if (handle.MovesX()) { if (left) x1 -= dx; else x0 -= dx; }
            if (handle.MovesY()) { if (top) y1 -= dy; else y0 -= dy; }
        }
        // Abs keeps the size positive when a side is dragged past the opposite one. The position
        // is set from the fixed side below, so the rectangle does not flip over.
        var w = Math.Abs(x1 - x0);
        var h = Math.Abs(y1 - y0);
        var ax = fromCentre ? r0.MidX : left ? r0.Right : r0.X; // the point that stays (from the centre: the centre)
        var ay = fromCentre ? r0.MidY : top ? r0.Bottom : r0.Y;
        if (aspect is { } asp && asp > 0)
        {
            // An edge handle sets the other side from its own; a corner keeps the larger implied
            // size. At aspect 2, 200×120 becomes 240×120.
            if (!handle.MovesY()) h = w / asp;
            else if (!handle.MovesX()) w = h * asp;
            else if (w / asp >= h) h = w / asp;
            else w = h * asp;
        }
        var mw = Math.Min(minSide, bw); var mh = Math.Min(minSide, bh);
        if (aspect is { } asp2 && asp2 > 0)
        {
            // With a ratio, raising one side to the minimum raises the other with it.
            if (h < mh) { h = mh; w = h * asp2; } // at least together: the shorter side is lengthened
            if (w < mw) { w = mw; h = w / asp2; }
        }
        else { w = Math.Max(w, mw); h = Math.Max(h, mh); }
        // The size is scaled down so that, from the point that stays (or the centre), the
        // rectangle fits inside the image.
        var sx = fromCentre ? 0 : left ? -1 : 1;
        var sy = fromCentre ? 0 : top ? -1 : 1;
        var scale = 1.0;
        if (fromCentre)
        {
            // From the centre, the room is twice the distance to the nearer image edge; 1e-9
            // avoids dividing by zero.
            scale = Math.Min(scale, Math.Min(ax, bw - ax) * 2 / Math.Max(w, 1e-9));
            scale = Math.Min(scale, Math.Min(ay, bh - ay) * 2 / Math.Max(h, 1e-9));
        }
        else
        {
            var maxW = handle.MovesX() ? (sx > 0 ? bw - ax : ax) : bw;
            var maxH = handle.MovesY() ? (sy > 0 ? bh - ay : ay) : bh;
            // Without a ratio, an edge handle checks only its own axis. With one, both axes are
            // checked, since the other side follows.
            if (handle.MovesX() || aspect is not null) scale = Math.Min(scale, maxW / Math.Max(w, 1e-9));
            if (handle.MovesY() || aspect is not null) scale = Math.Min(scale, maxH / Math.Max(h, 1e-9));
        }
        if (aspect is null)
        {
            // Without a ratio, the axis the handle does not move keeps its original size, and each
            // side is capped on its own rather than scaled together (from the centre, to twice the
            // room to the nearer edge).
            if (!handle.MovesX()) w = r0.W; else if (scale < 1) w = Math.Min(w, fromCentre ? Math.Min(ax, bw - ax) * 2 : sx > 0 ? bw - ax : ax);
            if (!handle.MovesY()) h = r0.H; else if (scale < 1) h = Math.Min(h, fromCentre ? Math.Min(ay, bh - ay) * 2 : sy > 0 ? bh - ay : ay);
        }
        else if (scale < 1) { w *= scale; h *= scale; }
        double x, y;
        if (fromCentre)
        {
            x = ax - w / 2;
            y = ay - h / 2;
        }
        else
        {
            x = sx > 0 ? ax : ax - w;
            y = sy > 0 ? ay : ay - h;
            // An edge handle with a ratio centres the cross axis on the old centre, so that side
            // grows both ways.
            if (!handle.MovesX()) x = aspect is null ? r0.X : r0.MidX - w / 2;
            if (!handle.MovesY()) y = aspect is null ? r0.Y : r0.MidY - h / 2;
        }
        // Clamped still applies the minimum and may shift the result into the image.
        return Clamped(new(x, y, w, h), bw, bh, minSide);
    }

    /// Whether the two rectangles are the same in each coordinate within a little.
    public static bool Same(Rect a, Rect b, double t) => Math.Abs(a.X - b.X) <= t && Math.Abs(a.Y - b.Y) <= t && Math.Abs(a.W - b.W) <= t && Math.Abs(a.H - b.H) <= t;
}

/// Orienting and the crop: the rectangle, the angle and the aspect ratio.
public static class CropOrient
{
    /// The rectangle being moved into the oriented frame's coordinates: mirror first (the origin
    /// is unchanged), then the right angle (a rotation).
    public static Native.Box OrientRect(Native.Box r, int rotateDeg, bool mirror)
    {
        // Coordinates are fractions of the frame: the flips use 1 as the full extent.
        double x = r.X, y = r.Y, w = r.W, h = r.H;
        // The mirror is horizontal: x 0.1 with w 0.3 becomes x 0.6.
        if (mirror) x = 1 - x - w;
        // The angle snaps to the nearest quarter turn, and Math.Round sends halves to even, so 45
        // gives 0 and 135 gives 2. The next line maps negatives into 0–3, so −90 gives 3 steps.
        var steps = (int)Math.Round((double)rotateDeg / 90) % 4;
        steps = (steps % 4 + 4) % 4;
        // Each step turns clockwise with y pointing down: (0.1, 0.2, 0.3, 0.4) becomes (0.4, 0.1,
        // 0.4, 0.3).
        for (var i = 0; i < steps; i++)
        // rotation by the right angle about the centre: one step x' = 1 - y - h, y' = x, with swapped sizes
        { (x, y) = (1 - y - h, x); (w, h) = (h, w); }
        return new(x, y, w, h);
    }

    /// <summary>
    /// This is the inverse of OrientRect: the turns are undone first and the mirror last, the
    /// reverse order.
    /// </summary>
    public static Native.Box UnorientRect(Native.Box r, int rotateDeg, bool mirror)
    {
        double x = r.X, y = r.Y, w = r.W, h = r.H;
        var steps = (int)Math.Round((double)rotateDeg / 90) % 4;
        steps = (steps % 4 + 4) % 4;
        for (var i = 0; i < steps; i++)
        { (x, y) = (y, 1 - x - w); (w, h) = (h, w); }
        if (mirror) x = 1 - x - w;
        return new(x, y, w, h);
    }

    /// The angle in the oriented frame: the mirror reverses it.
    public static double OrientAngle(double angle, bool mirror) => mirror ? -angle : angle;

    /// The centred rectangle of one aspect ratio, in pixels of one image.
    public static (int X, int Y, int W, int H) AspectRect(int w, int h, double asp)
    {
        int cw, ch;
        if (w >= h)
        {
            // asp is treated as the long side over the short side, laid along the image's long
            // side. A square in 6000×4000 first gets 6000 tall, which is too tall, so it becomes
            // 4000×4000 at x 1000.
            cw = w; ch = (int)Math.Round(w / asp);
            if (ch > h) { ch = h; cw = (int)Math.Round(h * asp); }
        }
        else
        {
            ch = h; cw = (int)Math.Round(h / asp);
            if (cw > w) { cw = w; ch = (int)Math.Round(w * asp); }
        }
        // Integer halving puts an odd leftover pixel on the right or the bottom.
        return ((w - cw) / 2, (h - ch) / 2, cw, ch);
    }
}
