/*
 * Frame wraps a project frame's JSON object: From reads the known fields and keeps the source
 * object as Raw, and ToJson rebuilds JSON from a copy of Raw. Keys the model does not read survive
 * a load-save round trip. A null optional property removes its key. Crop, fingerprint and shot are
 * rewritten only when they differ from what Raw parses to, so unchanged values keep their original
 * JSON form. New starts a frame from a local path with an empty Raw.
 */
using System.Text.Json.Nodes;

namespace Daltarel.Core.Model;

/// <summary>Кадр проекта: ссылка на исходный файл, процесс проявки, отметка, ориентация и кроп; неизвестные поля JSON сохраняются в <see cref="Raw"/>.</summary>
public sealed class Frame
{
    /// <summary>
    /// Raw is the object given to From, or an empty object from New. ToJson copies it and never
    /// alters it, so it can be compared against the current values.
    /// </summary>
    public JsonObject Raw { get; }

    public Guid Id { get; set; }
    /// <summary>Абсолютный URL исходника.</summary>
    public string Url { get; set; } = "";

    /// <summary>Профиль проявки кадра; null — «Авто».</summary>
    public ProcessSettings? Process { get; set; }

    public Mark Mark { get; set; }

    public Orient Orient { get; set; }

    public Crop? Crop { get; set; }

    /// <summary>Момент последней экспортной записи кадра (null — не записывался).</summary>
    public DateTime? ExportedAt { get; set; }

    /// <summary>Имя экспортного файла.</summary>
    public string? ExportedName { get; set; }

    /// <summary>Посев зерна кадра: задаётся при импорте по имени файла.</summary>
    public uint? Seed { get; set; }

    /// <summary>Закладка кадра на исходнике.</summary>
    public string? Bookmark { get; set; }

    public string? RelPath { get; set; }

    public Fingerprint? Fingerprint { get; set; }

    /// <summary>Фотографические параметры кадра из метаданных исходника.</summary>
    public ShotInfo? Shot { get; set; }

    /// <summary>
    /// Private, so instances come only from New or From and Raw is always set.
    /// </summary>
    private Frame(JsonObject raw) => Raw = raw;

    /// <summary>
    /// The seed comes from the file name alone, without the directory, so files with the same name
    /// in different folders get the same seed.
    /// </summary>
    public static Frame New(string path) => new(new JsonObject())
    {
        Id = Guid.NewGuid(),
        Url = FileUrl.FromPath(path),
        Seed = Crc32.Of(System.IO.Path.GetFileName(path)),
    };

    /// <summary>Локальный путь исходника из URL.</summary>
    public string Path_ => FileUrl.ToPath(Url);
    public string FileName => System.IO.Path.GetFileName(Path_);
    public string Stem => System.IO.Path.GetFileNameWithoutExtension(Path_);

    /// <summary>Посев зерна: заданный при импорте, иначе — по Id кадра.</summary>
    public uint SeedOrLegacy => Seed ?? Crc32.Of(Id.ToString().ToUpperInvariant());

    public static Frame From(JsonObject o)
    {
        // A missing or unparseable id yields a new random Guid on each load, while a missing url
        // throws FormatException.
        return new Frame(o)
        {
            Id = Guid.TryParse(ZJson.Str(o, "id"), out var id) ? id : Guid.NewGuid(),
            Url = ZJson.Str(o, "url") ?? throw new FormatException("frame without url"),
            Mark = Marks.Parse(ZJson.Str(o, "mark")),
            Process = (o["process"] as JsonObject) is { } p ? ProcessSettings.From(p) : null,
            Orient = Orient.From(o["orient"] as JsonObject),
            Crop = Model.Crop.From(o["crop"] as JsonObject),
            ExportedAt = ZJson.Dbl(o, "exportedAt") is { } d ? SwiftDate.From(d) : null,
            ExportedName = ZJson.Str(o, "exportedName"),
            Seed = ZJson.Long(o, "seed") is { } s ? (uint)s : null,
            Bookmark = ZJson.Str(o, "bookmark"),
            RelPath = ZJson.Str(o, "relPath"),
            Fingerprint = Model.Fingerprint.From(o["fingerprint"] as JsonObject),
            Shot = ShotInfo.From(o["shot"] as JsonObject),
        };
    }

    public JsonObject ToJson()
    {
        // The copy keeps Raw intact for the comparisons below.
        var o = ZJson.Clone(Raw);
        o["id"] = Id.ToString().ToUpperInvariant();
        o["url"] = Url;
        o["mark"] = Marks.Raw(Mark);
        // Process is written from its own Raw, so its unknown fields are kept too.
        if (Process is null) o.Remove("process"); else o["process"] = Process.Raw.DeepClone();
        o["orient"] = Orient.ToJson();
        // If the crop equals the one parsed from Raw, the copied original node stays as is.
        if (Crop is null) o.Remove("crop");
        else if (Crop != Model.Crop.From(Raw["crop"] as JsonObject)) o["crop"] = Crop.Value.ToJson();
        // Set writes the converted date, or handles the key for null.
        double? exported = ExportedAt is { } e ? SwiftDate.To(e) : null;
        ZJson.Set(o, "exportedAt", exported);
        // If the stored number converts back to the same DateTime, the original node is put back,
        // which avoids a drift from converting the value twice.
        if (ExportedAt is { } d && ZJson.Dbl(Raw, "exportedAt") is { } ed && SwiftDate.From(ed) == d) o["exportedAt"] = Raw["exportedAt"]!.DeepClone();
        ZJson.Set(o, "exportedName", ExportedName);
        if (Seed is null) o.Remove("seed"); else o["seed"] = Seed.Value;
        ZJson.Set(o, "bookmark", Bookmark);
        ZJson.Set(o, "relPath", RelPath);
        // Same rule as crop: rewrite only on a real change.
        if (Fingerprint is null) o.Remove("fingerprint");
        else if (Model.Fingerprint.From(Raw["fingerprint"] as JsonObject) != Fingerprint) o["fingerprint"] = Fingerprint.Value.ToJson();
        // ShotInfo is a record, so the comparison is by value across all seven members.
        if (Shot is null) o.Remove("shot");
        else if (ShotInfo.From(Raw["shot"] as JsonObject) != Shot) o["shot"] = Shot.ToJson();
        return o;
    }
}
