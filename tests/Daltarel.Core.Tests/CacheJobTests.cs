/*
 * Tests the preview renderer, the keyed render queue, the frame store with its proxy cache, the
 * thumbnail service, cache trimming and the recent-projects menu. Work here is asynchronous, so
 * each test polls with WaitFor until the result appears. Several tests change process-wide state:
 * the proxy cache's environment variable, ProxyCache's static session fields and the project
 * registry file in the settings folder. They put it back in finally blocks, so a failing assertion
 * does not leak state into the next test.
 */
using System.Text.Json;
using Daltarel.Core.Engine;
using Daltarel.Core.Model;

namespace Daltarel.Core.Tests;

/// <summary>Preview, thumbnails and caches: J19, J20, J24, J25, J26.</summary>
public class CacheJobTests
{
    /// <summary>
    /// Seconds since the Unix epoch, the same scale as the registry entries' timestamps, so "Now -
    /// 40 * 86400" means forty days ago.
    /// </summary>
    static double Now => (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>
    /// Writes one JPEG per size into a fresh temp folder, named f0.jpg, f1.jpg and so on, each with
    /// its index as the seed so the images differ. All of them are added to a new model.
    /// </summary>
    static (AppModel Model, string Dir) ModelWith(params (int W, int H)[] sizes)
    {
        var dir = Support.TempDir();
        var m = new AppModel();
        m.AddFiles(sizes.Select((s, i) => Support.Jpeg(dir, $"f{i}.jpg", s.W, s.H, seed: i)).ToList());
        return (m, dir);
    }

    /// <summary>
    /// Polls every 10 ms and fails the test after 20 seconds.
    /// </summary>
    static void WaitFor(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!done()) { Assert.True(DateTime.UtcNow < until, "timed out"); Thread.Sleep(10); }
    }

    [Fact]
    public void OpeningAFrameShowsItAtTheSourceSizeAndASecondOpenWins()
    {
        var (m, _) = ModelWith((120, 80), (90, 60));
        using var render = new FrameRender(m);
        var arrived = new List<(int, int)>();
        render.Arrived += o => { lock (arrived) arrived.Add((o.Width, o.Height)); };

        // The second Open replaces the first. The 300 ms pause gives a late result for the first
        // frame time to arrive, so the assertion that it never did means something.
        render.Open(m.Project.Frames[0].Id);
        render.Open(m.Project.Frames[1].Id);
        WaitFor(() => render.Shown != null);
        Thread.Sleep(300);

        Assert.Equal((90, 60), (render.Shown!.Width, render.Shown.Height));
        lock (arrived) Assert.DoesNotContain((120, 80), arrived);
        Assert.Null(render.Failure);
        WaitFor(() => render.ShownIsFine);   // the working tier follows the proxy

        var f = m.Project.Frames[1];
        var extras = 0;
        render.ExtraArrived += () => Interlocked.Increment(ref extras);
        // Turning the 90x60 frame right makes the original and the crop source 60x90. The three
        // extra renders each raise ExtraArrived once, so the wait ends at a count of 3.
        m.OrientFrame(f.Id, OrientAction.Right);
        render.RenderOriginal();
        render.RenderCropSource();
        var b = ProcessSettings.Neutral();
        b.Options.Set("ev", 1.0);
        render.RenderAb(b);
        WaitFor(() => Volatile.Read(ref extras) == 3);
        Assert.Equal((60, 90), (render.Original!.Width, render.Original.Height));
        Assert.Equal((60, 90), (render.CropSource!.Width, render.CropSource.Height));
        Assert.NotNull(render.AbImage);

        // Half of 60x90 in each direction gives a 30x45 preview once ProcessChanged re-renders it.
        m.SetCrop(f.Id, new Crop(0, 0, 0.5, 0.5, 0));
        render.ProcessChanged();
        WaitFor(() => render.Shown is { Width: 30, Height: 45 });
    }

    [Fact]
    public void CancelGivesThePendingRequestItsStaleVerdict()
    {
        using var r = new KeyedRenderer();
        var gate = new ManualResetEventSlim();
        // Every render blocks on the gate, so the first request stays running while the second
        // waits in the queue.
        r.RenderOverride = (q, _) => { gate.Wait(); return new(null, q.Image, q.Width, q.Height, 0); };
        var verdicts = new List<string>();
        void Done(string name, KeyedRenderer.Outcome o) { lock (verdicts) verdicts.Add(name + ":" + o.GetType().Name); }
        var req = new KeyedRenderer.Request(new float[3], 1, 1, "{}");

        r.Submit("running", req, o => Done("running", o));
        // The pause lets the worker pick up "running" before "fine" is queued behind it.
        Thread.Sleep(50);
        r.Submit("fine", req, o => Done("fine", o));
        // Cancelling the queued request answers it with Stale. Cancelling an unknown key changes
        // nothing and adds no verdict.
        r.Cancel("fine");
        r.Cancel("nothing");
        gate.Set();
        WaitFor(() => { lock (verdicts) return verdicts.Count == 2; });
        // The extra pause would catch a third, unexpected callback. Sorting removes the
        // thread-dependent order of the two verdicts.
        Thread.Sleep(50);
        lock (verdicts) Assert.Equal(["fine:Stale", "running:Done"], verdicts.Order());
    }

    [Fact]
    public void FrameStoreDecodesToTheShapeAndTheSecondLoadComesFromTheProxyCache()
    {
        var (m, _) = ModelWith((100, 70));
        var f = m.Project.Frames[0];
        FrameSource? first = null;
        new FrameStore().Load(f, f.Path_, "film", (s, e) => first = s ?? throw e!);
        WaitFor(() => first != null);
        // A 100x70 source is small enough that the proxy equals the full size, and loading it
        // leaves a cached shape under the key built from the file's fingerprint and the film.
        Assert.Equal((100, 70, 100, 70), (first!.ProxyW, first.ProxyH, first.FullWidth, first.FullHeight));
        Assert.NotNull(ProxyCache.ReadShape(ProxyCache.Key(f.Fingerprint!.Value, "film"), "film"));

        File.Delete(f.Path_);   // only the cache can serve it now
        // A fresh store with the source file deleted still returns the same proxy pixels and the
        // full size, so they come from the cache. The new store counts one load.
        var store = new FrameStore();
        FrameSource? second = null;
        store.Load(f, f.Path_, "film", (s, e) => second = s ?? throw e!);
        WaitFor(() => second != null);
        Assert.Equal(first.Proxy, second!.Proxy);
        Assert.Equal(1, store.Loads);
        Assert.Equal((100, 70), (store.Shape(f.Id)!.FullWidth, store.Shape(f.Id)!.FullHeight));

        // A drop while a detail decode runs (a new white balance) keeps that render out of the cache.
        var big = Support.Jpeg(Support.TempDir(), "big.jpg", 3000, 2000);
        LinearImage? detail = null;
        store.LoadDetail(f, big, 1024, 0, "film", img => detail = img);
        store.DropDetail();
        WaitFor(() => detail != null);
        var hit = false;
        // The second request for the same detail is not answered at once, as it would be if the
        // dropped render had gone into the cache.
        store.LoadDetail(f, big, 1024, 0, "film", _ => hit = true);
        Assert.False(hit);
    }

    [Fact]
    public void ThumbnailsRenderFlushToDiskAndComeBackFromDisk()
    {
        var (m, _) = ModelWith((300, 200));
        var f = m.Project.Frames[0];
        using (var render = new FrameRender(m))
        {
            var thumbs = new ThumbService(m, render);
            thumbs.Ensure(f);
            WaitFor(() => thumbs.Get(f.Id) != null);
            // The first Ensure renders once and reads nothing from disk. After Flush the thumbnail
            // has both a file and an entry in the proxy index.
            Assert.Equal((1, 0), (thumbs.Renders, thumbs.DiskReads));
            thumbs.Flush();
            Assert.True(File.Exists(ThumbCache.FilePath(thumbs.Key(f))));
            Assert.Contains(ThumbCache.Name(thumbs.Key(f)), ProxyIndex.All().Keys);
        }
        using var again = new FrameRender(m);
        var fresh = new ThumbService(m, again);
        fresh.Ensure(f);
        WaitFor(() => fresh.Get(f.Id) != null);
        // A new service with a new renderer reads the thumbnail from disk instead of rendering it.
        Assert.Equal((0, 1), (fresh.Renders, fresh.DiskReads));
        Assert.Equal((300, 200), (fresh.Get(f.Id)!.Width, fresh.Get(f.Id)!.Height));
        fresh.Forget(f.Id);
        Assert.Null(fresh.Get(f.Id));

        // A batch that fails to write (the cache folder is a file here) does not stop the next one.
        var (old, blocked) = (Environment.GetEnvironmentVariable("DALTAREL_PROXY_DIR"), Path.Combine(Support.TempDir(), "file"));
        File.WriteAllText(blocked, "");
        // Turning the frame changes its thumbnail key, so every call needs a new render and leaves
        // something new to flush.
        void Turned() { m.OrientFrame(f.Id, OrientAction.Right); fresh.Ensure(f); WaitFor(() => fresh.Get(f.Id)?.Key == fresh.Key(f)); }
        Environment.SetEnvironmentVariable("DALTAREL_PROXY_DIR", blocked);
        // With the cache folder path pointing at a plain file, the flush throws. The variable is
        // restored even if an assertion fails.
        try { Turned(); Assert.ThrowsAny<Exception>(() => fresh.Flush()); }
        finally { Environment.SetEnvironmentVariable("DALTAREL_PROXY_DIR", old); }
        Turned();
        fresh.Flush();
        Assert.True(File.Exists(ThumbCache.FilePath(fresh.Key(f))));
    }

    [Fact]
    public void AReplacedThumbnailRequestGivesItsRenderSlotBack()
    {
        var (m, _) = ModelWith((60, 40), (60, 40), (60, 40));
        using var render = new FrameRender(m);
        var gate = new ManualResetEventSlim();
        var started = new ManualResetEventSlim();
        // Every render signals that it started, then blocks on the gate, so the preview keeps the
        // renderer busy.
        render.Renderer.RenderOverride = (q, _) => { started.Set(); gate.Wait(); return new(null, q.Image, q.Width, q.Height, 0); };
        var thumbs = new ThumbService(m, render);
        var f = m.Project.Frames[0];
        try
        {
            m.OpenFrame(f.Id);
            render.Open(f.Id);   // the preview holds the renderer, so the thumbnail request waits in it
            WaitFor(() => started.IsSet);
            thumbs.Ensure(f);
            WaitFor(() => thumbs.Renders == 1);
            m.Edit(s => s.Options.Set("ev", 1.0));
            render.ProcessChanged();
            // The exposure edit changes the thumbnail key, so this Ensure counts a second render
            // request in place of the waiting one.
            thumbs.Ensure(f);   // replaces the waiting request
            gate.Set();
            WaitFor(() => thumbs.Get(f.Id)?.Key == thumbs.Key(f));

            gate.Reset();
            thumbs.Ensure(m.Project.Frames[1]);
            thumbs.Ensure(m.Project.Frames[2]);
            // One render before the edit, one after, and one each for the two other frames make 4.
            // The count is reached only if the replaced request released its slot.
            WaitFor(() => thumbs.Renders == 4);   // both slots are free again
        }
        finally { gate.Set(); }
    }

    /// <summary>
    /// A square source of n by n pixels with three floats per pixel and no other data.
    /// </summary>
    static FrameSource Source(int n) => new(n, n, new float[n * n * 3], null, n, n, false);

    [Fact]
    public void ProxyCacheStoresReadsTrimsAndClearsWithItsLedger()
    {
        var old = Environment.GetEnvironmentVariable("DALTAREL_PROXY_DIR");
        Environment.SetEnvironmentVariable("DALTAREL_PROXY_DIR", Support.TempDir());
        var (start, open) = (ProxyCache.SessionStart, ProxyCache.CurrentProject);
        try
        {
            // With the session start at zero and no current project, the first two proxies belong
            // to no project. "owned" is stored while "mine" is current, so the index lists "mine"
            // as its owner.
            ProxyCache.SessionStart = 0;
            ProxyCache.CurrentProject = null;
            ProxyCache.Store(Source(16), "old");
            ProxyCache.Store(Source(16), "recent");
            ProxyCache.CurrentProject = "mine";
            ProxyCache.Store(Source(16), "owned");
            ProxyCache.CurrentProject = null;
            Assert.Equal(16, ProxyCache.ReadShape("recent", "film")!.ProxyW);
            Assert.Equal(3, ProxyCache.Usage().Count);
            Assert.Equal(["mine"], ProxyIndex.All()[ProxyCache.Name("owned")].Projects);
            Thread.Sleep(20);
            Assert.NotNull(ProxyCache.Read("recent"));   // a use: "old" is now the coldest

            // The three proxies are the same size, so a third of the total is the size of one. A
            // cap one byte under three proxies forces out exactly the least recently used one.
            long one = ProxyCache.Usage().Bytes / 3;
            Assert.Equal((0, 0L), ProxyCache.Trim(capBytes: 3 * one, free: long.MaxValue));   // at the cap, not past it
            var (count, bytes) = ProxyCache.Trim(capBytes: 3 * one - 1, free: long.MaxValue);
            Assert.Equal((1, one), (count, bytes));
            Assert.Null(ProxyCache.Read("old"));
            Assert.DoesNotContain(ProxyCache.Name("old"), ProxyIndex.All().Keys);

            // "mine" is a project opened now, so its proxy is warm; the unowned one is an orphan.
            Directory.CreateDirectory(AppSettings.Dir);
            // The registry lists "mine" as opened now, so ClearCold keeps "owned" and removes only
            // the unowned "recent".
            File.WriteAllText(ProjectRegistry.FilePath, JsonSerializer.Serialize(new[]
                { new ProjectRegistry.Entry("mine", Path.Combine(Support.TempDir(), "p.daltarel"), Now, true) }, JsonSerializerOptions.Web));
            Assert.Equal((1, one), ProxyCache.ClearCold());
            Assert.NotNull(ProxyCache.Read("owned"));

            ProxyCache.CurrentProject = "mine";
            // With "mine" open, ClearAll keeps its proxy; with no project open, it removes it and
            // empties the index.
            Assert.Equal((0, 0L), ProxyCache.ClearAll());
            ProxyCache.CurrentProject = null;
            Assert.Equal((1, one), ProxyCache.ClearAll());
            Assert.Empty(ProxyIndex.All());

            // Past the cap, the cold proxy goes before the warm one, though it also names a gone project.
            var reg = new Dictionary<string, ProjectRegistry.Entry>
            {
                ["cold"] = new("cold", "cold.daltarel", Now - 40 * 86400, true),
                ["gone"] = new("gone", "gone.daltarel", Now - 60 * 86400, true),
                ["warm"] = new("warm", "warm.daltarel", Now, true),
            };
            ProxyIndex.Entry E(string key, params string[] owners) => new(key, 2048, 10, 0, 0, [.. owners]);
            // "c" is owned by a project last opened forty days ago and by one whose file no longer
            // exists; "w" by a project opened now. Going over the 15 cap, the plan drops only "c".
            Assert.Equal(["c"], ProxyTrim.Plan(new([E("c", "cold", "gone"), E("w", "warm")], reg, null, new HashSet<string>(),
                CapBytes: 15, Now: Now, Exists: p => p != "gone.daltarel")));
        }
        finally
        {
            File.Delete(ProjectRegistry.FilePath);
            (ProxyCache.SessionStart, ProxyCache.CurrentProject) = (start, open);
            Environment.SetEnvironmentVariable("DALTAREL_PROXY_DIR", old);
        }
    }

    [Fact]
    public void RecentProjectsMenuAndTheLastProject()
    {
        var dir = Support.TempDir();
        string P(string folder, string name)
        {
            var p = Path.Combine(dir, folder, name + ".daltarel");
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllText(p, "{}");
            return p;
        }
        // Two projects share the name Cut in different folders, the third is the one open, and the
        // last points at a file that does not exist.
        var (a, b, c, gone) = (P("A", "Cut"), P("B", "Cut"), P("C", "Other"), Path.Combine(dir, "gone.daltarel"));
        Directory.CreateDirectory(AppSettings.Dir);
        File.WriteAllText(ProjectRegistry.FilePath, JsonSerializer.Serialize(new[]
        {
            new ProjectRegistry.Entry("1", a, Now - 30, true), new ProjectRegistry.Entry("2", b, Now - 20, true),
            new ProjectRegistry.Entry("3", c, Now - 10, true), new ProjectRegistry.Entry("4", gone, Now, true),
        }, JsonSerializerOptions.Web));
        try
        {
            var registry = ProjectRegistry.Load();
            Assert.Equal(4, registry.Count);
            // The menu leaves out the open project and the missing file and lists the rest newest
            // first. The two projects named Cut get their folder added to tell them apart.
            var menu = RecentProjects.Menu(registry.Values, open: c, RecentProjects.ClearedAt, File.Exists);
            Assert.Equal([(b, "Cut — B"), (a, "Cut — A")], menu);

            RecentProjects.RememberLast(a);
            Assert.Equal(a, RecentProjects.Last);
            RecentProjects.ForgetLast();
            Assert.Null(RecentProjects.Last);
            // After Clear, the menu built with the new ClearedAt value is empty.
            RecentProjects.Clear();
            Assert.Empty(RecentProjects.Menu(registry.Values, null, RecentProjects.ClearedAt, File.Exists));
        }
        finally { File.Delete(ProjectRegistry.FilePath); File.Delete(Path.Combine(AppSettings.Dir, "settings.json")); }
    }
}
