using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Daltarel.Core.Engine;

namespace Daltarel.Core.Model;

/// <summary>Pure operations over a loaded <see cref="ProcessSettings"/>; what the Workbench edits
/// and what undo snapshots.</summary>
public static class ProcessOps
{
    /// <summary>Upper bound, in years, on what the UI shows for <c>expired_years</c> on instant
    /// films. Applied on <i>presentation only</i>: the stored option keeps its full value.</summary>
    public const double InstantYearsMax = 40;

    /// <summary>
    /// Replace the model's parameters with a preset — only the blocks it contains or, if given,
    /// the blocks in <paramref name="limit"/>. A stock or lens the preset does not name keeps its
    /// current selection; options outside the applied blocks stay unchanged.
    /// </summary>
    /// <remarks>
    /// Pass <paramref name="store"/> so the crt.zoom migration runs on the applied options too.
    /// </remarks>
    public static void ApplyPreset(this ProcessSettings p, PresetDocument doc,
                                   IReadOnlyCollection<PresetBlock>? limit = null,
                                   ProfileStore? store = null)
    {
        // A given limit is used in place of the preset's blocks, not intersected with them.
        var blocks = limit ?? doc.Blocks;
        var keys = PresetBlocks.Keys(blocks);
        var (stock, lens, paper) = doc.References(blocks);
        // A stock or lens the preset leaves unnamed keeps the current one, but a missing paper
        // clears the selection to "".
        if (keys.Contains("stock") && stock is not null) p.Stock = stock;
        if (keys.Contains("lens") && lens is not null) p.Lens = lens;
        if (keys.Contains("paper")) p.Paper = paper ?? "";
        // The applied keys are reset first, so keys the preset omits within those blocks go back
        // to defaults instead of keeping old values.
        p.Options.Reset(keys);
        foreach (var (k, v) in doc.OptsFor(blocks))
            p.Options.O[k] = v?.DeepClone();
        if (store is not null) p.MigrateCrtZoom(store);
        p.PresetName = doc.Name;
        // Applying leaves a clean state, which Edited then uses as the baseline for later edits.
        p.Modified = false;
    }

    /// <summary>Reset the options of the named blocks to neutral defaults (the sheet size is taken
    /// from the neutral settings). <paramref name="identity"/> is the UI's "Neutral" button: the
    /// stock/lens/paper selections return too.</summary>
    public static void ResetBlocks(this ProcessSettings p, IReadOnlyCollection<PresetBlock> blocks,
                                   bool identity = false)
    {
        var fresh = ProcessSettings.Neutral();
        var keys = PresetBlocks.Keys(blocks);
        p.Options.Reset(keys);
        // After the reset, the sheet size is set from Neutral() instead of being left as cleared.
        if (keys.Contains("sheet_cm")) p.Options.Set("sheet_cm", fresh.Options.DOpt("sheet_cm"));
        if (!identity) return;
        if (keys.Contains("stock")) p.Stock = fresh.Stock;
        if (keys.Contains("lens")) p.Lens = fresh.Lens;
        if (keys.Contains("paper")) p.Paper = fresh.Paper;
    }

    /// <summary>
    /// The settings the user's last edit implies: a copy of the new snapshot, marked modified when
    /// a preset is applied and the edit changed something (or it was already modified). A change
    /// of preset, or a return to unmodified, is taken as it is.
    /// </summary>
    public static ProcessSettings Edited(ProcessSettings old, ProcessSettings @new)
    {
        var r = @new.Clone();
        // A different preset name, or a change from modified to unmodified (for example an undo),
        // is taken as it is.
        if (old.PresetName != @new.PresetName || (old.Modified && !@new.Modified)) return r;
        bool changed = old.Stock != @new.Stock || old.Lens != @new.Lens || old.Paper != @new.Paper
                       || !old.Options.ContentEquals(@new.Options);
        // Without a preset, the result is never marked modified. Once modified, it stays so even
        // if a later edit restores the original values.
        r.Modified = old.PresetName is not null && (old.Modified || changed);
        return r;
    }

    /// <summary>Select the paper of a print process. The paper-owned options (base, coat, roller,
    /// pickup, relief, plate mark) are cleared so the previous base's settings do not carry over.</summary>
    public static void SelectPrintProcess(this ProcessSettings p, string paperId)
    {
        p.Paper = paperId;
        foreach (var k in new[] { "paper_base", "coat", "coat_rough", "ink_roller", "pickup", "relief", "plate_mark" })
            p.Options.O.Remove(k);
    }

    /// <summary>
    /// A variant-level paper choice within the same process: the base does not change, so the
    /// options stay.
    /// </summary>
    public static void SelectPaperVariant(this ProcessSettings p, string paperId) => p.Paper = paperId;

    /// <summary>The years the UI shows for a stock: instant films are capped at
    /// <see cref="InstantYearsMax"/>.</summary>
    public static double ShownYears(double years, string stock, ProfileStore store) =>
        store.FilmType(stock) == "instant" ? Math.Min(years, InstantYearsMax) : years;

    /// <summary>Gallery caption: white balance and lens ▸ film ▸ development.</summary>
    public static string Summary(ProcessSettings p, ProfileStore store)
    {
        RenderOptions o = p.Options;
        var inv = CultureInfo.InvariantCulture;
        string film = ShortName(p.Stock);
        // A value of 0.5 prints as "+0.5" and -1 prints as "-1".
        if (o.D("ev") != 0) film += " " + o.D("ev").ToString("+0.##;-0.##", inv);
        if (o.B("redscale")) film += " REDSCALE";
        if (o.D("expired_years") > 0)
        {
            double ySh = ShownYears(o.D("expired_years"), p.Stock, store);
            film += Loc.T("summary.expired", ("n", Fmt.Number(ySh, 0)));
        }
        // The third format section makes a zero print as "+0", so temp 0 and tint 5 give "+0" and
        // "+5".
        string wb = o.D("wb_temp") != 0 || o.D("wb_tint") != 0
            ? Loc.T("summary.wb", ("temp", o.D("wb_temp").ToString("+0;-0;+0", inv)), ("tint", o.D("wb_tint").ToString("+0;-0;+0", inv)))
            : "";
        string lens = ShortName(p.Lens);
        // The sign is U+2212 MINUS SIGN, so a stop of 1.5 shows as " −1.5".
        if (o.D("stop") > 0) lens += " −" + o.D("stop").ToString("0.##", inv);
        return $"{wb}{lens} ▸ {film} ▸ {DevSummary(p, store)}";
    }

    /// <summary>Development facet of the caption: the bath temperature for instant films, "E-6" for
    /// slides, otherwise the first three letters of the applied developer, with any push.</summary>
    public static string DevSummary(ProcessSettings p, ProfileStore store)
    {
        RenderOptions o = p.Options;
        var inv = CultureInfo.InvariantCulture;
        var def = store.Load("films", p.Stock);
        // Instant films show only the bath temperature with no decimals, and no push.
        if (def is not null && ZJson.Str(def, "type") == "instant")
            return o.D("dev_temp_c").ToString("0", inv) + "°C";
        // The user's choice, or the developer the profile actually applies.
        string m = def is null
            ? o.S("dev") ?? "standard"
            : ProfileFacts.AppliedDeveloper(o.S("dev") ?? "standard", def);
        // The slice copes with names shorter than three letters, and "standard" gives "STA".
        // Slides always show "E-6", but a push is still appended.
        string tag = def is not null && ZJson.Str(def, "type") == "slide" ? "E-6" : m[..Math.Min(3, m.Length)].ToUpperInvariant();
        if (o.D("push") != 0) tag += " PUSH" + o.D("push").ToString("+0.##;-0.##", inv);
        return tag;
    }

    /// <summary>Upper-cased id with '_' shown as '-' and a space between a letter and a following
    /// digit once three characters are written, e.g. exp400 → EXP 400.</summary>
    public static string ShortName(string id)
    {
        var sb = new StringBuilder();
        char? prev = null;
        foreach (char c in id.ToUpperInvariant())
        {
            // An underscore is stored as the previous character, so "abc_4" gives "ABC-4" with no
            // space.
            if (c == '_') { sb.Append('-'); prev = c; continue; }
            // No space is added before three characters are written, so "ab1" stays "AB1".
            if (prev is char pr && char.IsLetter(pr) && char.IsDigit(c) && sb.Length >= 3) sb.Append(' ');
            sb.Append(c); prev = c;
        }
        return sb.ToString();
    }
}
