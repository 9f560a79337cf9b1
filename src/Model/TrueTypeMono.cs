using System.Text;

namespace Daltarel.Core.Model;

/// The system monospace font, read from its TTF: units per em, the advance
/// width and the Unicode character map.
public sealed class TrueTypeMono
{
    public byte[] Bytes { get; }
    public int UnitsPerEm { get; }
    public int Advance { get; }
    public string Name { get; }
    private readonly Dictionary<int, ushort> _cmap = [];

    /// <summary>
    /// TrueType data is big-endian.
    /// </summary>
    private static ushort U16(byte[] b, int o) => (ushort)(b[o] << 8 | b[o + 1]);
    private static short S16(byte[] b, int o) => (short)U16(b, o);
    private static uint U32(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);

    public TrueTypeMono(byte[] ttf, string name)
    {
        Bytes = ttf; Name = name;

        var tables = new Dictionary<string, int>();
        // Table records are 16 bytes from offset 12, with the table offset at +8. A missing table
        // throws KeyNotFoundException.
        int nt = U16(ttf, 4);
        for (int i = 0; i < nt; i++)
        { int o = 12 + i * 16; tables[Encoding.ASCII.GetString(ttf, o, 4)] = (int)U32(ttf, o + 8); }

        UnitsPerEm = U16(ttf, tables["head"] + 18);

        // cmap 3/1 (Unicode BMP), format 4
        int cm = tables["cmap"], sub = -1;
        int n = U16(ttf, cm + 2);
        for (int i = 0; i < n; i++)
        {
            int o = cm + 4 + i * 8;
            // The subtable offset is relative to the cmap start. If several 3/1 entries exist, the
            // last one wins.
            if (U16(ttf, o) == 3 && U16(ttf, o + 2) == 1) sub = cm + (int)U32(ttf, o + 4);
        }
        if (sub < 0 || U16(ttf, sub) != 4) throw new InvalidDataException("no cmap 3/1 format 4");
        int segX2 = U16(ttf, sub + 6);
        // A 2-byte reserved pad separates endCode from startCode.
        int endAt = sub + 14, startAt = endAt + segX2 + 2, deltaAt = startAt + segX2, roAt = deltaAt + segX2;
        for (int s = 0; s < segX2 / 2; s++)
        {
            int e = U16(ttf, endAt + s * 2), st = U16(ttf, startAt + s * 2);
            short d = S16(ttf, deltaAt + s * 2);
            int ro = U16(ttf, roAt + s * 2);
            // 0xFFFF is skipped because it is the closing sentinel segment.
            for (int c = st; c <= e && c != 0xFFFF; c++)
            {
                int g;
                // Deltas wrap modulo 65536.
                if (ro == 0) g = (c + d) & 0xFFFF;
                else
                {
                    // idRangeOffset counts from its own slot in the array.
                    int a = roAt + s * 2 + ro + (c - st) * 2;
                    g = U16(ttf, a);
                    if (g != 0) g = (g + d) & 0xFFFF;
                }
                // Glyph 0 is not stored, so Glyph() returns 0 for unmapped characters.
                if (g != 0) _cmap[c] = (ushort)g;
            }
        }

        int hm = tables["hmtx"];
        var em = Glyph('M');
        // hmtx long metrics are 4 bytes each, with the advance first; glyphs past
        // hhea.numberOfHMetrics take the last long metric's advance.
        Advance = U16(ttf, hm + Math.Min(em, U16(ttf, tables["hhea"] + 34) - 1) * 4);      // monospace: all the same width
    }

    public ushort Glyph(int ch) => _cmap.GetValueOrDefault(ch);

    /// <summary>
    /// This counts UTF-16 units and adds kern after every one. With Advance 1126, 2048 units and
    /// size 10, each character is about 5.5 wide.
    /// </summary>
    public double Width(string s, double size, double kern = 0) =>
        s.Length * (Advance * size / UnitsPerEm + kern);

    /// Consolas is on every Windows; nothing else from the machine.
    public static TrueTypeMono? System()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "consola.ttf");
        return File.Exists(path) ? new TrueTypeMono(File.ReadAllBytes(path), "Consolas") : null;
    }
}
