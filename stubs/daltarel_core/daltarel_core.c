/*
 * daltarel_core stand-in.
 *
 * A plain replacement for the native engine that Daltarel.Core calls through src/Native.cs (the
 * real one is a GPU renderer, RAW decoder and film pipeline that is not part of this repository).
 * It lets the library's code run on a machine without that engine: JPEG and PNG decoding through
 * libjpeg and libpng, a CPU "render" that applies the exposure gain and the crop, straighten,
 * mirror and quarter-turn geometry, the crop geometry the crop tool asks for, a CPU preview view,
 * and a GPU state whose loss is made only by the test hook. No film, lens or paper emulation.
 *
 * Built by src/Daltarel.Core.csproj with gcc into daltarel_core.dll (the name .NET looks for).
 * Struct layouts follow Native.cs field for field. Every call returns 0 on success, else a status
 * with its message in the ErrorRaw.
 */
#include <ctype.h>
#include <math.h>
#include <pthread.h>
#include <setjmp.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <jpeglib.h>
#include <png.h>

#define API __attribute__((visibility("default")))

enum { ST_OK = 0, ST_BAD_INPUT = 1, ST_IO = 2, ST_FORMAT = 3, ST_NOT_PORTED = 4, ST_NO_MEMORY = 5,
       ST_CANCELLED = 6, ST_GPU_LOST = 7 };

typedef struct { float *data; int width, height, channels; } BufferRaw;
typedef struct { int status; char message[1024]; } ErrorRaw;
typedef struct { int outcome; char adapter[256]; char devices[1024]; char detail[1024]; } GpuProbeRaw;
typedef struct {
    int width, height, is_raw;
    char camera[128], lens[128];
    double focal_mm, f_number, exposure_s;
    int iso;
    char date_original[32];
} ImageInfoRaw;
typedef struct { int w, h; double p10, p50, p995; } SourceStatsRaw;
typedef struct {
    uint32_t generation;
    int blocked, recovered, last_kind;
    uint32_t last_hr;
    uint64_t need, free;
    char report[4096];
} GpuStateRaw;
typedef struct {
    uint64_t budget, usage, nonlocal_budget, nonlocal_usage, pool_free, pool_total, open_dispatches;
    int submits;
    double max_submit_ms, max_dispatch_ms;
    char max_dispatch[128], max_submit[128];
} GpuStatsRaw;

static int fail(ErrorRaw *err, int status, const char *fmt, ...)
{
    if (err) {
        va_list ap;
        va_start(ap, fmt);
        err->status = status;
        vsnprintf(err->message, sizeof err->message, fmt, ap);
        va_end(ap);
    }
    return status;
}

static void copy_str(char *dst, size_t cap, const char *src)
{
    snprintf(dst, cap, "%s", src ? src : "");
}

/* ---- GPU state: only the test hook makes a loss ------------------------------------------- */

static pthread_mutex_t gpu_lock = PTHREAD_MUTEX_INITIALIZER;
static struct {
    uint32_t generation;
    int blocked, recovered, kind, pending; /* pending: 1 LOST, 2 OOM, 3 BAIL */
    uint64_t need, free;
    int submits;
    double max_submit_ms;
    char report[4096];
} gpu = { .free = 512ull << 20 };

/* Run at the start of a render or decode: a hooked fault fails this call with GPU_LOST. */
static int gpu_gate(ErrorRaw *err)
{
    int rc = 0;
    pthread_mutex_lock(&gpu_lock);
    if (gpu.pending) {
        int hook = gpu.pending;
        gpu.pending = 0;
        if (hook != 3) {
            gpu.blocked = 1;
            gpu.kind = hook == 2 ? 5 /* OutOfMemory */ : 2 /* Reset */;
            gpu.generation++;
            snprintf(gpu.report, sizeof gpu.report,
                     "stand-in: device %s by test hook\nneed=%llu free=%llu\n",
                     hook == 2 ? "out of memory" : "lost",
                     (unsigned long long)gpu.need, (unsigned long long)gpu.free);
        }
        rc = fail(err, ST_GPU_LOST, "GPU lost (test hook %d)", hook);
    } else if (gpu.blocked) {
        rc = fail(err, ST_GPU_LOST, "GPU lost: call daltarel_gpu_retry");
    } else {
        gpu.submits++;
    }
    pthread_mutex_unlock(&gpu_lock);
    return rc;
}

API int daltarel_gpu_test_hook(int hook, int arg)
{
    pthread_mutex_lock(&gpu_lock);
    int rc = 0;
    switch (hook) {
    case 1: case 3: gpu.pending = hook; break;
    case 2: gpu.pending = 2; gpu.need = (uint64_t)(unsigned)arg; break;
    case 4: gpu.max_submit_ms = arg; break;
    default: rc = -1;
    }
    pthread_mutex_unlock(&gpu_lock);
    return rc;
}

API void daltarel_gpu_state(GpuStateRaw *o)
{
    pthread_mutex_lock(&gpu_lock);
    memset(o, 0, sizeof *o);
    o->generation = gpu.generation;
    o->blocked = gpu.blocked;
    o->recovered = gpu.recovered;
    o->last_kind = gpu.kind;
    o->need = gpu.need;
    o->free = gpu.free;
    copy_str(o->report, sizeof o->report, gpu.report);
    gpu.recovered = 0; /* a recovery is reported once */
    pthread_mutex_unlock(&gpu_lock);
}

API uint32_t daltarel_gpu_generation(void)
{
    pthread_mutex_lock(&gpu_lock);
    uint32_t g = gpu.generation;
    pthread_mutex_unlock(&gpu_lock);
    return g;
}

API int daltarel_gpu_retry(ErrorRaw *err)
{
    (void)err;
    pthread_mutex_lock(&gpu_lock);
    if (gpu.blocked) { gpu.blocked = 0; gpu.recovered++; gpu.kind = 0; gpu.report[0] = 0; }
    pthread_mutex_unlock(&gpu_lock);
    return 0;
}

API void daltarel_gpu_stats(GpuStatsRaw *o)
{
    pthread_mutex_lock(&gpu_lock);
    memset(o, 0, sizeof *o);
    o->submits = gpu.submits;
    o->max_submit_ms = gpu.max_submit_ms;
    pthread_mutex_unlock(&gpu_lock);
}

API int daltarel_gpu_probe(GpuProbeRaw *o)
{
    memset(o, 0, sizeof *o);
    o->outcome = 0;
    copy_str(o->adapter, sizeof o->adapter, "CPU stand-in");
    copy_str(o->devices, sizeof o->devices, "CPU stand-in");
    copy_str(o->detail, sizeof o->detail, "the stand-in renders on the CPU");
    return 0;
}

API void daltarel_release_gpu(void) {}

API const char *daltarel_version(void) { return "stand-in 1.0"; }

static char backend[16] = "cpu";
API int daltarel_set_backend(const char *name, ErrorRaw *err)
{
    if (!name || !*name || !strcmp(name, "auto") || !strcmp(name, "cpu")) { copy_str(backend, sizeof backend, "cpu"); return 0; }
    return fail(err, ST_NOT_PORTED, "backend '%s' is not in the stand-in", name);
}

static char profiles_dir[4096], user_dir[4096];
API int daltarel_profiles_load(const char *dir, ErrorRaw *err)
{
    char films[4200];
    struct stat st;
    snprintf(films, sizeof films, "%s/films", dir ? dir : "");
    if (stat(films, &st) != 0 || !S_ISDIR(st.st_mode))
        return fail(err, ST_IO, "no films folder in %s", dir ? dir : "(null)");
    copy_str(profiles_dir, sizeof profiles_dir, dir);
    return 0;
}

API int daltarel_profiles_user_dir(const char *dir, ErrorRaw *err)
{
    (void)err;
    copy_str(user_dir, sizeof user_dir, dir);
    return 0;
}

/* ---- Buffers ------------------------------------------------------------------------------ */

static int alloc_buf(BufferRaw *b, int w, int h, ErrorRaw *err)
{
    b->data = malloc((size_t)w * h * 3 * sizeof(float));
    b->width = w; b->height = h; b->channels = 3;
    return b->data ? 0 : fail(err, ST_NO_MEMORY, "out of memory for %dx%d", w, h);
}

API void daltarel_free(BufferRaw *b)
{
    if (!b) return;
    free(b->data);
    b->data = NULL;
}

API void daltarel_free_bytes(uint8_t *p) { free(p); }

/* ---- Options JSON: top-level keys of one object ------------------------------------------ */

static const char *skip_ws(const char *p) { while (p && isspace((unsigned char)*p)) p++; return p; }

static const char *skip_string(const char *p)
{
    for (p++; *p && *p != '"'; p++) if (*p == '\\' && p[1]) p++;
    return *p ? p + 1 : p;
}

static const char *skip_value(const char *p)
{
    p = skip_ws(p);
    if (*p == '"') return skip_string(p);
    if (*p == '{' || *p == '[') {
        int depth = 0;
        for (; *p; p++) {
            if (*p == '"') { p = skip_string(p) - 1; continue; }
            if (*p == '{' || *p == '[') depth++;
            else if ((*p == '}' || *p == ']') && --depth == 0) return p + 1;
        }
        return p;
    }
    while (*p && *p != ',' && *p != '}' && *p != ']') p++;
    return p;
}

/* The value of a top-level key, or NULL. */
static const char *json_find(const char *json, const char *key)
{
    if (!json) return NULL;
    const char *p = skip_ws(json);
    if (*p != '{') return NULL;
    size_t klen = strlen(key);
    p++;
    while (*(p = skip_ws(p)) == '"') {
        const char *k = p + 1, *end = skip_string(p);
        int match = (size_t)(end - 1 - k) == klen && !strncmp(k, key, klen);
        p = skip_ws(end);
        if (*p != ':') return NULL;
        p = skip_ws(p + 1);
        if (match) return p;
        p = skip_ws(skip_value(p));
        if (*p != ',') return NULL;
        p++;
    }
    return NULL;
}

static double json_num(const char *json, const char *key, double dflt)
{
    const char *v = json_find(json, key);
    if (!v) return dflt;
    if (!strncmp(v, "true", 4)) return 1;
    char *end;
    double d = strtod(v, &end);
    return end == v ? dflt : d;
}

/* A string value copied into out (no unescaping beyond the quotes); empty when absent. */
static void json_str(const char *json, const char *key, char *out, size_t cap)
{
    const char *v = json_find(json, key);
    out[0] = 0;
    if (!v || *v != '"') return;
    const char *end = skip_string(v);
    size_t n = (size_t)(end - v - 2);
    if (n >= cap) n = cap - 1;
    memcpy(out, v + 1, n);
    out[n] = 0;
}

/* crop [x,y,w,h]; returns 1 when present. */
static int json_box(const char *json, const char *key, double box[4])
{
    const char *v = json_find(json, key);
    if (!v || *v != '[') return 0;
    v++;
    for (int i = 0; i < 4; i++) {
        char *end;
        box[i] = strtod(skip_ws(v), &end);
        if (end == skip_ws(v)) return 0;
        v = skip_ws(end);
        if (*v == ',') v++;
    }
    return 1;
}

/* ---- Geometry: one model for the crop tool and the render ------------------------------- */

/* A point of the straightened frame to the source: rotated by angle degrees about the centre. */
static void to_source(double angle, int w, int h, double x, double y, double *sx, double *sy)
{
    double a = angle * M_PI / 180, c = cos(a), s = sin(a), cx = w / 2.0, cy = h / 2.0;
    *sx = cx + c * (x - cx) - s * (y - cy);
    *sy = cy + s * (x - cx) + c * (y - cy);
}

static void box_or_full(const double *box, int has, double b[4])
{
    if (has && box) memcpy(b, box, sizeof(double) * 4);
    else { b[0] = 0; b[1] = 0; b[2] = 1; b[3] = 1; }
}

API void daltarel_rot_offsets(double dx, double dy, double angle, double *out)
{
    double a = angle * M_PI / 180;
    out[0] = cos(a) * dx - sin(a) * dy;
    out[1] = sin(a) * dx + cos(a) * dy;
}

API void daltarel_crop_corners(const double *box, double angle, int w, int h, double *out)
{
    double x0 = box[0] * w, y0 = box[1] * h, x1 = x0 + box[2] * w, y1 = y0 + box[3] * h;
    double px[4] = { x0, x1, x1, x0 }, py[4] = { y0, y0, y1, y1 };
    for (int i = 0; i < 4; i++) to_source(angle, w, h, px[i], py[i], &out[2 * i], &out[2 * i + 1]);
}

API int daltarel_crop_fits(const double *box, int has, double angle, int w, int h, double tol)
{
    double b[4], c[8];
    box_or_full(box, has, b);
    daltarel_crop_corners(b, angle, w, h, c);
    for (int i = 0; i < 4; i++)
        if (c[2 * i] < -tol || c[2 * i] > w + tol || c[2 * i + 1] < -tol || c[2 * i + 1] > h + tol) return 0;
    return 1;
}

/* Largest scale s about the box centre (pixel sides bw, bh centred at px, py) that fits. */
static double max_scale_px(double px, double py, double bw, double bh, double angle, int w, int h)
{
    double mx, my, a = angle * M_PI / 180, c = fabs(cos(a)), s = fabs(sin(a));
    to_source(angle, w, h, px, py, &mx, &my);
    double ex = c * bw / 2 + s * bh / 2, ey = s * bw / 2 + c * bh / 2;
    double sx = ex > 0 ? fmin(mx, w - mx) / ex : INFINITY, sy = ey > 0 ? fmin(my, h - my) / ey : INFINITY;
    double r = fmin(sx, sy);
    return r > 0 ? r : 0;
}

API double daltarel_crop_max_scale(const double *box, int has, double angle, int w, int h)
{
    double b[4];
    box_or_full(box, has, b);
    return max_scale_px((b[0] + b[2] / 2) * w, (b[1] + b[3] / 2) * h, b[2] * w, b[3] * h, angle, w, h);
}

static void scaled(const double b[4], double scale, int w, int h, int min_px, double *out)
{
    double bw = b[2] * w * scale, bh = b[3] * h * scale;
    double floor_px = fmin(min_px, fmin(w, h)), shorter = fmin(bw, bh);
    if (shorter > 0 && shorter < floor_px) { bw *= floor_px / shorter; bh *= floor_px / shorter; }
    double cx = (b[0] + b[2] / 2) * w, cy = (b[1] + b[3] / 2) * h;
    out[0] = (cx - bw / 2) / w; out[1] = (cy - bh / 2) / h; out[2] = bw / w; out[3] = bh / h;
}

API void daltarel_crop_scale(const double *box, int has, double scale, int w, int h, int min_px, double *out)
{
    double b[4];
    box_or_full(box, has, b);
    scaled(b, scale, w, h, min_px, out);
}

API void daltarel_crop_expand(const double *box, int has, int w, int h, double wh, double angle, double *out)
{
    double b[4];
    box_or_full(box, has, b);
    if (wh <= 0) wh = b[3] > 0 ? b[2] * w / (b[3] * h) : (double)w / h;
    /* The largest rect of that aspect is centred on the image: sides wh*s by s. */
    double s = max_scale_px(w / 2.0, h / 2.0, wh, 1, angle, w, h);
    double bw = wh * s, bh = s;
    out[0] = (w - bw) / 2 / w; out[1] = (h - bh) / 2 / h; out[2] = bw / w; out[3] = bh / h;
}

API void daltarel_crop_fit_to_angle(const double *box, int has, double angle, int w, int h, int grow,
                                    const double *ref, double *out)
{
    double b[4];
    if (ref) memcpy(b, ref, sizeof b); else box_or_full(box, has, b);
    double s = daltarel_crop_max_scale(b, 1, angle, w, h);
    if (!grow && s > 1) s = 1;
    scaled(b, s, w, h, 0, out);
}

API double daltarel_straighten_angle(double x1, double y1, double x2, double y2)
{
    double a = atan2(y2 - y1, x2 - x1) * 180 / M_PI;
    while (a > 45) a -= 90;
    while (a < -45) a += 90;
    return a;
}

/* The output size of the geometry: crop box, then a quarter-turn count that may swap sides. */
static void geometry_size(const char *opts, int w, int h, int *ow, int *oh)
{
    double b[4];
    int bw = w, bh = h;
    if (json_box(opts, "crop", b)) {
        bw = (int)lround(b[2] * w); bh = (int)lround(b[3] * h);
        if (bw < 1) bw = 1;
        if (bh < 1) bh = 1;
    }
    int turns = (((int)lround(json_num(opts, "rotate", 0) / 90)) % 4 + 4) % 4;
    *ow = turns % 2 ? bh : bw;
    *oh = turns % 2 ? bw : bh;
}

static void sample(const float *src, int w, int h, double x, double y, float *px)
{
    x -= 0.5; y -= 0.5;
    if (x < 0) x = 0;
    if (y < 0) y = 0;
    if (x > w - 1) x = w - 1;
    if (y > h - 1) y = h - 1;
    int x0 = (int)x, y0 = (int)y, x1 = x0 + 1 < w ? x0 + 1 : x0, y1 = y0 + 1 < h ? y0 + 1 : y0;
    double fx = x - x0, fy = y - y0;
    for (int c = 0; c < 3; c++) {
        double top = src[((size_t)y0 * w + x0) * 3 + c] * (1 - fx) + src[((size_t)y0 * w + x1) * 3 + c] * fx;
        double bot = src[((size_t)y1 * w + x0) * 3 + c] * (1 - fx) + src[((size_t)y1 * w + x1) * 3 + c] * fx;
        px[c] = (float)(top * (1 - fy) + bot * fy);
    }
}

/* Crop (with its angle), mirror, quarter turns clockwise; gain applied, clamped when asked. */
static int apply_geometry(const float *rgb, int w, int h, const char *opts, double gain, int clamp,
                          const int *cancel, BufferRaw *out, ErrorRaw *err)
{
    if (!rgb || w <= 0 || h <= 0) return fail(err, ST_BAD_INPUT, "no input image");
    double b[4] = { 0, 0, 1, 1 };
    int has = json_box(opts, "crop", b), ow, oh;
    double angle = has ? json_num(opts, "crop_angle", 0) : 0;
    int mirror = json_num(opts, "mirror", 0) != 0;
    int turns = (((int)lround(json_num(opts, "rotate", 0) / 90)) % 4 + 4) % 4;
    geometry_size(opts, w, h, &ow, &oh);
    int bw = turns % 2 ? oh : ow, bh = turns % 2 ? ow : oh;
    if (alloc_buf(out, ow, oh, err)) return ST_NO_MEMORY;
    double x0 = has ? b[0] * w : 0, y0 = has ? b[1] * h : 0;
    for (int v = 0; v < bh; v++) {
        if (cancel && *(volatile const int *)cancel) { daltarel_free(out); return fail(err, ST_CANCELLED, "cancelled"); }
        for (int u = 0; u < bw; u++) {
            double sx, sy;
            float px[3];
            to_source(angle, w, h, x0 + u + 0.5, y0 + v + 0.5, &sx, &sy);
            sample(rgb, w, h, sx, sy, px);
            /* Mirror, then turn clockwise (y down): (x, y) -> (H - 1 - y, x). */
            int mx = mirror ? bw - 1 - u : u, my = v, tx = mx, ty = my, cw = bw, ch = bh;
            for (int t = 0; t < turns; t++) { int nx = ch - 1 - ty, ny = tx; tx = nx; ty = ny; int tmp = cw; cw = ch; ch = tmp; }
            float *o = out->data + ((size_t)ty * ow + tx) * 3;
            for (int c = 0; c < 3; c++) {
                float val = (float)(px[c] * gain);
                o[c] = clamp ? (val < 0 ? 0 : val > 1 ? 1 : val) : val;
            }
        }
    }
    return 0;
}

API int daltarel_output_size(const char *options, const char *stock, const char *paper, int src_w, int src_h,
                             int *w, int *h, ErrorRaw *err)
{
    (void)stock; (void)paper;
    if (src_w <= 0 || src_h <= 0) return fail(err, ST_BAD_INPUT, "source size %dx%d", src_w, src_h);
    geometry_size(options, src_w, src_h, w, h);
    return 0;
}

API int daltarel_orient_input(const float *rgb, int w, int h, const char *options, BufferRaw *out, ErrorRaw *err)
{
    return apply_geometry(rgb, w, h, options, 1.0, 0, NULL, out, err);
}

API int daltarel_render_ex(const float *rgb, int w, int h, const char *options, const char *stock,
                           const char *lens, const char *paper, int *cancel, BufferRaw *out, ErrorRaw *err)
{
    (void)stock; (void)lens; (void)paper;
    if (cancel && *cancel) return fail(err, ST_CANCELLED, "cancelled");
    if (gpu_gate(err)) return ST_GPU_LOST;
    double gain = json_num(options, "_source_gain", 0);
    if (gain == 0) gain = 1;
    gain *= pow(2, json_num(options, "ev", 0)) * pow(2, json_num(options, "push", 0))
          * pow(2, json_num(options, "print_ev", 0));
    return apply_geometry(rgb, w, h, options, gain, 1, cancel, out, err);
}

API int daltarel_frame_caps(int src_w, int src_h, const char *options, const char *stock, int *master, int *grain,
                            ErrorRaw *err)
{
    (void)src_w; (void)src_h; (void)options; (void)stock; (void)err;
    *master = 0; *grain = 0;
    return 0;
}

API int daltarel_resize(const float *rgb, int w, int h, int ow, int oh, BufferRaw *out, ErrorRaw *err)
{
    if (!rgb || w <= 0 || h <= 0 || ow <= 0 || oh <= 0) return fail(err, ST_BAD_INPUT, "resize %dx%d to %dx%d", w, h, ow, oh);
    if (alloc_buf(out, ow, oh, err)) return ST_NO_MEMORY;
    for (int y = 0; y < oh; y++)
        for (int x = 0; x < ow; x++) {
            float *o = out->data + ((size_t)y * ow + x) * 3;
            if (ow <= w && oh <= h) {
                /* area mean over the source pixels this one covers */
                int sx0 = (int)((long)x * w / ow), sx1 = (int)((long)(x + 1) * w / ow);
                int sy0 = (int)((long)y * h / oh), sy1 = (int)((long)(y + 1) * h / oh);
                if (sx1 <= sx0) sx1 = sx0 + 1;
                if (sy1 <= sy0) sy1 = sy0 + 1;
                double acc[3] = { 0, 0, 0 };
                for (int sy = sy0; sy < sy1; sy++)
                    for (int sx = sx0; sx < sx1; sx++)
                        for (int c = 0; c < 3; c++) acc[c] += rgb[((size_t)sy * w + sx) * 3 + c];
                double n = (double)(sx1 - sx0) * (sy1 - sy0);
                for (int c = 0; c < 3; c++) o[c] = (float)(acc[c] / n);
            } else {
                sample(rgb, w, h, (x + 0.5) * w / ow, (y + 0.5) * h / oh, o);
            }
        }
    return 0;
}

/* ---- Statistics and source gain ----------------------------------------------------------- */

static int cmp_float(const void *a, const void *b)
{
    float x = *(const float *)a, y = *(const float *)b;
    return (x > y) - (x < y);
}

API void daltarel_source_stats(const float *rgb, int w, int h, SourceStatsRaw *o)
{
    memset(o, 0, sizeof *o);
    if (!rgb || w <= 0 || h <= 0) return;
    size_t total = (size_t)w * h, step = total > 65536 ? total / 65536 : 1, n = 0;
    float *lum = malloc(sizeof(float) * (total / step + 1));
    if (!lum) return;
    for (size_t i = 0; i < total; i += step)
        lum[n++] = 0.2126f * rgb[i * 3] + 0.7152f * rgb[i * 3 + 1] + 0.0722f * rgb[i * 3 + 2];
    qsort(lum, n, sizeof(float), cmp_float);
    o->w = w; o->h = h;
    o->p10 = lum[(size_t)(0.10 * (n - 1))];
    o->p50 = lum[(size_t)(0.50 * (n - 1))];
    o->p995 = lum[(size_t)(0.995 * (n - 1))];
    free(lum);
}

API double daltarel_source_gain(const char *mode, const SourceStatsRaw *s)
{
    if (!s || s->w <= 0 || s->h <= 0 || s->p50 <= 0 || (mode && !strcmp(mode, "as_shot"))) return 1;
    double g = 0.18 / s->p50;
    if (mode && !strcmp(mode, "highlights") && s->p995 > 0 && g * s->p995 > 1) g = 1 / s->p995;
    if (mode && !strcmp(mode, "shadows") && s->p10 > 0 && g * s->p10 < 0.05) g = 0.05 / s->p10;
    return fmin(16, fmax(1.0 / 16, g));
}

/* ---- Decoding: JPEG and PNG to RGB8 ------------------------------------------------------- */

struct jerr { struct jpeg_error_mgr mgr; jmp_buf jump; char msg[JMSG_LENGTH_MAX]; };

static void jpeg_fail(j_common_ptr c)
{
    struct jerr *e = (struct jerr *)c->err;
    c->err->format_message(c, e->msg);
    longjmp(e->jump, 1);
}

static int is_jpeg(const uint8_t *d, size_t n) { return n > 3 && d[0] == 0xFF && d[1] == 0xD8; }
static int is_png(const uint8_t *d, size_t n) { return n > 8 && !memcmp(d, "\x89PNG\r\n\x1a\n", 8); }

/* RGB8 of a JPEG or PNG held in memory; *rgb is malloc'd. */
static int decode_rgb8(const uint8_t *d, size_t n, uint8_t **rgb, int *w, int *h, ErrorRaw *err)
{
    *rgb = NULL;
    if (is_jpeg(d, n)) {
        struct jpeg_decompress_struct c;
        struct jerr e;
        c.err = jpeg_std_error(&e.mgr);
        e.mgr.error_exit = jpeg_fail;
        if (setjmp(e.jump)) { jpeg_destroy_decompress(&c); free(*rgb); *rgb = NULL; return fail(err, ST_FORMAT, "JPEG: %s", e.msg); }
        jpeg_create_decompress(&c);
        jpeg_mem_src(&c, d, (unsigned long)n);
        jpeg_read_header(&c, TRUE);
        c.out_color_space = JCS_RGB;
        jpeg_start_decompress(&c);
        *w = (int)c.output_width; *h = (int)c.output_height;
        *rgb = malloc((size_t)*w * *h * 3);
        if (!*rgb) { jpeg_destroy_decompress(&c); return fail(err, ST_NO_MEMORY, "out of memory"); }
        while (c.output_scanline < c.output_height) {
            JSAMPROW row = *rgb + (size_t)c.output_scanline * *w * 3;
            jpeg_read_scanlines(&c, &row, 1);
        }
        jpeg_finish_decompress(&c);
        jpeg_destroy_decompress(&c);
        return 0;
    }
    if (is_png(d, n)) {
        png_image img;
        memset(&img, 0, sizeof img);
        img.version = PNG_IMAGE_VERSION;
        if (!png_image_begin_read_from_memory(&img, d, n)) return fail(err, ST_FORMAT, "PNG: %s", img.message);
        img.format = PNG_FORMAT_RGB;
        *w = (int)img.width; *h = (int)img.height;
        *rgb = malloc(PNG_IMAGE_SIZE(img));
        if (!*rgb) { png_image_free(&img); return fail(err, ST_NO_MEMORY, "out of memory"); }
        if (!png_image_finish_read(&img, NULL, *rgb, 0, NULL)) {
            free(*rgb); *rgb = NULL;
            return fail(err, ST_FORMAT, "PNG: %s", img.message);
        }
        return 0;
    }
    return fail(err, ST_NOT_PORTED, "format not decoded by the stand-in (JPEG and PNG only)");
}

static uint8_t *read_file(const char *path, size_t *n, ErrorRaw *err)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) { fail(err, ST_IO, "cannot open %s", path ? path : "(null)"); return NULL; }
    fseek(f, 0, SEEK_END);
    long len = ftell(f);
    fseek(f, 0, SEEK_SET);
    uint8_t *d = len > 0 ? malloc((size_t)len) : NULL;
    if (!d || fread(d, 1, (size_t)len, f) != (size_t)len) {
        free(d); fclose(f);
        fail(err, ST_IO, "cannot read %s", path);
        return NULL;
    }
    fclose(f);
    *n = (size_t)len;
    return d;
}

API int daltarel_decode_bgra8(const uint8_t *data, int64_t size, uint8_t **out, int *w, int *h, ErrorRaw *err)
{
    uint8_t *rgb;
    int rc = decode_rgb8(data, (size_t)size, &rgb, w, h, err);
    if (rc) return rc;
    size_t px = (size_t)*w * *h;
    *out = malloc(px * 4);
    if (!*out) { free(rgb); return fail(err, ST_NO_MEMORY, "out of memory"); }
    for (size_t i = 0; i < px; i++) {
        (*out)[i * 4] = rgb[i * 3 + 2];
        (*out)[i * 4 + 1] = rgb[i * 3 + 1];
        (*out)[i * 4 + 2] = rgb[i * 3];
        (*out)[i * 4 + 3] = 255;
    }
    free(rgb);
    return 0;
}

static float srgb_to_linear(int v)
{
    double c = v / 255.0;
    return (float)(c <= 0.04045 ? c / 12.92 : pow((c + 0.055) / 1.055, 2.4));
}

API int daltarel_load_linear(const char *path, const char *wb_mode, int fast, BufferRaw *out, int *is_raw, ErrorRaw *err)
{
    (void)wb_mode; (void)fast;
    size_t n;
    uint8_t *d = read_file(path, &n, err), *rgb;
    int w, h;
    if (!d) return ST_IO;
    if (gpu_gate(err)) { free(d); return ST_GPU_LOST; }
    int rc = decode_rgb8(d, n, &rgb, &w, &h, err);
    free(d);
    if (rc == ST_NOT_PORTED) return fail(err, rc, "%s: not a JPEG or PNG file, which is all the stand-in decodes", path);
    if (rc) return rc;
    if (alloc_buf(out, w, h, err)) { free(rgb); return ST_NO_MEMORY; }
    float lut[256];
    for (int i = 0; i < 256; i++) lut[i] = srgb_to_linear(i);
    for (size_t i = 0; i < (size_t)w * h * 3; i++) out->data[i] = lut[rgb[i]];
    free(rgb);
    if (is_raw) *is_raw = 0;
    return 0;
}

/* ---- Image info: size and the EXIF fields ------------------------------------------------- */

struct tiff { const uint8_t *d; size_t n; int le; };

static unsigned rd16(const struct tiff *t, size_t at)
{
    if (at + 2 > t->n) return 0;
    return t->le ? t->d[at] | t->d[at + 1] << 8 : t->d[at] << 8 | t->d[at + 1];
}

static uint32_t rd32(const struct tiff *t, size_t at)
{
    if (at + 4 > t->n) return 0;
    return t->le ? (uint32_t)t->d[at] | t->d[at + 1] << 8 | t->d[at + 2] << 16 | (uint32_t)t->d[at + 3] << 24
                 : (uint32_t)t->d[at] << 24 | t->d[at + 1] << 16 | t->d[at + 2] << 8 | t->d[at + 3];
}

static void tag_ascii(const struct tiff *t, size_t entry, char *out, size_t cap)
{
    uint32_t count = rd32(t, entry + 4);
    size_t at = count <= 4 ? entry + 8 : rd32(t, entry + 8);
    if (at + count > t->n) return;
    size_t len = count < cap ? count : cap - 1;
    memcpy(out, t->d + at, len);
    out[len] = 0;
    for (size_t i = strlen(out); i > 0 && out[i - 1] == ' '; i--) out[i - 1] = 0;
}

static double tag_number(const struct tiff *t, size_t entry)
{
    unsigned type = rd16(t, entry + 2);
    if (type == 3) return rd16(t, entry + 8);
    if (type == 4) return rd32(t, entry + 8);
    if (type == 5 || type == 10) {
        uint32_t at = rd32(t, entry + 8), num = rd32(t, at), den = rd32(t, at + 4);
        return den ? (type == 10 ? (int32_t)num / (double)(int32_t)den : (double)num / den) : 0;
    }
    return 0;
}

static void read_ifd(const struct tiff *t, size_t at, ImageInfoRaw *o, char *make, char *model, int depth)
{
    unsigned count = rd16(t, at);
    for (unsigned i = 0; i < count; i++) {
        size_t e = at + 2 + i * 12;
        switch (rd16(t, e)) {
        case 0x010F: tag_ascii(t, e, make, 64); break;
        case 0x0110: tag_ascii(t, e, model, 128); break;
        case 0x829A: o->exposure_s = tag_number(t, e); break;
        case 0x829D: o->f_number = tag_number(t, e); break;
        case 0x8827: o->iso = (int)tag_number(t, e); break;
        case 0x9003: tag_ascii(t, e, o->date_original, sizeof o->date_original); break;
        case 0x920A: o->focal_mm = tag_number(t, e); break;
        case 0xA434: tag_ascii(t, e, o->lens, sizeof o->lens); break;
        case 0x8769: if (depth == 0) read_ifd(t, rd32(t, e + 8), o, make, model, 1); break;
        }
    }
}

static void read_exif(const uint8_t *d, size_t n, ImageInfoRaw *o)
{
    char make[64] = "", model[128] = "";
    for (size_t at = 2; at + 4 <= n && d[at] == 0xFF;) {
        unsigned marker = d[at + 1], len = d[at + 2] << 8 | d[at + 3];
        if (marker == 0xDA || marker == 0xD9) break;
        if (marker == 0xE1 && len >= 16 && at + 2 + len <= n && !memcmp(d + at + 4, "Exif\0\0", 6)) {
            struct tiff t = { d + at + 10, len - 8, d[at + 10] == 'I' };
            read_ifd(&t, rd32(&t, 4), o, make, model, 0);
            break;
        }
        at += 2 + len;
    }
    if (!*make || !strncmp(model, make, strlen(make))) copy_str(o->camera, sizeof o->camera, model);
    else if (!*model) copy_str(o->camera, sizeof o->camera, make);
    else snprintf(o->camera, sizeof o->camera, "%s %s", make, model);
}

API int daltarel_image_info(const char *path, ImageInfoRaw *o, ErrorRaw *err)
{
    size_t n;
    uint8_t *d = read_file(path, &n, err);
    if (!d) return ST_IO;
    memset(o, 0, sizeof *o);
    int rc = 0;
    if (is_png(d, n) && n >= 24) {
        o->width = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19];
        o->height = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
    } else if (is_jpeg(d, n)) {
        struct jpeg_decompress_struct c;
        struct jerr e;
        c.err = jpeg_std_error(&e.mgr);
        e.mgr.error_exit = jpeg_fail;
        if (setjmp(e.jump)) rc = fail(err, ST_FORMAT, "JPEG: %s", e.msg);
        else {
            jpeg_create_decompress(&c);
            jpeg_mem_src(&c, d, (unsigned long)n);
            jpeg_read_header(&c, TRUE);
            o->width = (int)c.image_width; o->height = (int)c.image_height;
        }
        jpeg_destroy_decompress(&c);
        if (!rc) read_exif(d, n, o);
    } else rc = fail(err, ST_NOT_PORTED, "format not read by the stand-in (JPEG and PNG only): %s", path);
    free(d);
    return rc;
}

/* ---- Option keys, aspects, rack facts ----------------------------------------------------- */

static const char *OPTION_KEYS =
    "src_exposure,wb_mode,ev,wb_temp,wb_tint,stop,filter_amount,filter_cut_amount,filter_diffusion_amount,"
    "rays_angle,grad_pos,grad_angle,glow_mult,glow_radius_mult,distortion,format,push,dev,dev_temp_c,"
    "dev_mottle,dev_uneven,c41_temp_c,redscale,expired_years,plate_shift,plate_pour,intensify,grain_mult,"
    "grain_size_mult,interlayer,grain_rms,grain_engine,format_120_cm,crop_gate,repro_raster,inkjet_feed,"
    "master_cap,halation_mult,seed,print_ev,grade,print_black,print_white,border,border_black,frame,"
    "frame_rough,frame_style,instant_frame,table_width_cm,rotate,mirror,peel_size,print_cm,print_texture,"
    "inkjet_banding,crt_zoom,stamp_size,mat_width_cm,mat_bottom_weight,mat_bevel_mm,mat_reveal_mm,"
    "mat_grip_mm,social_px,social_by,social_crop45,"
    "filter,filter_cut,filter_diffusion,filter_rays,filter_grad,frame_size,seed_variants,table,card_outside,"
    "crop,paper_base,sheet_cm,crt_size_in,crt_phosphor,ink_roller,coat,coat_rough,pickup,relief,plate_mark,"
    "mat,mat_color,mat_core,mat_reveal_color,emboss_line,blind_stamp,stamp_text,crop_angle,_source_gain";

/* Size-query protocol: the byte length without terminator; copies when buf has room. */
static int give(const char *s, char *buf, int size)
{
    int n = (int)strlen(s);
    if (buf && size > n) memcpy(buf, s, (size_t)n + 1);
    return n;
}

API int daltarel_option_keys(char *buf, int size) { return give(OPTION_KEYS, buf, size); }

API int daltarel_crop_aspects(const char *options, const char *stock, double *format, double *card, ErrorRaw *err)
{
    (void)stock; (void)err;
    char fmt[32], size[32];
    json_str(options, "format", fmt, sizeof fmt);
    json_str(options, "frame_size", size, sizeof size);
    *card = 0;
    *format = 0;
    if (!*fmt || !strcmp(fmt, "135")) *format = 1.5;
    else if (!strcmp(fmt, "sheet") || !strcmp(fmt, "plate")) *format = 1.25;
    else if (!strcmp(fmt, "120")) {
        double a = 6, b = 6;
        if (*size && sscanf(size, "%lfx%lf", &a, &b) != 2) a = b = 6;
        *format = a > 0 && b > 0 ? fmax(a, b) / fmin(a, b) : 1;
    }
    return 0;
}

static void put_json_str(char *out, size_t cap, const char *s)
{
    size_t n = strlen(out);
    if (n + 1 < cap) out[n++] = '"';
    for (; s && *s && n + 3 < cap; s++) {
        if (*s == '"' || *s == '\\') out[n++] = '\\';
        out[n++] = *s;
    }
    if (n + 1 < cap) out[n++] = '"';
    out[n] = 0;
}

API int daltarel_rack_facts(const char *options, const char *stock, const char *lens, const char *paper, int src_w,
                            int src_h, int pic_w, int pic_h, char *buf, int size, ErrorRaw *err)
{
    char facts[2048] = "{\"stock\":";
    int ow = 0, oh = 0;
    if (src_w > 0 && src_h > 0) geometry_size(options, src_w, src_h, &ow, &oh);
    put_json_str(facts, sizeof facts, stock);
    strcat(facts, ",\"lens\":");
    put_json_str(facts, sizeof facts, lens);
    strcat(facts, ",\"paper\":");
    put_json_str(facts, sizeof facts, paper);
    size_t n = strlen(facts);
    snprintf(facts + n, sizeof facts - n,
             ",\"source\":[%d,%d],\"picture\":[%d,%d],\"output\":[%d,%d],\"engine\":\"stand-in\"}",
             src_w, src_h, pic_w, pic_h, ow, oh);
    (void)err;
    return give(facts, buf, size);
}

/* ---- Preview view: a CPU target ----------------------------------------------------------- */

typedef struct { int w, h; float *img; int iw, ih; uint8_t *rgba; } View;

API int daltarel_view_create(int with_swapchain, intptr_t *view, intptr_t *swapchain, ErrorRaw *err)
{
    (void)with_swapchain;
    View *v = calloc(1, sizeof *v);
    if (!v) return fail(err, ST_NO_MEMORY, "out of memory");
    v->w = v->h = 1;
    v->rgba = calloc(4, 1);
    *view = (intptr_t)v;
    *swapchain = 0;
    return 0;
}

API int daltarel_view_resize(intptr_t view, int w, int h, float isx, float isy, ErrorRaw *err)
{
    (void)isx; (void)isy;
    View *v = (View *)view;
    if (!v) return fail(err, ST_BAD_INPUT, "no view");
    w = w < 1 ? 1 : w; h = h < 1 ? 1 : h;
    uint8_t *p = calloc((size_t)w * h, 4);
    if (!p) return fail(err, ST_NO_MEMORY, "out of memory");
    free(v->rgba);
    v->rgba = p; v->w = w; v->h = h;
    return 0;
}

API int daltarel_view_set_image(intptr_t view, const float *rgb, int w, int h, ErrorRaw *err)
{
    View *v = (View *)view;
    if (!v) return fail(err, ST_BAD_INPUT, "no view");
    free(v->img);
    v->img = NULL; v->iw = v->ih = 0;
    if (!rgb || w <= 0 || h <= 0) return 0;
    v->img = malloc((size_t)w * h * 3 * sizeof(float));
    if (!v->img) return fail(err, ST_NO_MEMORY, "out of memory");
    memcpy(v->img, rgb, (size_t)w * h * 3 * sizeof(float));
    v->iw = w; v->ih = h;
    return 0;
}

static uint8_t srgb8(float x)
{
    double c = x < 0 ? 0 : x > 1 ? 1 : x;
    c = c <= 0.0031308 ? 12.92 * c : 1.055 * pow(c, 1 / 2.4) - 0.055;
    return (uint8_t)(c * 255 + 0.5);
}

API int daltarel_view_draw(intptr_t view, float scale, float ox, float oy, float angle, uint32_t bg, ErrorRaw *err)
{
    View *v = (View *)view;
    if (!v) return fail(err, ST_BAD_INPUT, "no view");
    if (gpu_gate(err)) return ST_GPU_LOST;
    for (int y = 0; y < v->h; y++)
        for (int x = 0; x < v->w; x++) {
            uint8_t *o = v->rgba + ((size_t)y * v->w + x) * 4;
            o[0] = bg >> 16 & 0xFF; o[1] = bg >> 8 & 0xFF; o[2] = bg & 0xFF; o[3] = 255;
            if (!v->img || scale <= 0) continue;
            double sx, sy;
            /* the image, scaled and offset, turned by angle about its centre */
            to_source(angle, v->iw, v->ih, (x + 0.5 - ox) / scale, (y + 0.5 - oy) / scale, &sx, &sy);
            if (sx < 0 || sy < 0 || sx >= v->iw || sy >= v->ih) continue;
            const float *p = v->img + ((size_t)(int)sy * v->iw + (int)sx) * 3;
            o[0] = srgb8(p[0]); o[1] = srgb8(p[1]); o[2] = srgb8(p[2]);
        }
    return 0;
}

API int daltarel_view_readback(intptr_t view, uint8_t *rgba, int size, ErrorRaw *err)
{
    View *v = (View *)view;
    if (!v) return fail(err, ST_BAD_INPUT, "no view");
    size_t n = (size_t)v->w * v->h * 4;
    memcpy(rgba, v->rgba, n < (size_t)size ? n : (size_t)size);
    return 0;
}

API void daltarel_view_destroy(intptr_t view)
{
    View *v = (View *)view;
    if (!v) return;
    free(v->img);
    free(v->rgba);
    free(v);
}
