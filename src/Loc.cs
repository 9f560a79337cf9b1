using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

// Loc.* — built-in English and Russian. Any other UI culture falls back to
// English. A null Override means follow the system language.
namespace Daltarel.Core;

public static class Loc
{
    // Each language is a JSON object of key → string or plural object (ru.json / en.json);
    // "<key>.win" variants take precedence when present (keyboard shortcuts).

    public enum Lang { Ru, En }

    static readonly Dictionary<Lang, Dictionary<string, JsonElement>> Tables = [];
    static readonly Lock Gate = new();

    public static event Action? Changed;
    static Lang? _override;

    public static Lang? Override
    {
        get => _override;
        // Changed fires only when the value actually changes.
        set { if (_override == value) return; _override = value; Changed?.Invoke(); }
    }

    public static bool UnderTests { get; set; }

    public static Lang SystemLang =>
        UnderTests ? Lang.Ru // тестовый хост → гарантированно русский
        : System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru"
            ? Lang.Ru
            : Lang.En;

    public static Lang Current => Override ?? SystemLang;

    public static string Code(Lang l) => l == Lang.En ? "en" : "ru";

    // Ad-hoc bilingual string.
    public static string Pick(string ru, string en) => Current == Lang.En ? en ?? ru : ru;

    // Looks the key up in the current language, then Russian, else returns the key.
    // A "<key>.win" variant is used when present: "Перетяни⌘-клик" →
    // "Перетяни Ctrl-клик".
    public static string T(string key)
    {
        return Value(key, Current) ?? Value(key, Lang.Ru) ?? key;
    }

    public static string T(string key, IReadOnlyDictionary<string, object> args) => Substitute(T(key), args);

    // T(key, ("name", value), …) substitutes like T(key, dict).
    public static string T<TValue>(string key, params (string Name, TValue Value)[] args) =>
        T(key, args.ToDictionary(a => a.Name, a => (object)a.Value!));

    // Plural by language: whichever of one/few/many the form for n selects;
    // missing forms fall back to many, then one, then Russian, then the
    // plain T(key). n is always substituted for {n}.
    public static string T(string key, int n, IReadOnlyDictionary<string, object>? args = null)
    {
        // Copied so the caller's dictionary is never modified; an "n" passed in args is
        // overwritten by the count.
        var all = args == null ? [] : new Dictionary<string, object>(args);
        all["n"] = n;
        var tpl = Plural(key, n, Current) ?? Plural(key, n, Lang.Ru) ?? T(key);
        return Substitute(tpl, all);
    }

    // Plural category: one/few/many for the language, n = |n|
    public static string Form(int n, Lang lang)
    {
        if (lang == Lang.En) return Math.Abs(n) == 1 ? "one" : "many";
        // Math.Abs throws OverflowException for int.MinValue.
        var mod = Math.Abs(n);
        var m100 = mod % 100;
        var m10 = mod % 10;
        // Russian rule: endings 11–14 are always many, so 11 and 112 give many, 21 gives one, 22
        // gives few, 25 gives many.
        if (m100 is >= 11 and <= 14) return "many";
        if (m10 == 1) return "one";
        if (m10 is >= 2 and <= 4) return "few";
        return "many";
    }

    public static string Substitute(string s, IReadOnlyDictionary<string, object> args)
    {
        // Placeholders with no matching argument stay as written.
        if (!s.Contains('{')) return s;
        foreach (var (name, value) in args)
        {
            var str = value switch
            {
                double d => Fmt.Number(d),
                float f => Fmt.Number(f),
                int i => i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                long l => l.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "",
            };
            s = s.Replace("{" + name + "}", str);
        }
        return s;
    }

    public static IReadOnlyCollection<string> Keys(Lang lang) => Table(lang).Keys;

    public static JsonElement Raw(Lang lang, string key) => Table(lang)[key];

    public static void Reload()
    {
        using var _ = Gate.EnterScope();
        Tables.Clear(); // tests write a new strings file and check it immediately
    }

    static Dictionary<string, JsonElement> Table(Lang lang)
    {
        using var _ = Gate.EnterScope();
        // Each language is loaded once and kept until Reload clears it under the same lock.
        if (Tables.TryGetValue(lang, out var cached)) return cached;
        cached = [];
        var file = Path.Combine(ProfilesDir.Root, "strings", Code(lang) + ".json");
        // A missing file caches an empty table, so every lookup in that language misses until
        // Reload.
        if (File.Exists(file))
        {
            using var doc = JsonDocument.Parse(File.ReadAllBytes(file));
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Clone is needed because the JsonDocument is disposed when this block ends.
                cached[prop.Name] = prop.Value.Clone();
            }
        }
        Tables[lang] = cached;
        return cached;
    }

    public static string WinKey(string key, Lang lang) =>
        key.EndsWith(".win", System.StringComparison.Ordinal) || !Table(lang).ContainsKey(key + ".win")
            ? key
            : key + ".win";

    static string? Value(string key, Lang lang)
    {
        if (!Table(lang).TryGetValue(WinKey(key, lang), out var el)) return null;
        // A plural object under a plain key yields null here, so T falls through to Russian, then
        // to the key itself.
        return el.ValueKind == JsonValueKind.String ? WinKeys(el.GetString()!) : null;
    }

    static readonly Regex Combo = new(
        "([⌃⌥⇧⌘]+)(Return|Tab|Esc|Space|Home|End|\\w|[^\\s\\w])", RegexOptions.CultureInvariant);

    static List<string> Mods(string mods)
    {
        var outp = new List<string>();
        // ⌘ and ⌃ both give a single Ctrl; the output order is always Ctrl, Alt, Shift, whatever
        // the symbol order.
        if (mods.Contains('⌘') || mods.Contains('⌃')) outp.Add("Ctrl");
        if (mods.Contains('⌥')) outp.Add("Alt");
        if (mods.Contains('⇧')) outp.Add("Shift");
        return outp;
    }

    // "⌘-клик" → "Ctrl-клик", "⌥⌘Return" → "Ctrl+Alt+Enter". Arrows pass through —
    // they are real Windows accelerator keys.
    public static string WinKeys(string s)
    {
        if (s.IndexOfAny(['⌘', '⌥', '⇧', '⌃']) < 0 && !s.Contains("Return")) return s;
        // This pass runs first to keep the hyphen before a word, so "⌘-клик" becomes "Ctrl-клик"
        // rather than a "+" combo.
        s = Regex.Replace(s, "([⌃⌥⇧⌘]+)-(?=\\p{L})", m => string.Join("+", Mods(m.Groups[1].Value)) + "-");
        s = Combo.Replace(s, m =>
        {
            var key = m.Groups[2].Value == "Return" ? "Enter" : m.Groups[2].Value;
            return string.Join("+", Mods(m.Groups[1].Value)) + "+" + key;
        });
        // Catches a Return with no modifier before it; any lone symbols left over are spelled out
        // last.
        s = Regex.Replace(s, "\\bReturn\\b", "Enter");
        return s.Replace("⌘", "Ctrl").Replace("⌃", "Ctrl").Replace("⌥", "Alt").Replace("⇧", "Shift");
    }

    static string? Plural(string key, int n, Lang lang)
    {
        if (!Table(lang).TryGetValue(WinKey(key, lang), out var el) || el.ValueKind != JsonValueKind.Object) return null;
        foreach (var form in new[] { Form(n, lang), "many", "one" })
        {
            // Non-string forms are skipped and the next fallback is tried.
            if (el.TryGetProperty(form, out var v) && v.ValueKind == JsonValueKind.String) return WinKeys(v.GetString()!);
        }
        return null;
    }
}
