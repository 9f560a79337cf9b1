/*
 * Imports temporary JPEGs into an AppModel and drives the native engine wrappers. It covers adding
 * and removing frames, crop and straighten editing with undo, GPU loss signalling through GpuWatch
 * and GpuLoss reports, the graphics probe, and sorting native errors into FailureClass values.
 * Most tests build their own AppModel, but the GPU test uses static Native and GpuWatch members.
 * That test subscribes to the static Loss event and unsubscribes in finally so no handler outlives
 * it.
 */
using Daltarel.Core.Engine;
using Daltarel.Core.Model;

namespace Daltarel.Core.Tests;

/// <summary>Jobs that run through the native engine (its stand-in here): J5, J9, J28, J29, J30.</summary>
public class NativeJobTests
{
    /// <summary>
    /// Written as EXIF into the first imported file, then compared field by field after reading
    /// back; the exposure 1 / 250.0 is expected back as the text "1/250".
    /// </summary>
    static readonly OutputMetadata Shot = new("test")
    {
        Camera = "Test Camera", LensModel = "Test Lens 50", FocalMm = 50, FNumber = 2.8,
        ExposureSec = 1 / 250.0, Iso = 400, DateOriginal = new DateTime(2024, 5, 1, 10, 20, 30),
    };

    [Fact]
    public void AddFilesReadsShotInfoSkipsDuplicatesAndRemoves()
    {
        var dir = Support.TempDir();
        var a = Support.Jpeg(dir, "a.jpg", exif: Shot.Exif());
        var copy = Path.Combine(dir, "copy.jpg");
        // The copy has the same bytes as a under another path, so AddFiles is expected to skip it
        // and report 2 added for 3 paths.
        File.Copy(a, copy);
        var b = Support.Jpeg(dir, "b.jpg", seed: 1);
        var m = new AppModel();

        Assert.Equal(2, m.AddFiles([a, copy, b]).Added);
        Assert.Equal([a, b], m.Project.Frames.Select(f => f.Path_));
        var shot = m.Project.Frames[0].Shot!;
        Assert.Equal(("Test Camera", "Test Lens 50", 50.0, 2.8, "1/250", 400),
            (shot.Camera, shot.Lens, shot.FocalMm, shot.FNumber, shot.Shutter, shot.Iso));
        Assert.Equal(new DateTime(2024, 5, 1, 10, 20, 30), shot.DateOriginal);
        // b was written without EXIF, so its Shot stays null.
        Assert.Null(m.Project.Frames[1].Shot);
        // Adding the copy again counts it under Already, not Added.
        var again = m.AddFiles([copy]);
        Assert.Equal((0, 1), (again.Added, again.Already));

        m.RemoveFrames([m.Project.Frames[0].Id]);
        Assert.Equal(b, Assert.Single(m.Project.Frames).Path_);
        // Removing the frame under the cursor moves the cursor to the one frame left.
        Assert.Equal(m.Project.Frames[0].Id, m.Cursor);
    }

    [Fact]
    public void CropDragStraightenAndApplyStoresAFittingCrop()
    {
        var dir = Support.TempDir();
        var m = new AppModel();
        m.AddFiles([Support.Jpeg(dir, "a.jpg", 400, 300)]);
        var f = m.Project.Frames[0];
        // Replacing SourceShape gives the crop tool a 400×300 source without decoding the file.
        m.Crop.SourceShape = _ => (400, 300);
        m.OpenFrame(f.Id);
        m.Crop.Enter();
        Assert.True(m.Crop.Mode);

        // Dragging TopLeft by (40, 30) from the full rect (0, 0, 400, 300) moves the corner and
        // keeps the far edges: 400 − 40 = 360 wide, 300 − 30 = 270 high.
        m.Crop.Drag(CropHandle.TopLeft, m.Crop.Rect, 40, 30, false, false);
        Assert.Equal(new Rect(40, 30, 360, 270), m.Crop.Rect);
        m.Crop.SetAngle(8);
        m.Crop.ApplyAndExit();

        var c = f.Crop!.Value;
        Assert.Equal(8, c.Angle);
        // The stored crop is in fractions of the source; after an 8° turn, applying must shrink it
        // so that neither side stays near the full frame.
        Assert.True(c.W < 0.9 && c.H < 0.9);
        Assert.True(Native.CropFits(new Native.Box(c.X, c.Y, c.W, c.H), c.Angle, 400, 300, 0.5));
        m.Undo();
        Assert.Null(m.Project.Frames[0].Crop);

        // Worked case: the rect spans x 100..300, so pulling right by 150 from the centre would
        // give −50..450, which is clamped to 0..400 while y and height stay put.
        m.Crop.Enter();   // from the centre, a side pulled past the edge stops at both edges
        m.Crop.Drag(CropHandle.Right, new Rect(100, 75, 200, 150), 150, 0, fromCentre: true, keepAspect: false);
        Assert.Equal(new Rect(0, 75, 400, 150), m.Crop.Rect);
    }

    [Fact]
    public void StraightenByLineLevelsTheDrawnLine()
    {
        var m = new AppModel();
        m.AddFiles([Support.Jpeg(Support.TempDir(), "a.jpg", 400, 300)]);
        m.Crop.SourceShape = _ => (400, 300);
        m.OpenFrame();
        m.Crop.Enter();
        // The line runs 200 px across and rises 200·tan 5°, so the angle read back must be 5 to
        // six decimal places.
        m.Crop.StraightenByLine(10, 10, 210, 10 + 200 * Math.Tan(5 * Math.PI / 180));
        Assert.Equal(5, m.Crop.Angle, 6);
        m.Crop.ExpandToMax();
        // Divides by the 400×300 source to turn the pixel rect into the fractional box CropFits
        // takes.
        var box = new Native.Box(m.Crop.Rect.X / 400, m.Crop.Rect.Y / 300, m.Crop.Rect.W / 400, m.Crop.Rect.H / 300);
        Assert.True(Native.CropFits(box, 5, 400, 300, 0.5));
    }

    [Fact]
    public void HookedGpuLossReachesTheWatchAndTheReport()
    {
        var dir = Support.TempDir();
        var img = Support.Jpeg(dir, "a.jpg");
        var losses = new List<(Native.GpuState State, bool Transfer)>();
        void OnLoss(Native.GpuState s, bool t) => losses.Add((s, t));
        GpuWatch.Loss += OnLoss;
        try
        {
            // After this hook call the next native load is expected to fail as a GPU loss of kind
            // OutOfMemory.
            Native.GpuTestHook(2, 1 << 30);
            var e = Assert.Throws<Native.NativeError>(() => Native.LoadLinear(img, "film", false));
            Assert.Equal(FailureClass.GpuLost, RenderFailure.Of(e).Class);
            GpuWatch.Poll();
            GpuWatch.Poll();   // the same loss is reported once
            var (st, transfer) = Assert.Single(losses);
            Assert.False(transfer);
            // A reported loss leaves GpuWatch blocked until a retry.
            Assert.True(GpuWatch.Blocked);
            Assert.Equal(Native.LostKind.OutOfMemory, st.Kind);

            var details = GpuLoss.Details("1", "2", "Linux", "CPU", Native.GpuStatsNow(), st,
                new GpuLoss.FrameFacts(64, 48, "render", "digital_negative", "modern_clean"));
            // The report must contain the first line of the loss state's own report text.
            var path = GpuLoss.WriteReport(Path.Combine(dir, "reports"), details, DateTime.Now);
            Assert.Contains(st.Report.Split('\n')[0], File.ReadAllText(path!));

            // After GpuRetry, the next poll raises Loss again with Transfer true, lifts the block,
            // and loading works again.
            Native.GpuRetry();
            GpuWatch.Poll();
            Assert.True(losses[^1].Transfer);
            Assert.False(GpuWatch.Blocked);
            Assert.Equal(64, Native.LoadLinear(img, "film", false).Width);
        }
        finally { GpuWatch.Loss -= OnLoss; }
    }

    [Fact]
    public void GraphicsProbeDecidesOk()
    {
        // On the test machine the probe must pass, with an empty title.
        var o = GraphicsProbe.Run();
        Assert.True(o.IsOk);
        Assert.Equal("", GraphicsProbe.Title(o));
        Assert.Contains("CPU stand-in", GraphicsProbe.DeviceLine(o));
    }

    [Fact]
    public void RenderFailuresAreClassifiedByStatus()
    {
        // A .tif path that does not exist fails as Other; a .webp holding junk bytes fails as
        // NotPorted and keeps the native message.
        var unknown = Assert.Throws<Native.NativeError>(() => Native.GetImageInfo(Path.Combine(Support.TempDir(), "x.tif")));
        Assert.Equal(FailureClass.Other, RenderFailure.Of(unknown).Class);
        var file = Path.Combine(Support.TempDir(), "x.webp");
        File.WriteAllBytes(file, [1, 2, 3, 4]);
        var notPorted = Assert.Throws<Native.NativeError>(() => Native.LoadLinear(file, "film", false));
        Assert.Equal(new RenderFailure(FailureClass.NotPorted, notPorted.Message), RenderFailure.Of(notPorted));
        // Exceptions that are not NativeError fall back to Other.
        Assert.Equal(FailureClass.Other, RenderFailure.Of(new IOException("disk")).Class);
    }
}
