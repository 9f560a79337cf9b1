/*
 * Maps each preset block to its lowercase name, the JSON keys it owns and a localised title, and
 * lists the blocks in a fixed order. Parse recognises only the names of blocks in Order. The key
 * sets compare case-sensitively, so lookups must match exactly. Values not named in the switches
 * fall through to the Finish keys and title.
 */
namespace Daltarel.Core.Model;

/// Блоки пресета и их ключи JSON.
public static class PresetBlocks
{
    /// <summary>
    /// The lowercased enum name: Develop becomes develop.
    /// </summary>
    public static string Raw(this PresetBlock b) => b.ToString().ToLowerInvariant();

    /// <summary>
    /// An exact, case-sensitive match against Raw of each block in Order. The nullable cast lets an
    /// unknown string give null instead of the enum's default value.
    /// </summary>
    public static PresetBlock? Parse(string s)
        => Order.Cast<PresetBlock?>().FirstOrDefault(b => b!.Value.Raw() == s);

    /// Ключи JSON, принадлежащие блоку.
    public static IReadOnlySet<string> Keys(this PresetBlock b) => b switch
    {
        PresetBlock.Source => Set("src_exposure", "wb_mode", "wb_temp", "wb_tint"),
        PresetBlock.Light => Set("ev"),
        PresetBlock.Optics => Set("lens", "stop", "glow_mult", "glow_radius_mult", "distortion"),
        PresetBlock.Filter => Set("filter", "filter_amount", "filter_cut", "filter_cut_amount", "filter_diffusion", "filter_diffusion_amount",
                                  "filter_rays", "rays_angle", "filter_grad", "grad_pos", "grad_angle"),
        PresetBlock.Film => Set("stock", "format", "frame_size", "grain_mult", "grain_size_mult", "halation_mult", "interlayer",
                                "grain_rms", "format_120_cm", "peel_size", "plate_shift", "plate_pour"),
        PresetBlock.Develop => Set("push", "dev", "dev_temp_c", "dev_mottle", "c41_temp_c", "redscale", "expired_years", "dev_uneven", "intensify"),
        PresetBlock.Print => Set("paper", "print_ev", "grade", "print_black", "print_white", "paper_base", "print_cm", "sheet_cm",
                                 "print_texture", "inkjet_banding", "inkjet_feed", "crt_zoom", "crt_size_in", "crt_phosphor",
                                 "ink_roller", "coat", "coat_rough", "pickup", "relief",
                                 "border", "frame", "frame_rough", "frame_style", "instant_frame", "border_black"),
        _ => Set("plate_mark", "emboss_line", "blind_stamp", "stamp_text", "stamp_size",
                 "table", "table_width_cm", "mat", "mat_width_cm", "mat_bottom_weight", "mat_color", "mat_core",
                 "mat_bevel_mm", "mat_reveal_mm", "mat_reveal_color", "mat_grip_mm"),
    };

    /// <summary>
    /// With the ordinal comparer, keys match case-sensitively, so Stock is not stock.
    /// </summary>
    static HashSet<string> Set(params string[] k) => new(k, StringComparer.Ordinal);

    /// <summary>
    /// Union of the key sets of all given blocks: repeated blocks add nothing, and no blocks give
    /// an empty set.
    /// </summary>
    public static HashSet<string> Keys(IEnumerable<PresetBlock> blocks)
    {
        var all = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in blocks) all.UnionWith(b.Keys());
        return all;
    }

    /// Локализованный заголовок блока.
    public static string Title(this PresetBlock b) => b switch
    {
        PresetBlock.Source => Loc.T("block.source"),
        PresetBlock.Light => Loc.T("block.light"),
        PresetBlock.Optics => Loc.T("block.glass"),
        PresetBlock.Filter => Loc.T("block.filter"),
        PresetBlock.Film => Loc.T("block.film"),
        PresetBlock.Develop => Loc.T("block.dev"),
        PresetBlock.Print => Loc.T("block.print"),
        _ => Loc.T("block.finish"),
    };

    /// Все блоки по порядку.
    public static readonly PresetBlock[] Order =
    [
        PresetBlock.Source, PresetBlock.Light, PresetBlock.Optics, PresetBlock.Filter,
        PresetBlock.Film, PresetBlock.Develop, PresetBlock.Print, PresetBlock.Finish,
    ];
}
