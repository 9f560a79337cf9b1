namespace Daltarel.Core.Model;

/// <summary>
/// Правила состояния исходника: нормализация режимов экспозиции и баланса белого.
/// </summary>
public static class SourceRules
{
    /// <summary>
    /// Matching is exact and case-sensitive; null never matches and falls back to the default.
    /// </summary>
    public static readonly string[] ExposureModes = ["as_shot", "auto", "highlights", "shadows"];
    public static readonly string[] WbModes = ["film", "asshot", "custom"];

    /// <summary>Неизвестное или отсутствующее значение → 'auto'.</summary>
    public static string Exposure(string? v) => ExposureModes.Contains(v) ? v! : "auto";

    /// <summary>Неизвестное или отсутствующее значение → 'film'.</summary>
    public static string Wb(string? v) => WbModes.Contains(v) ? v! : "film";

    /// <summary>
    /// Режим декодирования: 'asshot' остаётся 'asshot', всё прочее → 'film'.
    /// </summary>
    public static string Decode(string? wbMode) => Wb(wbMode) switch { "asshot" => "asshot", _ => "film" };
    /// <summary>
    /// A missing wb_mode reads as the table default "film", and "custom" also decodes as "film".
    /// </summary>
    public static string Decode(ProcessSettings p) => Decode(p.Options.S("wb_mode"));
}
