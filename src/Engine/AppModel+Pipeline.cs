using Daltarel.Core.Model;
using System.Text.Json.Nodes;

namespace Daltarel.Core.Engine;

public sealed partial class AppModel {

    /// What the rack shows and drives: the A/B compare's B while the compare
    /// is open and its focus is B; otherwise the current frame's working
    /// values (its own, or the project default) on the develop screen.
    public ProcessSettings RackSettings =>
        AbEnabled && AbFocus == AbSide.B && AbB != null ? AbB : Project.DisplayProcess(Screen == ScreenKind.Develop ? CurrentFrame : null);

    /// Applies settings built by the rack: to B while the compare is focused
    /// on it, otherwise to the current frame on the develop screen.
    public void SetRack(ProcessSettings proposed) {
        var old = RackSettings;
        // A stock change may first force a new format, so the comparison below sees the final
        // settings.
        var nv = FormatFittingStock(old, proposed, Profiles);
        // A change that alters nothing records no undo and fires no events.
        if (nv.ContentEquals(old)) return;
        // Edits to B never enter the undo history.
        if (AbEnabled && AbFocus == AbSide.B) { AbB = ProcessOps.Edited(old, nv); AbChanged?.Invoke(); Changed?.Invoke(); return; }
        if (Screen != ScreenKind.Develop || CurrentFrame is not { } f) return;
        // A frame's first own process is always a step of its own, so undo returns it to the
        // project default.
        var storedNew = f.Process == null;   // before assignment
        var step = RackStepName;
        // The crop window is recounted only when the stock or the format
        // changes.
        var prev = FormatWindowKeysChanged(old, nv) ? Crop.WindowAspect(f, old) : null;
        if (storedNew) RegisterUndo(step ?? Loc.T("undo.startPrinting"));
        else if (step != null) RegisterUndo(step);
        else if (Knobs.Change(old, nv, Profiles) is {} k) RegisterUndo(k.Msg, "frame:" + f.Id + ":" + k.Key);
        f.Process = ProcessOps.Edited(old, nv);
        f.ExportedAt = null;   // re-export required — the mark says stale
        if (FormatWindowKeysChanged(old, nv)) Crop.ApplyFormatWindowAfterChange(f, prev);
        FrameChanged?.Invoke(f.Id);
        Changed?.Invoke();
    }

    /// Convenience: change a copy of the rack's settings and apply it.
    public void Edit(Action<ProcessSettings> change) { var n = RackSettings.Clone(); change(n); SetRack(n); }

    /// Ends the current gesture, so the next change starts a new undo step.
    public void EndGesture() => History.EndGesture();

    /// When the film stock changes to one whose allowed formats exclude the
    /// current format, the format moves to the stock's first allowed one
    /// with a custom frame size. Instant films keep the settings as they are.
    public static ProcessSettings FormatFittingStock(ProcessSettings old, ProcessSettings nv, ProfileStore store) {
        // Only a real change to a known, non-instant stock can move the format.
        if (nv.Stock == old.Stock || store.Load("films", nv.Stock) is not {} film
            || ProfileFacts.IsInstant(film)) return nv;
        // The wanted format is the current option, else the film's default, else "135", normalised
        // together with the frame size.
        var want = ProfileFacts.NormalizeFormat(ZJson.Str(nv.Options.O, "format") ?? ProfileFacts.FormatDefault(film) ?? "135", ZJson.Str(nv.Options.O, "frame_size")).Format;
        var allowed = ProfileFacts.AllowedFormats(film);
        // An empty allowed list means the stock restricts nothing.
        if (allowed.Contains(want) || allowed.Length == 0) return nv;
        var c = nv.Clone();
        c.Options.Set("format", allowed[0]); c.Options.Set("frame_size", "custom");
        return c;
    }

    /// Only changes that move the saved window warrant recounting
    /// [Crop.WindowAspect]: the stock, the format, the frame size or the
    /// 120 frame width.
    public static bool FormatWindowKeysChanged(ProcessSettings a, ProcessSettings b) =>
        a.Stock != b.Stock
        || a.Options.S("format") != b.Options.S("format")
        || a.Options.S("frame_size") != b.Options.S("frame_size")
        || !Knobs.Same(a.Options, b.Options, "format_120_cm");

    public void SetFilmFormat(string id) {
        RackStepName = Loc.T("undo.filmFormat");
        // A new format always resets the frame size to custom.
        Edit(s => { s.Options.Set("format", id); s.Options.Set("frame_size", "custom"); });
        RackStepName = null;
    }
    public void SetFrameSize(string id) {
        RackStepName = Loc.T("undo.frameSize");
        Edit(s => s.Options.Set("frame_size", id));
        RackStepName = null;
    }

    /// One knob back to its default, as a step of its own.
    public void KnobToDefault(string name, Action<ProcessSettings> apply) {
        if (Screen != ScreenKind.Develop || CurrentFrame?.Process == null) return;
        // Ending the gesture on both sides keeps this step from merging with knob moves before or
        // after it.
        History.EndGesture();
        RackStepName = name;
        Edit(apply);
        RackStepName = null;
        History.EndGesture();
    }

    /// Back to the section's neutral values, as one step named after the
    /// section.
    public void ResetBlock(string title, Func<ProcessSettings, ProcessSettings> neutral) {
        if (Screen != ScreenKind.Develop || CurrentFrame?.Process == null) return;
        var cur = RackSettings;
        var n = neutral(cur.Clone());
        // A section already neutral records nothing.
        if (n.ContentEquals(cur)) return;
        History.EndGesture();
        RackStepName = Loc.T("undo.resetBlock", new Dictionary<string, object> { ["title"] = title });
        SetRack(n);
        RackStepName = null;
        History.EndGesture();
    }

    /// Bumps the seed offset of one noise stream, so it rolls anew while the
    /// rest of the settings stay. Goes to B while the compare is focused on
    /// it; otherwise one undo step on the current frame.
    public void Reroll(string stream, string title) {
        var n = RackSettings.Clone();
        var offsets = n.Options.O["seed_variants"] as JsonObject ?? new JsonObject();
        // A missing offset counts as 0, so the first reroll of a stream stores 1 and the next 2.
        // Other streams keep their offsets.
        offsets[stream] = (ZJson.Dbl(offsets, stream) ?? 0) + 1;
        n.Options.O["seed_variants"] = offsets;
        if (AbEnabled && AbFocus == AbSide.B) { AbB = n; AbChanged?.Invoke(); Changed?.Invoke(); return; }
        if (Screen != ScreenKind.Develop || CurrentFrame is not { } f) return;
        RegisterUndo(Loc.T("undo.reroll", new Dictionary<string, object> { ["stream"] = title }));
        // The process is written directly, not through SetRack, so a reroll always takes its own
        // step and never merges with knob moves.
        f.Process = n;
        f.ExportedAt = null;   // re-export required — the mark says stale
        FrameChanged?.Invoke(f.Id);
        Changed?.Invoke();
    }

    /// Applies a preset — only its `blocks`, or the whole process when null.
    /// On the develop screen with the compare focused on B it goes to B,
    /// with no undo step; otherwise to every settings target, as one undo
    /// step named after the preset.
    public void ApplyPreset(string id, IReadOnlyCollection<PresetBlock>? blocks = null) {
        if (Presets is not { } ps) return; PresetDocument doc;
        // An unknown or invalid preset id does nothing and leaves no status.
        try { doc = ps.Document(id); } catch (PresetError) { return; }
        // With blocks, the undo name lists their titles, for example " (Title1, Title2)". Without
        // blocks it adds nothing.
        var which = blocks == null ? "" : " (" + string.Join(", ", blocks.Select(PresetBlocks.Title)) + ")";
        var name = Loc.T("undo.presetApplied", new Dictionary<string, object> { ["name"] = doc.Name, ["what"] = which });
        if (Screen == ScreenKind.Develop && AbEnabled && AbFocus == AbSide.B) {
            var cur = RackSettings.Clone();
            ProcessOps.ApplyPreset(cur, doc, blocks, Profiles);
            AbB = cur;
            AbChanged?.Invoke(); Changed?.Invoke();
            return;
        }
        var ids = SettingsTargets; if (ids.Count == 0) return;
        RegisterUndo(name);
        foreach (var frameId in ids) {
            if (Project.Frame(frameId) is not { } f) continue;
            // A frame without its own process starts from the project default, and the preset is
            // laid over that.
            var cur = Project.DisplayProcess(f).Clone();
            ProcessOps.ApplyPreset(cur, doc, blocks, Profiles);
            // A preset can change the stock — and with it the window's bounds.
            var prev = Crop.WindowAspect(f);
            f.Process = cur; f.ExportedAt = null;
            Crop.ApplyFormatWindowAfterChange(f, prev, true);
            FrameChanged?.Invoke(frameId);
        }
        // Only a group apply reports in the status line.
        if (ids.Count > 1) Status = Loc.T("presets.appliedMany", new Dictionary<string, object> { ["name"] = doc.Name, ["frames"] = Project.FramesCount(ids.Count) });
        Changed?.Invoke();
    }
    public event Action? PresetsChanged;
    public void NotifyPresets() => PresetsChanged?.Invoke();

    /// Saves the rack's settings as a user preset; `id` defaults to the
    /// title's slug. The write is one undo step: undo puts back the previous
    /// file, or trashes a file that didn't exist before. The rack then
    /// carries the preset's name, unmodified. Returns the written path, or
    /// null on failure.
    public string? SavePreset(string title, IReadOnlyCollection<PresetBlock>? blocks = null,
                              string? id = null, string? notes = null, string? step = null) {
        if (Presets is not { } ps) return null;
        var cur = RackSettings;
        // The preset gets the paper as resolved against the profiles.
        var own = cur.Clone(); own.Paper = cur.ResolvedPaper(Profiles);
        var doc = ps.Make(id ?? PresetSchema.Slug(title), title, own, blocks, notes);
        // Holds the old bytes of a user preset with this id. It is null for a new id or a
        // built-in, and then undo trashes the new file instead.
        var before = ps.Entry(doc.Id) is { Builtin: false } entry && entry.Path is {} bp && File.Exists(bp) ? File.ReadAllBytes(bp) : null;
        string path;
        try { path = ps.Write(doc); }
        catch (IOException ex) { Status = Loc.T("preset.saveFailed", new Dictionary<string, object> { ["error"] = ex.Message }); return null; }
        // The written bytes are kept so redo can rewrite them.
        var after = File.ReadAllBytes(path);
        string? trashed = null;
        // trashed is shared by both closures, so redo restores exactly the file that undo put in
        // the trash.
        History.Record(step ?? Loc.T("undo.presetCreated", new Dictionary<string, object> { ["name"] = title }), Project, null, null,
            () => { if (before is {} b) File.WriteAllBytes(path, b); else if (File.Exists(path)) trashed = ps.Delete(doc.Id); PresetsChanged?.Invoke(); },
            () => { if (before is {} _) File.WriteAllBytes(path, after); else if (trashed is {} tp) { if (File.Exists(tp)) ps.Restore(tp); } PresetsChanged?.Invoke(); });
        PresetsChanged?.Invoke();
        // The rack now carries the preset's name, unmodified.
        var n = cur.Clone(); n.PresetName = title; n.Modified = false; SetRack(n);
        Status = Loc.T("preset.saved", new Dictionary<string, object> { ["file"] = Path.GetFileName(path) });
        return path;
    }
    public void UpdatePresetFromCurrent(string id) {
        if (Presets is not { } ps) return;
        // Built-in presets are never overwritten.
        var doc = ps.Document(id); if (doc.Builtin) return;
        // Saving under the same id overwrites the file, as an "updated" step.
        SavePreset(doc.Name, doc.Blocks, id, doc.Notes, Loc.T("undo.presetUpdated", new Dictionary<string, object> { ["name"] = doc.Name }));
    }
    public void DeletePreset(string id) {
        if (Presets is not { } ps) return;
        var doc = ps.Document(id); if (doc.Builtin) return;
        string? box = ps.Delete(id);
        History.Record(Loc.T("undo.presetDeleted", new Dictionary<string, object> { ["name"] = doc.Name }), Project, null, null,
            () => { if (box is {} p && File.Exists(p)) ps.Restore(p); PresetsChanged?.Invoke(); },
            () => { try { box = ps.Delete(id); } catch (PresetError) { } PresetsChanged?.Invoke(); });
        PresetsChanged?.Invoke(); Status = Loc.T("preset.trashed", new Dictionary<string, object> { ["name"] = doc.Name });
    }
    /// <summary>
    /// Hiding is not an undo step.
    /// </summary>
    public void HidePreset(string id, bool hidden) { Presets?.SetHidden(id, hidden); PresetsChanged?.Invoke(); Status = Loc.T(hidden ? "preset.hidden" : "preset.unhidden"); }
    public bool RenamePreset(string id, string title) {
        // A blank title is refused. Otherwise the title is trimmed before renaming.
        if (Presets is not { } ps || string.IsNullOrWhiteSpace(title)) return false;
        try { ps.Rename(id, title.Trim()); }
        catch (Exception ex) when (ex is PresetError or IOException) {
            Status = Loc.T("preset.renameFailed", new Dictionary<string, object> { ["error"] = ex.Message });
            return false;
        }
        PresetsChanged?.Invoke(); Status = Loc.T("preset.renamed"); return true;
    }
    public void DuplicatePreset(string id) {
        if (Presets is not { } ps) return;
        try { var copy = ps.Duplicate(id); Status = Loc.T("preset.copied", new Dictionary<string, object> { ["file"] = Path.GetFileName(copy) }); }
        catch (Exception ex) when (ex is PresetError or IOException) {
            Status = Loc.T("preset.copyFailed", new Dictionary<string, object> { ["error"] = ex.Message });
        }
        PresetsChanged?.Invoke();
    }
    public void ExportPreset(string id, string dest) {
        if (Presets is not { } ps) return;
        try { var p = ps.Export(id, dest); Status = Loc.T("preset.exported", new Dictionary<string, object> { ["file"] = Path.GetFileName(p) }); }
        catch (Exception ex) when (ex is PresetError or IOException or UnauthorizedAccessException) {
            Status = Loc.T("preset.exportFailed", new Dictionary<string, object> { ["error"] = ex.Message });
        }
    }


    public async Task<(int Added, List<string> Lines)> ImportPresets(IEnumerable<string> files, Func<string, Task<PresetConflict?>> ask) {
        var lines = new List<string>(); var added = 0;
        if (Presets is not { } ps) return (0, lines);
        foreach (var f in files) {
            try {
                PresetImportResult r;
                // The first try only asks, so an existing id is never replaced silently.
                try { r = ps.Import(f, PresetConflict.Ask); }
                catch (PresetError ex) when (ex.IdTaken) {
                    // A taken id is never overwritten without asking.
                    if (await ask(ex.Message) is not { } res) continue;
                    r = ps.Import(f, res);
                    if (r.Action == "cancelled") continue;
                    // The report line names the id and what was done; warnings follow, indented.
                    added++; lines.Add("✓ " + r.Id + " — " + r.Action); lines.AddRange(r.Warnings.Select(w => "   " + w));
                    continue;
                }
                if (r.Action == "cancelled") continue;
                added++; lines.Add("✓ " + r.Id);
                lines.AddRange(r.Warnings.Select(w => "   " + w));
            } catch (Exception ex) when (ex is PresetError or IOException) { lines.Add("✕ " + Path.GetFileName(f) + ": " + ex.Message); }
        }
        // Profiles are re-read once after the whole batch, even when nothing was added.
        Profiles.Invalidate();
        ProfilesImported?.Invoke();
        PresetsChanged?.Invoke();
        return (added, lines);
    }


    /// Fired when the project's crop gate changed.
    public event Action? CropGateChanged;
}
