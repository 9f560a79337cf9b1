namespace Daltarel.Core.Model;

/// The downscaled pixels of one source frame for the live preview — same bytes for RAW and
/// JPG/TIFF, so the preview pipeline is identical for both; only `FullWidth`/`FullHeight`
/// (for soft-proof scaling) and `IsRaw`/`Stats` (for the source-gain uniform) differ.
public sealed record FrameSource(
    int ProxyW,
    int ProxyH,
    float[] Proxy,
    SourceStats? Stats,
    int FullWidth,
    int FullHeight,
    bool IsRaw,
    string Wb = "film",
    bool Half = false)
{
    /// `gain = 2^EV[mode]` when `IsRaw && Stats != null`, else `1.0` — delegates to
    /// `SourceShape.Gain` so the rule lives in exactly one place.
    public double Gain(string mode) => Shape.Gain(mode);

    /// The shape-only view of this source — no pixels, no path.
    public SourceShape Shape =>
        new(FullWidth, FullHeight, IsRaw, Stats, Wb, ProxyW, ProxyH);

    /// Bytes held by the proxy pixels: `Proxy` is `ProxyW*ProxyH*3` floats; an empty proxy
    /// (a failed/instant source) is 0.
    public long Bytes => (long)Proxy.Length * sizeof(float);
}
