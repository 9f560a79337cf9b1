namespace Daltarel.Core.Model;

/// <summary>Finds a frame's source file: where it was recorded, or beside the project.</summary>
public static class FileResolver
{
    /// <summary>A rooted path on this machine, not a network share.</summary>
    public static bool IsLocalPath(string p) =>
        Path.IsPathFullyQualified(p) && !p.StartsWith(@"\\", StringComparison.Ordinal) && !p.StartsWith("//", StringComparison.Ordinal);

    /// <summary>
    /// The recorded path when it exists; else the project folder plus the relative path, when it
    /// exists and holds the same content (Moved); else Offline when the recorded path's root is
    /// gone, Missing when it is not.
    /// </summary>
    public static (FileState State, string Path) Resolve(Frame f, string? projectDir)
    {
        var recorded = f.Path_;
        if (File.Exists(recorded)) return (FileState.Ok, recorded);
        if (projectDir != null && f.RelPath != null)
        {
            var moved = Path.GetFullPath(Path.Combine(projectDir, f.RelPath));
            if (File.Exists(moved) && (f.Fingerprint is not { } want || Fingerprint.Of(moved) is { } got && got.SameContent(want)))
                return (FileState.Moved, moved);
        }
        var root = Path.GetPathRoot(recorded);
        return (string.IsNullOrEmpty(root) || !Directory.Exists(root) ? FileState.Offline : FileState.Missing, recorded);
    }

    /// <summary>Points the frame at the file: its URL, its path from the project folder, its fingerprint.</summary>
    public static void Stamp(Frame f, string path, string? projectDir)
    {
        f.Url = FileUrl.FromPath(path);
        f.RelPath = projectDir == null ? null : Path.GetRelativePath(projectDir, path);
        f.Fingerprint = Fingerprint.Of(path);
    }
}

public static class FileStates
{
    /// <summary>States a relink can mend.</summary>
    public static bool CanRelink(FileState s) => s is FileState.Missing or FileState.Offline or FileState.Changed or FileState.Unreadable;
}
