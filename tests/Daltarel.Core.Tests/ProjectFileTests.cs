/*
 * Checks that Project files survive Write and Read, and Parse and Encoded, without loss. Non-ASCII
 * names, frame ids, marks, fingerprints, seeds and unknown keys held in Raw must all come back.
 * The EXIF shot time must come back as the same clock time whatever the local time zone. An older
 * layout with process and wbMode at the root must be moved into each frame. Malformed JSON and
 * frames without a url must be refused with distinct exception types.
 */
using System.Text;
using System.Text.Json;
using Daltarel.Core.Engine;
using Daltarel.Core.Model;

namespace Daltarel.Core.Tests;

/// <summary>J17: open and save a project.</summary>
public class ProjectFileTests
{
    [Fact]
    public void WriteAndReadBackKeepsFramesAndUnknownKeys()
    {
        var dir = Support.TempDir();
        // The file name has a space, # and %, all of which need escaping in a URL, yet it must
        // come back equal to img.
        var img = Support.Jpeg(dir, "a b#1%.jpg");
        var p = new Project { Name = "Ночь" };
        ProjectOps.AddFiles(p, dir, [img]);
        // Raw keeps keys the model does not know, at project and frame level, through a write and
        // read.
        p.Raw["future"] = "kept";
        p.Frames[0].Raw["frameFuture"] = 7;
        p.Frames[0].Mark = Mark.Selected;
        p.ThumbSize = 300;
        var file = Path.Combine(dir, "p." + Project.Extension);
        p.Write(file);

        Assert.Contains("Ночь", File.ReadAllText(file));
        var back = Project.Read(file);
        Assert.Equal("Ночь", back.Name);
        Assert.Equal(300, back.ThumbSize);
        var f = Assert.Single(back.Frames);
        Assert.Equal(p.Frames[0].Id, f.Id);
        Assert.Equal(img, f.Path_);
        Assert.Equal(Mark.Selected, f.Mark);
        Assert.Equal(p.Frames[0].Fingerprint, f.Fingerprint);
        Assert.Equal(p.Frames[0].Seed, f.Seed);
        Assert.Equal("kept", back.Raw["future"]!.GetValue<string>());
        Assert.Equal(7, (int)f.Raw["frameFuture"]!);
        // Encoding the original and the read-back copy must give identical bytes.
        Assert.Equal(p.Encoded(), back.Encoded());
    }

    [Fact]
    public void ShotDateReadBackKeepsTheExifClockTimeOutsideUtc()
    {
        // TZ is set to a zone away from UTC and the cache cleared so local time changes; finally
        // restores TZ and clears the cache again.
        var tz = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        TimeZoneInfo.ClearCachedData();
        try
        {
            var dir = Support.TempDir();
            var taken = new DateTime(2024, 5, 1, 10, 11, 12);
            var m = new AppModel();
            m.AddFiles([Support.Jpeg(dir, "a.jpg", exif: new OutputMetadata("test") { DateOriginal = taken }.Exif())]);
            var file = Path.Combine(dir, "p." + Project.Extension);
            m.Project.Write(file);
            Assert.Equal(taken, Project.Read(file).Frames[0].Shot!.DateOriginal);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", tz);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public void OldRootProcessMovesIntoFramesAndNumbersReadWhateverTheirKind()
    {
        // The old layout keeps process and wbMode at the root; the seed 4294967295 and hash
        // 18446744073709551615 sit at the uint and ulong limits.
        var json = """
            {"name":"old","thumbSize":260,"sortMode":1,"wbMode":"asshot",
             "process":{"stock":"digital_negative","options":{"push":1}},
             "frames":[{"id":"6F9619FF-8B86-D011-B42D-00C04FC964FF","url":"file:///tmp/x.jpg","seed":4294967295,
                        "fingerprint":{"size":10,"mtime":1.5,"hash":18446744073709551615}}]}
            """;
        var p = Project.Parse(Encoding.UTF8.GetBytes(json));
        var f = Assert.Single(p.Frames);
        Assert.Equal(260, p.ThumbSize);
        // The number 1 for sortMode maps to SortMode.Shot.
        Assert.Equal(SortMode.Shot, p.SortMode);
        Assert.Equal(1, f.Process!.Options.D("push"));
        Assert.Equal(20260821, f.Process.Options.D("seed"));   // an integer default
        // The root wbMode lands in each frame's options under wb_mode.
        Assert.Equal("asshot", f.Process.Options.S("wb_mode"));
        Assert.Equal(uint.MaxValue, f.Seed);
        Assert.Equal(new Fingerprint(10, 1.5, ulong.MaxValue), f.Fingerprint);

        // Once re-encoded, the old root keys are gone and only the per-frame process remains.
        var again = Project.Parse(p.Encoded());
        Assert.Null(again.Raw["process"]);
        Assert.Null(again.Raw["wbMode"]);
        Assert.Equal(1, again.Frames[0].Process!.Options.D("push"));
    }

    /// <summary>
    /// Broken syntax and a top-level array must both throw JsonException or a subtype.
    /// </summary>
    [Theory]
    [InlineData("{not json")]
    [InlineData("[1,2]")]
    public void MalformedFileIsRefused(string text) =>
        Assert.ThrowsAny<JsonException>(() => Project.Parse(Encoding.UTF8.GetBytes(text)));

    [Fact]
    public void FrameWithoutUrlFailsTheLoad() =>
        Assert.Throws<FormatException>(() => Project.Parse("""{"frames":[{"id":"x"}]}"""u8.ToArray()));
}
