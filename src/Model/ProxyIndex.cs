using System.Text.Json;

namespace Daltarel.Core.Model;

/// <summary>
/// The ledger of proxy-class files (index.db beside them, JSON): when each was made and last
/// used, its tier and size, and the projects (registry ids) that read it. A missing or unreadable
/// ledger reads as empty; Trim rebuilds the rows it lacks from the disk.
/// </summary>
public static class ProxyIndex
{
    public sealed record Entry(string Key, int Tier, long Bytes, double Created, double LastUsed,
        IReadOnlyList<string> Projects);

    static readonly Lock Gate = new();

    static string FilePath => Path.Combine(ProxyCache.Directory_, "index.db");

    static double Now => (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>Inserts or replaces the row of e.Key.</summary>
    public static void Put(Entry e) => Edit(m => m[e.Key] = e);

    /// <summary>The file was used now.</summary>
    public static void Touch(string name) => Edit(m =>
    {
        if (m.TryGetValue(name, out var e)) m[name] = e with { LastUsed = Now };
    });

    /// <summary>Adds the project to each named row's readers.</summary>
    public static void Bind(IEnumerable<string> names, string projectId) => Edit(m =>
    {
        foreach (var n in names)
            if (m.TryGetValue(n, out var e) && !e.Projects.Contains(projectId))
                m[n] = e with { Projects = [.. e.Projects, projectId] };
    });

    public static void Remove(IEnumerable<string> names) => Edit(m =>
    {
        foreach (var n in names) m.Remove(n);
    });

    /// <summary>A copy of every row by key, free to edit.</summary>
    public static Dictionary<string, Entry> All()
    {
        using var _ = Gate.EnterScope();
        return Read();
    }

    static void Edit(Action<Dictionary<string, Entry>> change)
    {
        using var _ = Gate.EnterScope();
        var m = Read();
        change(m);
        Directory.CreateDirectory(ProxyCache.Directory_);
        var tmp = FilePath + ".tmp";
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(m.Values));
        File.Move(tmp, FilePath, overwrite: true);
    }

    static Dictionary<string, Entry> Read()
    {
        try
        {
            var rows = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllBytes(FilePath)) ?? [];
            return rows.ToDictionary(e => e.Key, StringComparer.Ordinal);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return new(StringComparer.Ordinal);
        }
    }
}
