/*
 * Holds a project's name, frame list and view settings, and reads and writes them as one UTF-8
 * JSON object. Parse builds frames from the frames array and then runs migrations in a fixed order
 * that move older root-level data into the frames. ToJson starts from a copy of the parsed object,
 * drops the legacy keys those migrations consume and writes the current fields. Write goes through
 * Encoded and ToJson.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Daltarel.Core.Model;

/// <summary>Проект Daltarel: JSON-пакет, неизвестные поля сохраняются в Raw проекта и кадра.</summary>
public sealed class Project
{
    public const string Extension = "daltarel";

    public JsonObject Raw { get; }

    public string? CropGate { get; set; }

    public string Name { get; set; }
    public List<Frame> Frames { get; } = new();
    public GridFilter Filter { get; set; }
    public ExportSet LastExportSet { get; set; }

    public double ThumbSize { get; set; } = 220;

    /// <summary>Порядок кадров: ручной или сортировка.</summary>
    public SortMode SortMode { get; set; } = SortMode.Manual;

    public Project() : this(new JsonObject()) { }

    private Project(JsonObject raw)
    {
        Raw = raw;
        // Parse overrides this localized untitled label with the stored name when one exists.
        Name = Loc.T("project.untitled");
    }

    public Frame? Frame(Guid id) => Frames.FirstOrDefault(f => f.Id == id);
    public int FrameIndex(Guid id) => Frames.FindIndex(f => f.Id == id);

    /// <summary>
    /// Positions are zero-based and labels are one-based with at least two digits: 0 gives "01", 9
    /// gives "10" and 99 gives "100".
    /// </summary>
    public static string Label(int position) => (position + 1).ToString("00", CultureInfo.InvariantCulture);

    public string Label(Guid id)
    {
        var i = FrameIndex(id);
        // A frame that is not in the list gets a dash instead of a number.
        return i < 0 ? "—" : Label(i);
    }

    public ProcessSettings EffectiveProcess(Frame f) => f.Process;

    /// <summary>Процесс для отображения: у кадра Авто — нейтральные значения.</summary>
    public ProcessSettings DisplayProcess(Frame? f) => f?.Process ?? ProcessSettings.Neutral();

    /// <summary>
    /// Filter decides, through Marks.Includes, which marks stay visible; ExportFrames applies the
    /// same test with an export set.
    /// </summary>
    public IEnumerable<Frame> VisibleFrames => Frames.Where(f => Marks.Includes(Filter, f.Mark));

    /// <summary>Кадры, которые уходят наружу этим набором.</summary>
    public IEnumerable<Frame> ExportFrames(ExportSet set) => Frames.Where(f => Marks.Includes(set, f.Mark));

    /// <summary>Кадры с собственным процессом.</summary>
    public int FramesWithOwnProcess => Frames.Count(f => f.Process is not null);

    /// <summary>Кадры без собственного процесса.</summary>
    public int FramesWithoutProcess => Frames.Count(f => f.Process is null);

    public static string FramesCount(int n) => Loc.T("project.frames", n);

    public byte[] Encoded() => Encoding.UTF8.GetBytes(ZJson.Write(ToJson()));

    public void Write(string path)
    {
        // Encoded runs before anything is written, and the bytes go to a sibling .tmp file before
        // replacing path. A failure while encoding or writing therefore leaves the existing file
        // at path untouched.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, Encoded());
        File.Move(tmp, path, overwrite: true);
    }

    public static Project Read(string path, ProfileStore? store = null) => Parse(File.ReadAllBytes(path), store);

    public static Project Parse(byte[] utf8, ProfileStore? store = null)
    {
        var o = ZJson.ParseObject(utf8);
        // When a key is missing, filter and last export set fall back to 0, thumb size to 220 and
        // sort mode to 2. Stored numbers are cast through int to the enums.
        var p = new Project(o)
        {
            Name = ZJson.Str(o, "name") ?? Loc.T("project.untitled"),
            Filter = (GridFilter)(int)(ZJson.Long(o, "filter") ?? 0),
            ThumbSize = ZJson.Dbl(o, "thumbSize") ?? 220,
            LastExportSet = (ExportSet)(int)(ZJson.Long(o, "lastExportSet") ?? 0),
            SortMode = (SortMode)(int)(ZJson.Long(o, "sortMode") ?? 2),
            CropGate = ZJson.Str(o, "crop_gate"),
        };
        // Array items that are not objects are skipped, and one frame without a url makes the
        // whole parse throw.
        foreach (var f in (o["frames"] as JsonArray)?.OfType<JsonObject>() ?? [])
            p.Frames.Add(Model.Frame.From(f));

        // миграция старого списка «prints»: процесс и экспорт переносятся в кадры без своего процесса
        foreach (var entry in (o["prints"] as JsonArray)?.OfType<JsonObject>() ?? [])
            if (Guid.TryParse(ZJson.Str(entry, "frameID"), out var fid) && p.Frame(fid) is { Process: null } frame && entry["process"] is JsonObject pj)
            {
                // Only a frame still without a process takes over an entry's process, export time
                // and name. Any later entry for the same frame is ignored, because the frame now
                // has a process. An entry without exportedAt clears the frame's export time.
                frame.Process = ProcessSettings.From(ZJson.Clone(pj));
                frame.ExportedAt = ZJson.Dbl(entry, "exportedAt") is { } d ? SwiftDate.From(d) : null;
                frame.ExportedName = ZJson.Str(entry, "exportedName");
            }

        // миграция процесса проекта: старые проекты держали общий процесс в корне, не в кадрах
        if (o["process"] is JsonObject gp)
            foreach (var f in p.Frames.Where(f => f.Process is null))
                f.Process = ProcessSettings.From(ZJson.Clone(gp));

        // This step runs after both process migrations, so frames that received a migrated process
        // are included; without a store it is skipped.
        if (store is not null) foreach (var f in p.Frames) { f.Process?.MigrateCrtZoom(store); }

        // миграция режима баланса белого проекта в процессы кадров
        if (ZJson.Str(o, "wbMode") == "asshot")
            foreach (var f in p.Frames.Where(f => f.Process is not null))
                f.Process!.Options.Set("wb_mode", "asshot");

        // The asshot white-balance step above runs last, so it also reaches frames whose process
        // came from prints or from the root process.
        return p;
    }

    public JsonObject ToJson()
    {
        // Copying Raw keeps unknown root keys. The three removals drop the legacy keys Parse has
        // already migrated, so the next read does not migrate them again.
        var o = ZJson.Clone(Raw);
        o.Remove("process"); // процесс — в кадрах (<see cref="Frame.Process"/>)
        o.Remove("prints"); // паспорта — вошли в кадры
        o.Remove("wbMode"); // режим баланса белого — в процессах кадров
        o["name"] = Name;
        // Frames are written in list order, which is also the order Label numbers them by.
        o["frames"] = new JsonArray(Frames.Select(f => (JsonNode)f.ToJson()).ToArray());
        o["filter"] = (int)Filter;
        // Thumb size is written only when it differs from the stored value. A project without a
        // stored value always gets it written, because null never equals a double.
        if (ZJson.Dbl(Raw, "thumbSize") != ThumbSize) o["thumbSize"] = ThumbSize;
        o["lastExportSet"] = (int)LastExportSet;
        o["sortMode"] = (int)SortMode;
        ZJson.Set(o, "crop_gate", CropGate);
        return o;
    }
}
