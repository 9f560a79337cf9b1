using System.Globalization;

namespace Daltarel.Core.Engine;

/// <summary>
/// Логика ползунка вне View — чистая и тестируемая.
/// </summary>
public static class KnobMath
{
    /// <summary>Размер кружка ползунка; половина — отступ от края дорожки.</summary>
    public const double Thumb = 11;

    /// <summary>Риска — <b>только если</b> значение не на краю дорожки:
    /// на краях она уходит под кружок.</summary>
    public static bool TickShown(double def, double lo, double hi)
    {
        // With lo 0 and hi 100, a default of 1 gives 0.01 and hides the tick, while 50 shows it.
        // Both bounds are exclusive.
        var f = Fraction(def, lo, hi);
        return f > .02 && f < .98;
    }

    /// <summary>Доля от min (0..1), за пределами — клэмп.</summary>
    public static double Fraction(double v, double lo, double hi) =>
        hi - lo <= 0 ? 0 : Math.Clamp((v - lo) / (hi - lo), 0, 1);

    /// <summary>Шаг ползунка → <c>min + k·step</c> с клэмпом в границы;
    /// шаг не меньше 1e-12.</summary>
    public static double Snap(double v, double lo, double hi, double step)
    {
        // A zero or negative step is raised to 1e-12 to avoid dividing by zero, which leaves
        // values effectively unsnapped.
        step = Math.Max(step, 1e-12);
        // An exact midpoint goes to the even step: with lo 0 and step 1, 0.5 gives 0 and 1.5 gives
        // 2.
        double k = Math.Round((v - lo) / step, MidpointRounding.ToEven);
        // Snapping can land past hi, so the clamp comes after it. With lo 0, hi 1, step 0.3, v 1.1
        // becomes 1.2 and is clamped to 1.
        return Math.Clamp(lo + k * step, lo, hi);
    }

    /// <summary>Клик по дорожке <b>ставит</b> значение — в рамках min/max.</summary>
    public static double ValueAt(double x, double inner, double lo, double hi, double step) =>
        Snap(lo + ((x - Thumb / 2) / Math.Max(inner, 1)) * (hi - lo), lo, hi, step);

    /// <summary>2 знака; знак «+» у положительных, если <paramref name="signed"/>.</summary>
    public static string Format(double v, bool signed)
    {
        // Invariant culture keeps "." as the separator on every locale, matching what ParseTyped
        // reads back.
        var t = v.ToString("0.00", CultureInfo.InvariantCulture);
        // Zero gets no "+", but a small positive value such as 0.001 prints as "+0.00".
        return signed && v > 0 ? "+" + t : t;
    }

    /// <summary>Разбор введённого числа: запятая как точка, «+» отбрасывается,
    /// берётся ведущая числовая часть. Клэмп и снап — у вызывающего.</summary>
    public static double? ParseTyped(string draft) =>
        double.TryParse(new string(draft.Replace(',', '.').Replace("+", "").Trim()
            .TakeWhile(c => "0123456789.-".Contains(c)).ToArray()),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
}

/// <summary>
/// Правила панели листа, линзы и стола, вынесенные из вида для тестов.
/// </summary>
public static class RackRules
{
    /// <summary>Стандартные форматы листа: подпись и длинная сторона, см.</summary>
    public static readonly (string Label, double Cm)[] SheetSizes =
    {
        ("9×13", 13), ("10×15", 15), ("13×18", 18), ("18×24", 24),
        ("24×30", 30), ("30×40", 40), ("40×50", 50), ("50×60", 60),
    };

    /// <summary>Отметка стандартного листа: совпал со стандартным и не свой — его размер,
    /// иначе 0.</summary>
    public static double SheetTag(double? cm, bool custom) =>
        !custom && cm is { } v && SheetSizes.Any(x => Math.Abs(x.Cm - v) < 1e-6) ? v : 0;

    /// <summary>Имя линзы «<c>Оптика (фокус)</c>» — оптика и фокус отдельно.</summary>
    public static (string Optic, string Focus) LensCaption(string name)
    {
        // Only text before the first " (" is the optic. A name without one gives the whole name
        // and an empty focus, e.g. "Helios (58mm)" gives "Helios" and "58mm".
        string optic = name.Split(" (")[0];
        // optic is always a prefix of name, so this slice is the rest. All parentheses in it are
        // removed, not just the outer pair.
        string focus = name[optic.Length..].Replace("(", "").Replace(")", "").Trim();
        return (optic, focus);
    }

    /// <summary>Вид стола: пусто — «none», дерево — «grey», иначе как есть.</summary>
    public static string TableKind(string t) => t switch { null or "" => "none", "oak" or "walnut" => "grey", _ => t };
}
