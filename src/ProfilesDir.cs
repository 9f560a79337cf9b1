using System.IO;

namespace Daltarel.Core;

/// Корень каталога профилей плёнок (JSON).
/// Порядок поиска: переменная DALTAREL_PROFILES → папка рядом с приложением →
/// вышележащие папки с prototype/daltarel/profiles (удобно при запуске из репозитория).
public static class ProfilesDir
{
    private static string? _root;

    public static string Root
    {
        // Resolved once on first read and cached; assigning a value skips the search for all later
        // reads.
        get => _root ?? (_root = Resolve());
        set => _root = value;
    }

    private static string Resolve()
    {
        string? env = Environment.GetEnvironmentVariable("DALTAREL_PROFILES");
        if (!string.IsNullOrEmpty(env) && Directory.Exists(Path.Combine(env, "films")))
        {
            return env;
        }

        string near = Path.Combine(AppContext.BaseDirectory, "profiles");
        if (Directory.Exists(Path.Combine(near, "films"))) return near;

        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null)
        {
            string beside = Path.Combine(dir.FullName, "prototype", "daltarel", "profiles");
            if (Directory.Exists(Path.Combine(beside, "films"))) return beside;
            dir = dir.Parent;
        }

        // If no candidate has a films folder, the folder beside the app is returned even though it
        // may not exist.
        return near;
    }
}
