namespace Daltarel.Core.Infra;

/// <summary>Absolute file URLs (file:///…) for local paths, and back.</summary>
public static class FileUrl
{
    public static string FromPath(string path) => new Uri(Path.GetFullPath(path)).AbsoluteUri;

    public static string ToPath(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.IsFile ? u.LocalPath : url;
}
