using System.Linq;
using System.Text.Json.Nodes;
using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

/// <summary>Pure film/paper profile facts — type classification, per-section allowances, paper modes.</summary>
public static class ProfileFacts
{
    /// <summary>
    /// A film without "type" counts as colour negative everywhere the type is tested.
    /// </summary>
    public static string Type(JsonObject film) => film.Str("type") ?? "color";
    public static bool IsInstant(JsonObject f) => Type(f) == "instant";
    public static bool IsSlide(JsonObject f) => Type(f) == "slide";
    public static bool IsBW(JsonObject f) => Type(f) == "bw";
    public static bool IsCollodion(JsonObject f) => Type(f) == "collodion";
    public static bool IsTricolor(JsonObject f) => Type(f) == "tricolor";
    /// <summary>
    /// Only an instant film carrying a "spectral_weights" array counts as monochrome.
    /// </summary>
    public static bool IsMonoInstant(JsonObject f) => IsInstant(f) && f["spectral_weights"] is JsonArray;
    public static bool HasDryplate(JsonObject f) => f["dryplate"] is JsonObject;
    /// <summary>
    /// Collodion films default to the "plates" section; every other film defaults to its type.
    /// </summary>
    public static string FilmSection(JsonObject f) => f.Str("section") ?? (IsCollodion(f) ? "plates" : Type(f));

    // Container formats (#236). Profile fact; back-compat defaults when absent.
    public static readonly string[] FormatIds = { "135", "120", "sheet", "plate" };

    // Pre-#232 user presets wrote the size-bin names.
    private static readonly Dictionary<string, string> LegacyFormat = new()
    {
        ["135"] = "135", ["half"] = "135", ["120"] = "120", ["4x5"] = "sheet"
    };

    /// <summary>
    /// Without a "formats" array the film offers 135, 120 and sheet, never plate. Each array entry
    /// must be a string.
    /// </summary>
    public static string[] AllowedFormats(JsonObject f)
        => f["formats"] is JsonArray a
            ? a.Select(x => x!.GetValue<string>()).ToArray()
            : new[] { "135", "120", "sheet" };

    public static string? FormatDefault(JsonObject f) => f.Str("format_default");

    /// <summary>Format id per #236, mapping pre-#232 presets. Invalid values fall back to 135
    /// (the type default); the frame size passes through unchanged.</summary>
    public static (string Format, string? FrameSize) NormalizeFormat(string? fmt, string? frameSize)
    {
        // Null or empty maps to "135", legacy bin names map to their container ("half" → "135",
        // "4x5" → "sheet"), and any other value passes through to the check below.
        var f = LegacyFormat.GetValueOrDefault(string.IsNullOrEmpty(fmt) ? "135" : fmt!, fmt ?? "135");
        // An unknown id such as "6x7" becomes "135" here, so the result is always one of
        // FormatIds.
        if (!FormatIds.Contains(f)) f = "135";
        return (f, frameSize);
    }

    /// <summary>
    /// Any type other than slide, instant, collodion, bw or tricolor, including an unknown one,
    /// gets the colour-negative developer list.
    /// </summary>
    public static string[] Developers(JsonObject f)
        => IsSlide(f) || IsInstant(f) ? ["standard"]
         : IsCollodion(f) ? ["iron", "pyro"]
         : !IsBW(f) && !IsTricolor(f) ? ["standard", "hand", "bleach_bypass"]
         : ["standard", "acutance", "fine", "stand"];

    /// <summary>Silent clamp of an inapplicable developer to the type's default
    /// (collodion → iron; instant/slide → fixed standard; others → standard),
    /// UI convention (#201).</summary>
    public static string AppliedDeveloper(string? dev, JsonObject f)
    {
        // Slide and instant return "standard" whatever developer was saved.
        if (IsSlide(f) || IsInstant(f)) return "standard";
        // "standard" is not in the collodion list, so it is mapped to iron before the membership
        // check.
        var d = IsCollodion(f) && dev == "standard" ? "iron" : dev;
        // A null or unlisted developer falls to the type default, for example "pyro" on a colour
        // film gives "standard".
        return Developers(f).Contains(d) ? d! : (IsCollodion(f) ? "iron" : "standard");
    }

    // --- Paper facts ---
    public static string? Kind(JsonObject? p) => p?.Str("kind");
    public static bool IsScan(JsonObject? p) => Kind(p) == "scan";
    public static bool IsPlate(JsonObject? p) => Kind(p) == "plate";
    /// <summary>
    /// A null paper, or any Bool result other than false, counts as having a sheet unless the paper
    /// is a scan.
    /// </summary>
    public static bool HasSheet(JsonObject? p) => !IsScan(p) && p?.Bool("sheet") != false;
    public static bool FixedGrade(JsonObject? p) => p?.Bool("fixed_grade") == true;
    public static bool FixedExposure(JsonObject? p) => p?.Bool("fixed_exposure") == true;
    public static string? Repro(JsonObject? p) => p?.Str("repro");
    public static bool IsRepro(JsonObject? p) => !string.IsNullOrEmpty(Repro(p));
    public static bool IsAlt(JsonObject? p) => p is { } && !string.IsNullOrEmpty(p.Str("process"));
    public static bool IsReversal(JsonObject? p) => p is { } && p.Str("type") == "reversal_paper";
    /// <summary>Plate-output availability (#305): a paper with an alternative process.</summary>
    public static bool PlateAvailable(JsonObject? p) => IsAlt(p);

    /// <summary>The rebate makes no sense on a reproduction of a screen image (a CRT repro
    /// reads a picture tube <i>picture</i>, not a negative, #256), nor as a positive frame
    /// around none (an instant print the viewer draws itself, #275).</summary>
    public static bool DrawsRebate(JsonObject? paper, bool isInstant) => !isInstant && Repro(paper) != "crt";
}

/// <summary>What a restored composition can show (#274): a control is visible for the
/// film + paper, a positional choice is valid when visible (a loaded preset that no longer
/// qualifies falls to the selection's default), and a family is visible when any of its
/// members is. <i>A control appears only where its verb does</i>: a film axis on
/// instant/reversal media, a paper axis in slide projection, a push on a process with no
/// latent image.</summary>
public sealed class RackVisibility
{
    /// <summary>One-option edges are structurally invisible (#350) — single
    /// shared definition the restore floor consumes too.</summary>
    public static bool TableFor(bool hasSheet, bool isInstant) => isInstant || hasSheet;

    public JsonObject Film { get; }
    public JsonObject? Paper { get; }
    public JsonObject? Lens { get; }
    public string? LensId { get; }
    public RenderOptions Options { get; }

    public RackVisibility(JsonObject film, JsonObject? paper, JsonObject? lens, string? lensId, RenderOptions options)
    { Film = film; Paper = paper; Lens = lens; LensId = lensId; Options = options; }

    /// <summary>The emulsion context (#381): the emulsion's own profile id, with the resolved
    /// paper and the selected lens; null when the film profile is missing.</summary>
    public static RackVisibility For(ProcessSettings s, ProfileStore store)
    {
        var film = store.Load("films", s.Stock);
        // Returns null when the film profile is missing even though the return type is
        // non-nullable, so callers must test for null.
        return film is null ? null! : new(film, store.Load("papers", s.ResolvedPaper(store)),
            store.Load("lenses", s.Lens), s.Lens, s.Options);
    }

    // profile facts
    public bool IsInstant => ProfileFacts.IsInstant(Film);
    public bool IsCollodion => ProfileFacts.IsCollodion(Film);
    public bool IsTricolor => ProfileFacts.IsTricolor(Film);
    public bool IsColorNegative => ProfileFacts.Type(Film) == "color";
    public bool PaperIsPlate => ProfileFacts.IsPlate(Paper);
    public bool HasSheet => ProfileFacts.HasSheet(Paper);
    public bool FixedGrade => ProfileFacts.FixedGrade(Paper);
    public bool FixedExposure => ProfileFacts.FixedExposure(Paper);
    /// <summary>
    /// A mat counts as on only for a non-empty value other than "none".
    /// </summary>
    public bool MatOn => Options.S("mat") is { Length: > 0 } m && m != "none";
    /// <summary>A custom white balance exists when a non-B&amp;W film's balance illuminant
    /// differs from 5500 K (#400).</summary>
    public bool WbCustom =>
        !ProfileFacts.IsBW(Film)
        && Film["balance"] is JsonObject bal
        && Math.Abs((bal.Dbl("illuminant_k") ?? 5500) - 5500) >= 1;

    /// <summary>The raw sources' native exposure: a recorded WB position on the expose stage
    /// (#398).</summary>
    public bool SourceExposure(bool isRaw) => isRaw;

    /// <summary>The displayed positions in lining order (film → as shot → custom).</summary>
    public string[] WbPositions(bool isRaw)
    {
        // "film" is always present, so the segmented display needs a raw source or a custom
        // balance.
        var p = new List<string> { "film" };
        if (isRaw) p.Add("asshot");
        if (WbCustom) p.Add("custom");
        return [.. p];
    }

    /// <summary>The position slider stage's segmented display condition (#398).</summary>
    public bool WbSegment(bool isRaw) => WbPositions(isRaw).Length >= 2;
    /// <summary>The saved position, fallen back when unshown (#274/#400; custom exists only
    /// when custom, as-shot only on a raw).</summary>
    public string EffectiveWb(bool isRaw)
    {
        var mode = SourceRules.Wb(Options.S("wb_mode"));
        // A saved position that is not shown reverts to "film", for example "asshot" on a non-raw
        // source.
        return WbPositions(isRaw).Contains(mode) ? mode : "film";
    }

    // option facts
    public bool Aperture => Lens is null || Lens.Str("aperture_hint") is null;
    /// <summary>Soft-focus lenses whose blur is authored; with the glow multipliers off
    /// identity they make the glow control active (#301).</summary>
    public static readonly IReadOnlySet<string> SoftFocusLenses = new HashSet<string> { "imagon", "verito" };
    /// <summary>
    /// A multiplier counts as changed only when it is more than 1e-6 away from 1.
    /// </summary>
    public bool Glow => Math.Abs(Options.D("glow_mult") - 1) > 1e-6 || Math.Abs(Options.D("glow_radius_mult") - 1) > 1e-6 || SoftFocusLenses.Contains(LensId);
    public bool FormatRows => !IsInstant;
    /// <summary>The format tabs: the film's fixture (ordered list), plus — only when a
    /// preset has loaded one this film does not define — that preset's format as an
    /// explicit extra tab (#274).</summary>
    public string[] Formats
    {
        get
        {
            var f = ProfileFacts.AllowedFormats(Film);
            var extra = FugitiveFormat;
            // Any fugitive format is appended after the film's own tabs.
            return extra is null ? f : [.. f, extra];
        }
    }
    public string? FugitiveFormat
    {
        get
        {
            // With no option and no film default, the selection normalizes to "135". A film
            // allowing only ["sheet", "plate"] then shows "135" as an extra tab.
            var sel = ProfileFacts.NormalizeFormat(Options.S("format") ?? ProfileFacts.FormatDefault(Film), Options.S("frame_size")).Format;
            return ProfileFacts.AllowedFormats(Film).Contains(sel) ? null : sel;
        }
    }
    /// <summary>
    /// The format picker needs two or more tabs on non-instant film.
    /// </summary>
    public bool FormatPicker => FormatRows && Formats.Length > 1;
    /// <summary>A peel-apart format's print-size fixture (#235) — [] when the film has none.</summary>
    public string[] PeelSizes => Film["frame"] is JsonObject f && f.Str("style") == "peel"
        ? (f["sizes"] is JsonArray a ? a.Select(x => x!.GetValue<string>()).ToArray() : ["3x4"])
        : [];
    /// <summary>
    /// A peel film without "sizes" has the single size "3x4", so it gets no picker.
    /// </summary>
    public bool PeelSizePicker => PeelSizes.Length >= 2;
    /// <summary>
    /// A film with no grain object shows grain. With a grain object, at least one positive amount
    /// is needed.
    /// </summary>
    public bool Grain => Film["grain"] is not JsonObject g || g.Dbl("amount") > 0 || g.Dbl("amount_rms") > 0;
    public bool GrainRms => Grain && Film["grain"] is JsonObject g && g.Dbl("amount_rms") > 0;
    public bool Interlayer => Film["sensitization_ds"] is not null || (Film["couplers"] as JsonObject)?["matrix_ds"] is not null;
    public bool Halation => Film["halation"] is JsonObject h && h.Dbl("strength") > 1e-5;
    public bool Pour => IsCollodion || ProfileFacts.HasDryplate(Film);
    public bool PourIsEdge => ProfileFacts.HasDryplate(Film);
    public bool RerollEdge => ProfileFacts.HasDryplate(Film);
    public bool PlateShift => IsTricolor;
    public bool RerollChance => IsInstant;
    public bool DeveloperPicker => !IsInstant && !ProfileFacts.IsSlide(Film);
    public string[] Developers => ProfileFacts.Developers(Film);
    /// <summary>
    /// An unset developer is shown as "standard" after clamping, which is "iron" on collodion.
    /// </summary>
    public string ShownDeveloper => ProfileFacts.AppliedDeveloper(Options.S("dev") ?? "standard", Film);
    public bool TankTemp => IsColorNegative && ShownDeveloper == "hand";
    public bool Push => !IsInstant;
    public bool Uneven => !IsInstant && !IsCollodion;
    public bool Redscale => IsColorNegative;
    /// <summary>Colour, B&amp;W, slide and instant stocks may be "expired" (#360), dry plates
    /// not.</summary>
    public bool Expired
    {
        get
        {
            var t = ProfileFacts.Type(Film);
            // Collodion, tricolor and unknown types never expire, and neither does any film with a
            // dry plate.
            return t is "color" or "bw" or "slide" or "instant" && !ProfileFacts.HasDryplate(Film);
        }
    }
    public bool PackLottery => IsInstant && !ProfileFacts.IsMonoInstant(Film) && Options.D("expired_years") > 0;
    public bool Intensify => IsCollodion;

    /// <summary>The paper-family card's own display condition: the physical sheet's print
    /// size.</summary>
    public bool PaperSize => HasSheet && !IsInstant && !PaperIsPlate;
    /// <summary>The plate line's note condition.</summary>
    public bool PlateSizeNote => PaperIsPlate;
    public bool Brightness => !FixedExposure;
    public bool Contrast => !FixedGrade && !PaperIsPlate;
    public bool GradedNote => FixedGrade && !FixedExposure && !PaperIsPlate;
    /// <summary>
    /// Plate paper hides this control. With a fixed grade it is hidden only on scan paper.
    /// </summary>
    public bool BlackWhite => !PaperIsPlate && (!FixedGrade || !ProfileFacts.IsScan(Paper));
    public bool Borders => !IsInstant && !PaperIsPlate;
    public bool Rebate => ProfileFacts.DrawsRebate(Paper, IsInstant);

    // frame appearance (#250 — strictly appearance/face; sheet-family settings exempt)
    public bool Sheetless => !HasSheet && !IsInstant;
    /// <summary>
    /// Applies only without a sheet, off plate paper and with a positive border.
    /// </summary>
    public bool BlackField => Sheetless && !PaperIsPlate && Options.D("border") > 0;
    /// <summary>A display reproduction (#255): the repro's own result card shows.</summary>
    public bool IsCrt => ProfileFacts.Repro(Paper) == "crt";
    /// <summary>The tube carve tunes the simulation's optics (#356) — never a crop.</summary>
    public bool TubeFrame => false;
    public bool TubeFrameNote => false;
    /// <summary>
    /// This must normalize exactly as FugitiveFormat does, or the plate check and the tabs
    /// disagree.
    /// </summary>
    public bool IsPlateFormat => ProfileFacts.NormalizeFormat(Options.S("format") ?? ProfileFacts.FormatDefault(Film), Options.S("frame_size")).Format == "plate";
    /// <summary>
    /// "wide" is never offered on collodion or the plate format.
    /// </summary>
    public string[] FrameStyles => IsCollodion || IsPlateFormat ? ["none", "thin"] : ["none", "thin", "wide"];
    public string ShownFrameStyle
    {
        get
        {
            var s = Options.S("frame_style") ?? "none";
            // A saved "wide" that is no longer offered is shown as "thin", not dropped.
            return s == "wide" && (IsCollodion || IsPlateFormat) ? "thin" : s;
        }
    }
    /// <summary>
    /// Requires an alternative-process paper, non-instant film and a positive border.
    /// </summary>
    public bool PlateMark => Paper is { } p && ProfileFacts.PlateAvailable(p) && !IsInstant && Options.D("border") > 0;
    public bool Mount => !Sheetless;
    public bool Emboss => !Sheetless && (MatOn || (!IsInstant && !PaperIsPlate));
    public bool StampSize => Emboss && !string.IsNullOrEmpty(Options.S("stamp_text"));
    public bool Table => TableFor(HasSheet, IsInstant);
}
