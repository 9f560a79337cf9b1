using System.Text.Json.Nodes;
using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

/// <summary>The clamp ceilings. <see cref="MasterLong"/> bounds master and proof;
/// <see cref="GrainLong"/> the wider print-res cap, null when the engine reports
/// no separate ceiling.</summary>
public static class Caps
{
    public readonly record struct Of(int MasterLong, int? GrainLong);

    /// <summary>The frame's clamp ceilings, from the engine's cap pass.
    /// <paramref name="shape"/> is the source's decoded (w, h); null when no
    /// file is loaded.</summary>
    public static Of For(Project project, Frame f, string? cropGate,
        (int w, int h)? shape)
    {
        var process = project.EffectiveProcess(f);
        if (process is null) return new Of(0, null);
        var opts = CoreOptions.For(project, f, cropGate, false, null, null, null);
        int w = shape?.w ?? 0, h = shape?.h ?? 0;
        // Without a positive decoded shape the crop is dropped, so the engine never crops the 1x1
        // placeholder passed below.
        if (w <= 0 || h <= 0) opts.Remove("crop");
        var (masterLong, grainLong) = Native.FrameCaps(Math.Max(w, 1), Math.Max(h, 1),
            opts.ToJsonString(), process.Stock);
        // A non-positive print-res cap from the engine means no separate ceiling.
        return new Of(masterLong, grainLong > 0 ? grainLong : null);
    }

    /// <summary>A master cap decoded into source pixels: the crop scales the
    /// canvas. Unchanged when uncropped or when the cap is not positive.</summary>
    public static int DecodeCapLong(int masterLong, Frame f, (int w, int h)? shape)
    {
        if (masterLong <= 0 || f.Crop is null) return masterLong;
        // Rounded to the nearest pixel; for example, 4000 at a factor of 1.25 gives 5000.
        return (int)Math.Round(masterLong * Tiers.CropDecodeFactor(
            f.Crop, shape?.w ?? 0, shape?.h ?? 0));
    }
}
