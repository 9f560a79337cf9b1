using System.Globalization;

namespace Daltarel.Core.Model;

public static class ProjectOps
{
    public static ShotInfo? Shot(Native.ImageInfo i)
    {
        string? exposure = null;
        if (i.ExposureS > 0)
        {
            // Exposures under one second show as a reciprocal, e.g. 0.004 s gives "1/250".
            exposure = i.ExposureS >= 1
                ? Loc.T("unit.seconds", new Dictionary<string, object> { ["n"] = Fmt.Number(i.ExposureS, 2) })
                : "1/" + Math.Round(1 / i.ExposureS).ToString(CultureInfo.InvariantCulture);
        }
        DateTime? dt = DateTime.TryParseExact(i.DateOriginal, "yyyy:MM:dd HH:mm:ss",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d) ? d : null;

        string? Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s;
        var s = new ShotInfo(Blank(i.Camera), Blank(i.Lens),
            i.FocalMm > 0 ? i.FocalMm : null,
            i.FNumber > 0 ? i.FNumber : null,
            exposure,
            i.Iso > 0 ? i.Iso : null,
            dt);
        // Returns null instead of a record with no details.
        return s.IsEmpty ? null : s;
    }

    public sealed record AddResult(int Added, int Already, List<Frame> Frames);

    /// Items become frames, deduped: a path already in the list is skipped, and so is a file
    /// whose pixels are already there under another name — a copy, an export, a straight
    /// rescan of the same folder. Every file gets a fingerprint stamped, so the link survives
    /// the file being moved or renamed later. Exif is read for the overlay card; a file the
    /// engine can't read still lands in the list as a tile awaiting its own development, so a
    /// missing codec shows as a failed tile rather than a file that silently didn't count.
    public static AddResult AddFiles(Project p, string projectDir, IEnumerable<string> paths,
        Func<string, Native.ImageInfo?>? info = null)
    {
        // Engine errors and a missing native library become null, so the file is still added, just
        // without shot details.
        info ??= path =>
        {
            try { return Native.GetImageInfo(path); }
            catch (Exception ex) when (ex is Native.NativeError or DllNotFoundException) { return null; }
        };

        var knownKeys = p.Frames.Where(f => f.Fingerprint != null)
            .Select(f => f.Fingerprint!.Value.ContentKey).ToHashSet();
        var knownPaths = p.Frames.Select(f => f.Path_).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var added = new List<Frame>();
        int already = 0;
        foreach (var src in paths)
        {
            var path = Path.GetFullPath(src);
            // Paths are made absolute and compared case-insensitively, so "./a.jpg" and "A.JPG" in
            // the same folder match.
            if (knownPaths.Contains(path)) { already++; continue; }
            var f = Frame.New(path);
            FileResolver.Stamp(f, path, projectDir);
            // Add both tests and records the content key, so a second file with the same pixels
            // counts as already present. A file without a fingerprint is never deduped by content.
            if (f.Fingerprint is { } fp && !knownKeys.Add(fp.ContentKey)) { already++; continue; }
            var i = info(path);
            if (i is not null) f.Shot = Shot(i);
            knownPaths.Add(path);
            p.Frames.Add(f);
            added.Add(f);
        }
        return new(added.Count, already, added);
    }
}
