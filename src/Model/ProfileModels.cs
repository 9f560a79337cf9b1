/*
 * ProfileStore resolves JSON profiles by kind and name, preferring the built-in directory over the
 * user one, and caches each parse result, null included, under a lock until Invalidate or a save
 * of that name. Marks maps frame marks to strings and to grid and export filters. Orient and Crop
 * are small value records with JSON round-trips. ProcessSettings wraps a live JsonObject whose
 * "options" child backs Options. On load it fills default keys and rewrites legacy source values,
 * and it resolves the effective paper by asking the store for the stock's film type and the
 * paper's allowed film types.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Daltarel.Core.Infra;

namespace Daltarel.Core.Model;

/// <summary>Хранилище профилей: вшитые и персональные (в папке пользователя).
/// При совпадении имён берётся вшитый файл.</summary>
public sealed class ProfileStore
{
    public static readonly string[] Kinds = { "films", "lenses", "papers", "filters", "presets" };

    public static ProfileStore Shared { get; } = new();

    private readonly string _root;
    private readonly string? _user;
    private readonly Dictionary<string, JsonObject?> _cache = new(StringComparer.Ordinal);

    public ProfileStore(string? root = null, string? userRoot = null)
    {
        _root = root ?? ProfilesDir.Root;
        // Тестовый корень вшитых профилей НЕ должен захватывать живую Application Support.
        _user = userRoot ?? (root == null ? UserRoot : null);
    }

    public static string UserRoot => AppSettings.Dir;

    /// <summary>
    /// Null when a custom built-in root was passed without a user root, which makes SaveUserProfile
    /// throw and restricts lookups to built-in files.
    /// </summary>
    public string? UserProfilesDir => _user == null ? null : Path.Combine(_user, "profiles");

    public void Invalidate() { lock (_cache) _cache.Clear(); }

    /// <summary>
    /// Returns the built-in path if it exists, else the user path if it exists, else null.
    /// </summary>
    private string? FileOf(string kind, string name)
    {
        var built = Path.Combine(_root, kind, name + ".json");
        if (File.Exists(built)) return built;
        var u = UserProfilesDir;
        return u != null && File.Exists(Path.Combine(u, kind, name + ".json"))
            ? Path.Combine(u, kind, name + ".json") : null;
    }

    public JsonObject? Load(string kind, string name)
    {
        var key = kind + "/" + name;
        lock (_cache)
        {
            // Null results are cached too, so a missing or unparsable profile is not re-read until
            // Invalidate or SaveUserProfile for the same key.
            if (_cache.TryGetValue(key, out var hit)) return hit;
            JsonObject? obj = null;
            var f = FileOf(kind, name);
            if (f != null)
            {
                // Only JSON parse errors are swallowed; an I/O failure from ReadAllBytes
                // propagates to the caller.
                try { obj = ZJson.ParseObject(File.ReadAllBytes(f)); }
                catch (JsonException) { obj = null; } // битый профиль — молча игнор
            }
            _cache[key] = obj;
            return obj;
        }
    }

    /// <summary>Сырые байты файла профиля.</summary>
    public byte[]? Bytes(string kind, string name)
    {
        // Unlike Load, this reads the disk on every call and does not touch the cache.
        var f = FileOf(kind, name);
        return f == null ? null : File.ReadAllBytes(f);
    }

    public bool IsBuiltIn(string kind, string name) => File.Exists(Path.Combine(_root, kind, name + ".json"));

    private static IEnumerable<string> Names(string dir) =>
        Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "*.json").Select(Path.GetFileNameWithoutExtension)!
            : Array.Empty<string>();

    /// <summary>Только вшитые, по порядку.</summary>
    public IReadOnlyList<string> BuiltinNames(string kind) => Names(Path.Combine(_root, kind)).Order(StringComparer.Ordinal).ToList();

    public IReadOnlyList<string> List(string kind)
    {
        // The sorted set merges names found in both roots into one entry, ordered ordinally.
        var all = new SortedSet<string>(Names(Path.Combine(_root, kind)), StringComparer.Ordinal);
        var u = UserProfilesDir;
        if (u != null) all.UnionWith(Names(Path.Combine(u, kind)));
        // Presets are always listed; other kinds are dropped when their parsed profile has
        // "hidden": true, and each check goes through the Load cache.
        return all.Where(n => kind == "presets" || Load(kind, n)?.Bool("hidden") != true).ToList();
    }

    /// <summary>Сохранить персональный профиль в папку пользователя.</summary>
    public string SaveUserProfile(string kind, string name, byte[] data)
    {
        var dir = Path.Combine(UserProfilesDir ?? throw new InvalidOperationException("no user profiles dir"), kind);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name + ".json");
        File.WriteAllBytes(path, data);
        // The cache entry is dropped so the next Load re-reads, but if a built-in file of the same
        // name exists, FileOf still returns the built-in one.
        lock (_cache) _cache.Remove(kind + "/" + name);
        return path;
    }

    public string? FilmType(string stock) => Load("films", stock)?.Str("type");

    public IReadOnlyList<string>? PaperFilmTypes(string paper) =>
        (Load("papers", paper)?["film_types"] as JsonArray)?.Select(n => n?.GetValue<string>() ?? "").ToList();

    public double? PaperCrtNominal(string paper) => (Load("papers", paper)?["crt"] as JsonObject)?.Dbl("nominal_in");

    /// <summary>
    /// Any other film type, including null, maps to "color_scan".
    /// </summary>
    public static string DefaultPaperName(string? filmType) => filmType switch
    {
        "collodion" => "ambrotype",
        "tricolor" => "scan_film",
        "bw" => "bw_neutral",
        _ => "color_scan",
    };
}

public static class Marks
{
    /// <summary>
    /// Raw and Parse round-trip; Parse treats null as None and throws FormatException for any other
    /// unknown string.
    /// </summary>
    public static string Raw(Mark m) => m switch { Mark.Selected => "selected", Mark.Rejected => "rejected", _ => "none" };
    public static Mark Parse(string? s) => s switch
    {
        "selected" => Mark.Selected,
        "rejected" => Mark.Rejected,
        "none" or null => Mark.None,
        _ => throw new FormatException($"unknown frame mark \"{s}\""),
    };

    /// <summary>Проходит ли кадр с этой отметкой фильтр сетки.</summary>
    public static bool Includes(this GridFilter f, Mark m) => f switch
    {
        GridFilter.HideRejected => m != Mark.Rejected,
        GridFilter.Selected => m == Mark.Selected,
        _ => true,
    };

    /// <summary>
    /// The All set, or any value besides Selected and NotRejected, lets every mark through.
    /// </summary>
    public static bool Includes(this ExportSet s, Mark m) => s switch
    {
        ExportSet.Selected => m == Mark.Selected,
        ExportSet.NotRejected => m != Mark.Rejected,
        _ => true,
    };
}

/// <summary>Ориентация: поворот 0..3 (шагами по 90°) и зеркало.</summary>
public readonly record struct Orient(int Rot = 0, bool Mirror = false)
{
    public bool IsDefault => Rot == 0 && !Mirror;

    /// Поворот на 90° вправо или влево.
    public Orient Turned(bool right) => this with { Rot = (Rot + (right ? 1 : 3)) % 4 };

    /// На экране: ⇋ — налево/направо относительно кадра, ⇅ — верх-низ.
    public Orient Flipped(bool horizontal) => new((horizontal ? (4 - Rot) % 4 : (6 - Rot) % 4), !Mirror);

    public int Degrees => Rot * 90;

    /// Подпись: угол поворота и знак зеркала.
    public string? Badge => string.Join(
        " ", new[] { Rot != 0 ? $"↻{Rot * 90}" : null, Mirror ? "⇋" : null }.Where(s => s != null));

    public JsonObject ToJson() => new() { ["rot"] = Rot, ["mirror"] = Mirror };
    /// <summary>
    /// A missing object gives rotation 0 without mirror; a non-null object with missing keys gives
    /// the same.
    /// </summary>
    public static Orient From(JsonObject? o) => o == null
        ? default : new((int)(o.Long("rot") ?? 0), o.Bool("mirror") ?? false);
}

/// <summary>Кроп: X, Y, W, H в долях кадра и угол.</summary>
public readonly record struct Crop(
    double X,
    double Y,
    double W,
    double H,
    double Angle = 0)
{
    public static readonly Crop Full = new(0, 0, 1, 1);
    public JsonObject ToJson()
    {
        // The angle key is written only for a nonzero angle; From restores 0 when it is absent.
        var o = new JsonObject { ["x"] = X, ["y"] = Y, ["w"] = W, ["h"] = H };
        if (Angle != 0) o["angle"] = Angle; // ключ только для ненулевого угла
        return o;
    }

    /// <summary>
    /// Absent x and y read as 0 and absent w and h as 1, so an empty object parses to Full.
    /// </summary>
    public static Crop? From(JsonObject? o) => o == null ? null : new Crop(
        o.Dbl("x") ?? 0, o.Dbl("y") ?? 0, o.Dbl("w") ?? 1, o.Dbl("h") ?? 1, o.Dbl("angle") ?? 0);
}

/// <summary>Настройки процесса: плёнка, оптика, бумага и параметры рендера.</summary>
public sealed class ProcessSettings
{
    /// <summary>
    /// Raw is the live document: property setters and Options write straight into it.
    /// </summary>
    public JsonObject Raw { get; private set; }
    public RenderOptions Options { get; private set; }

    /// <summary>
    /// Ensures an "options" object exists and is attached to Raw before building Options over it,
    /// so both views share one node.
    /// </summary>
    ProcessSettings(JsonObject raw)
    {
        Raw = raw;
        var o = raw["options"] as JsonObject;
        if (o == null) { o = new JsonObject(); raw["options"] = o; }
        Options = new RenderOptions(o);
    }

    public static ProcessSettings Neutral()
    {
        // Neutral starts from the render defaults and overrides only the sheet size.
        var o = RenderOptions.Defaults();
        o.Set("sheet_cm", 30.0);
        var raw = new JsonObject {
            ["stock"] = "digital_negative", ["lens"] = "modern_clean", ["paper"] = "",
            ["options"] = o.O, ["modified"] = false, ["social"] = true, ["social_crop45"] = false,
        };
        return new ProcessSettings(raw);
    }

    public static ProcessSettings From(JsonObject o)
    {
        // The passed object itself becomes Raw and is filled in place, so the caller's JsonObject
        // is changed.
        var s = new ProcessSettings(o);
        o["stock"] ??= "digital_negative"; o["lens"] ??= "modern_clean"; o["paper"] ??= "";
        o["modified"] ??= false;
        o["social"] ??= true; o["social_crop45"] ??= false;
        // Старые значения источника экспозиции и баланса белого нормализуются при загрузке.
        if (s.Options.O["src_exposure"] is JsonValue se && se.TryGetValue<string>(out var sev)
            && SourceRules.Exposure(sev) != sev)
            s.Options.Set("src_exposure", SourceRules.Exposure(sev));
        // Rewrites happen only for string values whose SourceRules mapping differs, so values that
        // are already current are left untouched.
        if (s.Options.O["wb_mode"] is JsonValue wv && wv.TryGetValue<string>(out var wvv)
            && SourceRules.Wb(wvv) != wvv)
            s.Options.Set("wb_mode", SourceRules.Wb(wvv));
        return s;
    }

    public string Stock { get => Raw.Str("stock") ?? "digital_negative"; set => Raw["stock"] = value; }
    public string Lens { get => Raw.Str("lens") ?? "modern_clean"; set => Raw["lens"] = value; }
    public string Paper { get => Raw.Str("paper") ?? ""; set => Raw["paper"] = value; }
    public string? PresetName { get => Raw.Str("preset_name"); set => ZJson.Set(Raw, "preset_name", value); }
    public bool Modified { get => Raw.Bool("modified") ?? false; set => Raw["modified"] = value; }

    public ProcessSettings Clone() => new(ZJson.Clone(Raw)!);

    /// <summary>
    /// Compares the whole document, so differences in "modified" or "preset_name" alone make
    /// settings unequal.
    /// </summary>
    public bool ContentEquals(ProcessSettings o) => JsonNode.DeepEquals(Raw, o.Raw);

    /// <summary>Перевести старый размер экрана `crt_size_in` в `crt_zoom` относительно номинала бумаги
    /// (по умолчанию 21) и убрать старый ключ.</summary>
    public void MigrateCrtZoom(ProfileStore store)
    {
        // Skips when the legacy key is absent or not positive; NaN also fails the size > 0 test.
        if (Options.DOpt("crt_size_in") is not { } size || !(size > 0)) return;
        // Zoom is the paper's nominal size divided by the old size, clamped to 1..10: with nominal
        // 21, a size of 14 gives 1.5, and a size of 1 gives 21, clamped to 10.
        Options.Set("crt_zoom", Math.Clamp(
            (store.PaperCrtNominal(ResolvedPaper(store)) ?? 21.0) / Math.Max(size, 0.001), 1, 10));
        Options.Set("crt_size_in", (double?)null);
    }

    public string ResolvedPaper(ProfileStore store)
    {
        // An empty Paper falls back to the stock's default paper. An explicit paper is kept unless
        // it lists film types and the stock's type is not among them; for example, a "bw" stock
        // with a paper listing only "collodion" resolves to "bw_neutral".
        var ft = store.FilmType(Stock);
        var d = ft == null ? "color_scan" : ProfileStore.DefaultPaperName(ft);
        if (Paper.Length == 0) return d;
        var ok = store.PaperFilmTypes(Paper);
        return ok != null && ft != null && !ok.Contains(ft) ? d : Paper;
    }
}
