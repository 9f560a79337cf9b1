using System.Text.Json;

namespace Daltarel.Core.Model;

/// <summary>
/// The projects this machine has opened (projects.json under AppSettings.Dir, a JSON list of
/// entries), by id. Proxy trimming and the recent-projects menu read it.
/// </summary>
public static class ProjectRegistry
{
    /// <summary>LastOpened is in seconds since the Unix epoch.</summary>
    public sealed record Entry(string Id, string Path, double LastOpened, bool SettledAtClose);

    public static string FilePath => System.IO.Path.Combine(AppSettings.Dir, "projects.json");

    /// <summary>Every registered project by id; empty when the file is absent or unreadable.</summary>
    public static IReadOnlyDictionary<string, Entry> Load()
    {
        try
        {
            var rows = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllBytes(FilePath), JsonSerializerOptions.Web) ?? [];
            return rows.ToDictionary(e => e.Id);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Dictionary<string, Entry>();
        }
    }
}
