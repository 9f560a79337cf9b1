/*
 * Compares two sets of process settings and names the knobs that differ, either as one label or as
 * a full list. Each knob in the registry maps a display key and a localization key to one or more
 * recipe option names, and it counts as changed when any of those options differ. An option
 * missing from the settings is read from the defaults, so a missing key and an explicit default
 * value compare equal. Change checks stock, lens, paper, then a matching lens glow disc, then
 * knobs in registry order; Differences collects all of these except the disc.
 */
using System.Text.Json.Nodes;
using Daltarel.Core.Model;
namespace Daltarel.Core.Engine;
public static class Knobs
{
    /// <summary>Реестр ручек процесса: ключ, ключ подписи и опции рецепта.</summary>
    public static readonly Knob[] All = {
        new("ev", "knob.ev", new[]{"ev"}),
        new("srcExposure", "knob.srcExposure", new[]{"src_exposure"}),
        new("wbMode", "knob.wbMode", new[]{"wb_mode"}),
        new("wbTemp", "knob.wbTemp", new[]{"wb_temp"}),
        new("wbTint", "knob.wbTint", new[]{"wb_tint"}),
        new("stop", "knob.stop", new[]{"stop"}),
        new("glowMult", "knob.glowMult", new[]{"glow_mult"}),
        new("glowRadiusMult", "knob.glowRadiusMult", new[]{"glow_radius_mult"}),
        new("distortion", "knob.distortion", new[]{"distortion"}),
        new("filterCut", "knob.filterCut", new[]{"filter_cut", "filter"}),
        new("filterCutAmount", "knob.filterCutAmount", new[]{"filter_cut_amount"}),
        new("filterDiffusion", "knob.filterDiffusion", new[]{"filter_diffusion"}),
        new("filterDiffusionAmount", "knob.filterDiffusionAmount", new[]{"filter_diffusion_amount"}),
        new("format", "knob.format", new[]{"format"}),
        new("push", "knob.push", new[]{"push"}),
        new("dev", "knob.dev", new[]{"dev"}),
        new("devTempC", "knob.devTempC", new[]{"dev_temp_c"}),
        new("devMottle", "knob.devMottle", new[]{"dev_mottle"}),
        new("devUneven", "knob.devUneven", new[]{"dev_uneven"}),
        new("c41TempC", "knob.c41TempC", new[]{"c41_temp_c"}),
        new("redscale", "knob.redscale", new[]{"redscale"}),
        new("expiredYears", "knob.expiredYears", new[]{"expired_years"}),
        new("plateShift", "knob.plateShift", new[]{"plate_shift"}),
        new("platePour", "knob.platePour", new[]{"plate_pour"}),
        new("intensify", "knob.intensify", new[]{"intensify"}),
        new("grainMult", "knob.grainMult", new[]{"grain_mult"}),
        new("grainSizeMult", "knob.grainSizeMult", new[]{"grain_size_mult"}),
        new("halationMult", "knob.halationMult", new[]{"halation_mult"}),
        new("printEv", "knob.printEv", new[]{"print_ev"}),
        new("grade", "knob.grade", new[]{"grade"}),
        new("printBlack", "knob.printBlack", new[]{"print_black"}),
        new("printWhite", "knob.printWhite", new[]{"print_white"}),
        new("sheetCm", "knob.sheetCm", new[]{"sheet_cm"}),
        new("inkjetBanding", "knob.inkjetBanding", new[]{"inkjet_banding"}),
        new("inkjetFeed", "knob.inkjetFeed", new[]{"inkjet_feed"}),
        new("crtZoom", "knob.crtZoom", new[]{"crt_zoom","crt_size_in"}),
        new("crtPhosphor", "knob.crtPhosphor", new[]{"crt_phosphor"}),
        new("border", "knob.border", new[]{"border"}),
        new("borderBlack", "knob.borderBlack", new[]{"border_black"}),
        new("frameStyle", "knob.frameStyle", new[]{"frame_style","frame"}),
        new("frameRough", "knob.frameRough", new[]{"frame_rough"}),
        new("instantFrame", "knob.instantFrame", new[]{"instant_frame"}),
        new("paperBase", "knob.paperBase", new[]{"paper_base"}),
        new("printCm", "knob.printCm", new[]{"print_cm"}),
        new("printTexture", "knob.printTexture", new[]{"print_texture"}),
        new("inkRoller", "knob.inkRoller", new[]{"ink_roller"}),
        new("coat", "knob.coat", new[]{"coat"}),
        new("coatRough", "knob.coatRough", new[]{"coat_rough"}),
        new("pickup", "knob.pickup", new[]{"pickup"}),
        new("relief", "knob.relief", new[]{"relief"}),
        new("plateMark", "knob.plateMark", new[]{"plate_mark"}),
        new("table", "knob.table", new[]{"table"}),
        new("tableWidthCm", "knob.tableWidthCm", new[]{"table_width_cm"}),
        new("mat", "knob.mat", new[]{"mat"}),
        new("matWidthCm", "knob.matWidthCm", new[]{"mat_width_cm"}),
        new("filterGrad", "knob.filterGrad", new[]{"filter_grad"}),
        new("gradPos", "knob.gradPos", new[]{"grad_pos"}),
        new("gradAngle", "knob.gradAngle", new[]{"grad_angle"}),
        new("filterRays", "knob.filterRays", new[]{"filter_rays"}),
        new("raysAngle", "knob.raysAngle", new[]{"rays_angle"}),
        new("format120Cm", "knob.format120Cm", new[]{"format_120_cm"}),
        new("peelSize", "knob.peelSize", new[]{"peel_size"}),
        new("interlayer", "knob.interlayer", new[]{"interlayer"}),
        new("grainRms", "knob.grainRms", new[]{"grain_rms"}),
        new("embossLine", "knob.embossLine", new[]{"emboss_line"}),
        new("blindStamp", "knob.blindStamp", new[]{"blind_stamp"}),
        new("stampText", "knob.stampText", new[]{"stamp_text"}),
        new("stampSize", "knob.stampSize", new[]{"stamp_size"}),
        new("matColor", "knob.matColor", new[]{"mat_color"}),
        new("matCore", "knob.matCore", new[]{"mat_core"}),
        new("matBottomWeight", "knob.matBottomWeight", new[]{"mat_bottom_weight"}),
        new("matBevelMm", "knob.matBevelMm", new[]{"mat_bevel_mm"}),
        new("matRevealMm", "knob.matRevealMm", new[]{"mat_reveal_mm"}),
        new("matRevealColor", "knob.matRevealColor", new[]{"mat_reveal_color"}),
        new("matGripMm", "knob.matGripMm", new[]{"mat_grip_mm"}),
    };
    /// <summary>
    /// A knob with several option names, such as filter_cut and filter, is marked changed when
    /// either name differs. It is still reported only once. The position of a knob in All decides
    /// which knob Change reports first.
    /// </summary>
    public sealed record Knob(string Key, string NameKey, string[] Options);

    /// <summary>
    /// Takes the node from the settings when the key is present, even if that node is JSON null.
    /// Otherwise it takes the default, and returns null when neither has the key. For example, if a
    /// lacks "ev" and b sets ev to the default value, both sides resolve to the same value.
    /// </summary>
    static JsonNode? Value(RenderOptions o, string k) =>
        o.O.TryGetPropertyValue(k, out var v) ? v : RenderOptions.Defaults().O.TryGetPropertyValue(k, out var d) ? d : null;

    /// <summary>Числа сравниваются как double; прочее — через DeepEquals.</summary>
    public static bool Same(RenderOptions a, RenderOptions b, string k)
    {
        JsonNode? va = Value(a, k), vb = Value(b, k);
        // Takes the numeric path only when both sides are JsonValue nodes that read as double.
        // Integer 1 and 1.0 then compare by value with exact equality, not the 1e-6 tolerance that
        // Disc uses.
        if (va is JsonValue jva && vb is JsonValue jvb
            && jva.TryGetValue<double>(out var da) && jvb.TryGetValue<double>(out var db))
            return da == db;
        // Covers strings, objects, arrays and null. Two absent values are both null and count as
        // equal.
        return JsonNode.DeepEquals(va, vb);
    }

    /// <summary>
    /// Keeps registry order, and each knob appears at most once however many of its options differ.
    /// Names are localized at the time of the call.
    /// </summary>
    public static List<(string Key, string Name)> KnobDiffs(RenderOptions a, RenderOptions b) =>
        All.Where(k => k.Options.Any(o => !Same(a, b, o))).Select(k => (k.Key, Loc.T(k.NameKey))).ToList();

    /// <summary><b>Одна</b> подпись верхней строки прогресса (null, если смены нет).</summary>
    public static (string Key, string Msg)? Change(ProcessSettings old, ProcessSettings @new, ProfileStore? store = null)
    {
        // Order matters because the first difference found is the only one returned. A stock
        // change hides every other change.
        if (old.Stock != @new.Stock) return ("stock", Loc.T("knob.stock"));
        if (old.Lens != @new.Lens) return ("lens", Loc.T("knob.lens"));
        if (old.Paper != @new.Paper) return ("paper", Loc.T("knob.paper"));
        // Runs only when a store is supplied and both glow options changed. The new values are
        // looked up among the new lens's discs, so a preset disc is named instead of a glow knob.
        // If only one multiplier changed, or no disc matches, the code falls through to the knob
        // list.
        if (store != null && !Same(old.Options, @new.Options, "glow_mult") && !Same(old.Options, @new.Options, "glow_radius_mult"))
            if (Disc(store, @new.Lens, @new.Options.D("glow_mult"), @new.Options.D("glow_radius_mult")) is { } disc)
                return ("disc", Loc.T("knob.disc", new Dictionary<string,object?>{["name"]=disc.Name}));
        // The list pattern takes the first differing knob. Its (Key, Name) tuple becomes the
        // nullable return value.
        if (KnobDiffs(old.Options, @new.Options) is [var f, ..]) return f;
        // Reached when no registry knob differs. A generic label still appears if ContentEquals
        // finds any other difference, and null is returned only when the settings are
        // content-equal.
        return old.ContentEquals(@new) ? null : ("process", Loc.T("knob.process"));
    }

    /// <summary><b>Полный</b> список отличий (лимит UI — отдельно).</summary>
    public static List<(string Key, string Name)> Differences(ProcessSettings old, ProcessSettings @new)
    {
        // Unlike Change, this never yields the disc or generic process labels. It returns an empty
        // list when nothing tracked differs.
        var keys = new List<(string, string)>();
        if (old.Stock != @new.Stock) keys.Add(("stock", Loc.T("knob.stock")));
        if (old.Lens != @new.Lens) keys.Add(("lens", Loc.T("knob.lens")));
        if (old.Paper != @new.Paper) keys.Add(("paper", Loc.T("knob.paper")));
        keys.AddRange(KnobDiffs(old.Options, @new.Options));
        return keys;
    }

    /// <summary>Диски свечения линзы из профиля «lenses» (массив «discs»): glow_mult и
    /// glow_radius_mult; нет профиля или массива — пустой список.</summary>
    public static List<SieveDisc> Discs(ProfileStore store, string lens) =>
        store.Load("lenses", lens)?["discs"] is JsonArray a
            ? a.OfType<JsonObject>().Select(d => new SieveDisc(
                ZJson.Str(d, "id") ?? "",
                Loc.Pick(ZJson.Str(d, "name"), ZJson.Str(d, "name_en")) ?? "",
                ZJson.Dbl(d, "glow_mult") ?? 1, ZJson.Dbl(d, "glow_radius_mult") ?? 1)).ToList() : new();

    /// <summary>
    /// When a profile entry lacks them, Id and Name are empty strings and both multipliers default
    /// to 1. A disc without multipliers therefore matches the neutral values 1 and 1 in Disc.
    /// </summary>
    public sealed record SieveDisc(string Id, string Name, double GlowMult, double GlowRadiusMult);

    /// <summary>Диск, у которого оба множителя совпадают с заданными с точностью 1e-6.</summary>
    public static SieveDisc? Disc(ProfileStore store, string lens, double mult, double radius) =>
        Discs(store, lens).FirstOrDefault(d =>
            Math.Abs(d.GlowMult - mult) < 1e-6 && Math.Abs(d.GlowRadiusMult - radius) < 1e-6);
}
