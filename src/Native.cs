/*
 * Wraps a native image engine behind LibraryImport declarations and managed helpers that marshal
 * each call. Most public methods pin or stack-allocate their inputs and call one exported
 * function. A non-zero return becomes a NativeError carrying the ErrorRaw status and its bounded
 * UTF-8 message. Engine-owned output is copied into managed arrays and then released through
 * daltarel_free or daltarel_free_bytes, except Render, whose NativeImage holds the buffer until it
 * is disposed. Screen wraps a view handle that is created, then resized, given an image, drawn and
 * read back, and the GPU helpers read loss state and statistics snapshots.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using Daltarel.Core.Model;

namespace Daltarel.Core;

/// <summary>
/// Transport for the native pipeline. Every entry point is exactly the C
/// ABI; behaviour, limits and errors are the C ABI's. The layout in here
/// must match <c>daltarel_core.h</c> field for field, which is a test.
/// </summary>
public static partial class Native
{
    /// <summary>
    /// Every import below binds to this single library name, so all entry points must come from the
    /// same module.
    /// </summary>
    private const string Dll = "daltarel_core.dll";

    /// <summary>Mirrors <c>daltarel_status</c>.</summary>
    public const int NotPorted = 4;

    /// <summary>Mirrors <c>DALTAREL_GPU_LOST</c>: the call bailed out because
    /// the GPU died under it. <c>GpuRetry</c> to clear the alarm.</summary>
    public const int GpuLost = 7;

    /// <summary>Mirrors <c>DALTAREL_CANCELLED</c>.</summary>
    public const int Cancelled = 6;

    /// <summary>
    /// Status holds the engine's daltarel_status code, so callers compare it against NotPorted,
    /// Cancelled or GpuLost.
    /// </summary>
    public sealed class NativeError(int status, string message) : Exception(message)
    {
        /// <summary>
        /// Holds the raw status from ErrorRaw.Status unchanged, so it can be compared with the
        /// constants above or with any other code the engine reports.
        /// </summary>
        public int Status { get; } = status;
    }

    /// <summary>
    /// The returned pointer stays owned by the engine: Version reads it through the no-copy Utf8
    /// overload and never frees it.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_version")]
    private static unsafe partial byte* daltarel_version();

    /// <summary>
    /// GpuProbe discards this int and takes the outcome from the Outcome field of the filled struct
    /// instead.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_gpu_probe")]
    private static unsafe partial int daltarel_gpu_probe(GpuProbeRaw* outp);

    /// <summary>
    /// Exposed directly with no ErrorRaw, so it has no failure channel on the managed side.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_release_gpu")]
    public static partial void ReleaseGpu();

    /// <summary>
    /// Writes its result straight into the SourceStatsRaw and returns nothing, so SourceStatsOf
    /// cannot raise a NativeError.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_source_stats")]
    private static unsafe partial void daltarel_source_stats(float* rgb, int w, int h, SourceStatsRaw* outp);

    /// <summary>
    /// Takes the BufferRaw by address. Each BufferRaw the engine hands out ends here, either in a
    /// finally block or through NativeImage.Dispose.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_free")]
    private static unsafe partial void daltarel_free(BufferRaw* buf);

    // ---- GPU recovery ---------------------------------------------------

    [LibraryImport(Dll, EntryPoint = "daltarel_gpu_state")]
    private static unsafe partial void daltarel_gpu_state(GpuStateRaw* outp);

    /// <summary>
    /// Read by GpuGeneration with no marshalling beyond the uint return.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_gpu_generation")]
    private static partial uint daltarel_gpu_generation();

    /// <summary>
    /// Returns non-zero when the engine refuses to clear the loss state, and fills err with the
    /// reason.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_gpu_retry")]
    private static unsafe partial int daltarel_gpu_retry(ErrorRaw* err);

    [LibraryImport(Dll, EntryPoint = "daltarel_gpu_stats")]
    private static unsafe partial void daltarel_gpu_stats(GpuStatsRaw* outp);

    /// <summary>
    /// Passes both ints through untouched and returns the engine's int as is.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_gpu_test_hook")]
    private static partial int daltarel_gpu_test_hook(int hook, int arg);

    /// <summary>
    /// Allocates a new BufferRaw of size ow by oh. The caller owns it and must release it through
    /// daltarel_free.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_resize")]
    private static unsafe partial int daltarel_resize(float* rgb, int w, int h, int ow, int oh,
        BufferRaw* outp, ErrorRaw* err);

    /// <summary>
    /// Produces a plain byte block through the byte** out parameter rather than a BufferRaw,
    /// together with its dimensions.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_decode_bgra8")]
    private static unsafe partial int daltarel_decode_bgra8(byte* data, long size, byte** outp,
        int* w, int* h, ErrorRaw* err);

    /// <summary>
    /// The only release path for the block from daltarel_decode_bgra8. That block is not a
    /// BufferRaw, so daltarel_free does not apply.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_free_bytes")]
    private static unsafe partial void daltarel_free_bytes(byte* p);

    /// <summary>
    /// Called twice by OptionKeys: first with a null buffer and size 0 to learn the text length,
    /// then with a buffer one byte larger.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_option_keys")]
    private static unsafe partial int daltarel_option_keys(byte* buf, int size);

    /// <summary>
    /// Writes two separate handles: the view that Screen keeps in _view, and the swapchain handle
    /// exposed as Screen.SwapChain.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_view_create")]
    private static unsafe partial int daltarel_view_create(int withSwapchain, nint* view, nint* swapchain,
        ErrorRaw* err);

    [LibraryImport(Dll, EntryPoint = "daltarel_view_resize")]
    private static unsafe partial int daltarel_view_resize(nint view, int w, int h, float isx, float isy,
        ErrorRaw* err);

    [LibraryImport(Dll, EntryPoint = "daltarel_view_set_image")]
    private static unsafe partial int daltarel_view_set_image(nint view, float* rgb, int w, int h,
        ErrorRaw* err);

    [LibraryImport(Dll, EntryPoint = "daltarel_view_draw")]
    private static unsafe partial int daltarel_view_draw(nint view, float scale, float ox, float oy,
        float angle, uint bg, ErrorRaw* err);

    [LibraryImport(Dll, EntryPoint = "daltarel_view_readback")]
    private static unsafe partial int daltarel_view_readback(nint view, byte* rgba, int size, ErrorRaw* err);

    [LibraryImport(Dll, EntryPoint = "daltarel_view_destroy")]
    private static partial void daltarel_view_destroy(nint view);

    /// <summary>
    /// Each crop import below that takes a has flag reads box only when has is 1. The managed
    /// wrappers still pass a zero-filled box when their Box? is null.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_crop_fits")]
    private static unsafe partial int daltarel_crop_fits(double* box, int has, double angle, int w, int h,
        double tol);

    [LibraryImport(Dll, EntryPoint = "daltarel_crop_max_scale")]
    private static unsafe partial double daltarel_crop_max_scale(double* box, int has, double angle,
        int w, int h);

    /// <summary>
    /// Writes four doubles, in the same X, Y, W, H order, into outp.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_crop_scale")]
    private static unsafe partial void daltarel_crop_scale(double* box, int has, double scale, int w, int h,
        int minPx, double* outp);

    [LibraryImport(Dll, EntryPoint = "daltarel_crop_expand")]
    private static unsafe partial void daltarel_crop_expand(double* box, int has, int w, int h, double wh,
        double angle, double* outp);

    /// <summary>
    /// refp may be a null pointer; CropFitToAngle passes null when no reference box is given.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_crop_fit_to_angle")]
    private static unsafe partial void daltarel_crop_fit_to_angle(double* box, int has, double angle,
        int w, int h, int grow, double* refp, double* outp);

    /// <summary>
    /// Takes no has flag, so a real box is always required; outp receives eight doubles.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_crop_corners")]
    private static unsafe partial void daltarel_crop_corners(double* box, double angle, int w, int h,
        double* outp);

    [LibraryImport(Dll, EntryPoint = "daltarel_rot_offsets")]
    private static unsafe partial void daltarel_rot_offsets(double dx, double dy, double angle, double* outp);

    [LibraryImport(Dll, EntryPoint = "daltarel_straighten_angle")]
    private static partial double daltarel_straighten_angle(double x1, double y1, double x2, double y2);

    /// <summary>
    /// With Utf8 string marshalling, each string argument is converted to a null-terminated UTF-8
    /// copy for the duration of the call.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_image_info", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int daltarel_image_info(string path, ImageInfoRaw* outp, ErrorRaw* err);

    [LibraryImport(Dll, EntryPoint = "daltarel_load_linear", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int daltarel_load_linear(string path, string wbMode, int fast,
        BufferRaw* outp, int* isRaw, ErrorRaw* err);

    [LibraryImport(Dll, EntryPoint = "daltarel_source_gain", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial double daltarel_source_gain(string mode, SourceStatsRaw* stats);

    [LibraryImport(Dll, EntryPoint = "daltarel_orient_input", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int daltarel_orient_input(float* rgb, int w, int h, string options,
        BufferRaw* outp, ErrorRaw* err);

    /// <summary>
    /// The cancel pointer is forwarded exactly as Render received it. A cancelled render comes back
    /// as a non-zero status, which Render throws as a NativeError.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_render_ex", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int daltarel_render_ex(float* rgb, int w, int h, string options,
        string stock, string lens, string paper, int* cancel, BufferRaw* outp, ErrorRaw* err);

    /// <summary>
    /// Both caps come back through int pointers; FrameCaps returns them without change.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_frame_caps", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int daltarel_frame_caps(int srcW, int srcH, string options, string stock,
        int* master, int* grain, ErrorRaw* err);

    [LibraryImport(Dll, EntryPoint = "daltarel_output_size", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int daltarel_output_size(string options, string stock, string paper,
        int srcW, int srcH, int* w, int* h, ErrorRaw* err);

    [LibraryImport(Dll, EntryPoint = "daltarel_set_backend", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int daltarel_set_backend(string name, ErrorRaw* err);

    [LibraryImport(Dll, EntryPoint = "daltarel_profiles_load", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int daltarel_profiles_load(string dir, ErrorRaw* err);

    [LibraryImport(Dll, EntryPoint = "daltarel_profiles_user_dir", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int daltarel_profiles_user_dir(string dir, ErrorRaw* err);

    [LibraryImport(Dll, EntryPoint = "daltarel_crop_aspects", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int daltarel_crop_aspects(string options, string stock, double* format,
        double* card, ErrorRaw* err);

    /// <summary>
    /// Uses the same two-pass length pattern as daltarel_option_keys: a null buffer with size 0
    /// returns the byte count, and a negative count means failure.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "daltarel_rack_facts", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int daltarel_rack_facts(string options, string stock, string lens,
        string paper, int srcW, int srcH, int picW, int picH, byte* buf, int size, ErrorRaw* err);

    /// <summary>
    /// Crop rectangle passed to the engine as four doubles in X, Y, W, H order.
    /// </summary>
    public readonly record struct Box(double X, double Y, double W, double H);

    /// <summary>
    /// Reads the four output doubles back in the order the inputs were laid out, so the engine's X,
    /// Y, W, H map onto the record fields.
    /// </summary>
    private static unsafe Box Out(double* o) => new(o[0], o[1], o[2], o[3]);

    /// <summary>True for every window that survives the change unchanged.
    /// </summary>
    public static bool CropFits(Box? b, double angle, int w, int h, double tol = 1e-6)
    {
        // A null box becomes all zeros only so there is something to copy; the has flag of 0 tells
        // the engine to ignore those values.
        Box bx = b ?? default;
        unsafe
        {
            var v = stackalloc double[4] { bx.X, bx.Y, bx.W, bx.H };
            // Any non-zero int from the engine counts as fitting.
            return daltarel_crop_fits(v, b is null ? 0 : 1, angle, w, h, tol) != 0;
        }
    }

    /// <summary>The derivation interface: no old
    /// caller to protect, so the ABI shape is used directly.</summary>
    public static double CropMaxScale(Box? b, double angle, int w, int h)
    {
        Box bx = b ?? default;
        unsafe
        {
            var v = stackalloc double[4] { bx.X, bx.Y, bx.W, bx.H };
            // Returns the engine's double directly, with no status check and no error channel.
            return daltarel_crop_max_scale(v, b is null ? 0 : 1, angle, w, h);
        }
    }

    /// <summary>
    /// minPx is passed straight to the engine; 64 is used when the caller omits it.
    /// </summary>
    public static Box CropScale(Box? b, double scale, int w, int h, int minPx = 64)
    {
        Box bx = b ?? default;
        unsafe
        {
            var a = stackalloc double[4] { bx.X, bx.Y, bx.W, bx.H };
            var o = stackalloc double[4];
            // The input and output arrays are separate stack blocks, so the engine never writes
            // over the box it is reading.
            daltarel_crop_scale(a, b is null ? 0 : 1, scale, w, h, minPx, o);
            return Out(o);
        }
    }

    public static Box CropExpand(Box? b, int w, int h, double wh, double angle)
    {
        Box bx = b ?? default;
        unsafe
        {
            var v = stackalloc double[4] { bx.X, bx.Y, bx.W, bx.H };
            var o = stackalloc double[4];
            daltarel_crop_expand(v, b is null ? 0 : 1, w, h, wh, angle, o);
            return Out(o);
        }
    }

    public static Box CropFitToAngle(Box? b, double angle, int w, int h,
        bool grow, Box? reference)
    {
        // The two optional boxes are handled differently below. b always goes as a pointer plus a
        // flag, while reference becomes a null pointer when absent.
        Box bx = b ?? default, rf = reference ?? default;
        unsafe
        {
            var v = stackalloc double[4] { bx.X, bx.Y, bx.W, bx.H };
            var r = stackalloc double[4] { rf.X, rf.Y, rf.W, rf.H };
            var o = stackalloc double[4];
            daltarel_crop_fit_to_angle(v, b is null ? 0 : 1, angle, w, h,
                grow ? 1 : 0, reference is null ? null : r, o);
            return Out(o);
        }
    }

    /// <summary>
    /// Returns the corners as four (X, Y) pairs read from the eight output doubles in order: (o[0],
    /// o[1]), then (o[2], o[3]), and so on.
    /// </summary>
    public static (double X, double Y)[] CropCorners(Box b, double angle, int w, int h)
    {
        unsafe
        {
            var v = stackalloc double[4] { b.X, b.Y, b.W, b.H };
            var o = stackalloc double[8];
            daltarel_crop_corners(v, angle, w, h, o);
            return [(o[0], o[1]), (o[2], o[3]), (o[4], o[5]), (o[6], o[7])];
        }
    }

    /// <summary>
    /// Sends a delta and an angle to the engine and returns two doubles in the order it writes
    /// them.
    /// </summary>
    public static (double Rx, double Ry) RotOffsets(double dx, double dy, double angle)
    {
        unsafe
        {
            var o = stackalloc double[2];
            daltarel_rot_offsets(dx, dy, angle, o);
            return (o[0], o[1]);
        }
    }

    /// <summary>Angle that makes P2-P1 horizontal, clamped, in degrees.</summary>
    public static double StraightenAngle(double x1, double y1, double x2, double y2)
        => daltarel_straighten_angle(x1, y1, x2, y2);

    /// <summary>
    /// Returns null for whichever aspect the engine reports as zero or negative.
    /// </summary>
    public static (double? Frame, double? Card) CropAspects(string optionsJson, string stock)
    {
        unsafe
        {
            double f, c;
            ErrorRaw err;
            if (daltarel_crop_aspects(optionsJson, stock, &f, &c, &err) != 0)
                throw new NativeError(err.Status, Utf8(err.Message, 1024));
            // Example: if the engine writes f = 1.5 and c = 0, the result is (1.5, null).
            return (f > 0 ? f : null, c > 0 ? c : null);
        }
    }

    public static JsonObject RackFacts(string optionsJson, string stock, string lens, string paper,
        int srcW, int srcH, int picW, int picH)
    {
        unsafe
        {
            ErrorRaw err;
            // The first pass sends a null buffer with size 0, so the engine only reports how many
            // bytes the facts need.
            int n = daltarel_rack_facts(optionsJson, stock, lens, paper, srcW, srcH, picW, picH,
                null, 0, &err);
            if (n < 0) throw new NativeError(err.Status, Utf8(err.Message, 1024));
            // One spare byte leaves room for the engine's terminator. Only the first n bytes are
            // decoded: for n = 57 the buffer is 58 bytes long and 57 are parsed.
            var buf = new byte[n + 1];
            fixed (byte* p = buf)
                daltarel_rack_facts(optionsJson, stock, lens, paper, srcW, srcH, picW, picH, p, buf.Length, &err);
            // The text is parsed as JSON and cast to JsonObject, so the engine's output is
            // expected to be a JSON object.
            return (JsonObject)JsonNode.Parse(Encoding.UTF8.GetString(buf, 0, n))!;
        }
    }

    /// <summary>Orientation + perspective applied to an already resolved
    /// linear canvas, every other parameter identity, so a preview that
    /// holds the linears sees exactly the finished job.
    /// <paramref name="rgb"/> is (h, w, 3) row-major linear sRGB; the
    /// result keeps its shape with the geometry applied.</summary>
    public static unsafe (int Width, int Height, float[] Pixels) OrientInput(ReadOnlySpan<float> rgb,
        int w, int h, string optionsJson)
    {
        BufferRaw buf;
        ErrorRaw err;
        // The span is pinned only for the call. The result arrives as an engine-owned BufferRaw
        // that is copied out below.
        fixed (float* p = rgb)
        {
            if (daltarel_orient_input(p, w, h, optionsJson, &buf, &err) != 0)
                throw new NativeError(err.Status, Utf8(err.Message, 1024));
        }
        try
        {
            // The size comes from the returned buffer's own Width, Height and Channels, not from
            // the w and h passed in. The product is taken in long so the multiplication itself
            // cannot overflow int.
            var pixels = new float[(long)buf.Width * buf.Height * buf.Channels];
            new ReadOnlySpan<float>(buf.Data, pixels.Length).CopyTo(pixels);
            return (buf.Width, buf.Height, pixels);
        }
        finally { daltarel_free(&buf); }
    }

    /// <summary>The source-facts gate, then the analysed pipeline: linear
    /// in, display sRGB out. See daltarel_core.h for the stage order.
    /// Throws NativeError(Cancelled) when asked to abandon.</summary>
    public static unsafe NativeImage Render(ReadOnlySpan<float> rgb, int w, int h, string optionsJson,
        string stock, string lens, string paper, int* cancel)
    {
        // The length check is done in long: 4000 by 3000 pixels need 36,000,000 floats, and a
        // shorter span is rejected before any native call.
        if (rgb.Length < (long)w * h * 3)
            throw new ArgumentException("rgb is shorter than w*h*3");
        ErrorRaw err;
        BufferRaw o;
        int rc;
        fixed (float* p = rgb)
            rc = daltarel_render_ex(p, w, h, optionsJson, stock, lens, paper, cancel,
                &o, &err);
        if (rc != 0) throw new NativeError(err.Status, Utf8(err.Message, 1024));
        // Ownership of the engine buffer passes to the NativeImage. The caller must dispose it, or
        // its finalizer frees it later.
        return new(o);
    }

    /// <summary>Caps for the canvas the EFFECTS stage is handed: early on,
    /// so strength and dimensions can be reduced while the
    /// canvas is small. masterMax/grainMax, 0 = unbounded.</summary>
    public static unsafe (int Master, int Grain) FrameCaps(int srcW, int srcH,
        string optionsJson, string stock)
    {
        ErrorRaw e;
        int m, g;
        // The cap values are returned as the engine wrote them; only a non-zero status turns into
        // an exception.
        int rc = daltarel_frame_caps(srcW, srcH, optionsJson, stock, &m, &g, &e);
        if (rc != 0) throw new NativeError(e.Status, Utf8(e.Message, 1024));
        return (m, g);
    }

    /// <summary>Output dimensions before decode (the budget gate's pixel
    /// count). Never silently blank: errors surface.</summary>
    public static unsafe (int Width, int Height) OutputSize(
        string optionsJson, string stock, string paper, int srcW, int srcH)
    {
        ErrorRaw e;
        int w, h;
        // Nothing is decoded here: only the option strings and the source dimensions are sent.
        int rc = daltarel_output_size(optionsJson, stock, paper, srcW, srcH,
            &w, &h, &e);
        if (rc != 0) throw new NativeError(e.Status, Utf8(e.Message, 1024));
        return (w, h);
    }

    public static unsafe (int Width, int Height, float[] Pixels) Resize(
        ReadOnlySpan<float> rgb, int w, int h, int ow, int oh)
    {
        BufferRaw o;
        ErrorRaw err;
        fixed (float* p = rgb)
        {
            if (daltarel_resize(p, w, h, ow, oh, &o, &err) != 0)
                throw new NativeError(err.Status, Utf8(err.Message, 1024));
        }
        // Wrapping the result in NativeImage reuses its ToArray and Dispose, so the finally block
        // frees the engine buffer even if copying fails.
        var r = new NativeImage(o);
        try { return (r.Width, r.Height, r.ToArray()); }
        finally { r.Dispose(); }
    }

    /// <summary>The preset's known keys from the engine's own earliest-rejection loop,
    /// so Profiles cannot keep a second list that drifts (the duplication
    /// the engine's daltarel_option_keys comment names).</summary>
    public static unsafe IReadOnlySet<string> OptionKeys()
    {
        // The null, 0 call returns the length of the comma-separated key list, excluding the
        // terminator.
        int n = daltarel_option_keys(null, 0);
        var buf = new byte[n + 1];
        fixed (byte* p = buf)
            daltarel_option_keys(p, buf.Length);
        // Empty segments are dropped and comparison is ordinal, so keys match only with exact
        // case. "a,,b" gives the two keys a and b.
        return new HashSet<string>(Encoding.UTF8.GetString(buf, 0, n).Split(',',
            StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
    }

    /// <summary>
    /// Selects the engine backend by name; a refusal comes back as a NativeError.
    /// </summary>
    public static unsafe void SetBackend(string name)
    {
        ErrorRaw err;
        if (daltarel_set_backend(name, &err) != 0)
            throw new NativeError(err.Status, Utf8(err.Message, 1024));
    }

    /// <summary>
    /// Passes the directory to the engine; errors surface as NativeError.
    /// </summary>
    public static unsafe void ProfilesUserDir(string dir)
    {
        ErrorRaw err;
        if (daltarel_profiles_user_dir(dir, &err) != 0)
            throw new NativeError(err.Status, Utf8(err.Message, 1024));
    }

    /// <summary>
    /// Loads profiles from the given directory; a non-zero status throws.
    /// </summary>
    public static unsafe void LoadProfiles(string dir)
    {
        ErrorRaw err;
        if (daltarel_profiles_load(dir, &err) != 0)
            throw new NativeError(err.Status, Utf8(err.Message, 1024));
    }

    /// <summary>An engine-owned linear buffer; freed by the engine on
    /// Dispose or finalisation.</summary>
    public sealed class NativeImage : IDisposable
    {
        /// <summary>
        /// A copy of the engine's descriptor. A null Data pointer marks the buffer as released.
        /// </summary>
        private BufferRaw _buffer;

        internal NativeImage(BufferRaw b) => _buffer = b;

        public int Width => _buffer.Width;
        public int Height => _buffer.Height;
        /// <summary>
        /// The larger side of the image: 6000 by 4000 gives 6000.
        /// </summary>
        public int Long => Math.Max(_buffer.Width, _buffer.Height);
        public unsafe float* Data => _buffer.Data;
        /// <summary>
        /// Total float count, taken in long: width times height times channels.
        /// </summary>
        public long Length => (long)_buffer.Width * _buffer.Height * _buffer.Channels;

        public unsafe float[] ToArray()
        {
            // Each call returns a fresh managed copy; the engine buffer stays owned by this
            // object.
            var a = new float[Length];
            new ReadOnlySpan<float>(_buffer.Data, (int)Length).CopyTo(a);
            return a;
        }

        public unsafe void Dispose()
        {
            // The null check lets Dispose run more than once, and makes the finalizer do nothing
            // after an explicit Dispose.
            if (_buffer.Data == null) return;
            // daltarel_free takes a pointer. A local copy gives a stack address without pinning this
            // object.
            var b = _buffer;
            daltarel_free(&b);
            // Resetting to default clears Data, so later reads of Width, Height and Length give 0.
            _buffer = default;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Frees the engine buffer only if the caller never disposed the object; after Dispose the
        /// finalizer is suppressed.
        /// </summary>
        ~NativeImage() => Dispose();
    }

    // ======================================================================
    // Preview GPU session
    // ======================================================================

    /// <summary>One preview's GPU-resident half: device, target,
    /// pipelines, seeded fixtures and the per-job analysis output. Many
    /// instances coexist; the caller serialises (one render queue). The
    /// streaming renderer's presenter is NOT here: a window_v2 path it
    /// never uses.</summary>
    public sealed class Screen : IDisposable
    {
        /// <summary>
        /// Zero once Dispose has destroyed the view. Every other method passes this handle to the
        /// engine as is.
        /// </summary>
        private IntPtr _view;
        public IntPtr SwapChain { get; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        public unsafe Screen(bool withSwapchain)
        {
            nint o, s;
            ErrorRaw err;
            if (daltarel_view_create(withSwapchain ? 1 : 0, &o, &s, &err) != 0)
                throw new NativeError(err.Status, Utf8(err.Message, 1024));
            // Both handles are stored only after the engine reports success.
            _view = o; SwapChain = s;
        }

        public unsafe void Resize(int w, int h, float invScaleX = 1, float invScaleY = 1)
        {
            ErrorRaw err;
            if (daltarel_view_resize(_view, w, h, invScaleX, invScaleY, &err) != 0)
                throw new NativeError(err.Status, Utf8(err.Message, 1024));
            // The sizes are stored only after a successful resize and are clamped to at least 1.
            // Resize(0, 300) stores Width 1 and Height 300, although the engine received 0.
            // Readback sizes its buffer from these values.
            Width = Math.Max(w, 1); Height = Math.Max(h, 1);
        }

        public unsafe void SetImage(NativeImage img)
        {
            ErrorRaw err;
            // A null image is sent as a null pointer with zero size, rather than being rejected on
            // the managed side.
            int rc = img == null
                ? daltarel_view_set_image(_view, null, 0, 0, &err)
                : daltarel_view_set_image(_view, img.Data, img.Width, img.Height, &err);
            // Held to here, so its finalizer cannot free the buffer during the call.
            GC.KeepAlive(img);
            if (rc != 0) throw new NativeError(err.Status, Utf8(err.Message, 1024));
        }

        /// <summary>(w, h, 3) (row-major) upload; pixels are handed as
        /// they are, used by the adoption-latency measurement for the
        /// finished canvas.</summary>
        public unsafe void SetImage(ReadOnlySpan<float> rgb, int w, int h)
        {
            // The caller's span is pinned only while the engine reads it; no length check is done
            // against w and h here.
            fixed (float* p = rgb)
            {
                ErrorRaw err;
                if (daltarel_view_set_image(_view, p, w, h, &err) != 0)
                    throw new NativeError(err.Status, Utf8(err.Message, 1024));
            }
        }

        /// <summary>
        /// The C# parameter order differs from the engine's. The call below passes scale, offsets,
        /// angle and only then the background colour.
        /// </summary>
        public unsafe void Draw(float scale, float offX, float offY, uint bgRgb,
            float angle = 0.0f)
        {
            ErrorRaw err;
            if (daltarel_view_draw(_view, scale, offX, offY, angle, bgRgb, &err) != 0)
                throw new NativeError(err.Status, Utf8(err.Message, 1024));
        }

        /// <summary>Premultiplied RGBA8 sRGB of the displayed target.</summary>
        public unsafe byte[] Readback()
        {
            // Four bytes per pixel at the last stored size: 800 by 600 needs 1,920,000 bytes.
            // Before any Resize, Width and Height are 0 and the buffer is empty.
            var buf = new byte[Width * Height * 4];
            fixed (byte* p = buf)
            {
                ErrorRaw err;
                if (daltarel_view_readback(_view, p, buf.Length, &err) != 0)
                    throw new NativeError(err.Status, Utf8(err.Message, 1024));
            }
            return buf;
        }

        public void Dispose()
        {
            // A second Dispose finds _view at zero and does nothing.
            if (_view == 0) return;
            daltarel_view_destroy(_view);
            _view = 0;
        }
    }

    // ======================================================================
    // raw
    // ======================================================================

    public sealed record ImageInfo(int Width, int Height, bool IsRaw,
                                   string Camera, string Lens,
                                   double FocalMm, double FNumber,
                                   double ExposureS, int Iso,
                                   string DateOriginal);

    public static unsafe ImageInfo GetImageInfo(string path)
    {
        ImageInfoRaw info;
        ErrorRaw err;
        if (daltarel_image_info(path, &info, &err) != 0)
            throw new NativeError(err.Status, Utf8(err.Message, 1024));
        // Each fixed text field is read up to its own capacity (128, 128 and 32 bytes), so a field
        // with no terminator is still bounded.
        return new(info.Width, info.Height, info.IsRaw != 0,
                   Utf8(info.Camera, 128), Utf8(info.Lens, 128),
                   info.FocalMm, info.FNumber, info.ExposureS,
                   info.Iso, Utf8(info.DateOriginal, 32));
    }

    public static unsafe (int Width, int Height, byte[] Pixels) DecodeBgra8(byte[] jpeg)
    {
        // p stays null until the engine fills it. It is a bare byte block, not a BufferRaw, so it
        // goes back through daltarel_free_bytes.
        byte* p = null;
        int w, h;
        ErrorRaw err;
        fixed (byte* src = jpeg)
        {
            // The input stays pinned only for the decode; the output block is owned by the engine
            // until it is freed below.
            if (daltarel_decode_bgra8(src, jpeg.Length, &p, &w, &h, &err) != 0)
                throw new NativeError(err.Status, Utf8(err.Message, 1024));
        }

        try
        {
            int width = w, height = h;
            // Four bytes per pixel, in BGRA order, are copied out of the engine block.
            var bytes = new ReadOnlySpan<byte>(p, w * h * 4);
            return (width, height, bytes.ToArray());
        }
        finally { daltarel_free_bytes(p); }
    }

    public sealed record Linear(int Width, int Height, float[] Pixels, bool IsRaw);

    public static unsafe Linear LoadLinear(string path, string wbMode, bool fast)
    {
        // The IsRaw flag comes back through this int; any non-zero value becomes true in the
        // Linear record.
        int raw = 0;
        BufferRaw buf;
        ErrorRaw err;
        if (daltarel_load_linear(path, wbMode, fast ? 1 : 0, &buf, &raw, &err) != 0)
            throw new NativeError(err.Status, Utf8(err.Message, 1024));
        try
        {
            // The size is taken from the returned buffer, in long, as in OrientInput.
            var pixels = new float[(long)buf.Width * buf.Height * buf.Channels];
            new ReadOnlySpan<float>(buf.Data, pixels.Length).CopyTo(pixels);
            return new Linear(buf.Width, buf.Height, pixels, raw != 0);
        }
        finally { daltarel_free(&buf); }
    }

    // ======================================================================
    // pipeline
    // ======================================================================

    /// <summary>Source landmarks for the source-controls map (linear,
    /// subsampled, meaningful across sizes since it works in stops).</summary>
    public static unsafe SourceStats SourceStatsOf(ReadOnlySpan<float> rgb, int w, int h)
    {
        SourceStatsRaw s;
        // The span is pinned only for the statistics call; the struct is filled in place.
        fixed (float* p = rgb) daltarel_source_stats(p, w, h, &s);
        return new(s.W, s.H, s.P10, s.P50, s.P995);
    }

    public static unsafe double SourceGain(string mode, SourceStats s)
    {
        // Copies the managed statistics back into the native layout so the engine can read them
        // through a pointer.
        var raw = new SourceStatsRaw { W = s.W, H = s.H, P10 = s.P10, P50 = s.P50, P995 = s.P995 };
        return daltarel_source_gain(mode, &raw);
    }

    public static unsafe string Version()
    {
        // Borrowed pointer: it is read without copying ownership and is never freed here.
        byte* p = daltarel_version();
        return Utf8(p);
    }

    /// <summary>Adapter name, the full detected device list, and the
    /// engine's one-line verdict.</summary>
    public static unsafe (int Outcome, string Adapter, string Devices, string Detail) GpuProbe()
    {
        GpuProbeRaw r;
        // Only the filled struct is used; the int return is discarded.
        daltarel_gpu_probe(&r);
        return (r.Outcome,
            Utf8(r.Adapter, 256), Utf8(r.Devices, 1024), Utf8(r.Detail, 1024));
    }

    /// <summary>Borrowed engine string -> managed, no copy.</summary>
    public static unsafe string Utf8(byte* p)
        => p == null ? "" : Marshal.PtrToStringUTF8((IntPtr)p)!;

    /// <summary>Fixed-size message buffer -> managed, bounded at cap.</summary>
    public static unsafe string Utf8(byte* p, int cap)
    {
        // Scans at most cap bytes for a terminator. With cap 1024 and "disk full" followed by a
        // zero byte, n stops at 9. With no zero byte inside cap, all cap bytes are decoded.
        int n = 0;
        while (n < cap && p[n] != 0) ++n;
        return Encoding.UTF8.GetString(p, n);
    }

    /// <summary>
    /// Matches the int LastKind field. A value outside these names still casts, giving an unnamed
    /// enum value.
    /// </summary>
    public enum LostKind
    {
        None = 0, Hung = 1, Reset = 2, Removed = 3,
        DriverInternal = 4, OutOfMemory = 5,
    }

    /// <summary>
    /// Built from GpuStateRaw, with the ints converted to bool or LostKind and the report text
    /// bounded at 4096 bytes.
    /// </summary>
    public sealed record GpuState(uint Generation, bool Blocked, int Recovered,
        LostKind Kind, uint Hr, ulong Need, ulong Free, string Report);

    // ==================================================================
    // The recovery gate. Reads the engine's snapshot: one lock,
    // no GPU calls -- the engine can be wedged and the UI must still read
    // it.
    // ==================================================================

    [StructLayout(LayoutKind.Sequential)]
    private struct GpuStateRaw
    {
        /// <summary>
        /// The layout follows the engine struct field for field: counters first, then the
        /// fixed-size report text.
        /// </summary>
        public uint Generation;
        public int Blocked, Recovered, LastKind;
        public uint LastHr;
        public ulong Need, Free;
        /// <summary>
        /// 4096 bytes, the same cap GpuStateNow passes to Utf8.
        /// </summary>
        public unsafe fixed byte Report[4096];
    }

    public static unsafe GpuState GpuStateNow()
    {
        GpuStateRaw s;
        daltarel_gpu_state(&s);
        // Blocked becomes a bool when non-zero; Recovered stays a raw int count.
        return new(s.Generation, s.Blocked != 0, s.Recovered,
            (LostKind)s.LastKind, s.LastHr, s.Need, s.Free, Utf8(s.Report, 4096));
    }

    /// <summary>The cheap poll (one atomic read). Non-zero after an
    /// intervening loss.</summary>
    public static uint GpuGeneration() => daltarel_gpu_generation();

    /// <summary>Clear the alarm. Throws NativeError when the gate refuses:
    /// "hard-lost" means reselect the adapter (GpuProbe) before retrying.
    /// </summary>
    public static unsafe void GpuRetry()
    {
        ErrorRaw err;
        // A refusal is surfaced with the engine's status and message, so callers can tell why the
        // retry was rejected.
        if (daltarel_gpu_retry(&err) != 0)
            throw new NativeError(err.Status, Utf8(err.Message, 1024));
    }

    // Metrics for telemetry: device-local AND host-visible (upload ring)
    // budget/usage, the pool split (free pooled vs live in-flight), and the
    // cumulative lifetime counters (completed dispatches, submits, worst
    // submit latency) so a sampler that misses a window still sees them.
    [StructLayout(LayoutKind.Sequential)]
    private struct GpuStatsRaw
    {
        public ulong Budget, Usage;                            // device-local heap
        public ulong NonlocalBudget, NonlocalUsage;            // host-visible (upload ring)
        public ulong PoolFree, PoolTotal;                      // free pooled vs live in flight
        public ulong OpenDispatches;                           // pending dispatch allocations
        public int Submits;
        public double MaxSubmitMs, MaxDispatchMs;
        /// <summary>
        /// Two 128-byte text fields; GpuStatsNow reads MaxDispatch with a matching cap.
        /// </summary>
        public unsafe fixed byte MaxDispatch[128], MaxSubmit[128];
    }

    public sealed record GpuStats(ulong Budget, ulong Usage,
        ulong NonlocalBudget, ulong NonlocalUsage,
        ulong PoolFree, ulong PoolTotal, ulong OpenDispatches,
        int Submits, double MaxSubmitMs, double MaxDispatchMs, string MaxDispatch);

    public static unsafe GpuStats GpuStatsNow()
    {
        GpuStatsRaw s;
        daltarel_gpu_stats(&s);
        // The fields are copied one for one; MaxDispatch is the only text and is bounded at 128
        // bytes.
        return new(s.Budget, s.Usage, s.NonlocalBudget, s.NonlocalUsage,
            s.PoolFree, s.PoolTotal, s.OpenDispatches,
            s.Submits, s.MaxSubmitMs, s.MaxDispatchMs, Utf8(s.MaxDispatch, 128));
    }

    /// <summary>The one test-only fault hook. The Program guard keeps it
    /// out of user flows. 1 LOST, 2 OOM, 3 BAIL, 4 SUBMIT_MS.</summary>
    public static int GpuTestHook(int hook, int arg) => daltarel_gpu_test_hook(hook, arg);

    /// <summary>
    /// Shared descriptor for engine-owned float images. The managed side reads Width times Height
    /// times Channels floats from Data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct BufferRaw
    {
        public float* Data;
        public int Width;
        public int Height;
        public int Channels;
    }

    /// <summary>
    /// The message buffer is 1024 bytes, matching the cap every wrapper passes to Utf8 when
    /// building a NativeError.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ErrorRaw
    {
        public int Status;
        public fixed byte Message[1024];
    }

    /// <summary>
    /// The text capacities 256, 1024 and 1024 match the caps GpuProbe uses when decoding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct GpuProbeRaw
    {
        public int Outcome;
        public fixed byte Adapter[256];
        public fixed byte Devices[1024];
        public fixed byte Detail[1024];
    }

    /// <summary>
    /// Layout mirrors the engine struct, with doubles between the fixed text blocks. The field
    /// order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ImageInfoRaw
    {
        public int Width;
        public int Height;
        public int IsRaw;
        public fixed byte Camera[128];
        public fixed byte Lens[128];
        public double FocalMm;
        public double FNumber;
        public double ExposureS;
        public int Iso;
        public fixed byte DateOriginal[32];
    }

    /// <summary>
    /// Private raw twin of SourceStats, with the same field names; SourceStatsOf and SourceGain
    /// convert between the two.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SourceStatsRaw
    {
        public int W;
        public int H;
        public double P10;
        public double P50;
        public double P995;
    }
}
