/*
 * Exports a batch of frames to JPEG files on a background task and reports progress through an
 * optional UI synchronization context. Prepare runs on the UI thread and captures everything a
 * frame needs into an ExportItem. Run then walks those items on the worker and writes each one
 * either as an unprocessed original view or as a rendered master through RenderOne, which can also
 * add a smaller social copy. The worker changes Progress, Task_ and frame bookkeeping only inside
 * Post callbacks. Finish clears the task before Finished fires, so Running stays true for the
 * whole job and a second Run call is ignored until then.
 */
using Daltarel.Core.Model;
using System.Text.Json.Nodes;

namespace Daltarel.Core.Engine;

public sealed class Exporter
{
    AppModel _model;
    FrameRender _render;
    SynchronizationContext _ui;
    /// <summary>
    /// Stop sets this flag on the UI side and the worker reads it only between frames, so a stop
    /// takes effect once the current frame has been written.
    /// </summary>
    volatile bool _cancel;

    public Exporter(AppModel m, FrameRender r, SynchronizationContext ui)
    {
        _model = m; _render = r; _ui = ui;
        Progress = "";
    }

    public ExportTask Task_ { get; private set; }
    public bool Running => Task_ != null;
    public bool Stopping { get; private set; }
    public string Progress { get; private set; }
    public event Action Changed;
    public event Action<string, string?, string?, int> Finished; // statusText, dir, singlePath, written
    public event Action FrameWritten;

    void Post(Action a)
    {
        // With no context the action runs inline on the calling thread, which during an export is
        // the worker thread.
        if (_ui == null) a();
        else _ui.Post(_ => a(), null);
    }

    public void Stop()
    {
        if (!Running) return;   // a late press after the job ended changes nothing
        // The frame in progress is not interrupted; the loop checks this flag only at the top of
        // each iteration.
        _cancel = true;
        Stopping = true;
        Changed?.Invoke();
    }

    // Canonical process key: the finish handler compares it against the live effective process.
    static string Key(ProcessSettings p) => p?.Raw.ToJsonString() ?? "";

    // Everything the render thread needs, captured on the UI thread before a frame.
    public ExportItem Prepare(Frame f, string stem, OutputMetadata meta)
    {
        var ps = _model.Project.EffectiveProcess(f);
        var path = FileResolver.Resolve(f, _model.ProjectDir).Path;
        // The cached shape is looked up under the current white-balance decode mode.
        var src = _render.Store.ShapeOf(f, path, _render.DecodeWb(f));
        if (src != null && src.IsRaw && src.Wb != _render.DecodeWb(f)) src = null;   // stale decode — probed below
        // A null effective process gives null option strings, and Run later treats a null
        // RenderOptions as an original-only write.
        return new(f.Id, stem, path, f.Fingerprint, _render.DecodeWb(f),
                   ps == null ? null : CoreOptions.For(_model.Project, f, _render.CropGate, fullRaster: true)?.ToJsonString(),
                   ps == null ? null : CoreOptions.For(_model.Project, f, _render.CropGate, fullRaster: false)?.ToJsonString(),
                   ps?.Stock, ps?.Lens, ps?.ResolvedPaper(_model.Profiles),
                   f.Crop, src?.Stats,
                   src == null ? null : (src.FullWidth, src.FullHeight),
                   meta, Key(ps), f.Orient,
                   SourceRules.Exposure(_model.Project.DisplayProcess(f).Options.S("src_exposure")), src?.IsRaw);
    }

    /// <summary>
    /// Builds a throwaway item with no metadata just to reuse the pure size calculation.
    /// </summary>
    public (int W, int H)? PlannedSize(Frame f) => PlannedSize(Prepare(f, f.Stem, null));

    public void Run(IReadOnlyList<ExportItem> jobs, IReadOnlyList<string> skipped, string dir, ExportSettings opt, string done)
    {
        // An empty list or an export already in flight returns without raising Changed or
        // Finished.
        if (Running || jobs.Count == 0) return;
        _cancel = false; Stopping = false;
        // Task_ is assigned before the worker starts, so Running is already true when Changed
        // fires.
        Task_ = new(jobs.Count);
        Changed?.Invoke();
        _ = Task.Run(() =>
        {
            int count = 0;
            string socialFallback = null;
            string firstMaster = null;
            try
            {
                foreach (var job in jobs)
                {
                    if (_cancel) break;
                    var started = DateTime.UtcNow;
                    int at = count + 1;   // copied: the callback may run after count has moved on
                    // FrameFraction starts at 0.1 here; RenderOne raises it to 0.2 after the
                    // decode and to 0.75 or 0.95 after the master is written.
                    Post(() => { Progress = Loc.T("export.progressFrame", new Dictionary<string, object?> { ["n"] = at, ["total"] = jobs.Count, ["name"] = job.Stem }); Task_.CurrentName = job.Stem; Task_.FrameFraction = 0.1; Changed?.Invoke(); });
                    var master = Path.Combine(dir, job.Stem + ".jpg");
                    if (job.RenderOptions == null)
                    {
                        // A raw original gets the source gain derived from its exposure setting
                        // and statistics, while any other file keeps a gain of 1.0.
                        var full = Native.LoadLinear(job.Path, job.WbMode, false);
                        double gain = full.IsRaw ? Native.SourceGain(job.SrcExposure, StatsOf(job, full)) : 1.0;
                        var view = FrameRender.OriginalView(job.Orient.GetValueOrDefault(), job.Crop, new LinearImage(full.Width, full.Height, full.Pixels), gain);
                        ExportMath.WriteJpeg(master, view.Px, view.Width, view.Height, ExportMath.JpegQuality, job.Meta);
                        // No render → no GPU handle → nothing to watch.
                    }
                    else { RenderOne(job, master, opt, ref socialFallback); GpuWatch.Poll(); }
                    // Only the first written path is kept, and it is reported only when the job
                    // held exactly one frame.
                    firstMaster ??= master;
                    count++;
                    FrameWritten?.Invoke();   // after the last byte
                    double dt = (DateTime.UtcNow - started).TotalSeconds;
                    // Copied for the same reason as at, because the callback may run after count
                    // has changed.
                    int n = count;
                    Post(() =>
                    {
                        Progress = Loc.T(job.RenderOptions == null ? "export.doneOriginal" : "export.doneFrame", new Dictionary<string, object?> { ["n"] = n, ["total"] = jobs.Count, ["name"] = job.Stem, ["sec"] = Fmt.Number(dt, 1) });
                        Task_.Done = n; Task_.FrameFraction = 0;
                        Task_.FrameTimes.Add(dt);
                        var frame = _model.Project.Frame(job.Id);
                        // The frame is marked exported only if it still exists, its live effective
                        // process still matches the key captured in Prepare, and the job was
                        // rendered, so edits made during the export leave the mark unset.
                        if (frame != null && Key(_model.Project.EffectiveProcess(frame)) == job.ProcessKey && job.RenderOptions != null)
                        {
                            frame.ExportedAt = DateTime.UtcNow; frame.ExportedName = Path.GetFileName(master);
                            _model.Notify();
                        }
                        Changed?.Invoke();
                    });
                }
                // Read on the worker before posting, because Finish resets _cancel before the
                // callback could read it.
                bool stopped = _cancel;
                Post(() =>
                {
                    var s = stopped ? Loc.T("export.stopped", count) : done;
                    if (socialFallback != null) s = s + " · " + socialFallback;
                    // At most five skipped names are listed; for example, eight skipped frames
                    // show five names followed by andMore with n = 3.
                    if (skipped.Count > 0) s += Loc.T("export.skippedTail") + string.Join(", ", skipped.Take(5)) + (skipped.Count > 5 ? Loc.T("export.andMore", new Dictionary<string, object?> { ["n"] = skipped.Count - 5 }) : "");
                    Finish();
                    Finished?.Invoke(s, dir, jobs.Count == 1 ? firstMaster : null, count);
                });
            }
            catch (Exception e)
            {
                GpuWatch.Poll();
                // A written count of -1 marks failure, and the heading tells GPU loss, which
                // reports how many frames were written, apart from any other error.
                var head = RenderFailure.Of(e).Class == FailureClass.GpuLost ? Loc.T("export.gpuLost.win", new Dictionary<string, object?> { ["n"] = count }) : Loc.T("export.failed", new Dictionary<string, object?> { ["error"] = e.Message });
                Post(() => { Finish(); Finished?.Invoke(head, dir, null, -1); });
            }
        });
    }

    void Finish()
    {
        Task_ = null; Stopping = false; _cancel = false;
        Progress = "";
        Changed?.Invoke();
    }

    // Long edge to decode the full frame at: the tier cap, scaled for the crop,
    // else the whole file.
    static int DecodeLong(ExportItem job, (int W, int H) shape)
    {
        int tier = Native.FrameCaps(shape.W, shape.H, job.CapsOptions, job.Stock).Master;
        // A cropped render needs `tier` of its own long edge, so the decode scales by the crop.
        int decode = tier <= 0 ? 0 : job.Crop == null ? tier : (int)Math.Round(tier *
            Tiers.CropDecodeFactor(job.Crop, shape.W, shape.H));
        // Example: a 6000×4000 file with a tier of 3000 and no crop decodes at 3000. A tier of 0
        // decodes the full 6000. A crop factor of 2.5 asks for 7500, which is clamped back to
        // 6000.
        int bound = Math.Max(shape.W, shape.H);
        return decode <= 0 ? bound : Math.Min(decode, bound);   // a downsample, never an upsample
    }

    // The exact pixel size the written file will have, pure and recomputable any time.
    public static (int W, int H)? PlannedSize(ExportItem job)
    {
        // Original-only jobs, a missing stock, and an unknown or zero shape have no planned size.
        if (!(job.RenderOptions != null && job.Stock != null && job.Shape.HasValue &&
              job.Shape.Value.W > 0 && job.Shape.Value.H > 0)) return null;
        try
        {
            // This mirrors RenderOne: the decode is fitted to DecodeLong and passed to the native
            // output sizing, and a native error yields null instead of throwing.
            var (cw, ch) = LinearImage.FitSize(job.Shape.Value.W, job.Shape.Value.H, DecodeLong(job, job.Shape.Value));
            return Native.OutputSize(job.RenderOptions, job.Stock, job.Paper ?? "", cw, ch);
        }
        catch (Native.NativeError) { return null; }
    }

    // The file's exact statistics — the item's own first, then the file's
    // proxy entry, else measured off the already-decoded full frame.
    static SourceStats StatsOf(ExportItem job, Native.Linear full = null)
    {
        // Order matters: the item's own statistics win, then the cached proxy, then a measurement
        // of the full pixels.
        if (job.Stats != null) return job.Stats;
        var cached = FrameStore.DecodeProxy(job.Fingerprint, job.Path, job.WbMode).Stats;
        if (cached != null) return cached;
        return full != null ? Native.SourceStatsOf(full.Pixels, full.Width, full.Height)
                            : new SourceStats(0, 0, 0, 0, 0);
    }

    // The frame's own decode: long edge at the export tier, full detail, exact statistics.
    unsafe void RenderOne(ExportItem job, string master, ExportSettings opt, ref string socialFallback)
    {
        var shape = job.Shape; var stats = job.Stats;
        // A known shape skips the probe; a raw also needs its statistics.
        bool jobIsRaw = job.IsRaw ?? FolderScan.IsRaw(job.Path);
        // The probe runs when the shape is unknown or when a raw lacks statistics, and its result
        // also overrides the raw flag.
        if (shape == null || (stats == null && jobIsRaw))
        {
            // One decode gives the full size and, for raws, the statistics.
            var set = FrameStore.DecodeProxy(job.Fingerprint, job.Path, job.WbMode);
            shape = (set.FullWidth, set.FullHeight);
            stats = set.Stats;
            jobIsRaw = set.IsRaw;
        }
        // The decode long edge comes from DecodeLong, so the tier cap and crop scaling apply here
        // as well.
        var jpg = FrameStore.DecodeDetail(job.Path, DecodeLong(job, shape.Value), job.WbMode);
        Post(() => { var t = Task_; if (t != null) t.FrameFraction = 0.2; Changed?.Invoke(); });
        // The source gain rides in per-call opts, never the app Settings.
        var ro = job.RenderOptions;
        if (jobIsRaw && stats != null)
        {
            var node = JsonNode.Parse(ro)!.AsObject();
            // The exposure is read from the render options' own src_exposure value, and a gain of
            // exactly 1.0 leaves the options unchanged.
            var gain = Native.SourceGain(SourceRules.Exposure(node["src_exposure"]?.GetValue<string>()), stats);
            if (gain != 1.0) node["_source_gain"] = gain;
            ro = node.ToJsonString();
        }
        using var img = Native.Render(jpg.Px, jpg.Width, jpg.Height, ro, job.Stock, job.Lens, job.Paper ?? "", null);
        // The channel count is derived from the element count; for example, a 100×50 result with
        // 20000 floats gives 4 channels, which the loop below repacks to the first three.
        int ch = (int)(img.Length / (img.Width * (long)img.Height));
        // The span reads the native image buffer, and img is disposed only when the method
        // returns, after every write that uses it.
        var src = new ReadOnlySpan<float>((void*)img.Data, (int)img.Length);
        float[] owned = null;   // non-3-channel paths copy once; the common path writes off the image's own buffer
        if (ch != 3)
        {
            owned = new float[img.Width * img.Height * 3];
            for (int i = 0; i < img.Width * img.Height; i++)
                for (int c = 0; c < 3; c++) owned[i * 3 + c] = src[i * ch + c];
            src = owned;
        }
        // Scales at or above 0.999 count as full size, so rounding near 1 does not trigger a
        // resize.
        if (opt.Scale < 0.999)
        {
            var (ow, oh) = ExportMath.Scaled(img.Width, img.Height, opt.Scale);
            var (rw, rh, resized) = Native.Resize(src, img.Width, img.Height, ow, oh);
            ExportMath.WriteJpeg(master, resized, rw, rh, ExportMath.JpegQuality, job.Meta);
        }
        else ExportMath.WriteJpeg(master, src, img.Width, img.Height, ExportMath.JpegQuality, job.Meta);
        Post(() => { var t = Task_; if (t != null) t.FrameFraction = opt.Social ? 0.75 : 0.95; Changed?.Invoke(); });
        if (!opt.Social) return;
        // The social factor is computed from the full render size, not the scaled master, and the
        // resize also starts from the full-size pixels.
        double k = ExportMath.SocialFactor(img.Width, img.Height, opt.SocialPx, opt.SocialBy);
        int sw, sh;
        float[] px;
        if (k < 1.0)
        {
            var (w, h) = ExportMath.Scaled(img.Width, img.Height, k);
            (sw, sh, px) = Native.Resize(src, img.Width, img.Height, w, h);
        }
        else { px = src.ToArray(); sw = img.Width; sh = img.Height; }
        var sp = ExportMath.SocialOutputPath(master, "_social", ".jpg");
        // On an IO or access error the social file is written beside the master under the same
        // file name, and the note is appended to the final status text.
        try { ExportMath.WriteJpeg(sp, px, sw, sh, ExportMath.SocialJpegQuality, job.Meta); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ExportMath.WriteJpeg(Path.Combine(Path.GetDirectoryName(master)!, Path.GetFileName(sp)), px, sw, sh, ExportMath.SocialJpegQuality, job.Meta);
            socialFallback = Loc.T("export.socialFallback", new Dictionary<string, object?> { ["dir"] = ExportMath.SocialDir });
        }
    }
}
