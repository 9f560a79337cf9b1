/*
 * Picks image files by extension from a folder tree and gives a natural order for names. Scan
 * recurses, skips inaccessible entries, keeps raw and picture extensions case-insensitively, and
 * cuts off at the limit in enumeration order. IsRaw lets callers split raw files from pictures.
 * NaturalCompare is a comparer for sorting names.
 */
namespace Daltarel.Core.Model;

/// <summary>Image files under a folder, and the natural name order.</summary>
public static class FolderScan
{
    public sealed record Result(IReadOnlyList<string> Files);

    static readonly HashSet<string> RawExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".dng", ".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".raf", ".orf", ".rw2",
        ".pef", ".srw", ".x3f", ".3fr", ".iiq", ".erf", ".mef", ".mos", ".mrw", ".rwl", ".kdc", ".dcr", ".raw",
    };

    static readonly HashSet<string> PictureExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".heic", ".heif", ".webp",
    };

    public static bool IsRaw(string path) => RawExtensions.Contains(Path.GetExtension(path));

    static bool IsImage(string path) => IsRaw(path) || PictureExtensions.Contains(Path.GetExtension(path));

    /// <summary>The image files under the folder and its subfolders, at most limit.</summary>
    public static Result Scan(string folder, int limit) =>
        new(Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
            .Where(IsImage).Take(limit).ToList());

    /// <summary>Case-insensitive, with runs of digits compared as numbers: frame_9 before frame_10.</summary>
    public static int NaturalCompare(string? a, string? b)
    {
        // Null compares as an empty string.
        a ??= ""; b ??= "";
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                int si = i, sj = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                // Leading zeros are stripped, so a longer digit run is a larger number: "9"
                // against "10" gives length 1 < 2, and frame_9 sorts first. Equal lengths compare
                // digit by digit, and "07" equals "7".
                var da = a[si..i].TrimStart('0');
                var db = b[sj..j].TrimStart('0');
                int c = da.Length != db.Length ? da.Length.CompareTo(db.Length) : string.CompareOrdinal(da, db);
                if (c != 0) return c;
            }
            else
            {
                // Non-digit characters compare one pair at a time, lowercased.
                int c = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
                if (c != 0) return c;
                i++; j++;
            }
        }
        // When one side runs out, the one with more left sorts later. "a" and "A" give 0.
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
