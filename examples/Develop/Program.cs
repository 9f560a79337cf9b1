// Develops a folder of JPEG/PNG images the way the program's window drives Daltarel.Core:
//   dotnet run --project examples/Develop -- IN OUT
using Daltarel.Core;
using Daltarel.Core.Engine;
using Daltarel.Core.Model;

// Exit code 2 means bad arguments, 1 means no usable images, and 0 means the whole run finished.
if (args.Length != 2 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: Develop IN OUT   (IN: a folder of JPEG/PNG images, OUT: where results go)");
    return 2;
}
// Raw files are dropped, so only the JPEG and PNG images the usage text names go on.
var images = FolderScan.Scan(args[0], 10_000).Files.Where(p => !FolderScan.IsRaw(p)).ToList();
if (images.Count == 0)
{
    Console.Error.WriteLine($"no JPEG or PNG images in {args[0]}");
    return 1;
}
var outDir = Path.GetFullPath(args[1]);
Directory.CreateDirectory(outDir);
// The caches and the app settings go where the environment says, else into the output folder.
foreach (var (name, sub) in new[] { ("DALTAREL_PROXY_DIR", "cache"), ("DALTAREL_STATE_DIR", "state") })
    if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
        Environment.SetEnvironmentVariable(name, Path.Combine(outDir, sub));
Console.WriteLine($"profiles: {ProfilesDir.Root}");

// The window's part: the model with its presets, the preview, the thumbnails and the exporter.
var model = new AppModel { ProjectDir = outDir, Presets = new PresetStore(ProfileStore.Shared, AppSettings.Dir) };
// The renderer is disposed when the program ends. The thumbnail service and the exporter share it
// with the model.
using var render = new FrameRender(model);
var thumbs = new ThumbService(model, render);
var exporter = new Exporter(model, render, null);
// Crop mode asks this delegate for the full source size. It answers null until the render store
// has loaded the frame, and then crop mode does not start.
model.Crop.SourceShape = id => render.Store.Shape(id) is { } s ? (s.FullWidth, s.FullHeight) : null;

// Polls every 20 ms and throws a TimeoutException named after the step once 60 seconds pass.
// Nothing catches it, so a stuck step ends the run.
void WaitFor(Func<bool> done, string what)
{
    var until = DateTime.UtcNow.AddSeconds(60);
    while (!done())
    {
        if (DateTime.UtcNow > until) throw new TimeoutException(what);
        Thread.Sleep(20);
    }
}

var added = model.AddFiles(images);
Console.WriteLine($"added: {added.Added} frames, {added.Already} already there");

// With more than one frame, the last one is marked rejected and the grid hides it, so it drops out
// of every later step. A single frame stays visible so there is still something to open.
var rejected = model.Project.Frames[^1];
if (model.Project.Frames.Count > 1)
{
    model.SetMark(rejected.Id, Mark.Rejected);
    model.SetFilter(GridFilter.HideRejected);
}
Console.WriteLine($"rejected {rejected.FileName}; shown: {model.VisibleFrames.Count} of {model.Project.Frames.Count}");

foreach (var f in model.VisibleFrames) thumbs.Ensure(f);
// A frame counts as settled once it has a thumbnail or a recorded failure, so one unreadable file
// cannot stall the wait.
WaitFor(() => model.VisibleFrames.All(f => thumbs.Get(f.Id) != null || thumbs.Failed.ContainsKey(f.Id)), "thumbnails");
Console.WriteLine($"thumbnails: {model.VisibleFrames.Count(f => thumbs.Get(f.Id) != null)} ready");

var first = model.VisibleFrames[0];
// Opening the frame in the model makes it the edit target, and opening it in the renderer starts
// its preview. Both are needed before the edit and the crop below.
model.OpenFrame(first.Id);
render.Open(first.Id);
WaitFor(() => render.Shown != null || render.Failure != null, "preview");
Console.WriteLine(render.Shown is { } shown
    ? $"preview of {first.FileName}: {shown.Width}x{shown.Height}"
    : $"preview of {first.FileName} failed: {render.Failure?.Message}");

// The edit creates a named undo step and gives the frame a Process, which the summary below relies
// on.
model.Edit(s => s.Options.Set("ev", 0.5));
Console.WriteLine($"develop: {model.History.UndoName}, {ProcessOps.Summary(first.Process!, model.Profiles)}");

model.Crop.Enter();
if (model.Crop.Mode)
{
    var r = model.Crop.Rect;
    // Pulls the top-left handle inward by a tenth of the current rect's width and height, keeping
    // the aspect. The frame's Crop is set only by ApplyAndExit.
    model.Crop.Drag(CropHandle.TopLeft, r, r.W * 0.1, r.H * 0.1, fromCentre: false, keepAspect: true);
    model.Crop.SetAngle(3);
    model.Crop.ApplyAndExit();
}
Console.WriteLine(first.Crop is { } c
    ? $"crop: x {c.X:0.###} y {c.Y:0.###} w {c.W:0.###} h {c.H:0.###}, angle {c.Angle}"
    : "crop: none (the source shape is unknown)");

// Each visible frame gets one job whose metadata carries the software name and the shot's camera,
// lens and original date when the file had them.
var jobs = model.VisibleFrames.Select(f => exporter.Prepare(f, f.Stem, new OutputMetadata(OutputMetadata.SoftwareName(BuildInfo.Version.ToString()))
    { Camera = f.Shot?.Camera, LensModel = f.Shot?.Lens, DateOriginal = f.Shot?.DateOriginal })).ToList();
var jpegDir = Path.Combine(outDir, "jpeg");
string? finished = null;
var written = 0;
// The count is the number of files written; the export tests show it is -1 when a batch fails.
exporter.Finished += (text, _, _, n) => { written = n; finished = text; };
// "done" is the text Finished reports when the batch succeeds. The second setting turns off the
// extra social-media copy.
exporter.Run(jobs, [], jpegDir, new ExportSettings(1, false, 1080, "width", false), "done");
WaitFor(() => finished != null, "export");
Console.WriteLine($"export: {finished}; {written} files in {jpegDir}");
foreach (var file in Directory.EnumerateFiles(jpegDir, "*.jpg"))
{
    var (w, h, _) = Native.DecodeBgra8(File.ReadAllBytes(file));
    Console.WriteLine($"  {Path.GetFileName(file)}: {w}x{h}");
}

const string FontPath = "/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf";
// Tries the system monospace font first, then the fixed path. With neither, the contact sheet is
// skipped.
var font = TrueTypeMono.System() ?? (File.Exists(FontPath) ? new TrueTypeMono(File.ReadAllBytes(FontPath), "DejaVuSansMono") : null);
if (font == null) Console.WriteLine("contact sheet: no monospace font found");
else
{
    // Each tile reads the exported JPEG for its frame. A frame with no exported file gets zero
    // width and height.
    var items = model.VisibleFrames.Select((f, i) =>
    {
        var path = Path.Combine(jpegDir, f.Stem + ".jpg");
        var jpg = File.Exists(path) ? File.ReadAllBytes(path) : null;
        var (w, h, _) = jpg == null ? (0, 0, Array.Empty<byte>()) : Native.DecodeBgra8(jpg);
        return new ContactSheet.Item(Project.Label(i), f.Mark, f.Stem, f.ExportedAt != null, jpg!, w, h);
    }).ToList();
    // The last argument formats the page footer from the page number and the page count.
    var pdf = ContactSheet.Pdf(items, model.Project.Name, DateTime.Now.ToString("yyyy-MM-dd"), ContactSheet.DefaultCols, font,
        OutputMetadata.SoftwareName(BuildInfo.Version.ToString()), (p, n) => $"{p} / {n}");
    var sheet = Path.Combine(outDir, "contact-sheet.pdf");
    File.WriteAllBytes(sheet, pdf!);
    Console.WriteLine($"contact sheet: {sheet}, {ContactSheet.PageCount(items.Count)} page(s), {pdf!.Length} bytes");
}

// Flush writes the rendered thumbnails into the disk cache, so a later run can read them instead
// of rendering again.
thumbs.Flush();
var projectFile = Path.Combine(outDir, "develop." + Project.Extension);
model.Project.Write(projectFile);
Console.WriteLine($"project: {projectFile}, {model.Project.Frames.Count} frames");
return 0;
