using StbImageWriteSharp;

namespace Daltarel.Core.Infra;

/// <summary>Baseline JPEG from RGB8 (StbImageWriteSharp), with EXIF and XMP in APP1 segments.</summary>
public static class JpegEncoder
{
    public static byte[] Encode(byte[] rgb, int w, int h, int quality, byte[]? exif, byte[]? xmp)
    {
        using var ms = new MemoryStream();
        new ImageWriter().WriteJpg(rgb, w, h, ColorComponents.RedGreenBlue, ms, quality);
        var jpg = ms.ToArray();
        // The segments go right after SOI, or after APP0 when the encoder wrote one.
        int at = jpg[2] == 0xFF && jpg[3] == 0xE0 ? 4 + (jpg[4] << 8 | jpg[5]) : 2;
        using var outp = new MemoryStream();
        outp.Write(jpg, 0, at);
        App1(outp, "Exif\0\0"u8, exif);
        App1(outp, "http://ns.adobe.com/xap/1.0/\0"u8, xmp);
        outp.Write(jpg, at, jpg.Length - at);
        return outp.ToArray();
    }

    static void App1(Stream s, ReadOnlySpan<byte> prefix, byte[]? block)
    {
        if (block == null) return;
        int len = 2 + prefix.Length + block.Length;
        if (len > 0xFFFF) throw new ArgumentException("metadata block over 64 KiB");
        s.Write([0xFF, 0xE1, (byte)(len >> 8), (byte)len]);
        s.Write(prefix);
        s.Write(block);
    }
}
