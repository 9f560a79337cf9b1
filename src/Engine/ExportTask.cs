namespace Daltarel.Core.Engine;

/// Running report for an export of N frames — frame/total, with an ETA derived from average per-frame time. FrameFraction is 0..1 for the frame currently being written.
public sealed class ExportTask(int total)
{
    public int Total { get; } = total;
    public int Done { get; set; }
    public string? CurrentName { get; set; }
    public double FrameFraction { get; set; }
    public List<double> FrameTimes { get; } = [];
    /// <summary>
    /// Counts the partial frame: with 2 of 4 done and the third half written, this is 0.625. A zero
    /// total gives 0.
    /// </summary>
    public double Fraction => Total == 0 ? 0 : Math.Clamp((Done + FrameFraction) / Total, 0, 1);
    /// <summary>
    /// Null until one frame time exists. Example: an average of 3 s, Total 10, Done 4 and
    /// FrameFraction 0.5 give 16.5 s.
    /// </summary>
    public double? RemainingSeconds => FrameTimes.Count == 0 ? null : FrameTimes.Average() * (Total - Done - FrameFraction);
}
