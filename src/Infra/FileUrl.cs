namespace Daltarel.Core.Infra;

/// <summary>Absolute file URLs (file:///…) for local paths, and back.</summary>
public static class FileUrl
{
    public static string FromPath(string path) =>
        "file://" + string.Join("/", Path.GetFullPath(path).Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));

    public static string ToPath(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.IsFile ? u.LocalPath : url;
}
