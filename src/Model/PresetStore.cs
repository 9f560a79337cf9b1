using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Daltarel.Core.Engine;

// A preset is a portable, versioned JSON file that records how every adjustable is set. The
// user's own profiles it references (film, lens, paper, filters) are snapshotted INSIDE the
// file, so a preset carries along what it leans on; built-in profiles are referenced by name.
namespace Daltarel.Core.Model;

/// <summary>
/// The preset store: Built-ins read from the profile tree, user presets and the user's profiles
/// in the user tree, plus a hidden index. The store's job is management; rendering a preset is
/// <see cref="ProcessOps.ApplyPreset"/>.
/// </summary>
public sealed class PresetStore
{
    private readonly ProfileStore _profiles;
    private readonly string _userRoot;

    public PresetStore(ProfileStore profiles, string userRoot)
    {
        _profiles = profiles;
        _userRoot = userRoot;
    }

    /// <summary>
    /// A preset's id is its file name without the extension.
    /// </summary>
    public string UserDir => Path.Combine(_userRoot, "presets");
    public string TrashDir => Path.Combine(_userRoot, "trash", "presets");
    private string HiddenFile => Path.Combine(_userRoot, "hidden_presets.json");

    public HashSet<string> HiddenIds()
    {
        try
        {
            // A missing file or a top-level value that is not an array means nothing is hidden.
            // Null and empty entries are dropped, and duplicates collapse into the set.
            if (File.Exists(HiddenFile) &&
                JsonNode.Parse(File.ReadAllBytes(HiddenFile)) is JsonArray a)
                return a.Select(n => n?.GetValue<string>() ?? "").Where(s => s.Length > 0)
                        .ToHashSet(StringComparer.Ordinal);
        }
        catch (JsonException) { /* unreadable index = nothing hidden */ }
        return new HashSet<string>(StringComparer.Ordinal);
    }

    private void WriteHidden(IEnumerable<string> ids)
    {
        Directory.CreateDirectory(_userRoot);
        // Ids are written in ordinal order, so the same set always produces the same file.
        var a = new JsonArray(ids.Order(StringComparer.Ordinal).Select(i => (JsonNode?)i).ToArray());
        File.WriteAllBytes(HiddenFile,
            Encoding.UTF8.GetBytes(ZJson.Write(a)));
    }

    /// <summary>Hide (or show again) a built-in; deleting a user preset removes the file instead.</summary>
    public void SetHidden(string id, bool hidden)
    {
        var h = HiddenIds();
        // This reads, changes and rewrites the index. Hiding an id twice, or showing one that is
        // not hidden, still rewrites the same content.
        if (hidden) h.Add(id); else h.Remove(id);
        WriteHidden(h);
    }

    public List<PresetEntry> Entries(bool includeHidden = false)
    {
        // Entries come back sorted by id with ordinal comparison. When built-ins and user files
        // share an id, the later insert wins.
        var all = new SortedDictionary<string, PresetEntry>(StringComparer.Ordinal);
        foreach (string id in _profiles.BuiltinNames("presets"))
            all[id] = new PresetEntry(id, null, true, false);
        // Files are visited in ordinal order, so with both "a.json" and "a.zpreset" present,
        // "a.zpreset" comes later and is the one kept.
        if (Directory.Exists(UserDir))
            foreach (string f in Directory.EnumerateFiles(UserDir).Order(StringComparer.Ordinal))
            {
                string ext = Path.GetExtension(f);
                if (ext is not (".json" or ".zpreset")) continue;
                string id = Path.GetFileNameWithoutExtension(f);
                all[id] = new PresetEntry(id, f, false, false);   // the user's file shadows the built-in
            }
        var hidden = HiddenIds();
        // Hiding is by id, so a hidden id also hides the user file that shadows the built-in.
        return all.Values.Select(e => e with { Hidden = hidden.Contains(e.Id) })
                  .Where(e => includeHidden || !e.Hidden).ToList();
    }

    /// <summary>Drop index entries that point at nothing — neither a built-in nor a user file
    /// exists for them any more; returns the dropped ids.</summary>
    public HashSet<string> PruneHidden()
    {
        var h = HiddenIds();
        // With an empty index this returns without touching the file.
        if (h.Count == 0) return new HashSet<string>();
        var known = _profiles.BuiltinNames("presets").ToHashSet(StringComparer.Ordinal);
        // Here every file's stem counts as known, whatever its extension.
        if (Directory.Exists(UserDir))
            foreach (string f in Directory.EnumerateFiles(UserDir))
                known.Add(Path.GetFileNameWithoutExtension(f));
        var stale = h.Where(id => !known.Contains(id)).ToHashSet(StringComparer.Ordinal);
        if (stale.Count > 0) WriteHidden(h.Except(stale));
        return stale;
    }

    public PresetEntry? Entry(string idOrPath)
    {
        // An argument counts as a path only if it has a preset extension and the file exists.
        // Anything else is looked up as an id, hidden ones included.
        if (Path.GetExtension(idOrPath) is ".json" or ".zpreset" && File.Exists(idOrPath))
            return new PresetEntry(Path.GetFileNameWithoutExtension(idOrPath), idOrPath, false, false);
        return Entries(includeHidden: true).FirstOrDefault(e => e.Id == idOrPath);
    }

    public PresetDocument Document(string idOrPath)
    {
        var e = Entry(idOrPath)
            ?? throw new PresetError(Loc.T("preset.err.notFound", ("id", idOrPath)));
        // A built-in with no bytes gives an empty buffer, which goes to Decode unchanged.
        byte[] raw = e.Path is { } p ? File.ReadAllBytes(p)
                                     : _profiles.Bytes("presets", e.Id) ?? [];
        var doc = PresetDocument.Validate(PresetDocument.Decode(raw), _profiles, allowEmbedded: true);
        doc.Builtin = e.Builtin;
        doc.Path = e.Path;
        return doc;
    }

    /// <summary>Snapshot the active profiles' definitions into a preset's embedded map (Built-ins by
    /// name reference; the user's own by value).</summary>
    private JsonObject EmbedUserProfiles(string? stock, string? lens, string? paper, JsonObject opts)
    {
        var embedded = new JsonObject();
        void grab(string kind, string? name)
        {
            // Built-ins stay referenced by name, and a user profile that no longer loads is left
            // out without error.
            if (string.IsNullOrEmpty(name) || _profiles.IsBuiltIn(kind, name)) return;
            JsonObject? p = _profiles.Load(kind, name);
            if (p is null) return;
            if (embedded[kind] is not JsonObject bag)
                embedded[kind] = bag = new JsonObject();
            // The definition is deep-cloned so the embedded copy is detached from the node the
            // store returned.
            bag[name] = p.DeepClone();
        }
        grab("films", stock); grab("lenses", lens); grab("papers", paper);
        // Several filter keys may name the same profile. It is stored once under its name.
        foreach (string k in new[] { "filter", "filter_cut", "filter_diffusion", "filter_rays", "filter_grad" })
            grab("filters", ZJson.Str(opts, k));
        return embedded;
    }

    /// <summary>Capture current settings into a preset document, restricted to the given
    /// blocks (keeping PresetBlocks.Order).</summary>
    public PresetDocument Make(string id, string name, ProcessSettings p,
                               IEnumerable<PresetBlock>? blocks = null, string? notes = null)
    {
        // The result keeps PresetBlocks.Order whatever order the caller gives. Null means every
        // block, and an empty list means none.
        var chosen = PresetBlocks.Order.Where(b => (blocks ?? PresetBlocks.Order).Contains(b)).ToList();
        var keys = PresetBlocks.Keys(chosen);
        var json = new JsonObject
        {
            ["format"] = PresetSchema.FormatVersion,
            ["id"] = PresetSchema.Slug(id),
            ["name"] = name,
            ["blocks"] = new JsonArray(chosen.Select(b => (JsonNode)PresetBlocks.Raw(b)).ToArray()),
        };
        if (!string.IsNullOrEmpty(notes)) json["notes"] = notes;
        if (keys.Contains("stock")) json["stock"] = p.Stock;
        if (keys.Contains("lens")) json["lens"] = p.Lens;
        if (keys.Contains("paper")) json["paper"] = p.Paper;
        var opts = new JsonObject();
        foreach (var (k, v) in p.Options.O)
            if (keys.Contains(k) && !PresetSchema.Never.Contains(k)) opts[k] = v?.DeepClone();
        json["opts"] = opts;
        var doc = new PresetDocument(json);
        // Profiles are embedded from the filtered opts, so a filter profile is bundled only when
        // its block is part of the preset.
        JsonObject ed = EmbedUserProfiles(
            keys.Contains("stock") ? p.Stock : null,
            keys.Contains("lens") ? p.Lens : null,
            keys.Contains("paper") ? p.Paper : null,
            opts);
        if (ed.Count > 0) doc.Json["embedded"] = ed;
        return doc;
    }

    /// <summary>Save to the user preset folder (or the given path); returns the path written.</summary>
    public string Write(PresetDocument doc, string? path = null)
    {
        // By default the file goes in the user folder as "<id>.zpreset", replacing any file
        // already there.
        string dest = path ?? Path.Combine(UserDir, doc.Id + ".zpreset");
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        File.WriteAllBytes(dest, doc.Encoded());
        return dest;
    }

    /// <summary>Move a user preset to trash (recoverable); returns the trash path.</summary>
    public string Delete(string id)
    {
        var e = Entry(id)
            ?? throw new PresetError(Loc.T("preset.err.notFound", ("id", id)));
        // Only preset files on disk can be trashed. Built-ins can be hidden instead.
        if (e.Builtin || e.Path is not { } p)
            throw new PresetError(Loc.T("preset.err.builtinDelete", ("id", id)));
        Directory.CreateDirectory(TrashDir);
        // The millisecond prefix keeps repeated trashings of the same file name apart. Restore
        // strips it.
        string dest = Path.Combine(TrashDir,
            $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Path.GetFileName(p)}");
        File.Move(p, dest);
        return dest;
    }

    public string Restore(string trashed)
    {
        // Only the first leading "<digits>_" is removed, so "5_7_look.zpreset" is restored as
        // "7_look.zpreset".
        string name = System.Text.RegularExpressions.Regex.Replace(Path.GetFileName(trashed), @"^\d+_", "");
        string dest = Path.Combine(UserDir, name);
        Directory.CreateDirectory(UserDir);
        // A user preset with the same file name is replaced.
        File.Move(trashed, dest, overwrite: true);
        return dest;
    }

    public void Rename(string id, string title)
    {
        var doc = Document(id);
        if (doc.Builtin || doc.Path is not { } p)
            throw new PresetError(Loc.T("preset.err.builtinRename", ("id", id)));
        doc.SetName(title);
        // The renamed document is written back to the file it came from, keeping that path and
        // extension.
        Write(doc, p);
    }

    /// <summary>Copy with a new id (and a "copy" suffix on name unless one is given).</summary>
    public string Duplicate(string id, string? newId = null)
    {
        var doc = Document(id);
        var taken = Entries(true).Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
        // A newId that is already taken is not kept. Numbering goes on from "<id>_copy_2",
        // "<id>_copy_3", and so on.
        string cand = PresetSchema.Slug(newId ?? id + "_copy");
        int n = 2;
        while (taken.Contains(cand)) { cand = PresetSchema.Slug($"{id}_copy_{n}"); n++; }
        doc.SetId(cand);
        if (newId is null) doc.SetName(doc.Name + Loc.T("preset.copySuffix"));
        // The copy is always written as a user file in the preset folder.
        doc.Builtin = false;
        return Write(doc);
    }

    public string Export(string id, string dest)
    {
        var doc = Document(id);
        string path = dest;
        // A directory gets "<id>.zpreset" inside it. A path without a preset extension gets
        // ".zpreset" appended, so "out/look" becomes "out/look.zpreset". An existing file is
        // overwritten.
        if (Directory.Exists(dest))
            path = Path.Combine(dest, doc.Id + ".zpreset");
        else if (Path.GetExtension(dest) is not (".json" or ".zpreset"))
            path = dest + ".zpreset";
        File.WriteAllBytes(path, doc.Encoded());
        return path;
    }

    /// <summary>
    /// Import a portable file. Its embedded profiles are installed first, and one whose name
    /// clashes with a built-in is stored under a name suffixed with the preset's id instead (the
    /// file's selections are rewritten to point at it; note: PROFILE_RENAMED).
    /// </summary>
    public PresetImportResult Import(string src, PresetConflict onConflict = PresetConflict.Ask)
    {
        byte[] raw;
        try { raw = File.ReadAllBytes(src); }
        catch (IOException) { throw new PresetError(Loc.T("preset.err.unreadable", ("file", Path.GetFileName(src)))); }
        var doc = PresetDocument.Validate(PresetDocument.Decode(raw), _profiles, allowEmbedded: true);

        string outcome = "added";
        string id = doc.Id;
        // Hidden presets and built-ins count as taken ids.
        if (Entry(id) is not null)
            switch (onConflict)
            {
                case PresetConflict.Ask:
                    // The idTaken error lets the caller ask the user and call again with a chosen
                    // conflict mode.
                    throw new PresetError(Loc.T("preset.idTaken", ("id", id)), idTaken: true);
                case PresetConflict.Cancel:
                    return new PresetImportResult("cancelled", id, null, doc.Warnings);
                case PresetConflict.Copy:
                    var taken = Entries(true).Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
                    int n = 2;
                    while (taken.Contains($"{id}_{n}")) n++;
                    doc.SetId($"{id}_{n}"); doc.SetName($"{doc.Name} ({n})");
                    outcome = "copied";
                    break;
                // Any other mode replaces. The written user file overwrites a same-id user file or
                // shadows a same-id built-in.
                default:
                    outcome = "replaced";
                    break;
            }

        // Profiles are installed before the preset is written; if installing or saving fails
        // partway, the profiles installed so far are removed again.
        var installed = new List<string>();
        var renames = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // The work happens on a copy. Bags of unknown kinds, and values that are not objects,
            // stay in it unchanged.
            var embedded = ZJson.Clone(doc.Embedded);
            // The keys are materialised first because the loop reassigns embedded[kind].
            foreach (var (kind, node) in embedded.ToList())
            {
                if (node is not JsonObject bag || !ProfileStore.Kinds.Contains(kind)) continue;
                var keep = new JsonObject();
                foreach (var (name, def) in bag.ToList())
                {
                    string saved = name;
                    if (_profiles.IsBuiltIn(kind, name))
                    {
                        // The suffix uses the id as it stands after any Copy renaming, so profile
                        // "x" in preset "look_2" is saved as "x__look_2".
                        saved = name + "__" + doc.Id;
                        renames[kind + "/" + name] = saved;   // same profile under a new name
                        doc.Warnings.Add(Loc.T("preset.note.profileRenamed",
                            ("name", name), ("kind", kind), ("saved", saved)));
                    }
                    // Each saved path is recorded so a later failure can delete it.
                    installed.Add(_profiles.SaveUserProfile(kind, saved, Encoding.UTF8.GetBytes(ZJson.Write(def))));
                    keep[saved] = def?.DeepClone();
                }
                embedded[kind] = keep;
            }
            // Re-point the selections that referenced a renamed profile: "films" holds stocks,
            // and the filter selections live in opts.
            if (renames.Count > 0)
            {
                foreach (var (key, kind) in new[] { ("stock", "films"), ("lens", "lenses"), ("paper", "papers") })
                {
                    string? cur = ZJson.Str(doc.Json, key);
                    if (cur is not null && renames.TryGetValue(kind + "/" + cur, out string? r))
                        doc.Json[key] = r;
                }
                var opts = ZJson.Clone(doc.Opts);
                foreach (string key in new[] { "filter", "filter_cut", "filter_diffusion", "filter_rays", "filter_grad" })
                {
                    string? cur = ZJson.Str(opts, key);
                    if (cur is not null && renames.TryGetValue("filters/" + cur, out string? r))
                        opts[key] = r;
                }
                doc.SetOpts(opts);
            }
            if (embedded.Count > 0) doc.Json["embedded"] = embedded;
            string path = Write(doc);
            return new PresetImportResult(outcome, doc.Id, path, doc.Warnings);
        }
        catch (Exception ex) when (ex is not PresetError)
        {
            foreach (string f in installed) File.Delete(f);
            throw new PresetError(Loc.T("preset.err.importFailed", ("file", Path.GetFileName(src)), ("error", ex.Message)));
        }
    }
}
