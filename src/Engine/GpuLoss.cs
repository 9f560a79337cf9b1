using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

/// <summary>
/// The wording, the details record and the report files for a lost
/// graphics device.
/// </summary>
public static class GpuLoss
{
    // Newer file means higher string, so the prune is a reverse ordinal
    // sort past the newest KeepReports — no file date is read.
    public const int KeepReports = 20;

    public static string Title => Loc.T("gpu.lost.title.win");

    /// <summary>
    /// Why the device was lost; an out-of-memory loss names what was needed
    /// and what was free.
    /// </summary>
    public static string Reason(Native.LostKind kind, ulong need, ulong free) => kind switch
    {
        Native.LostKind.Hung => Loc.T("gpu.lost.hung.win"),
        Native.LostKind.OutOfMemory => Loc.T("gpu.lost.memory.win", new Dictionary<string, object>
        {
            ["need"] = Bytes(need), ["free"] = Bytes(free),
        }),
        _ => Loc.T("gpu.lost.reset.win"),
    };

    public static string Advice => Loc.T("gpu.lost.advice.win");

    /// <summary>
    /// Sizes under 1 GiB show whole megabytes and larger ones show gigabytes to one decimal. For
    /// example, 536870912 bytes shows as 512 MB and 1610612736 bytes as 1.5 GB.
    /// </summary>
    public static string Bytes(ulong b) => b < 1024UL * 1024 * 1024
        ? Loc.T("unit.mb", new Dictionary<string, object> { ["n"] = Fmt.Number(b / 1048576.0, 0) })
        : Loc.T("unit.gb", new Dictionary<string, object> { ["n"] = Fmt.Number(b / 1073741824.0, 1) });

    /// <summary>
    /// The diagnostic text: version, system, adapters, the loss itself, the
    /// memory budget when known, the frame when one was open, then the
    /// shim's own report line by line.
    /// </summary>
    public static string Details(string release, string build, string windows,
        string graphics, Native.GpuStats mem, Native.GpuState st, FrameFacts frame)
    {
        var head = new List<string>
        {
            Loc.T("graphics.diag.version", new Dictionary<string, object> { ["release"] = release, ["build"] = build }),
            windows,
            Loc.T("graphics.diag.graphics", new Dictionary<string, object> { ["names"] = graphics }),
            Loc.T("gpu.diag.loss.win", new Dictionary<string, object> { ["kind"] = st.Kind.ToString(), ["hr"] = st.Hr.ToString("X8", CultureInfo.InvariantCulture) }),
        };
        // Index 3 puts the memory line just before the loss line. It is left out when the budget
        // is zero, since that means it is unknown.
        if (mem.Budget > 0)
            head.Insert(3, Loc.T("gpu.diag.memory.win", new Dictionary<string, object>
            { ["budget"] = Bytes(mem.Budget), ["usage"] = Bytes(mem.Usage) }));
        // The frame line follows the loss line, and a zero or negative size prints as "?".
        if (frame is { } f)
            head.Add(Loc.T("gpu.diag.frame.win", new Dictionary<string, object>
            {
                ["w"] = f.Width > 0 ? f.Width : "?", ["h"] = f.Height > 0 ? f.Height : "?",
                ["stage"] = f.Stage, ["stock"] = f.Stock, ["lens"] = f.Lens,
            }));
        // Trimming strips a trailing '\r' from CRLF lines, and blank lines are dropped.
        foreach (var line in st.Report.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            head.Add(line);
        return string.Join("\n", head);
    }

    /// <summary>
    /// Timestamped and never overwritten; only the newest KeepReports stay.
    /// Returns null when the directory cannot be written.
    /// </summary>
    public static string WriteReport(string dir, string details, DateTime now)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var stamp = "gpu-" + now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var path = Path.Combine(dir, stamp + ".txt");
            // The first clash gets the suffix "-2", and the counter keeps rising until a name is
            // free.
            int n = 1; // two losses in the same second
            while (File.Exists(path)) path = Path.Combine(dir, $"{stamp}-{++n}.txt");
            File.WriteAllText(path, details + "\n");
            // This runs after the write, so the new report is counted among the kept. The order
            // depends on the fixed-width stamp format. An old report that cannot go stays, and the
            // new one's path is still returned.
            foreach (var old in Directory.GetFiles(dir, "gpu-*.txt")
                .OrderByDescending(p => Path.GetFileNameWithoutExtension(p), StringComparer.Ordinal)
                .Skip(KeepReports))
                try { File.Delete(old); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// What is known about the frame that was open when the device was lost.
    /// </summary>
    public sealed record FrameFacts(int Width, int Height, string Stage, string Stock, string Lens);
}
