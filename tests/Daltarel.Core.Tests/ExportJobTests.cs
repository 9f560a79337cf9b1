/*
 * Tests batch JPEG export, stopping and failing a batch, the metadata written into exported files,
 * and the PDF contact sheet. Developed builds the shared setup: two frames, each opened, edited
 * and shown once so the renderer knows its shape, with the second cropped and turned. Run starts a
 * batch and polls until Finished reports, and Job prepares one frame with fixed software metadata.
 * The contact-sheet test needs a monospace TrueType font file at a fixed path.
 */
using System.Text;
using Daltarel.Core.Engine;
using Daltarel.Core.Model;

namespace Daltarel.Core.Tests;

/// <summary>Export: J27 batch JPEG export, J22 export metadata, J21 contact sheet.</summary>
public class ExportJobTests
{
    const string FontPath = "/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf";

    /// <summary>Two developed frames, the second cropped and turned, each opened once so its shape is
    /// known; the exporter the window makes for them and an output folder.</summary>
    static (AppModel M, FrameRender Render, Exporter Ex, string Out) Developed()
    {
        // The first image carries EXIF with a camera and an original date, which the metadata test
        // expects to find again in its export.
        var dir = Support.TempDir();
        var shot = new OutputMetadata("test") { Camera = "Test Camera", DateOriginal = new DateTime(2023, 7, 8, 9, 10, 11) };
        var m = new AppModel();
        m.AddFiles([Support.Jpeg(dir, "a.jpg", 120, 80, exif: shot.Exif()), Support.Jpeg(dir, "b.jpg", 100, 60, seed: 1)]);
        var render = new FrameRender(m);
        foreach (var f in m.Project.Frames)
        {
            m.OpenFrame(f.Id);
            m.Edit(s => s.Options.Set("ev", 0.5));
            render.Open(f.Id);
            var until = DateTime.UtcNow.AddSeconds(20);
            // Each frame must be shown once before it is exported; otherwise its shape is unknown.
            while (render.Shown == null) { Assert.True(DateTime.UtcNow < until); Thread.Sleep(10); }
        }
        var b = m.Project.Frames[1];
        // The crop takes half of b's width and height starting away from the corner. Turning it
        // right then swaps the output width and height.
        m.SetCrop(b.Id, new Crop(0.1, 0.2, 0.5, 0.5, 0));
        m.OrientFrame(b.Id, OrientAction.Right);
        // The renderer is returned undisposed. Each test disposes it with a using declaration.
        return (m, render, new Exporter(m, render, null), Path.Combine(dir, "out"));
    }

    static (string Text, int Written) Run(Exporter ex, IReadOnlyList<ExportItem> jobs, string dir, bool social)
    {
        (string, int)? result = null;
        // Written is the count from Finished; a failed batch reports -1.
        ex.Finished += (s, _, _, n) => result = (s, n);
        ex.Run(jobs, [], dir, new ExportSettings(1, social, 1080, "width", false), "done");
        var until = DateTime.UtcNow.AddSeconds(30);
        while (result == null) { Assert.True(DateTime.UtcNow < until); Thread.Sleep(10); }
        return result.Value;
    }

    static ExportItem Job(Exporter ex, Frame f) =>
        ex.Prepare(f, f.Stem, new OutputMetadata(OutputMetadata.SoftwareName("1.0"))
            { Camera = f.Shot?.Camera, DateOriginal = f.Shot?.DateOriginal });

    [Fact]
    public void ExportWritesDecodableJpegsOfThePlannedSize()
    {
        var (m, render, ex, outDir) = Developed();
        using var _ = render;
        var jobs = m.Project.Frames.Select(f => Job(ex, f)).ToList();
        // Frame b is 100x60; the half crop makes it 50x30, and turning it right gives 30x50.
        Assert.Equal((30, 50), ex.PlannedSize(m.Project.Frames[1]));

        Assert.Equal(("done", 2), Run(ex, jobs, outDir, social: false));
        foreach (var f in m.Project.Frames)
        {
            var path = Path.Combine(outDir, f.Stem + ".jpg");
            var (w, h, _) = Native.DecodeBgra8(File.ReadAllBytes(path));
            Assert.Equal(ex.PlannedSize(f), (w, h));
            Assert.Equal(f.Stem + ".jpg", f.ExportedName);
            Assert.NotNull(f.ExportedAt);
        }
        // Without the social option, no social folder is created.
        Assert.False(Directory.Exists(Path.Combine(outDir, ExportMath.SocialDir)));

        Assert.Equal(2, Run(ex, jobs, outDir, social: true).Written);
        // With the social option, each frame gets an extra copy of the same planned size at the
        // social output path.
        var social = Native.DecodeBgra8(File.ReadAllBytes(ExportMath.SocialOutputPath(Path.Combine(outDir, "b.jpg"))));
        Assert.Equal(ex.PlannedSize(m.Project.Frames[1]), (social.Width, social.Height));
    }

    [Fact]
    public void StopEndsTheBatchBetweenFrames()
    {
        var (m, render, ex, outDir) = Developed();
        using var _ = render;
        // Stop runs after the first file is written, so the batch ends before the second frame and
        // reports one file.
        ex.FrameWritten += ex.Stop;
        var (_, written) = Run(ex, m.Project.Frames.Select(f => Job(ex, f)).ToList(), outDir, social: false);
        Assert.Equal(1, written);
        Assert.False(ex.Running);
        Assert.True(File.Exists(Path.Combine(outDir, "a.jpg")));
        Assert.False(File.Exists(Path.Combine(outDir, "b.jpg")));

        ex.FrameWritten -= ex.Stop;   // any failure ends the batch and reports it
        ex.FrameWritten += () => throw new InvalidOperationException("window gone");
        Assert.Equal(-1, Run(ex, [Job(ex, m.Project.Frames[0])], outDir, social: false).Written);
        Assert.False(ex.Running);
    }

    [Fact]
    public void ExportedFilesCarryTheShotsCameraAndDate()
    {
        var (m, render, ex, outDir) = Developed();
        using var _ = render;
        Run(ex, [Job(ex, m.Project.Frames[0])], outDir, social: false);

        var bytes = File.ReadAllBytes(Path.Combine(outDir, "a.jpg"));
        var info = Native.GetImageInfo(Path.Combine(outDir, "a.jpg"));
        // The EXIF date is written as year:month:day hour:minute:second. The XMP packet names the
        // software as creator tool.
        Assert.Equal(("Test Camera", "2023:07:08 09:10:11"), (info.Camera, info.DateOriginal));
        Assert.Contains("<xmp:CreatorTool>" + OutputMetadata.SoftwareName("1.0"), Encoding.UTF8.GetString(bytes));
    }

    [Fact]
    public void ContactSheetEmbedsEveryTileOnThePagesItCounts()
    {
        var dir = Support.TempDir();
        var font = new TrueTypeMono(File.ReadAllBytes(FontPath), "DejaVuSansMono");
        // In a monospace font each glyph advances 0.6 of the em, checked to two decimals.
        Assert.Equal(0.6, (double)font.Advance / font.UnitsPerEm, 2);
        var items = Enumerable.Range(0, 45).Select(i =>
        {
            var jpg = File.ReadAllBytes(Support.Jpeg(dir, $"t{i}.jpg", 40, 30, seed: i));
            // The marks cycle through the first three values, and every other tile is flagged as
            // exported.
            return new ContactSheet.Item(Project.Label(i), (Mark)(i % 3), $"t{i}", i % 2 == 0, jpg, 40, 30);
        }).ToList();

        var pdf = Encoding.Latin1.GetString(ContactSheet.Pdf(items, "left", "right", ContactSheet.DefaultCols, font, "test",
            (p, n) => $"{p}/{n}")!);
        Assert.StartsWith("%PDF", pdf);
        // The trailing space keeps "/Type /Pages" out of the count, so only pages are counted, and
        // each of the 45 tiles is embedded as one image.
        Assert.Equal(ContactSheet.PageCount(45), CountOf(pdf, "/Type /Page "));
        Assert.Equal(45, CountOf(pdf, "/Subtype /Image"));
        // With no items, no PDF is made.
        Assert.Null(ContactSheet.Pdf([], "", "", 6, font, "test", (p, n) => ""));
    }

    /// <summary>
    /// Removing every match shortens the text by the pattern's length for each one, so the
    /// difference divided by that length is the number of non-overlapping matches.
    /// </summary>
    static int CountOf(string s, string what) => (s.Length - s.Replace(what, "").Length) / what.Length;
}
