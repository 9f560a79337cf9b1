/*
 * Builds a PDF 1.5 file in memory as a list of object bodies whose 1-based positions are their
 * object numbers. Drawing calls append operators to a per-page buffer and flip top-down
 * coordinates into PDF's bottom-up space. EndPage compresses that buffer into a stream, writes the
 * shared font on first use and adds a page dictionary holding a PAGES_REF placeholder. Finish adds
 * the page tree, catalog and Info, patches the placeholders and writes the xref table, so it must
 * come after the last EndPage.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Daltarel.Core.Model;

/// PDF 1.5 writer: страницы, шрифт, вектор, текст, JPEG-XObject. Ссылка на дерево страниц подставляется при сборке.
public sealed class PdfWriter
{
    double _pageW, _pageH;
    TrueTypeMono _font;
    public PdfWriter(double width, double height, TrueTypeMono font)
    {
        _pageW = width; _pageH = height; _font = font; _objs = []; _pages = []; _pageContent = new StringBuilder(); _images = []; _fontObj = -1;
    }

    /// Числа с тремя знаками после запятой, в инвариантной культуре.
    static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    readonly List<byte[]> _objs;
    readonly List<int> _pages;
    readonly StringBuilder _pageContent;
    readonly List<(string Name, int Obj)> _images;
    int _fontObj;

    /// <summary>
    /// The new count is the object number this body receives when Finish writes it.
    /// </summary>
    int Add(byte[] body) { _objs.Add(body); return _objs.Count; }
    int Add(string body) => Add(Encoding.ASCII.GetBytes(body));

    int Stream(string dict, byte[] data)
    {
        // /Length is the byte count of data exactly as passed, after any compression the caller
        // applied.
        var head = Encoding.ASCII.GetBytes($"<< {dict} /Length {data.Length} >>\nstream\n");
        var tail = "\nendstream"u8;
        var body = new byte[head.Length + data.Length + tail.Length];
        head.CopyTo(body, 0);
        data.CopyTo(body, head.Length);
        tail.CopyTo(body.AsSpan(head.Length + data.Length));
        return Add(body);
    }

    static byte[] Deflate(byte[] data)
    {
        using var o = new MemoryStream();
        // The inner using disposes the ZLibStream before ToArray, so its final block and checksum
        // reach the buffer; FlateDecode expects this zlib-wrapped form.
        using (var z = new ZLibStream(o, CompressionLevel.Optimal, leaveOpen: true)) z.Write(data);
        return o.ToArray();
    }

    public void BeginPage() { _pageContent.Clear(); _images.Clear(); }

    /// Вектор: цвет — упакованный rgb, координаты сверху-вниз, в точках PDF.
    public void Fill(uint rgb, double x, double y, double w, double h) => _pageContent.Append($"{Rgb(rgb)} rg {N(x)} {N(_pageH - y - h)} {N(w)} {N(h)} re f\n");
    public void Stroke(uint rgb, double lw, params (double x, double y)[] pts)
    {
        _pageContent.Append($"{Rgb(rgb)} RG {N(lw)} w ");
        for (int i = 0; i < pts.Length; i++) _pageContent.Append($"{N(pts[i].x)} {N(_pageH - pts[i].y)} {(i == 0 ? "m" : "l")} ");
        _pageContent.Append("S\n");
    }

    public void StrokeRect(uint rgb, double lw, double x, double y, double w, double h)
        => _pageContent.Append($"{Rgb(rgb)} RG {N(lw)} w {N(x)} {N(_pageH - y - h)} {N(w)} {N(h)} re S\n");
    public void Circle(uint rgb, double cx, double cy, double r)
    {
        // круг из четырех кубических дуг; контрольная точка смещена на 0.5523r.
        double y = _pageH - cy;
        // The path starts at the rightmost point, passes through the top, left and bottom
        // quarters, and is filled with the rg fill colour rather than stroked.
        _pageContent.Append($"{Rgb(rgb)} rg {N(cx + r)} {N(y)} m ");
        _pageContent.Append($"{N(cx + r)} {N(y + r * 0.5523)} {N(cx + r * 0.5523)} {N(y + r)} {N(cx)} {N(y + r)} c ");
        _pageContent.Append($"{N(cx - r * 0.5523)} {N(y + r)} {N(cx - r)} {N(y + r * 0.5523)} {N(cx - r)} {N(y)} c ");
        _pageContent.Append($"{N(cx - r)} {N(y - r * 0.5523)} {N(cx - r * 0.5523)} {N(y - r)} {N(cx)} {N(y - r)} c ");
        _pageContent.Append($"{N(cx + r * 0.5523)} {N(y - r)} {N(cx + r)} {N(y - r * 0.5523)} {N(cx + r)} {N(y)} c f\n");
    }

    /// <summary>
    /// Each 8-bit channel is scaled to 0–1, so 0xFF8000 becomes "1 0.502 0".
    /// </summary>
    static string Rgb(uint c) => $"{N(((c >> 16) & 0xff) / 255.0)} {N(((c >> 8) & 0xff) / 255.0)} {N((c & 0xff) / 255.0)}";

    public void Text(string s, double x, double y, uint rgb, double size, double kern = 0, bool right = false, bool center = false)
    {
        if (s.Length == 0) return;
        double w = _font.Width(s, size, kern);                             // ширина по метрикам шрифта
        // For right alignment, a 20-wide string at x 565 starts at 545; centring shifts it left by
        // half the width.
        double lx = right ? x - w : center ? x - w / 2 : x;
        double ty = _pageH - y - size * 0.8;                               // y сверху → базовая линия; 0.8 — грубый ascent моноширинника
        var hex = new StringBuilder();
        // Each rune, including a surrogate pair, becomes one four-digit hex glyph id; with
        // Identity-H and an identity CIDToGIDMap, those two bytes are the glyph index itself.
        foreach (var r in s.EnumerateRunes()) hex.Append(_font.Glyph(r.Value).ToString("X4", CultureInfo.InvariantCulture));
        // Tc задаёт межбуквенный интервал, Tj выводит глифы.
        _pageContent.Append($"BT {Rgb(rgb)} rg /F1 {N(size)} Tf {N(kern)} Tc {N(lx)} {N(ty)} Td <{hex}> Tj ET\n");
    }

    /// JPEG-XObject уезжает в файл как есть, без перекодирования.
    public void Jpeg(byte[] jpeg, int pw, int ph, double x, double y, double w, double h, double alpha = 1)
    {
        int obj = Stream($"/Type /XObject /Subtype /Image /Width {pw} /Height {ph} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode", jpeg);
        var name = $"Im{_images.Count}";
        _images.Add((name, obj));
        var ga = alpha < 0.999 ? "/GSa gs " : "";
        // q/Q confine the opacity state and the cm transform, which maps the image's unit square
        // onto a w×h box at the flipped origin.
        _pageContent.Append($"q {ga}{N(w)} 0 0 {N(h)} {N(x)} {N(_pageH - y - h)} cm /{name} Do Q\n");
    }

    public void EndPage()
    {
        EnsureFont();
        int content = Stream("/Filter /FlateDecode", Deflate(Encoding.ASCII.GetBytes(_pageContent.ToString())));
        var xs = string.Join(" ", _images.Select(i => $"/{i.Name} {i.Obj} 0 R"));
        // PAGES_REF is replaced in Finish, and every page declares GSa at 0.42 so that Jpeg's /GSa
        // reference resolves.
        int page = Add($"<< /Type /Page /Parent PAGES_REF /MediaBox [0 0 {N(_pageW)} {N(_pageH)}] /Contents {content} 0 R " +
                       $"/Resources << /Font << /F1 {_fontObj} 0 R >> /XObject << {xs} >> /ExtGState << /GSa << /ca 0.42 /CA 0.42 >> >> >> >>");
        _pages.Add(page);
    }

    void EnsureFont()
    {
        // _fontObj starts at −1, so the font objects are written once on the first EndPage and
        // shared by every later page.
        if (_fontObj > 0) return;
        int file = Stream($"/Length1 {_font.Bytes.Length} /Filter /FlateDecode", Deflate(_font.Bytes));
        // The advance is converted to PDF's 1000-unit glyph space: 1229 units at 2048 per em
        // rounds to 600, and as DW that width applies to every glyph.
        int adv = (int)Math.Round(_font.Advance * 1000.0 / _font.UnitsPerEm);
        // These metrics are fixed values rather than read from the font; Flags 33 sets the
        // fixed-pitch and nonsymbolic bits.
        int desc = Add($"<< /Type /FontDescriptor /FontName /{_font.Name} /Flags 33 /FontBBox [-200 -300 1200 1000] /ItalicAngle 0 " +
                       $"/Ascent 800 /Descent -200 /CapHeight 700 /StemV 80 /FontFile2 {file} 0 R >>");
        int cid = Add($"<< /Type /Font /Subtype /CIDFontType2 /BaseFont /{_font.Name} /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> " +
                      $"/FontDescriptor {desc} 0 R /DW {adv} /CIDToGIDMap /Identity >>");
        _fontObj = Add($"<< /Type /Font /Subtype /Type0 /BaseFont /{_font.Name} /Encoding /Identity-H /DescendantFonts [{cid} 0 R] >>");
    }

    /// Сборка: дерево страниц, каталог, Info с производителем, таблица xref и трейлер.
    public byte[] Finish(string producer)
    {
        int pagesIx = _objs.Count + 1;                                     // номер объекта /Pages, подставляется вместо PAGES_REF
        var kids = string.Join(" ", _pages.Select(p => $"{p} 0 R"));
        Add($"<< /Type /Pages /Kids [{kids}] /Count {_pages.Count} >>");
        int catalog = Add($"<< /Type /Catalog /Pages {pagesIx} 0 R >>");
        // UTF-16BE с BOM: строка производителя может выходить за PDFDocEncoding.
        var hex = string.Concat(Encoding.BigEndianUnicode.GetBytes(producer).Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
        int info = Add($"<< /Producer <FEFF{hex}> >>");

        using var o = new MemoryStream();
        void W(string s) => o.Write(Encoding.ASCII.GetBytes(s));
        o.Write(Encoding.Latin1.GetBytes("%PDF-1.5\n%âãÏÓ\n"));   // the high bytes mark the file as binary
        var offs = new long[_objs.Count];
        for (int i = 0; i < _objs.Count; i++)
        {
            offs[i] = o.Position;
            W($"{i + 1} 0 obj\n");
            var body = _objs[i];
            // Only page dictionaries, which are plain ASCII, go through this text round trip;
            // compressed streams and JPEG bytes would be altered by ASCII decoding.
            if (_pages.Contains(i + 1)) body = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(body).Replace("PAGES_REF", $"{pagesIx} 0 R"));
            o.Write(body);
            W("\nendobj\n");
        }
        long xref = o.Position;
        // Each xref entry is exactly 20 bytes: a ten-digit offset, a five-digit generation, a type
        // letter, a space and a newline; entry 0 heads the free list with generation 65535.
        W($"xref\n0 {_objs.Count + 1}\n0000000000 65535 f \n");
        foreach (long p in offs) W($"{p:D10} 00000 n \n");
        W($"trailer\n<< /Size {_objs.Count + 1} /Root {catalog} 0 R /Info {info} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return o.ToArray();
    }
}
