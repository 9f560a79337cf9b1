using Daltarel.Core.Model;
using System.Text.Json.Nodes;

namespace Daltarel.Core.Engine;

public sealed partial class AppModel {
    /// Clipboard access; reads nothing and writes nowhere until set.
    public Func<string?> ReadClipboard { get; set; } = () => null;
    /// <summary>
    /// The default writer drops the text.
    /// </summary>
    public Action<string> WriteClipboard { get; set; } = _ => { };

    /// Cmd+C / Cmd+V on the library, and the settings menu's Copy/Paste.
    public Frame? SettingsSource => CurrentFrame;
    /// Whether there's anything that can be copied: the current image with its
    /// own process.
    public bool CanCopySettings => SettingsSource?.Process != null;
    /// The frames a paste lands on: the current one in the develop screen,
    /// the action's usual targets on the library.
    public List<Guid> SettingsTargets => Screen == ScreenKind.Develop
        ? (Cursor is {} c ? [c] : [])
        : ActionTargets;

    /// The clipboard payload: the process in a versioned envelope, without
    /// the frame-only options.
    public static string SettingsEnvelope(ProcessSettings s) {
        // A deep copy: the removals below must leave the work process untouched.
        var specimen = ZJson.Clone(s.Raw);
        // Frame-only options are removed from the copy, never from the frame itself.
        if (specimen["options"] is JsonObject options)
            foreach (var k in PresetSchema.FrameOnly)
                options.Remove(k);
        return ZJson.Write(new JsonObject {
            ["daltarelSettings"] = 1, ["app"] = "Daltarel",
            ["process"] = specimen,
        });
    }

    /// Reads a settings envelope; null when the text isn't one.
    public static ProcessSettings? ParseSettings(string text) {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try {
            // The marker only has to be present; its value isn't compared.
            if (JsonNode.Parse(text) is not JsonObject o || o["daltarelSettings"] == null
                || o["process"] is not JsonObject p) return null;
            // A clone, so the settings don't share nodes with the parsed text.
            var s = ProcessSettings.From(ZJson.Clone(p));
            // The envelope never carries one frame's own options into
            // another; they are stripped at the boundary.
            foreach (var k in PresetSchema.FrameOnly) s.Options.O.Remove(k);
            return s;
        } catch (System.Text.Json.JsonException) { return null; }
    }

    /// Whether a paste has targets and the clipboard holds settings.
    public bool CanPasteSettings => SettingsTargets.Count > 0 && ParseSettings(ReadClipboard()) != null;

    /// ⌘C: this frame's process onto the clipboard.
    public void CopySettings() {
        // A frame on the project default has nothing of its own to copy.
        if (SettingsSource is not { Process: {} p }) return;
        WriteClipboard(SettingsEnvelope(p));
    }
    /// ⌘V: the clipboard's process onto each target; each target's crop
    /// window follows a format change. One undo step covers the lot.
    public void PasteSettings() {
        var targets = SettingsTargets; if (targets.Count == 0) return;
        if (ParseSettings(ReadClipboard()) is not { } s) return;
        RegisterUndo(targets.Count > 1 ? Loc.T("clipboard.paste.many", targets.Count) : Loc.T("clipboard.paste.one"));
        foreach (var id in targets) if (Project.Frame(id) is {} f) {
            // The aspect must be read before the process is replaced.
            var prev = Crop.WindowAspect(f);   // a stock change can move the bounds
            // Each target gets its own clone, so frames never share one settings object.
            f.Process = s.Clone(); f.ExportedAt = null;
            Crop.ApplyFormatWindowAfterChange(f, prev, true);
            FrameChanged?.Invoke(id);
        }
        Changed?.Invoke();
    }

    /// Copies some blocks of this frame's process to the clipboard, as a
    /// preset document.
    public void CopyBlock(IReadOnlyCollection<PresetBlock> blocks, string title) {
        if (SettingsSource is not { Process: {} proc } || Presets is not { } ps) return;
        var doc = ps.Make("block", Loc.T("clipboard.blockPreset", new Dictionary<string, object> { ["title"] = title }), proc, blocks, null);
        doc.Json.Remove("embedded");   // a pasted block is a reference: the clipboard stays small
        WriteClipboard(ZJson.Write(new JsonObject {
            ["daltarelBlock"] = 1,
            ["app"] = "Daltarel",
            ["title"] = title,
            ["preset"] = ZJson.Clone(doc.Json),
        }));
    }

    /// What the clipboard holds as a block — its title and the document —
    /// or null.
    public (string Title, PresetDocument Document)? BlockInClipboard {
        get {
            var text = ReadClipboard();
            if (string.IsNullOrWhiteSpace(text)) return null;
            try {
                // A document that fails validation counts as no block.
                if (JsonNode.Parse(text) is not JsonObject o || o["daltarelBlock"] == null || o["preset"] is not JsonObject j)
                    return null;
                return (ZJson.Str(o, "title") ?? "", PresetDocument.Validate(j, Profiles, true));
            } catch (Exception ex) when (ex is System.Text.Json.JsonException or PresetError) {
                return null;
            }
        }
    }

    /// The clipboard's block onto each settings target — or onto `ids` when
    /// given. A frame's own preset name survives. One undo step.
    public void PasteBlock(IReadOnlyList<Guid>? ids = null) {
        var targets = ids ?? SettingsTargets;
        if (targets.Count == 0 || BlockInClipboard is not { } payload) return;
        RegisterUndo(targets.Count > 1
            ? Loc.T("clipboard.pasteBlock.many", new Dictionary<string, object> { ["title"] = payload.Title, ["frames"] = Project.FramesCount(targets.Count) })
            : Loc.T("clipboard.pasteBlock.one", new Dictionary<string, object> { ["title"] = payload.Title }));
        foreach (var id in targets) if (Project.Frame(id) is {} f) {
            var s = Project.DisplayProcess(f).Clone();
            var name = s.PresetName;                  // an image's own preset name survives
            ProcessOps.ApplyPreset(s, payload.Document, null, Profiles);
            // A frame that keeps its preset name is flagged as modified, since it no longer
            // matches that preset exactly.
            s.PresetName = name; s.Modified = name != null;
            var prev = Crop.WindowAspect(f);
            f.Process = s; f.ExportedAt = null;
            Crop.ApplyFormatWindowAfterChange(f, prev, true);
            FrameChanged?.Invoke(id);
        }
        Changed?.Invoke();
    }

    /// How many other frames already carry a process of their own.
    public int OwnProcessesExcept(Guid id) => Project.Frames.Count(f => f.Process != null && f.Id != id);

    /// Copies one frame's process to every frame — with `overwrite`, also to
    /// those with a process of their own. One undo step.
    public void ApplyToAll(Guid from, bool overwrite) {
        if (Project.Frame(from)?.Process is not {} p) return;
        RegisterUndo(Loc.T("undo.applyAll"));
        // Without overwrite, only frames on the project default are touched.
        foreach (var f in Project.Frames) if (overwrite || f.Process == null) {
            // Identical settings are skipped, the source frame among them. Their export mark and
            // picture stay as they were.
            if (f.Process is {} own && own.ContentEquals(p)) continue;
            var prev = Crop.WindowAspect(f);   // a stock change can move the bounds
            f.Process = p.Clone(); f.ExportedAt = null;
            Crop.ApplyFormatWindowAfterChange(f, prev, true);
            FrameChanged?.Invoke(f.Id);
        }
        Changed?.Invoke();
    }
    /// One step: every target's own process is dropped.
    public void ResetSettings(IReadOnlyList<Guid>? ids = null) {
        // Frames already on the project default are left out. With none left, no step is recorded.
        var targets = (ids ?? SettingsTargets).Where(id => Project.Frame(id)?.Process != null).ToList();
        if (targets.Count == 0) return;
        RegisterUndo(targets.Count > 1 ? Loc.T("undo.resetSettingsMany", new Dictionary<string, object> { ["n"] = targets.Count }) : Loc.T("undo.resetSettings"));
        foreach (var id in targets) { var f = Project.Frame(id)!; f.Process = null; f.ExportedAt = null; FrameChanged?.Invoke(id); }
        Changed?.Invoke();
    }

}
