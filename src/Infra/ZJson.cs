using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Daltarel.Core.Infra;

/// <summary>
/// JSON helpers over System.Text.Json.Nodes: parse, write, deep copy, and typed reads that give
/// null unless the value is of exactly that JSON kind.
/// </summary>
public static class ZJson
{
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // Cyrillic and other text stays readable in the file.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Throws JsonException on bad JSON or when the root is not an object.</summary>
    public static JsonObject ParseObject(byte[] utf8) =>
        JsonNode.Parse(utf8) as JsonObject ?? throw new JsonException("the root is not a JSON object");

    public static string Write(JsonNode? n) => n?.ToJsonString(Options) ?? "null";

    public static T? Clone<T>(T? n) where T : JsonNode => (T?)n?.DeepClone();

    public static string? Str(this JsonObject? o, string key) =>
        Value(o, key, JsonValueKind.String) is { } v && v.TryGetValue<string>(out var s) ? s : null;

    public static bool? Bool(this JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False ? v.GetValue<bool>() : null;

    // A number is read from its JSON text, so values held in memory as int, long, uint or ulong
    // read as well as parsed ones.
    public static double? Dbl(this JsonObject? o, string key) =>
        Number(o, key) is { } t && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    public static long? Long(this JsonObject? o, string key) =>
        Number(o, key) is { } t && long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : null;

    public static ulong? ULong(this JsonObject? o, string key) =>
        Number(o, key) is { } t && ulong.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var u) ? u : null;

    public static void Set(JsonObject o, string key, string? v) { if (v is null) o.Remove(key); else o[key] = v; }
    public static void Set(JsonObject o, string key, double? v) { if (v is null) o.Remove(key); else o[key] = v.Value; }
    public static void Set(JsonObject o, string key, bool? v) { if (v is null) o.Remove(key); else o[key] = v.Value; }

    static JsonValue? Value(JsonObject? o, string key, JsonValueKind kind) =>
        o?[key] is JsonValue v && v.GetValueKind() == kind ? v : null;

    static string? Number(JsonObject? o, string key) => Value(o, key, JsonValueKind.Number)?.ToJsonString();
}
