/*
 * Wraps a preset JSON object and derives typed views from it: names, profile references, the
 * selected block set and the options those blocks own. Validate is the entry point for raw input.
 * It works on a clone and checks and normalizes format, id, name, blocks and option types against
 * PresetSchema, clamping ranged numbers. It then requires every covered profile reference to exist
 * in the store, or to be embedded when that is allowed. Non-fatal findings collect in Warnings on
 * the returned document, and fatal ones throw PresetError. Decode turns bytes into the object
 * Validate expects, and Encoded writes the object back without _builtin and _path.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Daltarel.Core.Model;

/// <summary>
/// Пресет как документ — то же полотно JSON, что и профили, мост GUI ⇄ CLI.
/// Строгая валидация (неизвестные блоки — предупреждение, пустой набор — отказ); типы опций — по схеме
/// (<see cref="PresetSchema"/>): bool/enum/число с границами — отказ; неизвестные
/// ключи — хранятся как есть и помечаются предупреждением; значения вне
/// диапазонов — зажимаются (предупреждение). Без _builtin/_path.
/// Режим работы — поля format/blocks.
/// </summary>
public sealed class PresetDocument
{
    public JsonObject Json { get; }
    public bool Builtin { get; set; }
    public string? Path { get; set; }
    public List<string> Warnings { get; } = [];

    public PresetDocument(JsonObject json) { Json = json; }

    // === доступ к полотну ===

    public string Id => ZJson.Str(Json, "id") ?? "";
    public string? NameRu => ZJson.Str(Json, "name");
    public string Name => Loc.Pick(NameRu, ZJson.Str(Json, "name_en")) ?? Id;
    public string? Notes => Loc.Pick(ZJson.Str(Json, "notes"), ZJson.Str(Json, "notes_en"));
    public string? Stock => ZJson.Str(Json, "stock");
    public string? Lens => ZJson.Str(Json, "lens");
    public string? Paper => ZJson.Str(Json, "paper");
    /// <summary>
    /// A missing format reads as 0, and a fractional number is truncated by the int cast.
    /// </summary>
    public int Format => (int)(ZJson.Dbl(Json, "format") ?? 0);
    public string? Group => ZJson.Str(Json, "group");
    public string? GroupEn => ZJson.Str(Json, "group_en");
    public int? Order => (int?)ZJson.Dbl(Json, "order");
    /// <summary>
    /// When opts is an object this returns the live node, so edits land in Json. When opts is
    /// absent or not an object, a new detached object is returned and edits to it are lost, so
    /// persist changes through SetOpts.
    /// </summary>
    public JsonObject Opts => Json["opts"] as JsonObject ?? new();
    public JsonObject Embedded =>
        Json["embedded"] as JsonObject ?? new();

    /// <summary>Предписанный порядок, но из тех блоков, что в сохранённом массиве — канон
    /// смотрит только на состав. Массива нет/он не строки — обратно совместимый дефолт.</summary>
    public List<PresetBlock> Blocks
    {
        get
        {
            // With no blocks array, every block in PresetBlocks.Order is selected.
            if (Json["blocks"] is not JsonArray a)
                return [.. PresetBlocks.Order];
            // Entries that are not strings become null and match no block name. Duplicates
            // collapse in the set.
            var names = a.Select(n => n is JsonValue v
                && v.TryGetValue<string>(out var s) ? s : null).ToHashSet()!;
            // The result follows PresetBlocks.Order, not array order. A reversed array yields the
            // same list as a sorted one, and an array matching nothing falls back to the full
            // default.
            var r = PresetBlocks.Order.Where(b => names.Contains(PresetBlocks.Raw(b))).ToList();
            return r.Count > 0 ? r : [.. PresetBlocks.Order];
        }
    }

    /// <summary>
    /// True when some block that PresetSchema lists for this format is missing from Blocks.
    /// </summary>
    public bool Partial => !PresetSchema.BlocksInFormat(Format).All(Blocks.Contains);

    /// <summary>
    /// Drops name_en so a stale English name is not paired with the new name.
    /// </summary>
    public void SetName(string v) { Json["name"] = v; Json.Remove("name_en"); }
    public void SetId(string v) { Json["id"] = v; }
    public void SetOpts(JsonObject o) { Json["opts"] = o; }

    /// <summary>Ключи <paramref name="limit"/> (по умолчанию набор документа) плюс ключи блоков,
    /// переехавшие из печати.</summary>
    public JsonObject OptsFor(
        IReadOnlyCollection<PresetBlock>? limit = null)
    {
        // Keys in PresetSchema.Never are excluded even when a block or legacy list names them.
        var keys = PresetBlocks.Keys(limit ?? Blocks);
        keys.UnionWith(PresetSchema.LegacyMovedKeys(Format, limit ?? Blocks));
        var r = new JsonObject();
        // Values are deep-cloned because a JsonNode can have only one parent, and reusing the node
        // from Opts in r would throw.
        foreach (var (k, v) in Opts)
            if (keys.Contains(k) && !PresetSchema.Never.Contains(k)) r[k] = v?.DeepClone();
        return r;
    }

    /// <summary>stock/lens/paper из свёрнутых опций, покрытые наборами.</summary>
    public (string? Stock, string? Lens, string? Paper) References(
        IReadOnlyCollection<PresetBlock>? limit = null)
    {
        // Each top-level reference is reported only when the selected blocks cover its key;
        // otherwise that slot is null.
        var keys = PresetBlocks.Keys(limit ?? Blocks);
        return (keys.Contains("stock") ? Stock : null,
                keys.Contains("lens") ? Lens : null,
                keys.Contains("paper") ? Paper : null);
    }

    public static JsonObject Decode(byte[] data)
    {
        try
        {
            // Valid JSON that is an array, a scalar or null is rejected as not an object. Syntax
            // errors become a PresetError that carries the parser message.
            return JsonNode.Parse(data) as JsonObject
                   ?? throw new PresetError(Loc.T("preset.err.notObject"));
        }
        catch (JsonException ex)
        {
            throw new PresetError(Loc.T("preset.err.notJson",
                new Dictionary<string, object?> { ["error"] = ex.Message }));
        }
    }

    /// <summary>JSON как на диск (без _builtin/_path).</summary>
    public byte[] Encoded()
    {
        // Works on a clone so that removing the runtime-only keys leaves Json intact.
        var o = ZJson.Clone(Json);
        o.Remove("_builtin");
        o.Remove("_path");
        return Encoding.UTF8.GetBytes(ZJson.Write(o));
    }

    /// <summary>Строгая валидация сырого словаря (как CLI validate_preset).
    /// <paramref name="allowEmbedded"/>: пресет имеет право нести профиль внутри себя;
    /// иначе каждая ссылка обязана быть в store.</summary>
    public static PresetDocument Validate(JsonObject raw, ProfileStore store,
        bool allowEmbedded = true)
    {
        // All edits go to a clone, so raw is never modified; format and opts are still read from
        // raw below.
        var a = new PresetDocument(ZJson.Clone(raw));

        // A present, non-null format must be integral: 2.0 passes, while 2.5 or a string throws. A
        // value above FormatVersion is accepted with only a warning.
        if (raw["format"] is { } fmtNode && fmtNode.GetValueKind() != JsonValueKind.Null)
        {
            if (ZJson.Dbl(raw, "format") is not { } fd || fd != Math.Round(fd))
                throw new PresetError(Loc.T("preset.err.formatNotNumber"));
            if ((int)fd > PresetSchema.FormatVersion)
                a.Warnings.Add(Loc.T("preset.note.newerFormat",
                    new Dictionary<string, object?> { ["n"] = (int)fd }));
        }

        // The id falls back to name, then to the literal preset, and always passes through Slug.
        var pid = ZJson.Str(raw, "id") ?? ZJson.Str(raw, "name") ?? "preset";
        a.SetId(PresetSchema.Slug(pid));
        if (ZJson.Str(a.Json, "name") == null) a.SetName(a.Id);
        // A missing or null format is stamped with the current FormatVersion.
        if (a.Json["format"] == null) a.Json["format"] = PresetSchema.FormatVersion;

        // opts must be an object or null. Null or missing becomes an empty object.
        if (raw["opts"] is { } optsNode && optsNode is not JsonObject
            && optsNode.GetValueKind() != JsonValueKind.Null)
            throw new PresetError(Loc.T("preset.err.optsNotObject"));
        if (raw["opts"] == null) a.SetOpts([]);

        // Documents below format 2, including those with no format (read as 0), that list print
        // without finish get finish appended, so the finish block is selected too.
        var fmt = (int)(ZJson.Dbl(raw, "format") ?? 0);
        if (fmt < 2)
            if (a.Json["blocks"] is JsonArray oa)
            {
                var list = oa.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).ToList();
                if (list.Contains("print") && !list.Contains("finish")) oa.Add("finish");
            }

        // Unknown names only warn, but an array with no known block throws. The stored array is
        // rewritten in PresetBlocks.Order without duplicates or non-strings, and a missing or null
        // blocks selects every block.
        if (a.Json["blocks"] is { } blocksNode && blocksNode.GetValueKind() != JsonValueKind.Null)
        {
            if (blocksNode is not JsonArray arrb)
                throw new PresetError(Loc.T("preset.err.blocksNotList"));
            var names = arrb.Select(n => n is JsonValue v
                && v.TryGetValue<string>(out var s) ? s : null)
                .OfType<string>().ToList();
            var unknown = names.Where(n => PresetBlocks.Parse(n) == null).ToList();
            if (unknown.Count > 0)
                a.Warnings.Add(Loc.T("preset.note.unknownBlocks",
                    new Dictionary<string, object?> { ["list"] = string.Join(", ", unknown) }));
            var chosen = PresetBlocks.Order.Where(b => names.Contains(PresetBlocks.Raw(b))).ToList();
            if (chosen.Count == 0) throw new PresetError(Loc.T("preset.err.noBlocks"));
            a.Json["blocks"] = new JsonArray(
                chosen.Select(b => (JsonNode?)PresetBlocks.Raw(b)).ToArray());   // без дубликатов
        }
        else
        {
            a.Json["blocks"] = new JsonArray(
                PresetBlocks.Order.Select(b => (JsonNode?)PresetBlocks.Raw(b)).ToArray());
        }

        // отправная точка — набор блоков документа
        var covered = PresetBlocks.Keys(a.Blocks);

        // Checks run on a copy that replaces the stored opts only after every check passes.
        var o = ZJson.Clone(a.Opts);
        // эмбосс-линия и старый bool: true -> "double", false -> null
        if (o["emboss_line"] is JsonValue lv && lv.TryGetValue<bool>(out var eb))
            o["emboss_line"] = eb ? (JsonNode?)"double" : null;

        var clamped = new List<string>();
        // Keys are snapshotted with ToList because the loop removes and reassigns entries of o.
        foreach (var k in o.Select(p => p.Key).ToList())
        {
            var val = o[k];
            // never-ключ: сохранённый пресет его не несёт
            if (PresetSchema.Never.Contains(k))
            {
                o.Remove(k);
                a.Warnings.Add(Loc.T("preset.note.notStored",
                    new Dictionary<string, object?> { ["key"] = k }));
            }
            else if (PresetSchema.Bools.Contains(k))
            {
                // A bool key must hold JSON true or false. Null, or the string "true", throws.
                if (val is not JsonValue bv
                    || !bv.TryGetValue<bool>(out _))
                    throw new PresetError(Loc.T("preset.err.notBool",
                        new Dictionary<string, object?> { ["key"] = k }));
            }
            else if (PresetSchema.Enums.TryGetValue(k, out var vals))
            {
                if (val != null)   // null = "не трогать"
                    if (val is not JsonValue ev
                        || !ev.TryGetValue<string>(out var es) || !vals.Contains(es))
                        throw new PresetError(Loc.T("preset.err.badValue",
                            new Dictionary<string, object?>
                            {
                                ["key"] = k,
                                ["value"] = Describe(val),
                                ["allowed"] = string.Join(", ", vals.Order(StringComparer.Ordinal)),
                            }));
            }
            else if (PresetSchema.Ranges.TryGetValue(k, out var r))
            {
                // Booleans are rejected before the numeric read. In-range numbers stay untouched.
                // For example, 900 against a range of 0..700 is stored as 700 and logs "key: 900 →
                // 700".
                if (val is not JsonValue nv || nv.TryGetValue<bool>(out _)
                    || ZJson.Dbl(o, k) is not { } num)
                    throw new PresetError(Loc.T("preset.err.notNumber",
                        new Dictionary<string, object?> { ["key"] = k }));
                var v = Math.Clamp(num, r.Min, r.Max);
                if (v != num)
                {
                    clamped.Add($"{k}: {Trim(num)} → {Trim(v)}");
                    o[k] = v;
                }
            }
        }
        if (clamped.Count > 0)
            a.Warnings.Add(Loc.T("preset.note.clamped",
                new Dictionary<string, object?> { ["list"] = string.Join("; ", clamped) }));
        // Keys outside covered blocks, Never and the legacy list are kept in opts but named,
        // sorted, in one warning.
        var legacy = PresetSchema.LegacyMovedKeys(fmt, a.Blocks);
        var unknownKeys = o.Select(p => p.Key)
            .Where(k => !covered.Contains(k) && !PresetSchema.Never.Contains(k) && !legacy.Contains(k))
            .Order(StringComparer.Ordinal).ToList();
        if (unknownKeys.Count > 0)
            a.Warnings.Add(Loc.T("preset.note.unknownKept",
                new Dictionary<string, object?> { ["list"] = string.Join(", ", unknownKeys) }));
        a.SetOpts(o);

        var emb = a.Embedded;
        var missing = new List<string>();
        // Only covered reference keys are checked. A name counts as present if the store lists or
        // loads it, or, with allowEmbedded, if embedded[kind] contains it. All misses are gathered
        // as "name (kind)" and thrown together.
        foreach (var (key, kind) in PresetSchema.References)
            if (covered.Contains(key))
            {
                // свёрнутые роли берутся из полотна, прочие из опций
                var name = key is "stock" or "lens" or "paper" ? ZJson.Str(a.Json, key) : ZJson.Str(o, key);
                if (string.IsNullOrEmpty(name)) continue;   // пусто = обнуление, провала нет
                if (!store.List(kind).Contains(name) && store.Load(kind, name) == null)
                {
                    if (allowEmbedded && emb[kind] is JsonObject eo
                        && eo.ContainsKey(name))
                        continue;   // пресет несёт профиль в себе
                    missing.Add(name + " (" + kind + ")");
                }
            }
        if (missing.Count > 0)
            throw new PresetError(Loc.T("preset.err.missingProfiles",
                new Dictionary<string, object?> { ["list"] = string.Join(", ", missing) }));
        return a;
    }

    /// <summary>
    /// Renders an offending value for error text. Objects, arrays and null all give "?".
    /// </summary>
    private static string Describe(JsonNode? v)
    {
        if (v is not JsonValue jv) return "?";
        if (jv.TryGetValue<string>(out var s)) return s;
        if (jv.TryGetValue<bool>(out var b)) return b ? "true" : "false";
        if (jv.TryGetValue<double>(out var d)) return Trim(d);
        return "?";
    }

    // числа в сообщениях: целые — без дробной части ("700", не "700.0")
    private static string Trim(double v)
        => v == Math.Round(v) && Math.Abs(v) < 1e9 ? ((long)v).ToString(CultureInfo.InvariantCulture) : Fmt.Number(v, 6);
}
