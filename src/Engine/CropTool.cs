namespace Daltarel.Core.Engine;

using System;
using System.Collections.Generic;
using System.Linq;
using Daltarel.Core.Model;

// The crop mode and its maths: the session rectangle, straighten angle and
// aspect kind of the open frame, and the conversion back to the stored crop.
public sealed class CropTool(AppModel m)
{
    AppModel _model = m;

    public bool Mode { get; private set; } = false;
    public Rect Rect { get; private set; }
    public double Angle { get; private set; } = 0;
    // The stored aspect kind: `Free`, `format` or a fixed ratio.
    public CropAspectKind AspectKind { get; private set; } = CropAspectKind.Free;
    // The last clear orientation, kept while the rect is (nearly) square.
    public bool PortraitLabels { get; private set; }
    public bool Dragging { get; set; }
    // True while a straighten gesture is in progress.
    public bool AngleDragging { get; private set; } = false;
    // True while the Levels eyedropper captures the next click.
    public bool LevelArmed { get; set; } = false;
    // The two-point straighten line.
    public (double X, double Y)[] Line { get; set; } = Array.Empty<(double X, double Y)>();
    // The angle the current straighten gesture started from.
    public double AngleStart { get; private set; } = 0;
    public bool AngleGestureActive { get; private set; }

    // `SetAngle` clamps to ±AngleLimit.
    public const double AngleLimit = 45;
    // A crop is never smaller than 64 px on either side.
    public const double MinSidePx = 64;

    // The rect a straighten gesture started from.
    Rect? _angleRef;
    // Whether that rect was already at its largest size for the angle.
    bool _angleGrow;

    public event Action? Changed;

    public Frame? Frame => _model.Screen == ScreenKind.Develop ? _model.CurrentFrame : null;

    // Source pixel dimensions of a frame, before its rotation.
    public Func<Guid, (int W, int H)?> SourceShape { get; set; } = _ => null;

    // Image dimensions of a frame after its recipe rotation.
    public (double W, double H) SourceSize(Frame f)
    {
        if (SourceShape(f.Id) is not { } shape) return (0, 0);
        var (sw, sh) = shape;
        // An odd quarter-turn count swaps width and height. For example, a 6000×4000 source with
        // Rot 1 gives 4000×6000.
        var (w, h) = f.Orient.Rot % 2 == 1 ? (sh, sw) : (sw, sh);
        return (w, h);
    }

    static ProcessSettings Proc(Frame f) => f.Process ?? ProcessSettings.Neutral();

    // The instant card window aspect, or null when there is no instant card.
    public double? CardWindowAspect(Frame f)
        => InstantFrameOn(f)
            ? Aspects(f, Proc(f)).CardWindow
            : null;

    // The process's frame (print) aspect.
    public double? FormatAspect(Frame f) => Aspects(f, Proc(f)).Strip;

    // The typed-frame window: null outside a typed frame.
    public double? TypedWindowAspect(Frame f)
    {
        if (!TypedFrameSize(f)) return null;
        return FormatAspect(f);
    }

    // The frame-window aspects for a process; may be replaced by tests and hosts.
    public Func<Frame, ProcessSettings, (double? Strip, double? CardWindow)> Aspects { get; set; }
        = (_, _) => (null, null);

    public Func<string, bool> StockIsInstant { get; set; } = _ => false;

    // Gates `CardWindowAspect`.
    public Func<Frame, bool> InstantFrameOn { get; set; } = _ => true;

    // Gates `TypedWindowAspect`.
    public Func<Frame, bool> TypedFrameSize { get; set; } = _ => false;

    // The process window aspect; null without a process or for an instant stock.
    public double? WindowAspect(Frame f, ProcessSettings? s = null)
    {
        s ??= f.Process;
        return s is null || StockIsInstant(s.Stock)
            ? null
            : Aspects(f, s).Strip;
    }

    /// <summary>
    /// Two nulls are equal. A null never equals a number. Numbers match within 1e-6.
    /// </summary>
    public static bool SameAspect(double? a, double? b) => a is double x ? b is double y && Math.Abs(x - y) < 1e-6 : b is null;

    // The frame's window rectangle at `asp`, fitted inside the rotated image.
    public Rect WindowRect(double asp, double angle, double w, double h)
    {
        var (x, y, rw, rh) = CropOrient.AspectRect((int)w, (int)h, asp);
        return FittedToAngle(new Rect(x, y, rw, rh), angle, w, h);
    }

    // Writes the frame's window crop. An uncropped frame, or one whose crop
    // still equals the window at `prev`, gets the new window; any other crop is
    // refitted to the new aspect unless `onlyAuto`. Returns whether it wrote.
    public bool ApplyFormatWindow(Frame f, double? prev, bool onlyAuto = false)
    {
        if (WindowAspect(f) is not double asp) return false;
        var (w, h) = SourceSize(f);
        if (w <= 0 || h <= 0) return false;
        var angle = CropOrient.OrientAngle(f.Crop?.Angle ?? 0, f.Orient.Mirror);
        var stored = StoredRect(f);
        // A crop counts as automatic when there is none, or when it is still within 1 px of the
        // window for the previous aspect `prev`.
        var isAuto = f.Crop is null ||
            (prev is double p && CropGeometry.Same(stored, WindowRect(p, angle, w, h), 1));
        if (!isAuto && onlyAuto) return false;
        var ws = isAuto ? WindowRect(asp, angle, w, h)
            : FittedToAngle(CropGeometry.FitAspect(stored, stored.H > stored.W ? 1 / asp : asp, w, h, MinSidePx), angle, w, h);
        var v = Value(f, ws, angle);
        // An unchanged value writes nothing and returns false. Together with the half-pixel rule
        // in `Value`, this means reapplying the same window is a no-op.
        if (v == f.Crop) return false;
        _model.SetCrop(f.Id, v, false);
        // The open session is rebuilt only when it shows this very frame.
        if (Mode && _model.Cursor == f.Id) { Refresh(); Changed?.Invoke(); }
        return true;
    }

    // Applies the window only when the aspect really changed.
    public void ApplyFormatWindowAfterChange(Frame f, double? prev, bool onlyAuto = false)
    {
        // Reapplying is skipped when the old and new window aspects are equal, including both
        // null.
        if (SameAspect(prev, WindowAspect(f))) return;
        ApplyFormatWindow(f, prev, onlyAuto);
    }

    public void SetRect(Rect r)
    {
        Rect = r;
        // A half-pixel dead band means a (nearly) square rect keeps the previous orientation
        // label.
        if (r.W > r.H + 0.5) PortraitLabels = false;
        else if (r.H > r.W + 0.5) PortraitLabels = true;
    }

    public bool Portrait => Rect.H > Rect.W + 0.5 || (Rect.W <= Rect.H + 0.5 && PortraitLabels);

    public double? AspectValue(Frame f)
    {
        if (AspectKind == CropAspectKind.Free) return null;
        double a;
        if (AspectKind.Kind != "format")
        {
            a = AspectKind.Value;
        }
        else if (FormatAspect(f) is double fmt) a = fmt;
        else return null;
        // Zero or negative ratios give no aspect. A portrait rect inverts the ratio, so 1.5
        // becomes ≈0.667.
        return a <= 0 ? null : Portrait ? 1 / a : a;
    }

    // Whole source, or the card window when there is one.
    public Rect DefaultRect(Frame f)
    {
        var (w, h) = SourceSize(f);
        if (w <= 0 || h <= 0) return default;
        return CardWindowAspect(f) is double asp
            ? CropOrient.AspectRect((int)w, (int)h, asp) is var (x, y, rw, rh)
                ? new Rect(x, y, rw, rh)
                : default
            : new Rect(0, 0, w, h);
    }

    // The stored crop is normalised and in file orientation; the tool edits
    // the oriented display plane in pixels. Convert here (and back in `Value`).
    public Rect StoredRect(Frame f)
    {
        var (w, h) = SourceSize(f);
        // Normalised values are scaled by the oriented size. For example, X 0.1 on a 4000 px width
        // gives 400 px.
        return f.Crop is not { } c || w <= 0 || h <= 0
            ? DefaultRect(f)
            : CropOrient.OrientRect(new(c.X, c.Y, c.W, c.H), f.Orient.Degrees, f.Orient.Mirror) is var r
                ? new Rect(r.X * w, r.Y * h, r.W * w, r.H * h)
                : new();
    }

    // Under A/B the crop mode is unreachable.
    public bool KeyEnabled => _model.Cursor is not null && !_model.AbEnabled;
    public void Key()
    {
        if (!KeyEnabled) return;
        // In Develop, `C` toggles straight away
        if (_model.Screen == ScreenKind.Develop) { Toggle(); return; }
        // Outside Develop, the cursor frame is opened first, then the crop mode is entered.
        if (_model.Cursor is not { } id) return;
        _model.OpenFrame(id);
        Enter();
    }

    public void Toggle()
    {
        if (Mode) ApplyAndExit(); else Enter();
    }

    public void Enter()
    {
        if (_model.Screen != ScreenKind.Develop || Frame is not { } f || _model.AbEnabled) return;
        var (w, h) = SourceSize(f);
        if (w <= 0 || h <= 0) return;
        // Every entry rebuilds from the stored crop.
        Refresh();
        // Entering clears the eyedropper, the straighten line and any drag state left from before.
        LevelArmed = false; Line = Array.Empty<(double X, double Y)>();
        AngleDragging = false; Dragging = false;
        _angleRef = null; _angleGrow = false; AngleGestureActive = false;
        Mode = true;
        Changed?.Invoke();
    }

    // Rebuild the session state from the frame's stored crop for the current
    // source size.
    public void Refresh()
    {
        if (Frame is not { } f) return;
        var (w, h) = SourceSize(f);
        if (w <= 0 || h <= 0) return;
        Rect = StoredRect(f);
        Angle = CropOrient.OrientAngle(f.Crop?.Angle ?? 0, f.Orient.Mirror);
        // Here the test is strict H > W, so an exactly square rect starts as landscape.
        PortraitLabels = Rect.H > Rect.W;
        if (f.Crop is not null)
        {
            // A stored crop keeps the first ladder kind its ratio matches, and falls back to
            // `Free` otherwise.
            AspectKind = Matched(Rect, Candidates(f)) ?? CropAspectKind.Free;
            return;
        }
        // Without a stored crop, the kind is `Format` only when the default rect matches the card
        // or typed window in either orientation.
        AspectKind = (CardWindowAspect(f) ?? TypedWindowAspect(f)) is double fallback &&
            Matched(Rect, [(CropAspectKind.Format, fallback), (CropAspectKind.Format, 1 / fallback)]) is not null
                ? CropAspectKind.Format
                : CropAspectKind.Free;
    }

    // The fixed aspect kinds in ladder order, each in the rect's orientation.
    public List<(CropAspectKind Name, double V)> Candidates(Frame f)
    {
        var port = Portrait;
        var r = new List<(CropAspectKind Name, double V)>();
        foreach (var a in CropAspectKind.Ladder)
        {
            if (a == CropAspectKind.Free) continue;
            if (a.Kind == "format")
            {
                if (FormatAspect(f) is double fmt) r.Add((a, port ? 1 / fmt : fmt));
            }
            else r.Add((a, port ? 1 / a.Value : a.Value));
        }
        return r;
    }

    // The comparison is plain `W / H`, never dividing by `min(W, H)`.
    public static CropAspectKind? Matched(Rect r, IEnumerable<(CropAspectKind Name, double V)> kinds)
    {
        if (r.W <= 0 || r.H <= 0) return null;
        double a = r.W / r.H;
        // The tolerance grows with the ratio: 0.006 for ratios up to 1, and 0.009 at 1.5. Earlier
        // candidates win when two match.
        foreach (var (name, v) in kinds) if (Math.Abs(a - v) < 0.006 * Math.Max(1, v)) return name;
        return null;
    }

    public void ApplyAndExit()
    {
        // Only applying writes the crop, with true. Cancelling writes nothing.
        if (Frame is { } f) _model.SetCrop(f.Id, Value(f, Rect, Angle), true);
        Leave();
    }

    public void CancelAndExit() => Leave();

    void Leave()
    {
        Mode = false;
        Dragging = false;
        Changed?.Invoke();
    }

    // The crop value an edit at `rect`/`angle` stores: none for the default
    // rect without rotation, otherwise the normalised, unoriented rect.
    public Crop? Value(Frame f, Rect rect, double angle)
    {
        var (w, h) = SourceSize(f);
        if (w <= 0 || h <= 0) return f.Crop;
        // The default rect with no rotation stores null, so the frame counts as uncropped.
        if (angle == 0 && CropGeometry.Same(rect, DefaultRect(f), 1)) return null;
        var c = CropOrient.UnorientRect(new Native.Box(rect.X / w, rect.Y / h, rect.W / w, rect.H / h),
            f.Orient.Degrees, f.Orient.Mirror);
        var x = Math.Clamp(c.X, 0, 1);
        var y = Math.Clamp(c.Y, 0, 1);
        // X and Y are clamped first, then the size is trimmed to the remaining room. For example,
        // x 0.7 with w 0.4 gives w 0.3.
        var cw = Math.Min(c.W, 1 - x);
        var ch = Math.Min(c.H, 1 - y);
        // The angle goes through the same mirror conversion that `Refresh` applies when loading.
        var a = CropOrient.OrientAngle(angle, f.Orient.Mirror);
        // Within half a pixel of the stored crop, keep the stored digits.
        if (f.Crop is { } prev && Math.Abs(prev.Angle - a) < 1e-9 &&
            Math.Abs(prev.X - x) * w < 0.5 && Math.Abs(prev.Y - y) * h < 0.5 &&
            Math.Abs(prev.W - cw) * w < 0.5 && Math.Abs(prev.H - ch) * h < 0.5)
            return prev;
        return new Crop(x, y, cw, ch, a);
    }

    // Returns the session to the default window rect and zero angle.
    public void ResetInSession()
    {
        if (!Mode || Frame is not { } f) { return; }
        Rect = DefaultRect(f);
        Angle = 0;
        // This uses the same default kind that `SessionTouched` compares against.
        AspectKind = CardWindowAspect(f) is not null ? CropAspectKind.Format : CropAspectKind.Free;
        PortraitLabels = Rect.H > Rect.W;
        Changed?.Invoke();
    }

    // In a session: whether it departed from the default; otherwise whether
    // any target has a crop.
    public bool TargetHasCrop
    {
        get
        {
            if (Mode && Frame is { } f) return SessionTouched(f);
            // Outside the Library, only the cursor frame is a target. With no cursor, there are
            // none.
            List<Guid> targets = _model.Screen != ScreenKind.Grid
                ? _model.Cursor is { } c ? [c] : []
                : _model.ActionTargets;
            // Ids with no matching frame are skipped.
            return targets.Any(id => _model.Project.Frames.FirstOrDefault(x => x.Id == id) is { } t && t.Crop is not null);
        }
    }

    // Whether the session's angle, aspect or rect departed from the default.
    public bool SessionTouched(Frame f)
    {
        if (Math.Abs(Angle) > 1e-9) return true;
        var kind = CardWindowAspect(f) is not null ? CropAspectKind.Format : CropAspectKind.Free;
        if (AspectKind != kind) return true;
        return !CropGeometry.Same(Rect, DefaultRect(f), 0.5);
    }

    public void ResetTargets()
    {
        if (Mode && Frame is not null) { ResetInSession(); return; }
        List<Guid> targets = _model.Screen != ScreenKind.Grid
            ? _model.Cursor is { } c ? [c] : []
            : _model.ActionTargets;
        var resets = targets.Where(id => _model.Project.Frames.FirstOrDefault(x => x.Id == id) is { } t && t.Crop is not null).ToList();
        if (resets.Count == 0) return;
        // A single reset passes true to `SetCrop` itself. Several resets share one registered undo
        // entry that names their count, and each write passes false.
        if (resets.Count == 1)
        {
            _model.SetCrop(resets[0], null, true);
        }
        else
        {
            _model.RegisterUndo(Loc.T("undo.resetCrop", new Dictionary<string, object> { ["n"] = resets.Count }));
            foreach (var id in resets) _model.SetCrop(id, null, false);
        }
        // Listeners are notified once, after all writes.
        _model.Notify();
    }

    public void SetAspect(CropAspectKind k)
    {
        if (!Mode || Frame is not { } f) { return; }
        AspectKind = k;
        var (w, h) = SourceSize(f);
        if (AspectValue(f) is { } av)
        {
            SetRect(CropGeometry.FitAspect(Rect, av, w, h, MinSidePx));
        }
        // The rect is refitted to the angle even for `Free`, which has no aspect to apply.
        Rect = FittedToAngle(Rect, Angle, w, h);
        Changed?.Invoke();
    }

    public void Swap()
    {
        if (!Mode || Frame is not { } f) { return; }
        // The label flips before the transpose, so a near-square rect still switches orientation.
        PortraitLabels = !Portrait;
        var (w, h) = SourceSize(f);
        Rect = CropGeometry.Transposed(Rect, w, h, MinSidePx);
        Rect = FittedToAngle(Rect, Angle, w, h);
        Changed?.Invoke();
    }

    // A pixel rect as a normalised box.
    static Native.Box Box(Rect r, double w, double h) => new Native.Box(r.X / w, r.Y / h, r.W / w, r.H / h);

    // Moves from `start` towards `candidate` as far as the rect still fits
    // inside the rotated image.
    public Rect ClampedToAngle(Rect start, Rect candidate, double w, double h)
    {
        // Without rotation, the candidate is taken as it is.
        if (Angle == 0 || w <= 0 || h <= 0) return candidate;
        int W = (int)w;
        int H = (int)h;
        bool Fits(Rect r) => r.W > 0 && r.H > 0 && Native.CropFits(Box(r, w, h), Angle, W, H, 0.5);
        Rect Lerp(double t) => new Rect(start.X + (candidate.X - start.X) * t, start.Y + (candidate.Y - start.Y) * t,
            start.W + (candidate.W - start.W) * t, start.H + (candidate.H - start.H) * t);
        if (Fits(candidate)) return candidate;
        // If even `start` does not fit, it is returned unmoved. Otherwise `lo` only ever holds a
        // fitting fraction, so the result always fits.
        if (!Fits(start)) return start;
        double lo = 0, hi = 1;
        // Twenty-four halvings settle the fraction along the path to within 2⁻²⁴.
        for (int i = 0; i < 24; i++)
        {
            var mid = (lo + hi) / 2;
            if (Fits(Lerp(mid))) lo = mid; else hi = mid;
        }
        return Lerp(lo);
    }

    // Shrinks the rect about its centre until it fits inside the image rotated by `angle`.
    public Rect FittedToAngle(Rect r, double angle, double w, double h)
    {
        if (angle == 0 || w <= 0 || h <= 0 || r.W <= 0 || r.H <= 0) return r;
        int W = (int)w;
        int H = (int)h;
        var box = Box(r, w, h);
        var scale = Native.CropMaxScale(box, angle, W, H);
        // A scale of 1 or more means the rect already fits as it is.
        if (scale >= 1) return r;
        // The scaled box is shifted back inside wherever its rotated corners still stick out.
        var fitted = NudgeInside(Native.CropScale(box, scale, W, H, (int)MinSidePx), angle, W, H);
        return new Rect(fitted.X * w, fitted.Y * h, fitted.W * w, fitted.H * h);
    }

    // Shifts a box whose rotated corners stick out of the image back inside.
    public static Native.Box NudgeInside(Native.Box c, double angle, int W, int H)
    {
        // The tolerance here is 1e-6, far tighter than the 0.5 px used by `ClampedToAngle`.
        if (Native.CropFits(c, angle, W, H, 1e-6)) return c;
        var corners = Native.CropCorners(c, angle, W, H);
        double minX = corners.Min(p => p.X);
        double maxX = corners.Max(p => p.X);
        double minY = corners.Min(p => p.Y);
        double maxY = corners.Max(p => p.Y);
        // The shift is taken from the corner extents in image axes. When both sides overflow, the
        // low side wins.
        double dx = minX < 0 ? -minX : maxX > W ? W - maxX : 0;
        double dy = minY < 0 ? -minY : maxY > H ? H - maxY : 0;
        // The image-axis shift is turned back by the angle into the box's own axes before it moves
        // X and Y.
        var (ox, oy) = Native.RotOffsets(dx, dy, -angle);
        return c with { X = c.X + ox / W, Y = c.Y + oy / H };
    }

    // Grows the rect to the largest one at the current aspect and angle.
    public void ExpandToMax()
    {
        if (!Mode || Frame is not { } f) { return; }
        var (w, h) = SourceSize(f);
        if (w <= 0 || h <= 0 || Rect.W <= 0 || Rect.H <= 0) return;
        // With no aspect kind, the ratio of the whole source is used.
        var asp = AspectValue(f) ?? w / h;
        var e = Native.CropExpand(Box(Rect, w, h), (int)w, (int)h, asp, Angle);
        SetRect(new Rect(e.X * w, e.Y * h, e.W * w, e.H * h));
        Changed?.Invoke();
    }

    public void Nudge(double dx, double dy)
    {
        if (!Mode || Frame is not { } f) { return; }
        var (w, h) = SourceSize(f);
        var cand = CropGeometry.Moved(Rect, dx, dy, w, h);
        SetRect(ClampedToAngle(Rect, cand, w, h));
        Changed?.Invoke();
    }

    // Keeps the ratio when `keepAspect` and no aspect kind is set.
    public void Drag(CropHandle handle, Rect start, double dx, double dy, bool fromCentre, bool keepAspect)
    {
        if (!Mode || Frame is not { } f) { return; }
        var (w, h) = SourceSize(f);
        Rect Step(Rect r, double ddx, double ddy) =>
            ClampedToAngle(r, CropGeometry.Resized(r, handle, ddx, ddy, w, h, null, fromCentre, MinSidePx), w, h);
        if (handle == CropHandle.Body)
        {
            var cand = CropGeometry.Moved(start, dx, dy, w, h);
            SetRect(ClampedToAngle(start, cand, w, h));
            Changed?.Invoke();
            return;
        }
        var a = AspectValue(f);
        // `keepAspect` locks the start rect's own ratio only when no aspect kind is set.
        if (a is null && keepAspect && start.H > 0) a = start.W / start.H;
        // An unlocked corner drag on a rotated frame runs as two single-axis
        // steps, so one blocked axis doesn't stop the other.
        if (Angle != 0 && CropHandles.IsCorner(handle) && a is null)
        {
            SetRect(Step(Step(start, dx, 0), 0, dy));
            Changed?.Invoke();
            return;
        }
        // A locked or unrotated drag is resized in one step and then clamped along the path from
        // `start`.
        SetRect(ClampedToAngle(start, CropGeometry.Resized(start, handle, dx, dy, w, h, a, fromCentre, MinSidePx), w, h));
        Changed?.Invoke();
    }

    // Starts a straighten gesture from the current rect.
    public void BeginAngleGesture()
    {
        if (!Mode || Frame is not { } f) { return; }
        var (w, h) = SourceSize(f);
        if (w <= 0 || h <= 0) return;
        var scale = Native.CropMaxScale(Box(Rect, w, h), Angle, (int)w, (int)h);
        var tolerance = 0.5 / Math.Max(Rect.W, Rect.H);
        // The start rect counts as already maximal when its fit scale is within half a pixel of 1.
        // For example, a long side of 2000 px allows 0.00025. Only a maximal rect may grow as the
        // angle changes.
        _angleGrow = Math.Abs(scale - 1) <= tolerance;
        _angleRef = Rect;
        AngleStart = Angle;
        AngleDragging = true;
        AngleGestureActive = true;
    }

    public void EndAngleGesture()
    {
        _angleRef = null;
        _angleGrow = false;
        AngleGestureActive = false;
        AngleDragging = false;
        Changed?.Invoke();
    }

    // Sets the clamped angle and refits the rect to it.
    public void SetAngle(double angle, bool gesture = false)
    {
        if (!Mode || Frame is not { } f) { return; }
        var (w, h) = SourceSize(f);
        if (w <= 0 || h <= 0) return;
        Angle = Math.Clamp(angle, -AngleLimit, AngleLimit);
        int W = (int)w;
        int H = (int)h;
        // Inside a gesture, every step passes the rect from the gesture's start as reference.
        // Outside a gesture, it passes none.
        Native.Box? reference = _angleRef is { } r ? Box(r, w, h) : null;
        var fitted = Native.CropFitToAngle(Box(Rect, w, h), Angle, W, H, _angleGrow, reference);
        fitted = NudgeInside(fitted, Angle, W, H);
        SetRect(new Rect(fitted.X * w, fitted.Y * h, fitted.W * w, fitted.H * h));
        // A call outside a gesture closes any gesture state at once.
        if (!gesture) EndAngleGesture();
        Changed?.Invoke();
    }

    public void NudgeAngle(double delta)
    {
        if (!Mode) return;
        // Wrapping a single change in a gesture makes the grow flag and reference come from the
        // current rect.
        BeginAngleGesture();
        SetAngle(Angle + delta, true);
        EndAngleGesture();
    }

    public void ResetAngle()
    {
        if (!Mode) return;
        BeginAngleGesture();
        SetAngle(0, true);
        EndAngleGesture();
    }

    // Straightens by a drawn line; lines shorter than 24 px are ignored.
    public void StraightenByLine(double x1, double y1, double x2, double y2)
    {
        double dx = x2 - x1;
        double dy = y2 - y1;
        // For example, a drag from (0,0) to (20,10) is about 22.4 px and is ignored.
        if (Math.Sqrt(dx * dx + dy * dy) < 24) return;
        var delta = Native.StraightenAngle(x1, y1, x2, y2);
        BeginAngleGesture();
        SetAngle(Angle + delta, true);
        EndAngleGesture();
    }

    // The crop's share of the source area, in percent.
    public int AreaPercent(Frame f)
    {
        var (w, h) = SourceSize(f);
        if (w <= 0 || h <= 0) return 100;
        // For example, a 3000×2000 rect on a 6000×4000 source gives 25. An unknown source size
        // reports 100.
        return (int)Math.Round(Rect.W * Rect.H / (w * h) * 100);
    }

    // The card window inside the current rect, or null when it fills the rect.
    public Rect? CardWindowRect(Frame f)
    {
        // Rects of 1 px or less on either side get no card window.
        if (CardWindowAspect(f) is not double asp || Rect.W <= 1 || Rect.H <= 1) return null;
        var (x, y, rw, rh) = CropOrient.AspectRect((int)Math.Round(Rect.W), (int)Math.Round(Rect.H), asp);
        // A window that touches both left and top edges fills the rect, so it is not drawn
        // separately.
        if (x <= 0 && y <= 0) return null;
        return new Rect(Rect.X + x, Rect.Y + y, rw, rh);
    }
}
