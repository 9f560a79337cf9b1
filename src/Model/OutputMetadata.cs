/*
 * Holds capture metadata for output files and serializes it two ways: Exif() builds a
 * little-endian TIFF block with IFD0 followed by an Exif sub-IFD, and Xmp() builds a UTF-8 XMP
 * packet. TagIds reads such a TIFF block back into its list of entry ids, and MentionsLocation
 * runs both serializers to look for GPS content. ParseShutter and ExposureRational turn shutter
 * text and seconds into numbers and rationals. Each call rebuilds its output from the init-only
 * properties, so nothing is cached between calls.
 */
using System.Globalization;

namespace Daltarel.Core.Model;

/// <summary>Metadata actually written into output files, carried over from the capture.</summary>
public sealed record OutputMetadata(string Software)
{
    public string? Camera { get; init; }
    public string? LensModel { get; init; }
    public double? FocalMm { get; init; }
    public double? FNumber { get; init; }
    public double? ExposureSec { get; init; }
    public int? Iso { get; init; }
    public DateTime? DateOriginal { get; init; }
    public IReadOnlyList<string> Keywords { get; init; } = [];
    public string? Author { get; init; }
    public string? Copyright { get; init; }

    /// <summary>
    /// A null version gives just "Daltarel"; otherwise a space and the version are appended.
    /// </summary>
    public static string SoftwareName(string version) =>
        "Daltarel" + (version is null ? "" : " " + version);

    /// "1/250" or "1/250.0" → 0.004; a bare number is seconds.
    public static double? ParseShutter(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Keeps only the leading run of digits, dots, commas and slashes, so "1/250 s" becomes
        // "1/250"; commas become dots, so "0,5" parses as 0.5.
        var text = new string(s.Trim().TakeWhile(ch => char.IsAsciiDigit(ch) || ch is '.' or ',' or '/').ToArray()).Replace(',', '.');
        var slash = text.Split('/');
        // A fraction needs exactly two parts and a positive denominator; "1/0" falls through to
        // the bare parse, which fails on the slash and returns null.
        if (slash.Length == 2
            && double.TryParse(slash[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var num)
            && double.TryParse(slash[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var den)
            && den > 0) return num / den;
        // A bare value must be positive; zero, negatives and unparseable text give null.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : null;
    }

    // ---- Exif (TIFF, little-endian) -------------------------------------

    private sealed record Tag(ushort Id, ushort Type, uint Count, byte[] Data);

    private static Tag Ascii(ushort id, string s)
    {
        // The terminating NUL is part of the data and of the count.
        var b = System.Text.Encoding.UTF8.GetBytes(s + '\0');
        return new(id, 2, (uint)b.Length, b);
    }

    private static Tag Short(ushort id, ushort v) => new(id, 3, 1, BitConverter.GetBytes(v));
    private static Tag Long(ushort id, uint v)    => new(id, 4, 1, BitConverter.GetBytes(v));
    private static Tag Rational(ushort id, uint num, uint den)
        => new(id, 5, 1, [.. BitConverter.GetBytes(num), .. BitConverter.GetBytes(den)]);

    /// <summary>
    /// Below one second this gives 1/round(1/sec), so 0.004 becomes 1/250; otherwise it rounds to
    /// whole seconds, so 2.4 becomes 2/1.
    /// </summary>
    public static (uint Num, uint Den) ExposureRational(double sec) =>
        sec < 1 ? (1, (uint)Math.Round(1 / sec)) : ((uint)Math.Round(sec), 1);

    /// <summary>
    /// Scales to a fixed denominator; 2.8 with den 10 gives 28/10.
    /// </summary>
    private static (uint Num, uint Den) Decimal(double v, uint den = 100)
        => ((uint)Math.Round(v * den), den);

    public byte[] Exif()
    {
        var ifd0 = new List<Tag>();
        if (Camera is { } cam) ifd0.Add(Ascii(272, cam));
        ifd0.Add(Short(274, 1));
        ifd0.Add(Ascii(305, Software));
        if (Author is { } au)    ifd0.Add(Ascii(315, au));
        if (Copyright is { } cp) ifd0.Add(Ascii(33432, cp));

        var sub = new List<Tag>();
        if (ExposureSec is { } e && e > 0) { var (n, d) = ExposureRational(e); sub.Add(Rational(33434, n, d)); }
        if (FNumber is { } f && f > 0)     { var (n, d) = Decimal(f, 10); sub.Add(Rational(33437, n, d)); }
        // Clamped so ISO values above 65535 still fit the SHORT type.
        if (Iso is { } iso && iso > 0)     sub.Add(Short(34855, (ushort)Math.Min(iso, 65535)));
        // The same colon-separated timestamp is written to both tags 36867 and 36868.
        if (DateOriginal is { } dt)        { var s = dt.ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);
                                             sub.Add(Ascii(36867, s)); sub.Add(Ascii(36868, s)); }
        if (FocalMm is { } fl && fl > 0)   { var (n, d) = Decimal(fl, 10); sub.Add(Rational(37386, n, d)); }
        sub.Add(Short(40961, 1));
        if (LensModel is { } ln) sub.Add(Ascii(42036, ln));
        // Entries are sorted by ascending tag id before writing.
        sub.Sort((x, y) => x.Id.CompareTo(y.Id));

        // layout: header, IFD0 + the ExifIFD pointer tag + out-of-line data, ExifIFD + out-of-line
        int ifd0End = 2 + (ifd0.Count + 1) * 12 + 4;
        // The +1 above reserves room for the Exif pointer entry added below; it is 4 bytes and
        // stays inline, so it adds no out-of-line data.
        int ifd0Extra = ifd0.Sum(x => x.Data.Length > 4 ? Even(x.Data.Length) : 0);
        // The Exif IFD starts right after IFD0's out-of-line data. For example, two IFD0 entries
        // with a 10-byte padded string give ifd0End 2+36+4=42, so exifAt is 8+42+10=60.
        uint exifAt = (uint)(8 + ifd0End + ifd0Extra);
        ifd0.Add(Long(34665, exifAt));
        ifd0.Sort((x, y) => x.Id.CompareTo(y.Id));

        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("II"u8); w.Write((ushort)42); w.Write((uint)8);
        // The two calls must run in this order, because the writer appends sequentially and exifAt
        // assumes the sub-IFD begins exactly where IFD0's data ends.
        WriteIfd(w, ifd0, 8);
        WriteIfd(w, sub, (int)exifAt);
        return ms.ToArray();
    }

    /// <summary>
    /// Rounds odd sizes up to even, so 9 becomes 10.
    /// </summary>
    private static int Even(int n) => n + (n & 1);

    private static void WriteIfd(BinaryWriter w, List<Tag> tags, int at)
    {
        // Out-of-line data begins after the entry table and the 4-byte next-IFD offset.
        int extraAt = at + 2 + tags.Count * 12 + 4;
        w.Write((ushort)tags.Count);
        var extra = new List<byte[]>();
        foreach (var t in tags)
        {
            w.Write(t.Id); w.Write(t.Type); w.Write(t.Count);
            if (t.Data.Length <= 4)
            {
                // Values of four bytes or fewer are left-justified in the 4-byte value field.
                var inline = new byte[4]; t.Data.CopyTo(inline, 0); w.Write(inline);
            }
            else { w.Write((uint)extraAt); extra.Add(t.Data); extraAt += Even(t.Data.Length); }
        }
        // A zero next-IFD offset ends the chain.
        w.Write(0u);
        foreach (var d in extra) { w.Write(d); if (d.Length % 2 == 1) w.Write((byte)0); }
    }

    /// The ids of the IFD entries that are written, the Exif IFD included
    /// (used for checking that no GPS values are there).
    public static List<ushort> TagIds(byte[] tiff)
    {
        var ids = new List<ushort>();
        void Walk(int at)
        {
            // Stops on a zero offset or when the entry count would lie past the end of the buffer.
            if (at <= 0 || at + 2 > tiff.Length) return;
            int n = BitConverter.ToUInt16(tiff, at);
            for (int i = 0; i < n; i++)
            {
                int e = at + 2 + i * 12;
                ushort id = BitConverter.ToUInt16(tiff, e);
                ids.Add(id);
                // Tag 34665's value is the Exif IFD offset, so its entries are listed as well.
                if (id == 34665) Walk((int)BitConverter.ToUInt32(tiff, e + 8));  // ExifIFD
            }
        }
        // Bytes 4 to 7 of the header hold the IFD0 offset.
        Walk((int)BitConverter.ToUInt32(tiff, 4));
        return ids;
    }

    // ---- XMP (an XMPMeta packet into a PNG iTXt / TIFF tag 700) ---------

    public byte[] Xmp()
    {
        // Escapes XML special characters; a null result becomes an empty string.
        static string E(string s) => System.Security.SecurityElement.Escape(s) ?? "";
        var sb = new System.Text.StringBuilder();
        sb.Append("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>");
        sb.Append("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">");
        sb.Append("<rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\">");
        sb.Append($"<xmp:CreatorTool>{E(Software)}</xmp:CreatorTool>");
        // Keywords are written as an unordered bag, and only when there are any.
        if (Keywords.Count > 0)
        {
            sb.Append("<dc:subject><rdf:Bag>");
            foreach (var k in Keywords) sb.Append($"<rdf:li>{E(k)}</rdf:li>");
            sb.Append("</rdf:Bag></dc:subject>");
        }
        if (Author is { } au) sb.Append($"<dc:creator><rdf:Seq><rdf:li>{E(au)}</rdf:li></rdf:Seq></dc:creator>");
        if (Copyright is { } cp) sb.Append($"<dc:rights><rdf:Alt><rdf:li xml:lang=\"x-default\">{E(cp)}</rdf:li></rdf:Alt></dc:rights>");
        sb.Append("</rdf:Description></rdf:RDF></x:xmpmeta><?xpacket end=\"w\"?>");
        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }

    public bool MentionsLocation =>
        TagIds(Exif()).Contains(34853)                                       // the GPS IFD
        || System.Text.Encoding.UTF8.GetString(Xmp()).Contains("GPS", StringComparison.OrdinalIgnoreCase);
}
