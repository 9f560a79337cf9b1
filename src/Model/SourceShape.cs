namespace Daltarel.Core.Model;

/// The shape-of-source facts: full size, RAW-ness, the scene-linear statistics and the proxy
/// white balance, plus the proxy size.
public sealed record SourceShape(
    int FullWidth,
    int FullHeight,
    bool IsRaw,
    SourceStats? Stats,
    string Wb,
    int ProxyW = 0,
    int ProxyH = 0)
{
    /// `gain = 2^EV[mode]` when `IsRaw && Stats != null`, else `1.0`.
    public double Gain(string mode) =>
        IsRaw && Stats is { } s ? Native.SourceGain(SourceRules.Exposure(mode), s) : 1.0;
}
