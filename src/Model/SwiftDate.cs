namespace Daltarel.Core.Model;

/// <summary>
/// Даты в формате <c>NSDate</c>: секунды с 2001-01-01 UTC.
/// </summary>
public static class SwiftDate
{
    /// <summary>1 января 2001 года, UTC.</summary>
    public static readonly DateTime Reference = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>Дата по интервалу в секундах с <see cref="Reference"/>.</summary>
    public static DateTime From(double seconds) => Reference.AddTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));

    /// <summary>Интервал в секундах от <see cref="Reference"/> до <paramref name="t"/>.</summary>
    public static double To(DateTime t) => (t.ToUniversalTime() - Reference).Ticks / (double)TimeSpan.TicksPerSecond;
}
