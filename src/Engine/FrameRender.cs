using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

/// <summary>
/// Renders the frame in hand, and keeps that frame's progressive display current: a quick
/// proxy render first, then the working tier, then the full detail in the background.
/// </summary>
public sealed class FrameRender : IDisposable
{
    /// <summary>The model — the one place the RAW, process and decode settings live.</summary>
    public AppModel Model { get; }

    /// <summary>The project. A window may retarget its model, so this has to follow it.</summary>
    public Project Project => Model.Project;

    /// <summary>The directory the project file is in — what relative paths resolve against.</summary>
    public string ProjectDir => Model.ProjectDir;

    /// <summary>
    /// The proxy stage's render key. Detail runs go under "fine", so cancelling them leaves the
    /// proxy alone.
    /// </summary>
    static readonly string FrameKey = "frame";

    public FrameStore Store { get; }
    public KeyedRenderer Renderer { get; }
    readonly SynchronizationContext _ui;

    /// <summary>
    /// Where the frame is on screen.
    /// </summary>
    public Guid? Cursor { get; private set; }

    string _cropGate;

    /// <summary>The crop gate used for this renderer; falls back to the model's when unset.</summary>
    public string CropGate
    {
        // Null falls back to the model's gate; setting null restores the fallback.
        get => _cropGate ?? Model.CropGate;
        set => _cropGate = value;
    }

    /// <summary>The image actually on display, whatever stage produced it.</summary>
    public KeyedRenderer.Output Shown { get; private set; }

    /// <summary>The long side of <see cref="Shown"/>. 0 when nothing has arrived for the frame.</summary>
    public int ShownLong { get; private set; }

    /// <summary>Whether <see cref="Shown"/> is the working-resolution result or a stand-in.</summary>
    public bool ShownIsFine { get; private set; }

    /// <summary>What the last render died of. Null normally.</summary>
    public RenderFailure Failure { get; private set; }

    // One retarget: the file, the fine follow-up armed for it. A stale event checks the ticket.
    int _ticket;
    /// <summary>
    /// Tickets start at 1 after the first bump, so -1 matches none.
    /// </summary>
    int _masterRetryTicket = -1;   // the ticket a failed MASTER detail already retried for — at most one retry
    CancellationTokenSource _fineWork, _masterWork;

    /// <summary>Which detail tier is pending, for the badge.</summary>
    public DetailClock Clock { get; } = new();

    /// <summary>The wanted fit size — the display's own long side; 0 before the display has laid out.</summary>
    public double FitLong { get; set; }

    // Pixels-per-display-pixel: the working tier is sized for it.
    public double DisplayScale { get; set; } = 1.0;
    public double Zoom { get; set; } = 1.0;

    /// <summary>The decode white balance for a frame under its display process.</summary>
    public string DecodeWb(Frame f) => SourceRules.Decode(Project.DisplayProcess(f));

    /// <summary>The exposure gain applied to the original view; 1 when the source shape is unknown.</summary>
    public double OriginalGain(Frame f) =>
        Store.Shape(f.Id)?.Gain(Project.DisplayProcess(f).Options.S("src_exposure")) ?? 1.0;

    /// <summary>The cache key of a frame's view under its current settings.</summary>
    public string ViewKeyOf(Frame f, bool originals)
    {
        var effective = Project.EffectiveProcess(f);
        // Originals, or a frame with no effective settings, key as plain: no RAW settings go in.
        var plain = originals || effective == null;
        var wb = DecodeWb(f);
        // A fingerprint keys the source by content. Without one, the resolved path and white
        // balance stand in, so a moved file gets a new key.
        var source = f.Fingerprint is { } fingerprint
            ? ViewKey.Source(fingerprint, wb)
            : "path:" + PathOf(f) + "|" + wb;
        return ViewKey.Of(new ViewKey.Inputs(source, f.Crop, f.Orient.Degrees, f.Orient.Mirror,
            f.SeedOrLegacy, plain ? null : effective.Raw,
            Project.DisplayProcess(f).Options.S("src_exposure") ?? "", CropGate, ThumbCache.Build, null));
    }

    /// <summary>The badge for the shown tier; empty while the source shape is unknown.</summary>
    public string Badge
    {
        get
        {
            var f = Frame;
            var s = f == null ? null : Store.Shape(f.Id);
            if (s == null) return "";
            return Tiers.Badge(ShownLong, MasterCap, Math.Max(s.FullWidth, s.FullHeight), ShownIsFine);
        }
    }

    /// <summary>The badge's hover text; empty while the source shape is unknown.</summary>
    public string BadgeHelp
    {
        get
        {
            var f = Frame;
            var s = f == null ? null : Store.Shape(f.Id);
            if (s == null) return "";
            return Tiers.Help(ShownLong, MasterCap, Math.Max(s.FullWidth, s.FullHeight), ShownIsFine, Clock.Pending);
        }
    }

    /// <summary>The 100% detail long side; 0 while the source shape is unknown.</summary>
    public int FullDetailLong
    {
        get
        {
            var f = Frame;
            var s = f == null ? null : Store.Shape(f.Id);
            if (s == null) return 0;
            return FrameStore.DecodeLong(Math.Max(s.FullWidth, s.FullHeight), DecodeCapLong(f));
        }
    }

    /// <summary>What the current display geometry wants — never over the decode cap.</summary>
    public int NeededDetailLong
    {
        get
        {
            var f = Frame;
            var s = f == null ? null : Store.Shape(f.Id);
            // 2048 stands in while the source shape is unknown; 4096 before the display has laid
            // out.
            if (s == null) return Tiers.ProxyLong;
            if (FitLong <= 0) return Tiers.FineLong;
            var caps = CapsOf(f);
            var cap = Caps.DecodeCapLong(caps.MasterLong, f, Shape(f.Id));
            var decodeLong = FrameStore.DecodeLong(Math.Max(s.FullWidth, s.FullHeight), cap);
            var cropFactor = Tiers.CropDecodeFactor(f.Crop, s.FullWidth, s.FullHeight);
            // DisplayScale below 1 counts as 1. For example, FitLong 1000, scale 2, zoom 1.5 and
            // crop factor 1 give 3000 px.
            var wanted = (int)Math.Ceiling(FitLong * Math.Max(DisplayScale, 1.0) * Zoom * cropFactor);
            // The grain limit scales with the crop the same way: 2000 with a factor of 1.5 gives
            // 3000, floored.
            int? grain = caps.GrainLong is { } g ? (int)Math.Floor(g * cropFactor) : null;
            return Tiers.WorkingTier(wanted, decodeLong, grain);
        }
    }

    public static LinearImage OriginalView(Frame f, LinearImage img, double gain, bool crop)
    {
        Crop? box = crop ? f.Crop : null;
        return OriginalView(f.Orient, box, img, gain);
    }

    /// <summary>
    /// The original as its own effect graph. Passing the crop box keeps older callers on the
    /// same renderer; passing null deliberately gives the complete geometry preview.
    /// </summary>
    public static LinearImage OriginalView(Orient orient, Crop? cropBox, LinearImage img,
        double gain)
    {
        var options = new JsonObject
        {
            ["rotate"] = orient.Degrees,
            ["mirror"] = orient.Mirror,
        };
        if (cropBox is { } crop)
        {
            options["crop"] = new JsonArray(crop.X, crop.Y, crop.W, crop.H);
            // crop_angle is written only when nonzero, so unrotated crops give the same options
            // text as before.
            if (crop.Angle != 0) options["crop_angle"] = crop.Angle;
        }
        var shaped = img;
        // The native orient step runs only when there is a crop box or a non-default orientation;
        // otherwise the input passes through as is.
        if (cropBox != null || !orient.IsDefault)
        {
            var (w, h, px) = Native.OrientInput(img.Px, img.Width, img.Height,
                options.ToJsonString());
            shaped = new LinearImage(w, h, px);
        }
        // A gain of exactly 1 returns `shaped` untouched, which may be the very object passed in.
        if (gain == 1.0) return shaped;
        // When no shaping ran, `shaped` is the caller's own image, so a fresh buffer keeps its
        // pixels unscaled. Otherwise the shaped buffer is scaled in place. With gain 2, a value of
        // 0.3 becomes 0.6.
        var outPx = ReferenceEquals(shaped, img) ? new float[img.Px.Length] : shaped.Px;
        var gainF = (float)gain;
        for (var i = 0; i < outPx.Length; i++) outPx[i] = shaped.Px[i] * gainF;
        return new LinearImage(shaped.Width, shaped.Height, outPx);
    }

    public Frame Frame => Cursor is { } id ? Project.Frame(id) : null;
    string PathOf(Frame f) => FileResolver.Resolve(f, ProjectDir).Path;
    (int W, int H)? Shape(Guid id)
    {
        var s = Store.Shape(id);
        // Null while the store has no shape for the frame.
        return s == null ? null : (s.FullWidth, s.FullHeight);
    }
    public Caps.Of CapsOf(Frame f) => Caps.For(Project, f, CropGate, Shape(f.Id));

    /// <summary>The file's decode cap, not the project's.</summary>
    public int DecodeCapLong(Frame f) => Caps.DecodeCapLong(CapsOf(f).MasterLong, f, Shape(f.Id));

    /// <summary>The decode cap of the current frame; 0 when there is none.</summary>
    public int MasterCap => Frame is { } f ? DecodeCapLong(f) : 0;

    public event Action Changed;

    /// <summary>Fires when a settled image lands, carrying the output that just went on screen.</summary>
    public event Action<KeyedRenderer.Output> Arrived;

    /// <summary>Fires when a fresh proxy render has been stored as a snapshot for a frame.</summary>
    public event Action<Frame, PShot> PShotArrived;

    /// <summary>The retained proxy renders, keyed by view.</summary>
    public PShots Ps { get; } = new();

    /// <summary>A short description of the last render, for the status line.</summary>
    public string Info { get; private set; } = "";

    public FrameRender(AppModel model, SynchronizationContext ui = null)
    {
        Model = model;
        // May still be null off a UI thread; Post then runs callbacks inline.
        _ui = ui ?? SynchronizationContext.Current;
        Store = new FrameStore(_ui);
        Renderer = new KeyedRenderer(_ui);
    }

    void Post(Action a)
    {
        // Without a UI context the action runs inline, on the caller's thread.
        if (_ui == null) { a(); return; }
        _ui.Post(_ => a(), null);
    }

    CancellationTokenSource After(double seconds, Action a)
    {
        var cts = new CancellationTokenSource();
        var token = cts.Token;
        // Negative delays clamp to 0. The token is checked again inside the posted action, so a
        // cancel landing after the delay but before the UI runs it still holds.
        Task.Delay(TimeSpan.FromSeconds(Math.Max(seconds, 0)), token)
            .ContinueWith(t => { if (!t.IsCanceled) Post(() => { if (!token.IsCancellationRequested) a(); }); },
                TaskScheduler.Default);
        return cts;
    }

    /// <summary>
    /// Moves to a frame, clears what is shown and renders it.
    /// </summary>
    public void Open(Guid id)
    {
        if (Cursor is { } leaving && leaving != id) Store.DropBigDetail(id);
        Cursor = id; SetShown(null, 0, false);
        RenderCurrent(0.25);
    }

    /// <summary>
    /// The only way an image reaches the screen. The old one is released only when a different
    /// result arrives — re-delivering the screen's own object must not dispose it.
    /// </summary>
    void SetShown(KeyedRenderer.Output o, int lng, bool fine)
    {
        var old = Shown;
        Shown = o; ShownLong = lng; ShownIsFine = fine;
        // Re-delivering the same object must not dispose the image now on screen.
        if (old != null && !ReferenceEquals(old, o)) old.Image?.Dispose();
    }

    public void RenderCurrent(double fineDelay = 0.25)
    {
        _fineWork?.Cancel();
        _masterWork?.Cancel();
        // Every retarget bumps the ticket. Callbacks capture it and compare it against this field,
        // so results from an earlier run drop out.
        var ticket = ++_ticket;
        Renderer.Cancel("fine");
        Failure = null;

        var f = Frame; if (f == null) return;

        // The decoded source: load it when it is not in hand, or when a RAW source was decoded
        // with a different white balance than the screen's.
        var src = Store.Source(f.Id);
        // A RAW source decoded under another white balance is reloaded rather than reused.
        if (src == null || (src.IsRaw && src.Wb != DecodeWb(f)))
        {
            Store.Load(f, PathOf(f), DecodeWb(f), (s, e) =>
            {
                if (ticket != _ticket) return;     // a different frame's decode
                if (s == null)
                {
                    Info = e?.Message ?? "";
                    if (e != null && RenderFailure.Of(e) is { Class: FailureClass.GpuLost } lost)
                        Failure = lost;
                    Changed?.Invoke();
                    return;
                }
                // This re-entry bumps the ticket again, so anything armed before the decode
                // finished goes stale.
                RenderCurrent(fineDelay);          // the source is here — re-run
            });
            return;
        }

        // The fast stage renders the source's proxy.
        var proxy = new LinearImage(src.ProxyW, src.ProxyH, src.Proxy);
        var key = ViewKeyOf(f, false);

        // A retained render for the same view is shown at once.
        var quick = Ps.Get(key);
        if (quick != null)
        {
            Failure = null;
            SetShown(new(null, quick.Rgb, quick.Width, quick.Height, 0), proxy.Long, false);
            Info = $"{quick.Width}×{quick.Height} · P";
            Arrived?.Invoke(Shown);
            Changed?.Invoke();
            ScheduleDetail(fineDelay);
            return;
        }

        Renderer.Submit(FrameKey, RequestFor(f, proxy, fullRaster: false), outcome =>
        {
            var o = (outcome as KeyedRenderer.Outcome.Done)?.Output;
            // Anything not current or not Done returns its image. Only a failure on the current
            // ticket is surfaced; a stale run is dropped silently.
            if (ticket != _ticket || o == null) { o?.Image?.Dispose();
                if (ticket == _ticket && outcome is KeyedRenderer.Outcome.Failed failed)
                { Failure = RenderFailure.Of(failed.Error); Changed?.Invoke(); }
                return; }    // a failure surfaces; a stale run is just an old run finishing
            Failure = null;
            // The snapshot copies the image's pixels, or takes the plain buffer when there is no
            // image.
            var pshot = new PShot(key, o.Image?.ToArray() ?? o.Plain, o.Width, o.Height);
            Ps.Put(pshot);
            PShotArrived?.Invoke(f, pshot);
            SetShown(o, proxy.Long, false);
            Info = $"{Math.Max(o.Width, 1)}×{o.Height} · {o.Seconds * 1000:0} ms";
            Arrived?.Invoke(o);
            Changed?.Invoke();
        });
        ScheduleDetail(fineDelay);
    }

    /// <summary>The render request for a frame under the current conditions. Without effective
    /// settings or options, the original view is rendered plain.</summary>
    public KeyedRenderer.Request RequestFor(Frame f, LinearImage img, bool fullRaster,
        ProcessSettings baseProcess = null)
    {
        var effective = baseProcess ?? Project.EffectiveProcess(f);
        var ro = CoreOptions.For(Project, f, CropGate, fullRaster, baseProcess, null, Store.Shape(f.Id));
        if (effective == null || ro == null)
        {
            var plain = OriginalView(f, img, OriginalGain(f), true);
            return new KeyedRenderer.Request(plain.Px, plain.Width, plain.Height, null, "", "", "");
        }
        return new KeyedRenderer.Request(img.Px, img.Width, img.Height, ro.ToJsonString(),
            effective.Stock, effective.Lens, effective.ResolvedPaper(Model.Profiles));
    }

    // A zoom change: raise the detail when the screen now wants more than it shows.
    public void ZoomChanged()
    { if (ShownLong < NeededDetailLong) ScheduleDetail(0.3); }

    void ScheduleDetail(double delay)
    {
        _fineWork?.Cancel();
        // The ticket is read, not bumped, so the detail run belongs to the retarget that scheduled
        // it.
        var ticket = _ticket;
        var want = NeededDetailLong;
        // Pending first: the badge must never read preview while the working tier is on its way.
        Clock.Begin(Cursor, DetailTier.Working, want, null);
        // Big tiers wait at least 0.6 s. A 0.25 s delay with a wanted 6000 px fires at 0.6 s; a
        // wanted 3000 px fires at 0.25 s.
        var at = want > Tiers.FineLong ? Math.Max(delay, 0.6) : delay;
        _fineWork = After(at, () => RenderFine(ticket, 0));
        Changed?.Invoke();
    }

    /// <summary>
    /// The 100% detail in the background, a beat after the frame's own tier is up.
    /// </summary>
    void ScheduleMaster(int ticket, double delay = 1.0)
    {
        if (ticket != _ticket) return;
        var full = FullDetailLong;
        // No master when the source shape is unknown (full is 0) or the screen already shows full
        // detail.
        if (full <= 0 || ShownLong >= full) return;
        _masterWork?.Cancel();
        Clock.Begin(Cursor, DetailTier.Master, full, null);   // 100% genuinely remains
        _masterWork = After(delay, () => RenderFine(ticket, full));
        Changed?.Invoke();
    }

    /// <summary>
    /// The fine/master stage: decode the wanted tier and render it. A long side of 0 means the
    /// working tier the display needs.
    /// </summary>
    void RenderFine(int ticket, int longSide)
    {
        if (ticket != _ticket) { Clock.End(false); Changed?.Invoke(); return; }
        var f = Frame; if (f == null) { Clock.End(false); Changed?.Invoke(); return; }
        // Only a run that reaches the 100% long side renders the full raster; a 0 long side is the
        // working tier.
        var isMaster = longSide > 0 && longSide >= FullDetailLong;
        var want = longSide > 0 ? longSide : NeededDetailLong;

        // A small working tier that is already on screen needs no re-render — go on to the master.
        if (longSide == 0 && want <= Tiers.ProxyLong && ShownLong >= want)
        {
            Clock.End(false);
            ScheduleMaster(ticket);
            Changed?.Invoke();
            return;
        }

        Store.LoadDetail(f, PathOf(f), want, DecodeCapLong(f), DecodeWb(f), fine =>
        {
            if (ticket != _ticket) return;
            if (fine == null) { Clock.End(false); Changed?.Invoke(); return; }   // never blanks
            Renderer.Submit("fine", RequestFor(f, fine, isMaster), outcome =>
            {
                // A run that lands a ticket late only returns its image.
                if (ticket != _ticket) { if (outcome is KeyedRenderer.Outcome.Done d) d.Output.Image?.Dispose();
                    return; }
                switch (outcome)
                {
                    case KeyedRenderer.Outcome.Stale:
                        Clock.End(false);
                        break;          // never blanks
                    case KeyedRenderer.Outcome.Failed failed:
                        Clock.End(false);
                        // One chance to recover: a detail run retries once per ticket, 2 s on.
                        if (longSide > 0 && _masterRetryTicket != ticket)
                        {
                            _masterRetryTicket = ticket;
                            ScheduleMaster(ticket, 2.0);
                            break;
                        }
                        Info = $"tier {want} px failed — showing the proxy ({failed.Error.Message})";
                        if (RenderFailure.Of(failed.Error) is { Class: FailureClass.GpuLost } lost)
                            Failure = lost;
                        break;
                    case KeyedRenderer.Outcome.Done d:
                        // From here the shown image counts as fine, and its long side is the
                        // decoded tier's, not the proxy's.
                        SetShown(d.Output, fine.Long, true);
                        Info = $"{fine.Width}×{fine.Height} · {d.Output.Seconds * 1000:0} ms";
                        Clock.End(true);
                        Arrived?.Invoke(d.Output);
                        // Go on to the 100% detail once this tier is settled.
                        ScheduleMaster(ticket);
                        break;
                }
                Changed?.Invoke();
            });
        });
    }

    /// <summary>
    /// The render settings for a frame moved: re-render it.
    /// </summary>
    public void ProcessChanged() => RenderCurrent(0.25);

    /// <summary>Leave a frame: its pending renders stand down; what is cached stays.</summary>
    public void Leave()
    {
        // Bumping the ticket makes every pending callback for this frame drop out; stores and
        // snapshots are not touched.
        _ticket++;                         // stale the pending latches
        _fineWork?.Cancel();
        _masterWork?.Cancel();
        Renderer.Cancel("fine");
        Renderer.Cancel(FrameKey);
    }

    // ---------------------------------------------------------------------
    // The references — what the Original / Crop / A-B boxes show.
    // ---------------------------------------------------------------------
    public KeyedRenderer.Output Original { get; private set; }
    public KeyedRenderer.Output CropSource { get; private set; }
    public KeyedRenderer.Output AbImage { get; private set; }
    public event Action ExtraArrived;

    // The plain (unstaged) proxy render for one of the references — orient and gain baked, no crop.
    void RenderPlain(string key, Action<KeyedRenderer.Output> done)
    {
        var f = Frame; if (f == null) return;
        var src = Store.Source(f.Id); if (src == null) return;
        var view = OriginalView(f, new LinearImage(src.ProxyW, src.ProxyH, src.Proxy),
            OriginalGain(f), crop: false);
        Renderer.Submit(key, new KeyedRenderer.Request(view.Px, view.Width, view.Height, null, "", "", ""),
            o => { if (o != null) done(o); });
    }

    public void RenderOriginal()
    {
        var f = Frame; if (f == null) return;
        // Orientation and gain both shape the original's pixels, so both are in the signature.
        var origSig = $"{f.Id}{f.Orient}{OriginalGain(f)}";
        // The same frame, orientation and gain with an original in hand needs no re-render.
        if (_origSig == origSig && Original != null) return;
        _origSig = origSig; _origFor = f.Id;
        RenderPlain("orig", o =>
        {
            // A result for a frame no longer under the cursor is dropped.
            if (_origFor != Cursor) return;
            Original = o;
            ExtraArrived?.Invoke();
        });
    }

    public void RenderCropSource()
    {
        var f = Frame; if (f == null) return;
        // Cleared up front, so the previous frame's crop source never shows while this one
        // renders.
        _cropFor = f.Id; CropSource = null;
        RenderPlain("cropsrc", o =>
        {
            if (_cropFor != Cursor) return;
            CropSource = o;
            ExtraArrived?.Invoke();
        });
    }

    Guid? _origFor, _cropFor;
    string _origSig;

    /// A/B candidate graded in the background; chip twiddling supersedes freely.
    public void RenderAb(ProcessSettings settings)
    {
        var f = Frame; if (f == null) return;
        var src = Store.Source(f.Id); if (src == null) return;
        var img = new LinearImage(src.ProxyW, src.ProxyH, src.Proxy);
        var id = f.Id;
        // The A/B proxy takes the renderer ahead of detail work. Detail is re-armed with a longer
        // delay so it follows once chip changes settle.
        Renderer.Cancel("fine");
        ScheduleDetail(0.6);
        Renderer.Submit("ab", RequestFor(f, img, fullRaster: false, baseProcess: settings), o =>
        {
            if (o == null || Cursor != id) { o?.Image?.Dispose(); return; }
            // The new image is in place before the old one is disposed.
            var old = AbImage; AbImage = o;
            old?.Image?.Dispose();
            ExtraArrived?.Invoke();
        });
    }

    public void DropAb() { AbImage?.Image?.Dispose(); AbImage = null; }

    public void Dispose()
    {
        _fineWork?.Cancel(); _masterWork?.Cancel();
        Renderer.Dispose();
        // Clearing the shown image disposes it as well.
        SetShown(null, 0, false);
    }
}
