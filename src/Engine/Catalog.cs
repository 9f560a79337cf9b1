/*
 * Builds the menus the UI shows from the profiles a ProfileStore lists and loads: sorted film
 * sections, lens groups, paper groups split by kind, alt processes, repro families and filter
 * lists. The constructor runs Rebuild once. Rebuild refills the public lists and the private
 * per-id dictionaries for film type, fidelity and balance. FilmType, BalanceK and the badge
 * methods read those dictionaries, so their answers reflect the store as of the last Rebuild.
 * Other queries, such as PaperType, FitsFilm and the lens optics checks, load the profile from the
 * store on every call instead.
 */
namespace Daltarel.Core.Engine;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

using Daltarel.Core.Model;

/// Catalog: film, lens, paper and filter lists grouped into UI sections, built from
/// the profiles in ProfileStore.
public sealed class Catalog
{
    /// <summary>
    /// Default illuminant in kelvin: a film whose profile has no balance block or no illuminant_k
    /// gets this value, and IsTungsten measures against it.
    /// </summary>
    public const double SceneRefK = 5500;

    // Print on silver sections.
    public const string SilverBW = "silver_bw";
    /// <summary>
    /// Section keys that SilverSection returns; a paper typed color_paper maps to SilverColor and
    /// anything else to SilverBW.
    /// </summary>
    public const string SilverColor = "silver_color";

    /// <summary>
    /// Films holds every film in FilmSortKey order; FilmSections regroups those same items, so a
    /// film can sit in Films without appearing in any section.
    /// </summary>
    public List<ProfileItem> Films { get; } = new();
    public List<ProfileSection> FilmSections { get; } = new();
    public List<ProfileItem> Lenses { get; } = new();
    /// <summary>
    /// Lens groups are built from a fixed id table in Rebuild, with an "other" section for every
    /// lens that table does not name.
    /// </summary>
    public List<ProfileSection> LensSections { get; } = new();
    // Lenses are grouped explicitly; "other" is a real bucket — no profile silently goes missing.
    public List<ProfileItem> Papers { get; } = new();
    /// <summary>
    /// Unlike Films and Lenses, which are cleared in place, these lists are replaced by new lists
    /// on each Rebuild, so a caller holding an old reference keeps the old contents.
    /// </summary>
    public List<ProfileItem> ScanPapers { get; private set; } = new();
    public List<ProfileItem> SilverPapers { get; private set; } = new();
    public List<ProfileItem> SilverBWPapers { get; private set; } = new();
    public List<ProfileItem> SilverColorPapers { get; private set; } = new();
    public List<ProfileItem> PlatePapers { get; private set; } = new();
    public List<ProfileItem> ReversalPapers { get; private set; } = new();
    /// <summary>
    /// Each family is a head entry plus an options submenu, built by Families from the sorted repro
    /// papers.
    /// </summary>
    public List<PaperFamily> ReproFamilies { get; private set; } = new();
    /// <summary>
    /// Sorted by AltOrder; an alt id missing from AltOrder goes last.
    /// </summary>
    public List<AltProcess> AltProcesses { get; private set; } = new();
    public List<ProfileItem> DiffusionFilters { get; private set; } = new();
    public List<ProfileItem> CutFilters { get; private set; } = new();
    public List<ProfileItem> RayFilters { get; private set; } = new();
    public List<ProfileItem> GradFilters { get; private set; } = new();
    /// <summary>
    /// Every profile read goes through this store; the catalog only caches ids, titles and a few
    /// per-id facts.
    /// </summary>
    private readonly ProfileStore _store;

    public Catalog(ProfileStore store)
    {
        // The store must be set before Rebuild runs, because Rebuild reads from it.
        _store = store;
        Rebuild();
    }

    /// <summary>
    /// Keeps the text before the first " (", so "Gum print (tricolor)" becomes "Gum print"; a title
    /// without " (" comes back whole.
    /// </summary>
    private static string Short(string title) => title.Split(" (")[0];

    /// Display name; null without a profile.
    private static string? Shown(JsonObject? p) => p == null ? null : Loc.Pick(ZJson.Str(p, "name"), ZJson.Str(p, "name_en"));

    /// <summary>
    /// Card order for alt processes; it lists the same ids that AltGroups and AltShortTitle know.
    /// </summary>
    private static readonly string[] AltOrder = ["cyanotype", "cyanotype_ware",
        "platinum", "platinum_palladium", "palladium", "vandyke", "salt", "albumen",
        "gum", "gum_tricolor", "carbon", "bromoil", "bromoil_transfer", "collotype"];

    /// Alt process groups with subheaders: UI only — the model keeps the flat AltProcess list.
    public static IReadOnlyList<(string Title, HashSet<string> Ids)> AltGroups => new[]
    {
        (Loc.T("altGroup.iron"), new HashSet<string> { "cyanotype", "cyanotype_ware", "platinum",
            "platinum_palladium", "palladium", "vandyke", "salt", "albumen" }),
        (Loc.T("altGroup.pigment"), new HashSet<string> { "gum", "gum_tricolor", "carbon" }),
        (Loc.T("altGroup.ink"), new HashSet<string> { "bromoil", "bromoil_transfer", "collotype" })
    };

    /// Film section order: section type and title.
    public static IReadOnlyList<(string Type, string Title)> FilmSectionOrder => new[]
    {
        ("bw", Loc.T("filmType.bw")),
        ("color", Loc.T("filmType.color")),
        ("slide", Loc.T("filmType.slide")),
        ("instant", Loc.T("filmType.instant")),
        ("tricolor", Loc.T("filmType.tricolor")),
        ("plates", Loc.T("filmType.collodion"))
    };

    /// Sort rank by film section; inside a section brand → series → number → name.
    private static readonly Dictionary<string, int> TypeRank = new()
        { ["bw"] = 0, ["color"] = 1, ["slide"] = 2, ["instant"] = 3, ["tricolor"] = 4, ["plates"] = 5 };

    /// <summary>
    /// The first name token, lowercased, is looked up here so that these tokens sort under the
    /// brand key they map to; any other token is its own brand key.
    /// </summary>
    private static readonly Dictionary<string, string> BrandAlias = new()
        { ["lomochrome"] = "lomography", ["fomapan"] = "foma", ["fujicolor"] = "fujifilm" };

    /// <summary>
    /// Returns a tuple that compares field by field: section rank, brand, family, first number,
    /// full name. For "Acme Pan 100", brand is "acme", family is "pan" and number is 100. A neutral
    /// film returns rank -1 and sorts ahead of every section.
    /// </summary>
    public static (int Type, string Brand, string Family, int Number, string Name) FilmSortKey(JsonObject p)
    {
        string name = ZJson.Str(p, "name") ?? "";
        // A section missing from TypeRank gets TypeRank.Count (6), which places it after plates.
        int type = TypeRank.GetValueOrDefault(ProfileFacts.FilmSection(p), TypeRank.Count);
        if (ZJson.Bool(p, "neutral") == true)
            return (-1, "", "", 0, name); // neutral goes first of all
        // A null separator splits on any whitespace, and empty entries are dropped.
        string[] toks = name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // An empty or blank name keeps only the section rank, so such films sort first within
        // their section.
        if (toks.Length == 0) return (type, "", "", 0, "");
        string raw = toks[0].ToLowerInvariant();
        string brand = BrandAlias.GetValueOrDefault(raw, raw);
        // Fomapan names the series itself: the whole name stays, so the family is "fomapan".
        string[] rest = raw == "fomapan" ? toks : toks[1..];
        // For a fomapan name the family is the brand token itself; otherwise it is the second
        // token.
        string family = rest.Length > 0 ? rest[0].ToLowerInvariant() : "";
        int number = 0;
        foreach (string t in rest)
        {
            // Takes only the leading ASCII digits of each token: "400H" gives 400, while "X2"
            // gives nothing. The first token with leading digits sets the number.
            string digits = new(t.TakeWhile(char.IsAsciiDigit).ToArray());
            if (digits.Length > 0) { number = int.Parse(digits); break; }
        }
        // Full name — a pure tie-break.
        return (type, brand, family, number, name);
    }

    /// Card order: ids in the given order first; the rest after, in list order.
    private static List<ProfileItem> Ordered(IEnumerable<ProfileItem> list, string[] order) =>
        list.OrderBy(i => { int x = Array.IndexOf(order, i.Id); return x < 0 ? order.Length : x; }).ToList();

    /// <summary>
    /// Steps: clear all state; sort and section films; group lenses; classify papers into buffers
    /// and then order each group; split filters by type. The dictionaries read by FilmType,
    /// BalanceK and the badges are refilled along the way.
    /// </summary>
    public void Rebuild()
    {
        // The section lists and dictionaries must be emptied first, or a second Rebuild would
        // duplicate sections and keep entries for ids that were removed.
        Films.Clear(); FilmSections.Clear();
        Lenses.Clear(); LensSections.Clear(); Papers.Clear(); _filmTypes.Clear();
        _filmFid.Clear(); _paperFid.Clear(); _lensFid.Clear(); _balance.Clear();

        // A film whose profile fails to load sorts as rank 6 with empty brand and family, so it
        // falls after the known sections and is ordered by its id.
        foreach ((string id, JsonObject? p) in _store.List("films")
            .Select(n => (Name: n, Json: _store.Load("films", n)))
            .OrderBy(x => x.Json == null ? (TypeRank.Count, "", "", 0, x.Name) : FilmSortKey(x.Json)))
        {
            // The title falls back to the id when there is no profile or no name.
            Films.Add(new ProfileItem(id, Shown(p) ?? id));
        }
        // Grain-less and neutral films: their own group goes first, never mixed with
        // "Color". Spectral B&W goes right after the B&W section, not interleaved with pans.
        HashSet<string> spectral = new(), grainless = new();
        // Maps film id to its section type; this is what the section loop below filters on.
        var sectionOf = new Dictionary<string, string>();
        foreach (ProfileItem f in Films)
        {
            JsonObject? s = _store.Load("films", f.Id);
            // A missing profile counts as color for both the type and the section, and gets no
            // fidelity or balance entry, so the later lookups return their defaults.
            if (s == null) { _filmTypes[f.Id] = sectionOf[f.Id] = "color"; continue; }
            _filmTypes[f.Id] = ProfileFacts.Type(s);
            sectionOf[f.Id] = ProfileFacts.FilmSection(s);
            _filmFid[f.Id] = ZJson.Str(s, "fidelity");
            // A balance block without illuminant_k also falls back to SceneRefK.
            _balance[f.Id] = s["balance"] is JsonObject bal
                ? ZJson.Dbl(bal, "illuminant_k") ?? SceneRefK : SceneRefK;
            // Marked spectral only if the film is B&W, sits in the bw section and has exactly
            // three weights whose first is below 0.15 or above 0.45. For example, a first weight
            // of 0.5 is spectral, while 0.3 stays among the plain B&W films.
            if (ProfileFacts.IsBW(s) && sectionOf[f.Id] == "bw" && s["spectral_weights"] is JsonArray w && w.Count == 3
                && (w[0]!.GetValue<double>() < 0.15 || w[0]!.GetValue<double>() > 0.45)) spectral.Add(f.Id);
            // A neutral film is always grainless. Other films count only if they have a grain
            // object with amount and amount_rms both zero or absent; a film with no grain object
            // is not grainless.
            if (ZJson.Bool(s, "neutral") != true) { if (s["grain"] is not JsonObject gr) continue;
                if ((ZJson.Dbl(gr, "amount") ?? 0) != 0) continue;
                if ((ZJson.Dbl(gr, "amount_rms") ?? 0) != 0) continue; }
            grainless.Add(f.Id);
        }
        // Removing grainless ids from the spectral set keeps any film from being listed in two
        // sections.
        spectral.ExceptWith(grainless);   // a grainless film stays in its own first group only

        // This section is tagged "color" and is added before the ordered sections, so it shows
        // first.
        if (grainless.Count > 0)
            FilmSections.Add(new ProfileSection(Loc.T("filmSection.noFilm"), "color",
                Films.Where(f => grainless.Contains(f.Id)).ToList()));

        // Only the six types in FilmSectionOrder produce sections; a film with any other section
        // type and no grainless mark appears in Films but in no section.
        foreach ((string type, string title) in FilmSectionOrder)
        {
            List<ProfileItem> section = Films.Where(f =>
                sectionOf.GetValueOrDefault(f.Id) == type && !grainless.Contains(f.Id)).ToList();
            if (type == "bw") section = section.Where(f => !spectral.Contains(f.Id)).ToList();
            if (section.Count > 0) FilmSections.Add(new ProfileSection(title, type, section));
            // The spectral section follows bw directly, and is still added when the bw section
            // itself is empty.
            if (type == "bw" && spectral.Count > 0)
                FilmSections.Add(new ProfileSection(Loc.T("filmSection.bwSpectral"), "bw",
                    Films.Where(f => spectral.Contains(f.Id)).ToList()));
        }

        // Lens groups; rows match by lens id, the first group has no header.
        foreach (string id in _store.List("lenses"))
        {
            JsonObject? l = _store.Load("lenses", id);
            Lenses.Add(new ProfileItem(id, Shown(l) ?? id));
            // A missing profile stores a null fidelity, so LensBadge returns null for that lens.
            _lensFid[id] = l == null ? null : ZJson.Str(l, "fidelity");
        }
        // Rows match by lens id. An id the store lacks is dropped, and a group left empty gets no
        // section.
        var lensGroups = new (string Title, string[] Ids)[]
        {
            ("",   new[] { "modern_clean" }),
            (Loc.T("lensGroup.modern"),  new[] { "summilux50_asph", "summilux35_fle" }),
            (Loc.T("lensGroup.rangefinder"), new[] { "m_glow", "uncoated50s", "swirl58" }),
            (Loc.T("lensGroup.oldSchool"),  new[] { "petzval1900", "dagor1892", "wollaston1812", "pinhole" }),
            (Loc.T("lensGroup.softFocus"), new[] { "imagon", "verito" })
        };
        // Records every lens a group took, so the "other" bucket gets exactly the rest.
        HashSet<string> placed = [];
        foreach ((string title, string[] ids) in lensGroups)
        {
            List<ProfileItem> items = ids.Select(id => Lenses.FirstOrDefault(l => l.Id == id))
                .OfType<ProfileItem>().ToList();
            placed.UnionWith(items.Select(i => i.Id));
            if (items.Count > 0) LensSections.Add(new ProfileSection(title, "lens", items));
        }
        // The leftover lenses keep the store's list order.
        var unplaced = Lenses.Where(l => !placed.Contains(l.Id)).ToList();
        if (unplaced.Count > 0) LensSections.Add(new ProfileSection(Loc.T("lensGroup.other"), "lens", unplaced));

        var altBuf = new List<AltProcess>();
        var plainBuf = new List<ProfileItem>(); var reproBuf = new List<ProfileItem>();
        var scanBuf = new List<ProfileItem>(); var revBuf = new List<ProfileItem>();
        var plateBuf = new List<ProfileItem>();
        // Checks run in a fixed order and the first match wins: plate, scan, reversal, repro, then
        // plain for anything not alt. A paper whose profile is missing goes to plain without a
        // fidelity entry.
        foreach (string id in _store.List("papers"))
        {
            JsonObject? s = _store.Load("papers", id);
            ProfileItem item = new(id, Shown(s) ?? id);
            Papers.Add(item);
            if (s == null) { plainBuf.Add(item); continue; }
            _paperFid[id] = ZJson.Str(s, "fidelity");
            if (ProfileFacts.IsPlate(s)) { plateBuf.Add(item); continue; }
            if (ProfileFacts.IsScan(s)) { scanBuf.Add(item); continue; }
            if (ProfileFacts.IsReversal(s)) { revBuf.Add(item); continue; }
            if (ProfileFacts.IsRepro(s)) { reproBuf.Add(item); continue; }
            if (!ProfileFacts.IsAlt(s)) { plainBuf.Add(item); continue; }
            // Alt process: base, coating, ink texture, transfer, relief and plate from the profile.
            string shortTitle = AltShortTitle(id) ?? Short(item.Title);
            JsonObject? coat = s["coat"] as JsonObject;
            JsonObject? texture = s["texture"] as JsonObject;
            JsonObject? transfer = s["transfer"] as JsonObject;
            // Missing blocks or keys fall back to base "white_rag", rough 1.0, pickup 0.86, roller
            // 0.0 and style "none". Relief counts only when its amount exceeds 0.0001, and plate
            // only when enabled is true.
            altBuf.Add(new AltProcess(id, shortTitle, ZJson.Str(s, "base") ?? "white_rag",
                coat != null, texture != null && ZJson.Str(texture, "kind") == "ink",
                transfer != null,
                s["relief"] is JsonObject rel && (ZJson.Dbl(rel, "amount") ?? 0) > 0.0001,
                coat != null ? ZJson.Dbl(coat, "rough") ?? 1.0 : 1.0,
                transfer != null ? ZJson.Dbl(transfer, "pickup") ?? 0.86 : 0.86,
                texture != null ? ZJson.Dbl(texture, "roller") ?? 0.0 : 0.0,
                coat != null ? ZJson.Str(coat, "style") ?? "none" : "none",
                s["plate"] is JsonObject plt && ZJson.Bool(plt, "enabled") == true));
        }
        // Paper groups: silver — neutral first, split by paper type; plates, scan,
        // reversal by fixed order; repro — the family head + options submenu.
        SilverPapers = NeutralFirst(plainBuf, "bw_neutral");
        // PaperType reloads each profile; a paper whose profile is missing gives a null type and
        // lands in the B&W list.
        SilverBWPapers = SilverPapers.Where(i => PaperType(i.Id) != "color_paper").ToList();
        SilverColorPapers = SilverPapers.Where(i => PaperType(i.Id) == "color_paper").ToList();
        // ambrotype and then ferrotype come first; other plates follow in list order, because
        // OrderBy is a stable sort.
        PlatePapers = Ordered(plateBuf, ["ambrotype", "ferrotype"]);
        // A scan paper not in this array ranks 99 and sorts after the listed ones, by ordinal
        // title.
        string[] scanOrder = ["color_scan", "scan_film", "scan_minilab", "scan_flatbed", "projector"];
        // Scan papers: fixed order, then by title.
        ScanPapers = scanBuf
            .OrderBy(s => { int x = Array.IndexOf(scanOrder, s.Id); return x < 0 ? 99 : x; })
            .ThenBy(s => s.Title, StringComparer.Ordinal).ToList();
        ReversalPapers = Ordered(revBuf, ["cibachrome", "dye_transfer"]);
        // Repro order: inkjet → offset → crt → every other family; inside a family by
        // its order, then by id.
        string[] reproOrder = ["inkjet", "offset", "crt"];
        // The key is the family rank, then the family's order truncated to int, then the id. A
        // paper without a family id ranks under its own id. Since Families merges by family id,
        // each family's position is set by its first member in this order.
        List<ProfileItem> reproSorted = reproBuf
            .OrderBy(i =>
            {
                JsonObject? f = _store.Load("papers", i.Id)?["family"] as JsonObject;
                string fam = f != null ? ZJson.Str(f, "id") ?? i.Id : i.Id;
                int rank = Array.IndexOf(reproOrder, fam); return (rank < 0 ? 99 : rank,
                    f == null ? 0 : (int)(ZJson.Dbl(f, "order") ?? 0), i.Id);
            }).ToList();
        // Families needs the sorted order, because it keeps the first-seen position of each
        // family.
        ReproFamilies = Families(reproSorted);
        AltProcesses = altBuf.OrderBy(a =>
        {
            int i = Array.IndexOf(AltOrder, a.Id);
            return i < 0 ? int.MaxValue : i;
        }).ToList();
        // Filters by type: cut / rays / grad; everything else is diffusion.
        var filterBuf = _store.List("filters").Select(n => new
        {
            Item = new ProfileItem(n, Shown(_store.Load("filters", n)) ?? n),
            Type = ZJson.Str(_store.Load("filters", n) ?? new JsonObject(), "type")
        }).ToList();
        // Any filter whose type is not cut, rays or grad, including a missing type or missing
        // profile, counts as diffusion.
        DiffusionFilters = Ordered(
            filterBuf.Where(f => f.Type is not ("cut" or "rays" or "grad")).Select(f => f.Item),
            ["promist_1", "black_promist_12", "black_promist_14", "black_promist_18"]);
        CutFilters = Ordered(filterBuf.Where(f => f.Type == "cut").Select(f => f.Item),
            ["yellow_6", "yellow_8", "orange_21", "red_29", "cyan_44a", "blue_47"]);
        RayFilters = Ordered(filterBuf.Where(f => f.Type == "rays").Select(f => f.Item),
            ["star_4", "star_6", "star_8", "streak_blue"]);
        GradFilters = Ordered(filterBuf.Where(f => f.Type == "grad").Select(f => f.Item),
            ["grad_nd1_soft", "grad_nd2_soft", "grad_nd3_soft", "grad_nd2_hard",
             "grad_tobacco2", "grad_nd2_reverse"]);
    }

    /// <summary>
    /// Loads the profile on every call; a missing profile or missing type gives null.
    /// </summary>
    private string? PaperType(string id) => _store.Load("papers", id) is { } j ? ZJson.Str(j, "type") : null;

    /// The given id goes first.
    public static List<ProfileItem> NeutralFirst(List<ProfileItem> items, string id)
    {
        // If the id is absent or already first, the same list instance comes back; otherwise a
        // reordered copy does.
        int k = items.FindIndex(x => x.Id == id);
        if (k <= 0) return items;
        List<ProfileItem> r = new(items);
        ProfileItem hero = r[k];
        r.RemoveAt(k);
        r.Insert(0, hero);
        return r;
    }

    /// <summary>
    /// Groups repro papers by family id in input order. A paper without a usable family becomes its
    /// own one-option family keyed by its paper id.
    /// </summary>
    private List<PaperFamily> Families(List<ProfileItem> items)
    {
        List<PaperFamily> result = [];
        Dictionary<string, int> index = [];
        foreach (ProfileItem item in items)
        {
            string title = Short(item.Title);
            JsonObject? fam = _store.Load("papers", item.Id)?["family"] as JsonObject;
            // The family head and its single option both take the Short title, and there is no
            // pick text.
            if (fam is not { } g) { result.Add(new PaperFamily(item.Id, title, null, new[] { new ProfileItem(item.Id, title) })); continue; }
            string? famId = ZJson.Str(g, "id");
            // A family block with an empty or missing id is handled like having no family.
            if (famId is not { Length: > 0 }) { result.Add(new PaperFamily(item.Id, title, null, new[] { new ProfileItem(item.Id, title) })); continue; }
            // The option label uses the localized option text and falls back to the paper's short
            // title.
            ProfileItem option = new(item.Id, Loc.Pick(ZJson.Str(g, "option"), ZJson.Str(g, "option_en")) ?? title);
            if (index.TryGetValue(famId, out int at))
            {
                PaperFamily f = result[at];
                // Records are immutable, so the options are rebuilt as a new array with the option
                // appended.
                result[at] = f with { Options = [.. f.Options, option] };
            }
            else
            {
                // The first paper of a family sets the family's name, pick text and position in
                // the result.
                result.Add(new PaperFamily(famId,
                    Loc.Pick(ZJson.Str(g, "name"), ZJson.Str(g, "name_en")) ?? title,
                    Loc.Pick(ZJson.Str(g, "pick"), ZJson.Str(g, "pick_en")), new[] { option }));
                // Remembers the slot so later members of this family append there.
                index[famId] = result.Count - 1;
            }
        }
        return result;
    }

    /// A film's type; "color" for an unknown stock.
    public string FilmType(string stock) => _filmTypes.GetValueOrDefault(stock, "color");

    /// "Print on silver": color and B&W keep their own menus.
    public string SilverSection(string paper) => PaperType(paper) == "color_paper" ? SilverColor : SilverBW;

    public PaperFamily? ReproFamily(string paper) =>
        ReproFamilies.FirstOrDefault(family => family.Contains(paper));

    public AltProcess? Alt(string paper) => AltProcesses.FirstOrDefault(a => a.Id == paper);

    public bool IsReversalPaper(string id) => ReversalPapers.Any(p => p.Id == id);

    // Stock gating: a paper shows only for the film types it lists.
    // A paper without film_types fits everything.
    private bool FitsFilm(string paper, string stock)
    {
        // A paper whose profile is missing, or which has no film_types array, fits every stock.
        if (_store.Load("papers", paper)?["film_types"] is not JsonArray list) return true;
        // An unknown stock is typed "color" here, so it fits only papers that list color.
        string type = FilmType(stock);
        return list.Any(x => x?.GetValue<string>() == type);
    }

    public List<ProfileItem> ScanPapersFor(string stock) =>
        ScanPapers.Where(p => FitsFilm(p.Id, stock)).ToList();

    /// <summary>
    /// A family stays if any option fits; its option list is returned unfiltered.
    /// </summary>
    public List<PaperFamily> ReproFamiliesFor(string stock) =>
        ReproFamilies.Where(f => f.Options.Any(o => FitsFilm(o.Id, stock))).ToList();

    public string FilmTitle(string id) => Films.FirstOrDefault(f => f.Id == id)?.Title ?? id;
    public string PaperTitle(string id) =>
        Papers.FirstOrDefault(p => p.Id == id)?.Title
        ?? AltProcesses.FirstOrDefault(a => a.Id == id)?.Title ?? id;
    public string LensTitle(string id) => Lenses.FirstOrDefault(l => l.Id == id)?.Title ?? id;

    // Fidelity badges: revival marks a reconstructed profile; datasheet marks a film
    // typed from published sensitometry; measured marks a measured profile.
    private readonly Dictionary<string, string?> _filmFid = new(), _paperFid = new(), _lensFid = new();

    /// <summary>
    /// A revival fidelity with any kind other than film or paper gets the lens text. Datasheet
    /// applies only to films, and any other fidelity or kind gives null.
    /// </summary>
    private static (string Title, string Help)? Badge(string? fid, string what) => fid switch
    {
        "revival" when what == "film" => (Loc.T("badge.revival"), Loc.T("badge.revival.film")),
        "revival" when what == "paper" => (Loc.T("badge.revival"), Loc.T("badge.revival.paper")),
        "revival" => (Loc.T("badge.revival"), Loc.T("badge.revival.lens")),
        "datasheet" when what == "film" => (Loc.T("badge.datasheet"), Loc.T("badge.datasheet.help")),
        "measured" when what == "film" => (Loc.T("badge.measured"), Loc.T("badge.measured.film")),
        "measured" when what == "paper" => (Loc.T("badge.measured"), Loc.T("badge.measured.paper")),
        "measured" when what == "lens" => (Loc.T("badge.measured"), Loc.T("badge.measured.lens")),
        _ => null
    };

    /// Short title of an alt process; null for other ids.
    public static string? AltShortTitle(string id) => id switch
    {
        "cyanotype" => Loc.T("paper.cyanotype"),
        "cyanotype_ware" => Loc.T("paper.cyanotype_ware"),
        "platinum" => Loc.T("paper.platinum"),
        "platinum_palladium" => Loc.T("paper.platinum_palladium"),
        "palladium" => Loc.T("paper.palladium"),
        "vandyke" => Loc.T("paper.vandyke"),
        "salt" => Loc.T("paper.salt"),
        "albumen" => Loc.T("paper.albumen"),
        "gum" => Loc.T("paper.gum"), "gum_tricolor" => Loc.T("paper.gum_tricolor"),
        "carbon" => Loc.T("paper.carbon"),
        "bromoil" => Loc.T("paper.bromoil"), "bromoil_transfer" => Loc.T("paper.bromoil_transfer"),
        "collotype" => Loc.T("paper.collotype"),
        _ => null,
    };

    /// <summary>
    /// A stock the last Rebuild did not record has a null fidelity and therefore no badge.
    /// </summary>
    public (string Title, string Help)? FilmBadge(string stock) => Badge(_filmFid.GetValueOrDefault(stock), "film");
    public (string Title, string Help)? PaperBadge(string paper) => Badge(_paperFid.GetValueOrDefault(paper), "paper");
    public (string Title, string Help)? LensBadge(string lens) => Badge(_lensFid.GetValueOrDefault(lens), "lens");

    // Illuminant balance from the film profile; SceneRefK when unset.
    private readonly Dictionary<string, double> _balance = new();
    /// <summary>
    /// A stock the last Rebuild did not record gets SceneRefK.
    /// </summary>
    public double BalanceK(string stock) => _balance.GetValueOrDefault(stock, SceneRefK);
    /// <summary>
    /// True whenever the balance differs from SceneRefK by more than 1 K, so 3200 gives true, and
    /// so does any other non-reference value such as 6500.
    /// </summary>
    public bool IsTungsten(string stock) => Math.Abs(BalanceK(stock) - SceneRefK) > 1;

    // Optics fields: a lens' optics block, else the file itself.
    private JsonObject? Optics(string lens) => _store.Load("lenses", lens) is { } j
        ? (j["optics"] as JsonObject ?? j) : null;

    /// <summary>
    /// Either coefficient above 1e-5 in magnitude counts; both absent count as no distortion.
    /// </summary>
    public bool LensHasDistortion(string lens) => Optics(lens) is { } o
        && (Math.Abs(ZJson.Dbl(o, "distortion") ?? 0) > 1e-5 || Math.Abs(ZJson.Dbl(o, "distortion_k5") ?? 0) > 1e-5);
    /// <summary>
    /// True only for a glow_ring above 1e-4.
    /// </summary>
    public bool LensHasSieveDisc(string lens) => Optics(lens) is { } o
        && (ZJson.Dbl(o, "glow_ring") ?? 0) > 1e-4;
    /// <summary>
    /// Reads the top-level profile, not the optics block.
    /// </summary>
    public string? ApertureHintOf(string lens) => _store.Load("lenses", lens) is { } o ? ZJson.Str(o, "aperture_hint") : null;
    /// <summary>
    /// Needs both ProfileFacts.PlateAvailable and a plate block with enabled set to true; a missing
    /// profile gives false.
    /// </summary>
    public bool PlateMarkDefault(string paper) =>
        _store.Load("papers", paper) is { } j
        && ProfileFacts.PlateAvailable(j)
        && j["plate"] is JsonObject pl && ZJson.Bool(pl, "enabled") == true;

    /// <summary>
    /// Film id to type, filled by Rebuild and read by FilmType, FitsFilm and SilverSection's
    /// callers.
    /// </summary>
    private readonly Dictionary<string, string> _filmTypes = new();

    /// Raw profile JSON.
    public JsonObject? Paper(string id) => _store.Load("papers", id);
    /// <summary>
    /// Loads the raw film JSON from the store on each call.
    /// </summary>
    public JsonObject? Film(string id) => _store.Load("films", id);
}
