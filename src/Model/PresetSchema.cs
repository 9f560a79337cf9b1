namespace Daltarel.Core.Model;

/// <summary>
/// The .zpreset contract. Keys, ranges and enum sets form ONE vocabulary for the
/// editor and the file. Keys that moved between format versions are resolved by
/// <see cref="LegacyMovedKeys"/>.
/// </summary>
public static class PresetSchema
{
    /// <summary>Wire format written into every file. A reader that meets a higher number says so instead of mangling.</summary>
    public const int FormatVersion = 4;

    /// <summary>
    /// Stored without the leading dot.
    /// </summary>
    public const string FileExtension = "zpreset";

    /// <summary>Anchors for the neutral path: the ids an absent key stands for.</summary>
    public const string NeutralStock = "digital_negative";
    public const string NeutralLens = "modern_clean";
    public const string NeutralPaper = "color_scan";

    /// <summary>Blocks a file's format version may carry: a format-3 file never heard of the frame block and must not overwrite anything with it.</summary>
    public static PresetBlock[] BlocksInFormat(int format) => format < 4
        ? PresetBlocks.Order.Where(b => b != PresetBlock.Source).ToArray()
        : PresetBlocks.Order;

    /// <summary>
    /// Keys a file older than format 3 means at their OLD address: the border and
    /// the crop tool's frame styles lived under Finish until the move to Print.
    /// </summary>
    public static readonly IReadOnlySet<string> MovedToPrint = new HashSet<string>(StringComparer.Ordinal)
        { "border", "frame", "frame_rough", "frame_style", "instant_frame" };

    /// <summary>
    /// The white-balance triplet at the OLD format-3 address (Filter block). A Filter
    /// block without a Source block means those three are read at the new block.
    /// </summary>
    public static readonly IReadOnlySet<string> MovedToSource = new HashSet<string>(StringComparer.Ordinal)
        { "wb_mode", "wb_temp", "wb_tint" };

    /// <summary>Keys an older file carries at their previous address, given its format and the blocks it holds.</summary>
    public static IReadOnlySet<string> LegacyMovedKeys(int format, IReadOnlyCollection<PresetBlock> blocks)
    {
        // Ordinal, like every key set here, so key matching is case-sensitive.
        var moved = new HashSet<string>(StringComparer.Ordinal);
        // Border and frame keys are read at the old Finish address only for files older than
        // format 3 that carry a Finish block.
        if (format < 3 && blocks.Contains(PresetBlock.Finish))
            moved.UnionWith(MovedToPrint);
        // A format-3 file that has a Filter block but no Source block still holds the
        // white-balance triplet under Filter. Once a Source block is present, the keys are read
        // there as normal.
        if (format < 4 && blocks.Contains(PresetBlock.Filter) && !blocks.Contains(PresetBlock.Source))
            moved.UnionWith(MovedToSource);
        // Empty for format 4 and later, since neither condition can hold. Example: a format-2 file
        // with Finish and Filter but no Source gets all eight keys.
        return moved;
    }

    /// <summary>The frame block's keys.</summary>
    public static readonly IReadOnlySet<string> FrameOnly = new HashSet<string>(StringComparer.Ordinal)
        { "crop", "crop_angle", "rotate", "mirror" };

    /// <summary>
    /// Settings that stay in the app: per-scene, per-machine, or transient, plus the
    /// frame block's keys. The unknown-key sweep spares anything in this set.
    /// </summary>
    public static readonly IReadOnlySet<string> Never = new HashSet<string>(FrameOnly, StringComparer.Ordinal)
        { "seed", "seed_variants", "master_cap", "card_outside", "grain_engine",
          "social_px", "social_by", "social_crop45", "crop_gate", "repro_raster" };

    /// <summary>
    /// name → (min, max), the engine's clamps.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (double Min, double Max)> Ranges =
        new Dictionary<string, (double Min, double Max)>
    {
        // The default string comparer is ordinal, so range lookups are case-sensitive like the
        // sets.
        ["ev"] = (-6, 6), ["push"] = (-2, 3), ["stop"] = (0, 8),
        ["wb_temp"] = (-600, 600), ["wb_tint"] = (-150, 150),
        ["filter_amount"] = (0, 3), ["filter_cut_amount"] = (0, 3), ["filter_diffusion_amount"] = (0, 3),
        ["grain_mult"] = (0, 5), ["grain_size_mult"] = (0.1, 5), ["halation_mult"] = (0, 5),
        ["print_ev"] = (-4, 4), ["grade"] = (0, 5), ["print_black"] = (0, 1), ["print_white"] = (0, 1),
        ["border"] = (0, 0.5), ["frame"] = (0, 0.2), ["frame_rough"] = (0, 2),
        ["print_cm"] = (5, 200), ["sheet_cm"] = (5, 200), ["print_texture"] = (0, 3), ["inkjet_banding"] = (0, 2),
        ["expired_years"] = (0, 80), ["plate_shift"] = (0, 3), ["plate_pour"] = (0, 3),
        ["intensify"] = (0, 1), ["crt_zoom"] = (1, 10), ["crt_size_in"] = (5, 32),
        ["rays_angle"] = (-90, 90), ["grad_pos"] = (-1, 1), ["grad_angle"] = (-180, 180),
        ["coat_rough"] = (0, 3),
        ["pickup"] = (0.05, 1), ["relief"] = (0, 3), ["ink_roller"] = (0, 1),
        ["glow_mult"] = (0, 4), ["glow_radius_mult"] = (0.1, 4), ["dev_temp_c"] = (4, 38),
        ["dev_mottle"] = (0, 3), ["dev_uneven"] = (0, 3), ["c41_temp_c"] = (18, 37.8),
        ["table_width_cm"] = (0.5, 15), ["mat_width_cm"] = (1.5, 15),
        ["mat_bottom_weight"] = (1.0, 1.4), ["mat_bevel_mm"] = (0.6, 4),
        ["mat_reveal_mm"] = (2, 15), ["mat_grip_mm"] = (2, 10),
        ["format_120_cm"] = (6, 9),
    };

    /// <summary>
    /// Enum settings and the set of values each may take.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> Enums =
        new Dictionary<string, IReadOnlySet<string>>
    {
        ["format"] = S("135", "120", "sheet", "plate", "half", "4x5"),
        ["frame_size"] = S("custom", "full", "half", "xpan", "645", "6x6", "6x7", "6x8", "6x9", "6x12", "3x4", "4x5", "8x10", "ninth_plate", "sixth_plate", "quarter_plate", "half_plate", "whole_plate", "6.5x9", "9x12", "13x18", "18x24"),
        ["crt_phosphor"] = S("green", "amber", "white"),
        ["inkjet_feed"] = S("long", "short"),
        ["frame_style"] = S("none", "thin", "wide"),
        ["coat"] = S("none", "clean", "brush"),
        ["wb_mode"] = S("film", "asshot", "custom"),
        ["src_exposure"] = S("as_shot", "auto", "highlights", "shadows"),
        ["peel_size"] = S("3x4", "4x5", "8x10"),
        ["stamp_size"] = S("s", "m", "l", "xl"),
        ["table"] = S("none", "white", "grey", "black", "linen", "oak", "walnut"),
        ["dev"] = S("standard", "acutance", "fine", "stand", "hand", "bleach_bypass", "iron", "pyro"),
        ["mat"] = S("none", "classic", "double", "emboss", "french"),
        ["emboss_line"] = S("single", "double", "single_tb", "double_tb"),
        ["mat_color"] = S("white", "cream", "grey", "black"),
        ["mat_core"] = S("white", "cream"),
        ["mat_reveal_color"] = S("white", "cream", "grey", "black"),
    };

    /// <summary>Boolean settings.</summary>
    public static readonly IReadOnlySet<string> Bools = new HashSet<string>(StringComparer.Ordinal)
        { "instant_frame", "plate_mark", "distortion", "blind_stamp",
          "interlayer", "grain_rms", "redscale", "border_black" };

    /// <summary>
    /// Library-relative ids: each key with the library folder its id lives in.
    /// </summary>
    public static readonly (string Key, string Dir)[] References =
        { ("stock", "films"), ("lens", "lenses"), ("paper", "papers"),
          ("filter", "filters"), ("filter_cut", "filters"),
          ("filter_diffusion", "filters"), ("filter_rays", "filters"),
          ("filter_grad", "filters") };

    /// <summary>
    /// Ordinal sets, so an enum value must match exactly: "Green" is not a valid crt_phosphor.
    /// </summary>
    private static HashSet<string> S(params string[] v) => new(v, StringComparer.Ordinal);

    /// <summary>The complete vocabulary, for the unknown-key sweep: a bound key or a never-persist setting.</summary>
    public static HashSet<string> AllKeys
    {
        get
        {
            var all = PresetBlocks.Keys(PresetBlocks.Order);
            // Never is added because the frame block's keys and app-side settings must not be
            // flagged as unknown by the sweep.
            all.UnionWith(Never);
            return all;
        }
    }

    /// <summary>
    /// Name → file slug: lowercase, whitespace runs joined by underscore, characters
    /// that are illegal in filenames removed, no leading or trailing dots or underscores,
    /// and ".." can never reach the path.
    /// </summary>
    public static string Slug(string name)
    {
        string s = name.Trim().ToLowerInvariant();
        // Example: "  My  Look: v2 " is trimmed and lowercased, becomes "my_look:_v2" here, and
        // ends as "my_look_v2".
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", "_");
        // Strips the characters Windows forbids in file names plus control characters. Whitespace
        // became underscores first, so tabs and newlines are already gone by this step.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"[\\/:*?""<>|\x00-\x1f]+", "");
        // Trimming runs after the removal, so a name like ":.hidden" cannot leave a leading dot
        // behind. The loop below then collapses any run of dots until no ".." remains.
        s = s.Trim('.', '_');
        while (s.Contains("..", StringComparison.Ordinal)) s = s.Replace("..", ".");
        // Cuts at 80 characters after all other cleanup.
        if (s.Length > 80) s = s[..80].TrimEnd('.', '_');       // filename length budget; the cut leaves no trailing dot or underscore
        // A name made only of spaces, dots or forbidden characters ends up empty, so it falls back
        // to "preset".
        return s.Length > 0 ? s : "preset";
    }
}

/// <summary>
/// Why a preset operation failed. <see cref="IdTaken"/> marks a refusal because the
/// id is already in use.
/// </summary>
public sealed class PresetError : Exception
{
    /// <summary>Install refused because the name is already taken.</summary>
    public bool IdTaken { get; }

    /// <summary>
    /// idTaken defaults to false, so ordinary failures need not mention it.
    /// </summary>
    public PresetError(string message, bool idTaken = false) : base(message) => IdTaken = idTaken;
}
