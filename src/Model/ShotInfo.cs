/*
 * ShotInfo holds a shot's camera, lens, focal length, f-number, shutter, ISO and original date.
 * From reads these from JSON, ToJson writes back only the ones that are set, and Line joins the
 * set ones into one display string. Record value equality lets Frame.ToJson tell whether the shot
 * changed.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Daltarel.Core.Model;

/// <summary>Фотографические параметры снимка из метаданных исходника.</summary>
public sealed record ShotInfo(string? Camera, string? Lens, double? FocalMm, double? FNumber, string? Shutter, int? Iso, DateTime? DateOriginal)
{
    /// <summary>
    /// True only when all seven members are null, which From returns for an empty JSON object.
    /// </summary>
    public bool IsEmpty => Camera is null && Lens is null && FocalMm is null && FNumber is null && Shutter is null && Iso is null && DateOriginal is null;

    /// <summary>Строка для отображения: заполненные параметры через « · ».</summary>
    public string Line
    {
        get
        {
            // Parts keep a fixed order and skip nulls. Example: camera "X", FNumber 2.8, Iso 100
            // gives "X · f/2.8 · ISO 100".
            var parts = new List<string>();
            if (Camera is not null) parts.Add(Camera);
            if (Lens is not null) parts.Add(Lens);
            if (FocalMm is { } focal) parts.Add(Loc.T("unit.mm", new Dictionary<string, object> { ["n"] = Fmt.Number(focal, 2) }));
            // The invariant "0.##" format gives 1.4 as "1.4", 8 as "8" and 5.657 as "5.66".
            if (FNumber is { } fn) parts.Add("f/" + fn.ToString("0.##", CultureInfo.InvariantCulture));
            if (Shutter is not null) parts.Add(Shutter);
            if (Iso is { } iso) parts.Add("ISO " + iso.ToString());
            // The date is shown in local time as day.month.year.
            if (DateOriginal is { } date) parts.Add(date.ToLocalTime().ToString("dd.MM.yyyy"));
            return string.Join(" · ", parts);
        }
    }

    public JsonObject ToJson()
    {
        var o = new JsonObject();
        ZJson.Set(o, "camera", Camera);
        ZJson.Set(o, "lens", Lens);
        ZJson.Set(o, "focalMm", FocalMm);
        ZJson.Set(o, "fNumber", FNumber);
        ZJson.Set(o, "shutter", Shutter);
        if (Iso is { } iso) o["iso"] = iso;
        if (DateOriginal is { } date) o["dateOriginal"] = SwiftDate.To(date);
        return o;
    }

    /// <summary>
    /// A null object gives null, but any object, even an empty one, gives a ShotInfo. The date is
    /// converted to local time when read.
    /// </summary>
    public static ShotInfo? From(JsonObject? o)
    {
        if (o is null) return null;
        return new ShotInfo(
            ZJson.Str(o, "camera"),
            ZJson.Str(o, "lens"),
            ZJson.Dbl(o, "focalMm"),
            ZJson.Dbl(o, "fNumber"),
            ZJson.Str(o, "shutter"),
            ZJson.Long(o, "iso") is { } iso ? (int)iso : null,
            ZJson.Dbl(o, "dateOriginal") is { } d ? SwiftDate.From(d).ToLocalTime() : null);
    }
}
