using System.Text.Json;
using System.Text.Json.Nodes;

namespace Daltarel.Core;

/// Настройки приложения — маленький JSON-файл с парами ключ–значение. Путь — свой или по умолчанию.
/// Чтение битого файла даёт пустые настройки, а не исключение: сбитые настройки не должны ронять
/// запуск.
public sealed class AppSettings
{
    private readonly string _path;
    private readonly JsonObject _data;

    /// Где живёт файл: указатель из окружения, иначе системная папка пользователя.
    public static string Dir
    {
        get
        {
            string? direct = Environment.GetEnvironmentVariable("DALTAREL_STATE_DIR");
            // An empty variable counts as unset, so the settings fall back to
            // LocalApplicationData/Daltarel.
            return (direct is { Length: > 0 }) ? direct
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Daltarel");
        }
    }

    /// Путь по умолчанию — Dir/settings.json; переданный путь — свой, не системный (тесты, переносной).
    public AppSettings(string? path = null)
    {
        _path = path ?? Path.Combine(Dir, "settings.json");
        _data = Load(_path);
    }

    private static JsonObject Load(string path)
    {
        try
        {
            // A missing file, or a root that is not a JSON object (an array or number), also
            // yields empty settings.
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj) return obj;
        }
        catch (JsonException) { /* битый файл — начать с пустых настроек */ }
        return new JsonObject();
    }

    /// Записать всё разом; ошибка записи не поглощается.
    /// Во временный файл и переименованием — полузаписанный файл не останется.
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The temp file sits beside the target so that the move stays in the same directory.
        string tmp = _path + ".tmp";
        File.WriteAllText(tmp, _data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // The overwrite replaces the old file in one step, so readers see either the old or the
        // new content.
        File.Move(tmp, _path, overwrite: true);
    }

    /// <summary>
    /// A missing key or a value of the wrong JSON type reads as null rather than throwing.
    /// </summary>
    public string? GetString(string key) => _data[key] is JsonValue v && v.TryGetValue<string>(out string? s) ? s : null;
    public double? GetDouble(string key) => _data[key] is JsonValue v && v.TryGetValue<double>(out double d) ? d : null;
    public bool? GetBool(string key) => _data[key] is JsonValue v && v.TryGetValue<bool>(out bool b) ? b : null;
    public void Set(string key, string? value)
    {
        // Null removes the key, so the getter then reports it as absent.
        if (value == null) _data.Remove(key); else _data[key] = value;
    }
    public void Set(string key, double value) => _data[key] = value;
    public void Set(string key, bool value) => _data[key] = value;

    /// Список строк: нет массива — пусто; в массиве берутся только строки, прочее отбрасывается.
    /// Запись целиком, как и у скаляров.
    public List<string> GetStrings(string key) =>
        _data[key] is JsonArray arr
            ? arr.OfType<JsonValue>().Select(v => v.TryGetValue<string>(out string? s) ? s : null).OfType<string>().ToList()
            : new List<string>();
    /// <summary>
    /// A null element is stored as JSON null, which GetStrings later drops.
    /// </summary>
    public void Set(string key, IEnumerable<string> values) => _data[key] = new JsonArray(values.Select(v => JsonValue.Create(v)).ToArray<JsonNode?>());

    /// Язык интерфейса: «ru» или «en»; всё прочее — `null`, тогда язык берётся у системы.
    public Loc.Lang? Lang
    {
        // The match is case-sensitive, so "RU" reads as null and the system language is used.
        get => GetString("lang") switch { "ru" => Loc.Lang.Ru, "en" => Loc.Lang.En, _ => null };
        set => Set("lang", value is null ? null : Loc.Code(value.Value));
    }

    /// Акцентный цвет — id из AccentPalette; в файл пишется id, а не цвет.
    public string? AccentId
    {
        // This reads through AccentPalette.Named rather than returning the stored string as is.
        get => AccentPalette.Named(GetString("accent")).Id;
        set => Set("accent", value);
    }
}
