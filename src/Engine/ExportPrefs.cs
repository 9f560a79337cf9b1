/*
 * Each getter reads a fresh AppSettings and falls back to a default when the stored value is
 * missing or not allowed. Each setter creates a new AppSettings, applies one change and saves it.
 */
namespace Daltarel.Core.Engine;

/// Remembers "last used" export options across launches.
public static class ExportPrefs
{
    static AppSettings S => new();

    /// <summary>
    /// Accepts the stored scale only if it is within 1e-9 of an entry in Scales; otherwise 1.
    /// </summary>
    public static double Scale { get => S.GetDouble("lastExportScale") is { } d && ExportMath.Scales.Any(s => Math.Abs(s - d) < 1e-9) ? d : 1; set => Save(s => s.Set("lastExportScale", value)); }
    public static bool Social { get => S.GetBool("lastExportSocial") ?? true; set => Save(s => s.Set("lastExportSocial", value)); }
    public static int SocialPx { get => S.GetDouble("lastExportSocialPx") is { } d && ExportMath.SocialTargets.Any(t => t.px == (int)d) ? (int)d : 1080; set => Save(s => s.Set("lastExportSocialPx", (double)value)); }
    /// <summary>
    /// First always finds a match because SocialPx only returns a px listed in SocialTargets.
    /// </summary>
    public static string SocialBy => ExportMath.SocialTargets.First(t => t.px == SocialPx).by;
    public static bool Reveal { get => S.GetBool("lastExportReveal") ?? false; set => Save(s => s.Set("lastExportReveal", value)); }
    /// <summary>
    /// Stored column counts outside 1..8 fall back to 6.
    /// </summary>
    public static int SheetCols { get => S.GetDouble("lastSheetCols") is { } d && d is >= 1 and <= 8 ? (int)d : 6; set => Save(s => s.Set("lastSheetCols", (double)value)); }

    static void Save(Action<AppSettings> a) { var s = new AppSettings(); a(s); s.Save(); }
}
