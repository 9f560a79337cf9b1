using System;

namespace Daltarel.Core.Engine;

/// <summary>
/// Crop aspect ladder and titles: free and format first, fixed ratios after; exact square / series
/// values → «N:M», any other ratio «x:1».
/// </summary>
public readonly record struct CropAspectKind(string Kind, double Value = 0)
{
    public static readonly CropAspectKind Free = new("free");
    public static readonly CropAspectKind Format = new("format");
    public static CropAspectKind Ratio(double v) => new("ratio", v);

    public static readonly CropAspectKind[] Ladder =
        [Free, Format, Ratio(1), Ratio(1.25), Ratio(1.5), Ratio(4.0 / 3), Ratio(16.0 / 9)];

    private static readonly (int w, int h, double v)[] Named =
        [(1, 1, 1), (5, 4, 1.25), (3, 2, 1.5), (4, 3, 4.0 / 3), (16, 9, 16.0 / 9)];

    /// <summary>
    /// Title for this aspect; <paramref name="portrait"/> flips N:M (free and format are localized).
    /// </summary>
    public string Title(bool portrait)
    {
        if (Kind == "free")
        {
            return Loc.T("crop.ratio.free");
        }

        if (Kind == "format")
        {
            return Loc.T("crop.ratio.format");
        }

        double a = Value;
        foreach ((int w, int h, double v) in Named)
        {
            // Tolerance absorbs float drift, so Ladder values computed the same way as Named
            // entries always get an N:M title.
            if (Math.Abs(v - a) < 1e-6)
            {
                return portrait ? $"{h}:{w}" : $"{w}:{h}";
            }
        }

        // Unnamed ratios are inverted for portrait rather than swapped, so 1.6 in portrait is
        // labelled from 0.625.
        return RatioLabel(portrait ? 1 / a : a);
    }

    public static string RatioLabel(double asp)
    {
        // Looser tolerance than Title's, so near-square values still read 1:1.
        return Math.Abs(asp - 1) < 0.005 ? "1:1" : Fmt.Number(asp, 2) + ":1";
    }
}
