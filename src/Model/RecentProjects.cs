using System.IO;

namespace Daltarel.Core.Model;

/// <summary>The registry as a short list of projects for the File menu, plus the memory of
/// the last project the app returns to.</summary>
public static class RecentProjects
{
    /// <summary>How long the menu remembers.</summary>
    public const int Max = 10;

    /// <summary>Settings key of the project the app returns to on launch with neither
    /// project nor media.</summary>
    const string LastKey = "lastProject";

    /// <summary>Settings key of when "Clear" was last pressed. Entries opened before it are
    /// hidden from the menu.</summary>
    const string ClearedKey = "recentClearedAt";

    /// <summary>The last project, if one is recorded — and only that: the switch and the
    /// entry are gated where they are used, this just reads the key.</summary>
    public static string? Last => new AppSettings().GetString(LastKey);

    /// <summary>Seconds since the Unix epoch, null when never cleared.</summary>
    public static double? ClearedAt => new AppSettings().GetDouble(ClearedKey);

    /// <summary>
    /// Seconds since the Unix epoch, the unit LastOpened uses and Menu compares against.
    /// </summary>
    static double Now => (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>Remembers the project by its full path.</summary>
    public static void RememberLast(string path) { var s = new AppSettings(); s.Set(LastKey, Path.GetFullPath(path)); Save(s); }

    /// <summary>Forgets the memory of the last project.</summary>
    public static void ForgetLast() { var s = new AppSettings(); s.Set(LastKey, (string?)null); Save(s); }

    /// <summary>Raises the floor — the single act of the Clear button, and the only way
    /// back is for a project to be opened again.</summary>
    public static void Clear() { var s = new AppSettings(); s.Set(ClearedKey, Now); Save(s); }

    /// <summary>The menu's list, most recent first, capped at <see cref="Max"/>. Only what
    /// CAN be reopened belongs here: a missing file, the open project itself and what
    /// <paramref name="clearedAt"/> hid are left out.</summary>
    /// <remarks>Two projects may share a file name, and a label that cannot tell them apart
    /// is worse than none. The distinguishing part is the immediately enclosing folder.</remarks>
    public static List<(string Path, string Label)> Menu(IEnumerable<ProjectRegistry.Entry> registry,
        string? open, double? clearedAt, Func<string, bool> exists)
    {
        // Empty paths go first because Same and GetFullPath throw on an empty string. Every filter
        // runs before Take, so hidden rows never use up a menu slot. The strict comparison also
        // hides a project opened at the very second of the clear.
        var rows = registry.Where(e => !string.IsNullOrEmpty(e.Path))
            .Where(e => clearedAt is null || e.LastOpened > clearedAt)
            .Where(e => open is null || !Same(e.Path, open))
            .Where(e => exists(e.Path))
            .OrderByDescending(static e => e.LastOpened).Take(Max)
            .Select(static e => e.Path).ToList();
        // Names come from the capped list, so only projects shown together count as duplicates.
        var names = rows.Select(p => Path.GetFileNameWithoutExtension(p)).ToList();
        return rows.Select((p, i) =>
        {
            var label = names[i];
            // Both colliding rows get the suffix, case-insensitively. For example, …\A\Cut and
            // …\B\Cut become "Cut — A" and "Cut — B".
            if (names.Count(n => string.Equals(n, names[i], StringComparison.OrdinalIgnoreCase)) > 1)
                label += " — " + Path.GetFileName(Path.GetDirectoryName(p));
            return (p, label);
        }).ToList();
    }

    /// <summary>One spelling of a path — the same file is often written differently.</summary>
    public static bool Same(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>A settings file that cannot be written must not become an error — the menu
    /// is a convenience, never reason to refuse to open.</summary>
    static void Save(AppSettings s)
    {
        // Only write and permission failures are swallowed; any other exception still propagates.
        try { s.Save(); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
