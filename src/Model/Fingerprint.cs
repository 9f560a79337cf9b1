/*
 * Builds a cheap identity for a file from its length, its last-write time as Unix seconds, and an
 * XxHash64 over at most the first MiB plus the last 64 KiB. SameContent and ContentKey ignore the
 * time, so a touched but unchanged file still matches. Of returns null on I/O or access errors.
 */
using System.Text.Json.Nodes;
using Daltarel.Core.Infra;

namespace Daltarel.Core.Model;

/// <summary>Идентичность файла = размер + mtime + хеш первого МиБ и последних 64 КиБ.</summary>
public readonly record struct Fingerprint(long Size, double Mtime, ulong Hash)
{
    public const int HeadBytes = 1 << 20;
    public const int TailBytes = 64 * 1024;

    /// <summary>Совпадение размера и содержимого (без mtime).</summary>
    public bool SameContent(Fingerprint other) => Size == other.Size && Hash == other.Hash;

    public string ContentKey => $"{Size}:{Hash}";

    public JsonObject ToJson() => new() { ["size"] = Size, ["mtime"] = Mtime, ["hash"] = Hash };
    /// <summary>
    /// A missing key reads as 0, so an empty object yields a zero-size, zero-hash fingerprint
    /// rather than null.
    /// </summary>
    public static Fingerprint? From(JsonObject? o) => o == null ? null : new Fingerprint(o.Long("size") ?? 0, o.Dbl("mtime") ?? 0, o.ULong("hash") ?? 0);

    public static Fingerprint? Of(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            var info = new FileInfo(path);
            long size = fs.Length;
            double mtime = (info.LastWriteTimeUtc - DateTime.UnixEpoch).TotalSeconds;
            var h = new XxHash64();
            var head = new byte[(int)Math.Min(HeadBytes, size)];
            fs.ReadExactly(head);
            h.Update(head);
            // The tail is hashed only when the file exceeds head plus tail; for a size of 1 MiB +
            // 32 KiB only the first MiB is hashed.
            if (size > HeadBytes + TailBytes)
            {
                fs.Seek(size - TailBytes, SeekOrigin.Begin);
                var tail = new byte[TailBytes];
                fs.ReadExactly(tail);
                h.Update(tail);
            }
            return new Fingerprint(size, mtime, h.Finish());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
