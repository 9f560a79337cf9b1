namespace Daltarel.Core.Engine;

/// <summary>Pan/zoom geometry for a displayed image. Zoom is relative to FIT; the fit
/// size is reported by whoever draws the image. Pan is in screen px from center.</summary>
public sealed class Viewport
{
    public const double MinZoom = 0.5;
    public const double MaxZoom = 8.0;

    public double Zoom { get; set; } = 1.0;
    public double PanX { get; set; }
    public double PanY { get; set; }

    /// <summary>Display scale factor; the 1:1 zoom is divided by it, so 100 % means one
    /// source pixel per device pixel.</summary>
    public double DisplayScale { get; set; } = 1.0;

    /// <summary>Long edge of the source image in pixels.</summary>
    public double SourceLong { get; set; }

    public double PanelW { get; private set; }
    public double PanelH { get; private set; }
    public double FitW { get; private set; }
    public double FitH { get; private set; }

    /// <summary>
    /// Zoom within 0.01 of 1.0 counts as fit.
    /// </summary>
    public bool IsFit => Math.Abs(Zoom - 1.0) < 0.01;

    public void Report(double panelW, double panelH, double fitW, double fitH)
    {
        PanelW = panelW; PanelH = panelH; FitW = fitW; FitH = fitH;
    }

    /// <summary>Fit rectangle: the image scaled to fit inside the panel less a margin on
    /// every side, keeping its aspect. Without an image size the whole inner area is returned.</summary>
    public static (double W, double H) FitRect(double panelW, double panelH, double imgW, double imgH, double margin = 24)
    {
        // The available area is at least 1 px, so a panel smaller than the margins still yields a
        // positive size.
        var aw = Math.Max(panelW - 2 * margin, 1);
        var ah = Math.Max(panelH - 2 * margin, 1);
        if (imgW <= 0 || imgH <= 0) return (aw, ah);
        var s = Math.Min(aw / imgW, ah / imgH);
        return (imgW * s, imgH * s);
    }

    /// <summary>The zoom (relative to fit) at which one source pixel fills one device pixel:
    /// the source long edge over the fit render's long edge, corrected by the display scale.</summary>
    public double OneToOne
    {
        get
        {
            var fitLong = Math.Max(FitW, FitH);
            if (fitLong <= 0 || SourceLong <= 0) return 1.0;
            // For example, with a 6000 px source, display scale 2 and a 1500 px fit long edge, 1:1
            // is zoom 2.
            return SourceLong / Math.Max(DisplayScale, 1e-6) / fitLong;
        }
    }

    /// <summary>
    /// For example, zoom 1 with OneToOne 2 reads as 50 %.
    /// </summary>
    public double ZoomPercent => Zoom / Math.Max(OneToOne, 1e-6) * 100.0;
    public double FitPercent => 100.0 / Math.Max(OneToOne, 1e-6);

    /// <summary>The displayed-percent rungs — round numbers as display LABELS only; the
    /// zoom model keeps its exact factors.</summary>
    public static readonly double[] Steps = { 25, 33, 50, 66, 100, 150, 200, 400 };

    /// <summary>The full ratio ladder: the display rungs within [50 % of fit, 800 % of fit],
    /// plus the FIT percent itself, sorted ascending.</summary>
    public double[] Ladder => Steps.Where(p => p >= FitPercent * 0.5 * 0.995
                                            && p <= FitPercent * 8 * 1.005)
        .Append(FitPercent).OrderBy(p => p).ToArray();

    /// <summary>The chip's true value: the landed percent, or plain "fit" when at fit or
    /// nothing has been reported yet.</summary>
    public string Label => IsFit || FitW <= 0 ? "fit" : $"{ZoomPercent:0}%";
    /// <summary>
    /// Uses the same 0.5 % slack as StepZoom, so the two agree on when a step is possible.
    /// </summary>
    public bool CanStep(int dir) => dir > 0
        ? ZoomPercent < Ladder[^1] * 0.995
        : ZoomPercent > Ladder[0] * 1.005;

    /// <summary>±1 along the ladder. Returns false at either end so the caller can say
    /// "you can't" instead of silently doing nothing.</summary>
    public bool StepZoom(int dir)
    {
        if (FitW <= 0) return false;
        var now = ZoomPercent;
        // The cast to double? lets "no rung" come back as null instead of 0.
        var to = dir > 0 ? Ladder.Cast<double?>().FirstOrDefault(p => p > now * 1.005)
                         : Ladder.Cast<double?>().LastOrDefault(p => p < now * 0.995);
        if (to is not double t) return false;
        SetZoomPercent(t);
        return true;
    }

    public void SetZoomPercent(double percent)
    {
        if (FitW <= 0) return;
        var fit = Math.Abs(percent - FitPercent) < 0.01;
        // Pan is scaled by the zoom ratio so the centre point stays put.
        var z = fit ? 1.0 : Math.Clamp(percent / 100.0 * OneToOne, MinZoom, MaxZoom);
        var ratio = z / Math.Max(Zoom, 1e-6);
        Zoom = z;
        if (fit) PanX = PanY = 0; // the FIT rung is an exact landing
        else { PanX *= ratio; PanY *= ratio; }
        ClampPan();
    }

    public void SetZoom(double z, double px, double py)
    {
        var newZ = Math.Clamp(z, MinZoom, MaxZoom);
        var cx = px - PanelW / 2;
        var cy = py - PanelH / 2;
        var ratio = newZ / Math.Max(Zoom, 0.0001);
        // Keeps the image point under (px, py) fixed. Offsets are measured from the panel centre.
        PanX = cx - (cx - PanX) * ratio;
        PanY = cy - (cy - PanY) * ratio;
        Zoom = newZ;
        if (IsFit) PanX = PanY = 0; // fit is an exact landing
        ClampPan();
    }

    /// <summary>Toggle between fit and 1:1, anchored at cursor (or panel center).</summary>
    public void ToggleOneToOne(double? px = null, double? py = null)
    {
        if (FitW <= 0) return;
        if (IsFit) SetZoom(OneToOne, px ?? PanelW / 2, py ?? PanelH / 2);
        else { Zoom = 1.0; PanX = PanY = 0; }
    }

    /// <summary>Snap back to perfectly centered fit (the "return to center" affordance).</summary>
    public void ToFit() { Zoom = 1.0; PanX = PanY = 0; }

    public void ClampPan()
    {
        if (FitW <= 0) return;
        // Pan is limited to half the overflow. An image no larger than the panel gets 0 and stays
        // centred.
        var maxX = Math.Max(0, (FitW * Zoom - PanelW) / 2);
        var maxY = Math.Max(0, (FitH * Zoom - PanelH) / 2);
        PanX = Math.Clamp(PanX, -maxX, maxX);
        PanY = Math.Clamp(PanY, -maxY, maxY);
    }

    public void PanBy(double dx, double dy)
    {
        // No panning at or just above fit.
        if (Zoom <= 1.001 || FitW <= 0) return;
        PanX += dx; PanY += dy; ClampPan();
    }

    public (double X, double Y, double W, double H) ImageRect()
    {
        var w = FitW * Zoom;
        var h = FitH * Zoom;
        return (PanelW / 2 + PanX - w / 2, PanelH / 2 + PanY - h / 2, w, h);
    }
}
