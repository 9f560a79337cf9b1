using System.Text.Json.Nodes;

namespace Daltarel.Core.Model;

/// <summary>Опции рендера поверх JSON-объекта; отсутствующие значения читаются из таблицы дефолтов
/// <see cref="Written"/>.</summary>
public sealed class RenderOptions
{
    /// <summary>
    /// Holds the passed object by reference without copying, so every Set and Reset changes the
    /// caller's JsonObject.
    /// </summary>
    public JsonObject O { get; }
    public RenderOptions(JsonObject o) { O = o; }

    /// <summary>Все ключи таблицы <see cref="Written"/> с их дефолтами, в порядке таблицы.</summary>
    public static RenderOptions Defaults()
    {
        JsonObject o = [];
        // Defaults are cloned because a JsonNode can have only one parent; attaching the shared
        // table node would break the next Defaults() or Reset call.
        foreach ((string key, JsonNode? def) in Written) o[key] = def?.DeepClone();
        return new(o);
    }

    public double D(string key)
    {
        // A value present in O wins, then a numeric default from the table, and 0 for any other
        // key.
        if (ZJson.Dbl(O, key) is { } v) return v;
        // A default is used only if its JSON type matches the requested type; otherwise the result
        // falls through to 0.
        // The default's JSON text is read, so an integer default such as the seed reads too.
        if (DefaultByKey.TryGetValue(key, out JsonNode? d) && d is JsonValue jv
            && double.TryParse(jv.ToJsonString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dv)) return dv;
        return 0;
    }
    /// <summary>
    /// Has no default fallback, so null means the key is unset in O.
    /// </summary>
    public double? DOpt(string key) => ZJson.Dbl(O, key);
    /// <summary>
    /// Gives false when O has no bool and the table has no bool default for the key.
    /// </summary>
    public bool B(string key) => ZJson.Bool(O, key)
        ?? (DefaultByKey.TryGetValue(key, out JsonNode? d) && d is JsonValue jv && jv.TryGetValue<bool>(out bool bv) && bv);
    public bool? BOpt(string key) => ZJson.Bool(O, key);
    /// <summary>
    /// Gives null when neither O nor the table holds a string for the key.
    /// </summary>
    public string? S(string key) => ZJson.Str(O, key)
        ?? (DefaultByKey.TryGetValue(key, out JsonNode? d) && d is JsonValue jv && jv.TryGetValue<string>(out string? sv) ? sv : null);

    public void Set(string key, double? v) => ZJson.Set(O, key, v);
    public void Set(string key, bool? v) => ZJson.Set(O, key, v);
    public void Set(string key, string v) => ZJson.Set(O, key, v);

    public RenderOptions Clone() => new(ZJson.Clone(O));

    /// <summary>
    /// Вернуть ключам дефолт — deep-клон значения из таблицы <see cref="Written"/>. Ключи без дефолта,
    /// входящие в <see cref="Optional"/>, удаляются; прочие не трогаются.
    /// </summary>
    public void Reset(IEnumerable<string> keys)
    {
        foreach (string k in keys)
        {
            // Keys that are neither defaulted nor optional stay as they are.
            if (DefaultByKey.TryGetValue(k, out JsonNode? d)) O[k] = d?.DeepClone();
            else if (Optional.Contains(k)) O.Remove(k);
        }
    }

    /// <summary>Контентное равенство(DeepEquals по всему объекту), для быстрого сравнения рендер-опций.</summary>
    public bool ContentEquals(RenderOptions other) => JsonNode.DeepEquals(O, other.O);

    /// <summary>Необязательные ключи без дефолта: при сбросе удаляются.</summary>
    public static readonly IReadOnlySet<string> Optional = new HashSet<string>(
        ["filter", "filter_cut", "filter_diffusion", "filter_rays", "filter_grad",
         "frame_size", "seed_variants", "table", "card_outside", "crop", "paper_base", "sheet_cm",
         "crt_size_in", "crt_phosphor", "ink_roller", "coat", "coat_rough", "pickup", "relief",
         "plate_mark", "mat", "mat_color", "mat_core", "mat_reveal_color", "emboss_line",
         "blind_stamp", "stamp_text"], StringComparer.Ordinal);

    /// <summary>Таблица дефолтов: порядок ключей и их значения.</summary>
    public static readonly IReadOnlyList<(string Key, JsonNode? Default)> Written =
    [
        ("src_exposure", "auto"), ("wb_mode", "film"), ("ev", 0.0), ("wb_temp", 0.0), ("wb_tint", 0.0), ("stop", 0.0),
        ("filter_amount", 1.0), ("filter_cut_amount", 1.0), ("filter_diffusion_amount", 1.0), ("rays_angle", 0.0),
        ("grad_pos", 0.0), ("grad_angle", 0.0), ("glow_mult", 1.0), ("glow_radius_mult", 1.0),
        ("distortion", true), ("format", "135"),
        ("push", 0.0), ("dev", "standard"), ("dev_temp_c", 21.0), ("dev_mottle", 1.0), ("dev_uneven", 0.0),
        ("c41_temp_c", 30.0), ("redscale", false), ("expired_years", 0.0),
        ("plate_shift", 1.0), ("plate_pour", 1.0), ("intensify", 0.0),
        ("grain_mult", 1.0), ("grain_size_mult", 1.0), ("interlayer", false),
        ("grain_rms", false), ("grain_engine", "growth"), ("format_120_cm", 6.0), ("crop_gate", "full"),
        ("repro_raster", "auto"), ("inkjet_feed", "long"),
        ("master_cap", true), ("halation_mult", 1.0),
        ("seed", 20260821), ("print_ev", 0.0), ("grade", 2.0),
        ("print_black", 0.0), ("print_white", 0.0), ("border", 0.0), ("border_black", false),
        ("frame", 0.0), ("frame_rough", 1.0), ("frame_style", "none"), ("instant_frame", true),
        ("table_width_cm", 3.0), ("rotate", 0), ("mirror", false),
        ("peel_size", "3x4"),
        ("print_cm", 30.0), ("print_texture", 1.0), ("inkjet_banding", 1.0),
        ("crt_zoom", 1.0),                                                                          // увеличение экрана монитора.
        ("stamp_size", "m"),
        ("mat_width_cm", 6.0), ("mat_bottom_weight", 1.12), ("mat_bevel_mm", 1.6),
        ("mat_reveal_mm", 6.0), ("mat_grip_mm", 4.0),
        ("social_px", 1080), ("social_by", "width"), ("social_crop45", false),
    ];

    /// <summary>
    /// Keys in Written must be unique and are matched case-sensitively; a duplicate makes
    /// ToDictionary throw during type initialisation.
    /// </summary>
    private static readonly Dictionary<string, JsonNode?> DefaultByKey =
        Written.ToDictionary(w => w.Key, w => w.Default, StringComparer.Ordinal);
}
