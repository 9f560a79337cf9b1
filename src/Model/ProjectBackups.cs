using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Daltarel.Core.Model;

/// Резервные копии проекта по логике Time Machine: много и часто, потом реже и реже.
public static class ProjectBackups
{
    public readonly record struct Tier(double MaxAgeSec, double SlotSec);

    /// <summary>
    /// Hyphens replace colons so the stamp is valid in Windows file names. Resolution is one
    /// second, so two copies in the same second get the same name.
    /// </summary>
    public const string StampFormat = "yyyy-MM-dd'T'HH-mm-ss";

    public const double Hour = 3600, Day = 86400;

    /// Ступени: до 30 минут — все копии, до часа — по одной на 10 минут, до суток — на 30 минут,
    /// до двух недель — на день, до 90 дней — на неделю.
    public static readonly IReadOnlyList<Tier> Tiers = new[]
    {
        new Tier(1800, 0),
        new Tier(Hour, 10 * 60),
        new Tier(Day, 30 * 60),
        new Tier(14 * Day, Day),
        new Tier(90 * Day, 7 * Day),
    };

    /// Копии старше горизонта не держатся.
    public const double Horizon = 90 * Day;

    public const int MaxFiles = 103;
    public const long MaxBytes = 100L * 1024 * 1024;

    public static string Root => Path.Combine(AppSettings.Dir, "backups");

    /// Каталог копий проекта: имя файла проекта плюс тег от его полного пути.
    public static string Dir(string project) =>
        Path.Combine(Root, Path.GetFileNameWithoutExtension(project) + "-" + Tag(project));

    /// <summary>
    /// The full path is lowercased before hashing, so paths that differ only in case share a
    /// folder. The low 24 bits give six hex digits, for example 0x0A1B2C → "0a1b2c".
    /// </summary>
    public static string Tag(string project) =>
        (XxHash64.Of(Encoding.UTF8.GetBytes(Path.GetFullPath(project).ToLowerInvariant())) & 0xFFFFFF)
        .ToString("x6", CultureInfo.InvariantCulture);

    /// Локальное время в имени файла копии.
    public static string Stamp(DateTime local) => local.ToString(StampFormat, CultureInfo.InvariantCulture);

    public static DateTime? DateOf(string file) =>
        DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), StampFormat,
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d) ? d : null;

    public sealed record Item(string Path, DateTime Date, int? Frames, long Bytes);

    /// Состав копий, который нужно сохранить — чистая функция, на ней стоит Prune.
    /// Решение идёт по возрасту копии относительно now.
    public static HashSet<string> Keepers(IReadOnlyList<Item> items, DateTime now)
    {
        var best = new Dictionary<string, Item>();
        var forever = new List<Item>();
        foreach (var i in items)
        {
            var age = (now - i.Date).TotalSeconds;
            if (age > Horizon) continue;
            // Первая ступень, в которую укладывается возраст; в каждом слоте ступени остаётся самая ранняя копия
            var tier = -1;
            // A date later than now gives a negative age, which falls into the first tier, so that
            // copy is always kept.
            for (var k = 0; k < Tiers.Count; k++) if (age <= Tiers[k].MaxAgeSec) { tier = k; break; }
            if (tier < 0) continue;
            if (Tiers[tier].SlotSec <= 0) forever.Add(i);
            else
            {
                var unix = (i.Date.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;
                // The tier index is part of the key, so the same time window in two tiers counts
                // as separate slots. With 1800 s slots, unix 5400–7199 all map to 3.
                var key = tier + ":" + Math.Floor(unix / Tiers[tier].SlotSec);
                if (!best.TryGetValue(key, out var cur) || cur.Date > i.Date) best[key] = i;
            }
        }

        var all = forever.Concat(best.Values).OrderByDescending(i => i.Date).ToList();
        // The list is sorted newest first, so the count cap and the size loop below always drop
        // the oldest copies.
        if (all.Count > MaxFiles) all.RemoveRange(MaxFiles, all.Count - MaxFiles);
        var bytes = all.Sum(i => i.Bytes);
        // The newest copy stays even if it alone exceeds MaxBytes.
        while (bytes > MaxBytes && all.Count > 1)
        {
            bytes -= all[all.Count - 1].Bytes;
            all.RemoveAt(all.Count - 1);
        }
        return all.Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// Копии одного проекта, свежие вперёд. frames=false — без открытия каждого файла.
    public static List<Item> List(string folder, bool frames = true)
    {
        var items = new List<Item>();
        if (!Directory.Exists(folder)) return items;
        foreach (var f in Directory.EnumerateFiles(folder, "*.daltarel"))
        {
            var date = DateOf(f);
            // Files whose names are not stamps are skipped, so they are never pruned and never
            // counted in Usage.
            if (date is null) continue;
            int? n = null;
            // An unreadable copy is still listed, with a null frame count.
            if (frames) try { n = Project.Read(f).Frames.Count; } catch (Exception ex) when (ex is IOException or JsonException or FormatException) { }
            items.Add(new Item(f, date.Value, n, new FileInfo(f).Length));
        }
        return items.OrderByDescending(i => i.Date).ToList();
    }

    public static List<Item> ListFor(string project) => List(Dir(project));

    /// Сохраняет копию проекта в каталог бэкапов и чистит лишние. Возвращает путь новой копии;
    /// null — если оригинала нет на диске, копия с этим временем уже есть или запись не удалась.
    public static string? Keep(string project, DateTime? now = default)
    {
        try
        {
            if (!File.Exists(project)) return null;
            var dir = Dir(project);
            Directory.CreateDirectory(dir);
            // The copy is named by the project's last write time, so a call on an unchanged file
            // makes no new copy but still prunes.
            var target = Path.Combine(dir, Stamp(File.GetLastWriteTime(project)) + ".daltarel");
            string? kept = null;
            if (!File.Exists(target))
            {
                File.Copy(project, target);
                kept = target;
            }
            Prune(dir, now ?? DateTime.Now);
            return kept;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// Удаляет то, что правило из Keepers больше не держит. Возвращает число удалённых.
    public static int Prune(string folder, DateTime now)
    {
        var items = List(folder, frames: false);
        var keep = Keepers(items, now);
        var deleted = 0;
        foreach (var i in items.Where(i => !keep.Contains(i.Path)))
        {
            // A file that cannot be deleted stays and is not counted.
            try { File.Delete(i.Path); deleted++; } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return deleted;
    }

    /// Всё, что есть на диске: число файлов и их объём. 0/0 — корня бэкапов ещё нет.
    public static (int Files, long Bytes) Usage()
    {
        if (!Directory.Exists(Root)) return (0, 0);
        int n = 0;
        long b = 0;
        foreach (var d in Directory.EnumerateDirectories(Root))
            foreach (var i in List(d, false)) { n++; b += i.Bytes; }
        return (n, b);
    }

    /// Чистка по возрасту прямо из корневого каталога, без проектов:
    /// теги копий не обратимы в путь, а копии живут дольше проекта.
    /// Каталоги, опустевшие после чистки, удаляются.
    public static int Purge(int olderThanDays, DateTime? now = default)
    {
        if (!Directory.Exists(Root)) return 0;
        // A copy dated exactly at the edge is kept.
        var edge = (now ?? DateTime.Now).AddDays(-olderThanDays);
        var deleted = 0;
        foreach (var d in Directory.EnumerateDirectories(Root))
        {
            foreach (var i in List(d, false).Where(i => i.Date < edge))
                try { File.Delete(i.Path); deleted++; } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            // The folder is listed again after deleting. The recursive delete also removes any
            // files whose names are not stamps.
            if (List(d, false).Count == 0) try { Directory.Delete(d, recursive: true); } catch (IOException) { }
        }
        return deleted;
    }
}
