using Daltarel.Core.Model;
using System.Text.Json.Nodes;

namespace Daltarel.Core.Engine {

public sealed partial class AppModel {

    // MARK: Chrome (UI chrome)
    // The hidden-chrome level is kept per screen: the grid and the develop
    // screen each keep their own.
    private readonly Dictionary<ScreenKind, int> _hiddenChrome = new();
    /// <summary>
    /// A screen that was never toggled reads as level 0, everything shown.
    /// </summary>
    public int HiddenChrome(ScreenKind s) => _hiddenChrome.GetValueOrDefault(s);

    /// The panels are hidden (level 1 or deeper).
    public bool PanelsHidden => HiddenChrome(Screen) >= 1;
    /// Deep full screen: the titles are hidden too.
    public bool TitleHidden => HiddenChrome(Screen) >= 2;

    /// The plain toggle switches between shown and level 1, the deep one
    /// between shown and level 2.
    public void ToggleChrome(bool deep) {
        // Each toggle leaves its own level or enters it from any other. With the deep toggle,
        // level 1 goes to 2. With the plain toggle, level 2 goes to 1.
        int s = HiddenChrome(Screen);
        _hiddenChrome[Screen] = deep
            ? (s == 2 ? 0 : 2)
            : (s == 1 ? 0 : 1);
        ChromeChanged?.Invoke();
    }
    /// <summary>
    /// Only the current screen's level is reset; the other screen keeps its own.
    /// </summary>
    public void ShowChrome() { _hiddenChrome[Screen] = 0; ChromeChanged?.Invoke(); }

    /// The strip of hints under the picture; the choice is kept in the app
    /// settings.
    public bool HudVisible {
        // Every read builds a fresh AppSettings. A key that was never stored counts as visible.
        get => new AppSettings().GetBool("hudVisible") ?? true;
        set {
            // The choice is saved at once, not with the project.
            var s = new AppSettings();
            s.Set("hudVisible", value);
            s.Save();
            ChromeChanged?.Invoke();
        }
    }
    public event Action? ChromeChanged;

    // -----------------------------------------------------------------------
    // MARK: Screens and actions

    public ScreenKind Screen { get; private set; } = ScreenKind.Grid;
    public bool AdvanceAfterMark { get; set; }
    /// Show the original image instead of the developed one.
    public bool ShowOriginals { get; set; }
    /// The project file's folder — relative paths resolve from it.
    public string? ProjectDir { get; set; }
    /// The status line's text.
    public string Status { get; private set; } = "";
    /// <summary>
    /// Sets the text only and fires no event.
    /// </summary>
    public void Tell(string text) => Status = text;

    /// Fires when the state changes — a plain event on the state, no message
    /// bus.
    public event Action? Changed;
    /// Fires on a screen change.
    public event Action? ScreenChanged;
    /// Notify after touching a property of something the model holds (a
    /// frame).
    public void Notify() => Changed?.Invoke();
    /// Thumbnail size on the contact sheet, kept in the project.
    public const double ThumbMin = 4 * 30, ThumbMax = 28 * 30, ThumbDefault = 220, ThumbStep = 40;
    /// The size changed — whoever is showing it refits.
    public event Action? ThumbSizeChanged;
    public void SetThumbSize(double v) {
        // Out-of-range values are pulled in rather than refused. For example, 1000 becomes 840
        // (ThumbMax = 28 * 30) and 50 becomes 120.
        v = Math.Clamp(v, ThumbMin, ThumbMax);
        // The event fires only on a real change, so listeners don't refit for nothing.
        if (v != Project.ThumbSize) { Project.ThumbSize = v; ThumbSizeChanged?.Invoke(); }
    }

    // -----------------------------------------------------------------------
    // MARK: Project and selection

    private Project _project = new();
    public Project Project {
        get => _project;
        // A new project starts clean: no undo history, no selection or anchor, and file states
        // rechecked before NormalizeSelection puts the cursor on the first shown frame.
        set { _project = value; History.Clear(); _selection.Clear(); _cursor = null; Anchor = null; _states.Clear(); RefreshFileStates(); NormalizeSelection(); Screen = ScreenKind.Grid; ScreenChanged?.Invoke(); Changed?.Invoke(); }
    }

    /// The single current frame. Setting it also adds it to the selection.
    private Guid? _cursor;
    /// <summary>
    /// Setting the cursor adds it to the selection but never removes the old one, and it leaves the
    /// anchor alone. Setting null leaves the selection as it was.
    /// </summary>
    public Guid? Cursor { get => _cursor; set { _cursor = value; if (value is {} v) _selection.Add(v); } }

    // MARK: Selection

    private readonly HashSet<Guid> _selection = new();
    public Guid? Anchor { get; private set; }
    public IReadOnlySet<Guid> Selection => _selection;

    /// <summary>
    /// The cursor and anchor are untouched, so callers set them to match.
    /// </summary>
    public void SetSelection(IEnumerable<Guid> ids) { _selection.Clear(); _selection.UnionWith(ids); }

    /// <summary>
    /// A new list on every read.
    /// </summary>
    public List<Frame> VisibleFrames => Project.VisibleFrames.ToList();
    public List<Guid> VisibleIds => Project.VisibleFrames.Select(f => f.Id).ToList();
    public bool HasFrames => Project.Frames.Count > 0;
    /// <summary>
    /// Null both when there is no cursor and when the cursor's frame is no longer in the project.
    /// </summary>
    public Frame? CurrentFrame => Cursor is {} id ? Project.Frame(id) : null;

    /// The undo history of the project.
    public History History { get; } = new();

    /// Record the current state (called **before** changing). `key` glues
    /// several **consecutive** changes into one step — moving a knob one
    /// notch at a time is one change, not thirty steps of undo.
    public void RegisterUndo(string name, string? key = null) =>
        History.Record(name, Project, key);

    /// <summary>
    /// With nothing to undo or redo, the step is null and nothing happens.
    /// </summary>
    public void Undo() => ApplyStep(History.Undo(Project));
    public void Redo() => ApplyStep(History.Redo(Project));
    private void ApplyStep(History.Step? s) {
        if (s == null) return;
        // The step's own action, such as restoring a preset file, runs before the project snapshot
        // is adopted.
        s.Action?.Invoke();
        ApplySnapshot(s.Snapshot);
        Status = Loc.T("status.undone", new Dictionary<string, object> { ["name"] = s.Name });
    }
    /// Adopt a state of the project — undo and redo alike. The snapshot is
    /// merged into the live project.
    public event Action? SnapshotApplied;
    public void ApplySnapshot(byte[] snapshot) {
        // The field is written directly, bypassing the Project setter, so history, file states and
        // the screen survive an undo.
        _project = History.Merged(snapshot, _project, Profiles);
        // A cursor on a frame the snapshot doesn't hold is dropped.
        if (Cursor is {} c && Project.Frame(c) == null) _cursor = null;
        // Selected frames the snapshot no longer shows are dropped here, and a missing cursor is
        // replaced.
        NormalizeSelection();
        // Once no frames are left, the develop screen has nothing to show.
        if (!HasFrames && Screen != ScreenKind.Grid) SetScreen(ScreenKind.Grid);
        SnapshotApplied?.Invoke();
        Changed?.Invoke();
    }

    // -----------------------------------------------------------------------
    // MARK: Selection operations

    /// Clicking without modifiers: one frame, and the anchor — the point
    /// shift+click extends from — moves here.
    public void SelectOnly(Guid id) { _selection.Clear(); _selection.Add(id); Anchor = id; _cursor = id; }

    /// Shift+click / arrow keys with shift: the range from the anchor or
    /// cursor to the given frame, **on top** of what's already selected.
    /// If there's no anchor yet, it's like a plain click.
    /// - Parameter to: the frame shift+clicked, or at the arrows — where
    /// the cursor moves.
    public void ExtendSelection(Guid to) {
        var vis = VisibleIds;
        // No starting point, or either end hidden by the filter, falls back to a plain click.
        if ((Anchor ?? Cursor) is not {} a || !vis.Contains(a) || !vis.Contains(to)) { SelectOnly(to); return; }
        // Cut the old range out before drawing the new one: going back toward
        // the anchor must not leave the stepped-over tail selected. `Anchor`
        // stays put — the fixed end of the range.
        var c = Cursor ?? a;
        if (vis.Contains(c)) _selection.ExceptWith(Range(vis, a, c));
        // With visible A B C D E, anchor B and cursor E, extending to C removes B..E and adds
        // B..C. Frames selected outside that range stay.
        _selection.UnionWith(Range(vis, a, to));
        _cursor = to;
    }
    private static IEnumerable<Guid> Range(List<Guid> vis, Guid a, Guid b) {
        var ia = vis.IndexOf(a); var ib = vis.IndexOf(b);
        // Inclusive at both ends in visible order, whichever way round. Indexes 4 and 1 give
        // GetRange(1, 4), which is items 1 to 4. Either end missing gives an empty range.
        return ia < 0 || ib < 0 ? Array.Empty<Guid>() : vis.GetRange(Math.Min(ia, ib), Math.Abs(ia - ib) + 1);
    }

    /// cmd+click: toggle one frame. The anchor moves here either way, so a
    /// later shift+click starts from the frame last touched.
    public void ToggleSelection(Guid id) {
        // The anchor moves even when the toggle below is refused.
        Anchor = id;
        if (!_selection.Contains(id)) { _selection.Add(id); _cursor = id; return; }
        // The last selected frame can't be toggled off, so this path never empties the selection.
        if (_selection.Count <= 1) return;
        _selection.Remove(id);
        // The cursor can't stay on a frame that's no longer selected: it
        // moves to the nearest selected one.
        if (Cursor != id) return;
        var vis = VisibleIds;
        var idx = vis.IndexOf(id);
        // A cursor out of view has no neighbours, so any selected frame will do.
        if (idx < 0) { _cursor = _selection.First(); return; }
        // The nearest selected frame after it wins, then the nearest before. The cast to Guid?
        // makes a miss give null, so the ?? chain moves on.
        _cursor = vis.Skip(idx + 1).Cast<Guid?>().FirstOrDefault(x => _selection.Contains(x!.Value))
               ?? vis.Take(idx).Cast<Guid?>().LastOrDefault(x => _selection.Contains(x!.Value))
               ?? _selection.First();
    }

    /// ⌘A in the library — everything shown. The anchor goes to the first
    /// shown frame; the cursor stays put if it's still in view.
    public void SelectAllVisible() {
        var vis = VisibleIds;
        // With nothing shown, the selection is left as it was.
        if (vis.Count == 0) return;
        _selection.Clear(); _selection.UnionWith(vis);
        Anchor = vis[0];
        if (Cursor is not {} c || !vis.Contains(c)) Cursor = vis[0];
    }

    /// What ⌘A selects: the text of a focused field, the frames on a grid
    /// that has some, or nothing.
    public enum SelectAllTarget { Text, Frames, Nothing }
    public static SelectAllTarget SelectAllTargetFor(bool inTextField, ScreenKind screen, bool hasFrames, bool locked) {
        // A focused text field wins even while locked.
        if (inTextField) return SelectAllTarget.Text;
        if (locked) return SelectAllTarget.Nothing;
        return screen == ScreenKind.Grid && hasFrames ? SelectAllTarget.Frames : SelectAllTarget.Nothing;
    }

    /// Collapse the selection to the cursor.
    public void CollapseSelection() { if (Cursor is {} c) SelectOnly(c); }

    /// Marquee drag over the sheet: `hit` is every frame whose tile
    /// overlaps the rectangle, added to `baseSet`. An empty result collapses
    /// the selection to the cursor.
    public void SelectMarquee(IReadOnlySet<Guid> hit, IReadOnlySet<Guid>? baseSet = null) {
        var vis = VisibleIds;
        // Without a base set, the marquee replaces the selection.
        var set = new HashSet<Guid>(baseSet ?? new HashSet<Guid>());
        set.UnionWith(hit);
        // Only shown frames can end up selected, whether they came from the hit or the base.
        set.IntersectWith(vis);
        if (set.Count == 0) { CollapseSelection(); return; }
        SetSelection(set);
        // The first hit frame in visible order becomes anchor and cursor. If no hit frame is
        // shown, the cursor moves only when it fell outside the new set.
        if (vis.Cast<Guid?>().FirstOrDefault(x => hit.Contains(x!.Value)) is {} first) { Anchor = first; _cursor = first; }
        else if (Cursor is {} c && !set.Contains(c)) _cursor = vis.First(set.Contains);
    }

    /// A frame was clicked: extend, toggle or select only it.
    public void ClickFrame(Guid id, bool extend, bool toggle) {
        // Shift wins over cmd when both are held.
        if (extend) ExtendSelection(id); else if (toggle) ToggleSelection(id); else SelectOnly(id);
        Changed?.Invoke();
    }

    /// Dragging a selected frame carries the whole selection; an unselected
    /// one becomes the selection first.
    public void BeginDrag(Guid id) { if (!_selection.Contains(id)) SelectOnly(id); }

    /// Drops the selected frames that aren't in view and **keeps the anchor
    /// and cursor** that are — only when the cursor is **not** in view, or
    /// there is none, does it move to the first shown frame.
    public void NormalizeSelection() {
        // Afterwards: with frames in view, the cursor is shown and selected and the anchor is
        // selected. With none, there is no selection, cursor or anchor.
        var vis = VisibleIds;
        _selection.IntersectWith(vis);
        if (Cursor is {} c && !vis.Contains(c)) _cursor = null;
        if (_cursor == null) _cursor = vis.Count > 0 ? vis[0] : null;
        if (_cursor is {} k) {
            _selection.Add(k);
            // An anchor that dropped out of the selection is moved onto the cursor.
            if (Anchor is not {} a || !_selection.Contains(a)) Anchor = k;
        } else { _selection.Clear(); Anchor = null; }
    }

    /// Where frame actions land: the selection when it has something on the
    /// sheet's visible frames, else the cursor.
    public List<Guid> ActionTargets {
        get {
            // Targets keep the visible order, not the order of selecting. Selected frames the
            // filter hides are not targets.
            var t = VisibleIds.Where(_selection.Contains).ToList();
            if (t.Count > 0) return t;
            // The cursor is the fallback even when the filter hides it.
            return Cursor is {} c ? [c] : new();
        }
    }
    public int TargetCount => ActionTargets.Count;
    /// The count shown in toolbar and menu labels, e.g. " (3)"; empty below two.
    public string GroupSuffix(int? n = null) { var c = n ?? TargetCount; return c < 2 ? "" : $" ({c})"; }
    /// Names the frame a group action is taken from.
    public string SourceSuffix(Guid? id = null) =>
        TargetCount >= 2 && (id ?? Cursor) is {} t ? Loc.T("context.frame", new Dictionary<string, object> { ["label"] = Project.Label(t) }) : "";

    /// The context menu's contract: if the frame under the pointer is in the
    /// selection, everything works **on the selection**; otherwise on that
    /// frame alone.
    public int ContextCount(Guid id) => _selection.Contains(id) ? TargetCount : 1;
    public string ContextSuffix(Guid id) => ContextCount(id) < 2 ? "" : $" ({ContextCount(id)})";
    public string ContextSource(Guid id) =>
        ContextCount(id) < 2 ? "" : Loc.T("context.frame", new Dictionary<string, object> { ["label"] = Project.Label(id) });

    /// <summary>
    /// Matches ContextCount: the whole target list, or just this frame.
    /// </summary>
    public List<Guid> ContextTargets(Guid id) => _selection.Contains(id) ? ActionTargets : [id];

    /// Runs a context-menu action; a frame outside the selection is selected
    /// alone first.
    public void ContextAct(Guid id, Action body) { if (!_selection.Contains(id)) SelectOnly(id); body(); }

    /// The shown frame nearest to one that is about to go out of view: the
    /// next shown one in order, else the one before, else nothing.
    public Guid? NearestVisibleId(Guid id) {
        // The search walks the project order, not the visible list, because the frame itself may
        // already be hidden. An unknown id gives the first shown frame.
        var i = Project.FrameIndex(id);
        if (i < 0) return Project.VisibleFrames.FirstOrDefault()?.Id;
        var all = Project.Frames;
        // "Shown" here is the filter test on the frame's mark.
        bool Shown(Frame f) => Marks.Includes(Project.Filter, f.Mark);
        for (var k = i + 1; k < all.Count; k++) if (Shown(all[k])) return all[k].Id;
        for (var k = i - 1; k >= 0; k--) if (Shown(all[k])) return all[k].Id;
        return null;
    }

    public Guid? NeighbourId(int delta) {
        var vis = VisibleFrames;
        if (vis.Count == 0) return null;
        if (Cursor is not {} cur) return vis[0].Id;
        // Cursor in view: step along the visible list. Past either end gives null; there is no
        // wrap.
        if (vis.FindIndex(f => f.Id == cur) is var ci and >= 0) {
            var j = ci + delta;
            return j < 0 || j >= vis.Count ? null : vis[j].Id;
        } else {
            // Cursor hidden, for example marked away on the develop screen: search the project
            // order from its position. Only the sign of delta counts here, and zero searches
            // backward.
            var origIdx = Project.FrameIndex(cur);
            if (origIdx < 0) return vis[0].Id;
            if (delta <= 0) return Project.Frames.Take(origIdx).LastOrDefault(f => Marks.Includes(Project.Filter, f.Mark))?.Id;
            return Project.Frames.Skip(origIdx + 1).FirstOrDefault(f => Marks.Includes(Project.Filter, f.Mark))?.Id;
        }
    }
    public void Step(int delta, bool extend = false) {
        if (NeighbourId(delta) is not {} id) return;
        // Tools close before the cursor moves. The crop lands on the frame being left, and the A/B
        // check compares the new id with the old cursor.
        LeaveFrameTools(id);
        // On the sheet the arrows with shift extend a range the same way the
        // mouse does. On Develop they don't extend the selection.
        if (extend && Screen == ScreenKind.Grid) ExtendSelection(id); else SelectOnly(id);
        // On Develop the viewer is told which frame to show.
        if (Screen == ScreenKind.Develop) FrameOpened?.Invoke(id);
        Changed?.Invoke();
    }

    /// Columns of the grid as laid out; row steps move by this many frames.
    public int GridColumns { get; set; } = 4;

    /// Step the cursor by whole grid rows — shift+up/down arrow extends the
    /// selection to it, the matrix counterpart of [Step]. The cursor walks
    /// the visible order the sheet lays out, so `± GridColumns` lands one row
    /// above or below.
    public void StepRow(int delta, bool extend = false) {
        var vis = VisibleFrames;
        if (vis.Count == 0) return;
        // A cursor not in view counts as index 0. Columns below 1 count as 1. The result is
        // clamped rather than refused. With 4 columns and 7 frames, index 5 plus one row gives 9,
        // clamped to 6.
        var i = Math.Clamp((Cursor is {} c ? Math.Max(vis.FindIndex(f => f.Id == c), 0) : 0) + delta * Math.Max(GridColumns, 1), 0, vis.Count - 1);
        if (extend) ExtendSelection(vis[i].Id); else SelectOnly(vis[i].Id);
        Changed?.Invoke();
    }

    /// Home / End: cursor to the first or last visible frame — and extend the
    /// range there on shift.
    public void MoveCursorToEdge(bool first, bool extend = false) {
        var vis = VisibleFrames;
        if (vis.Count == 0) return;
        var id = first ? vis[0].Id : vis[^1].Id;
        if (extend) ExtendSelection(id); else SelectOnly(id);
        Changed?.Invoke();
    }

    /// Fired after a frame is opened on the develop screen — by `OpenFrame`,
    /// `Step` or a removal.
    public event Action<Guid>? FrameOpened;
    public void OpenFrame(Guid? id = null) {
        // The order of choice is the given id, then the cursor, then the first shown frame. With
        // none of these, nothing opens.
        var t = id ?? Cursor ?? Project.VisibleFrames.FirstOrDefault()?.Id;
        if (t is not {} u) return;
        // Tools are per frame: an open crop is applied to the frame being
        // left, and an A/B compare ends.
        LeaveFrameTools(u);
        SelectOnly(u);
        SetScreen(ScreenKind.Develop);
        FrameOpened?.Invoke(u);
        Changed?.Invoke();
    }
    /// The frame-scoped tools end with each frame: the open crop is applied
    /// to the frame it belongs to, and an A/B compare is closed keeping A
    /// when the frame changes.
    private void LeaveFrameTools(Guid? next) {
        // The crop is applied to the frame under the current cursor, before the selection changes.
        if (Crop.Mode) Crop.ApplyAndExit();
        // The compare ends only when the frame actually changes. Going back to the grid passes
        // null, which differs from any set cursor.
        if (AbEnabled && next != Cursor) ExitAb(AbSide.A);
    }
    /// Back from the develop screen to the grid.
    public void BackToGrid() { LeaveFrameTools(null); SetScreen(ScreenKind.Grid); NormalizeSelection(); Changed?.Invoke(); }
    /// Switches between the screens; the grid opens the frame under the
    /// cursor.
    public void ToggleScreen() { if (Screen == ScreenKind.Develop) BackToGrid(); else OpenFrame(); }

    /// <summary>
    /// ScreenChanged fires only on a real change.
    /// </summary>
    private void SetScreen(ScreenKind s) { if (Screen == s) return; Screen = s; ScreenChanged?.Invoke(); }

    // -----------------------------------------------------------------------
    // MARK: Filter and order

    public void SetFilter(GridFilter f) {
        // Picking the same filter again does nothing. A filter change records no undo step.
        if (f == Project.Filter) return;
        Project.Filter = f;
        // Outside the develop screen a cursor on a frame the filter hides
        // moves to the nearest shown frame, or the first one.
        if (Cursor is {} c && Project.Frame(c) is {} frame && !Marks.Includes(f, frame.Mark) && Screen != ScreenKind.Develop)
            _cursor = NearestVisibleId(c) ?? Project.VisibleFrames.FirstOrDefault()?.Id;
        // A cursor that is still null goes to the first shown frame. It stays null only when
        // nothing is shown.
        if (_cursor == null) _cursor = Project.VisibleFrames.FirstOrDefault()?.Id;
        // On Develop the selection isn't trimmed, so the open frame stays put even if it is now
        // hidden.
        if (Screen == ScreenKind.Grid) NormalizeSelection();
        Changed?.Invoke();
    }
    public static string FilterTitle(GridFilter f) => f switch {
        GridFilter.HideRejected => Loc.T("filter.hideRejected"),
        GridFilter.Selected => Loc.T("filter.selected"),
        _ => Loc.T("filter.all") };

    public static string SortTitle(SortMode m) => m switch {
        SortMode.Name => Loc.T("sort.name"), SortMode.Shot => Loc.T("sort.shot"), _ => Loc.T("sort.manual") };
    public void SetSortMode(SortMode mode) {
        // Picking Name or Shot again sorts again, for example after frames were added. Only
        // picking Manual again is skipped.
        if (mode == Project.SortMode && mode == SortMode.Manual) return;
        RegisterUndo(Loc.T("undo.sort", new Dictionary<string, object> { ["mode"] = SortTitle(mode).ToLowerInvariant() }));
        Project.SortMode = mode;
        // A sort is done once; manual stays wherever the frames were left.
        // Names compare naturally, so that frame_9 comes before frame_10.
        if (mode != SortMode.Manual) ApplySort(mode);
        Changed?.Invoke();
    }

    /// Reverses the frame order; one undo step.
    public void ReverseFrames() { RegisterUndo(Loc.T("undo.reverse")); Project.Frames.Reverse(); Changed?.Invoke(); }

    private void ApplySort(SortMode mode) {
        // The sorted order is taken before the list is rewritten.
        List<Frame> ordered = mode switch {
            SortMode.Name => Project.Frames.OrderBy(f => f.FileName, Comparer<string>.Create(FolderScan.NaturalCompare)).ToList(),
            _ => Project.Frames.OrderBy(CaptureDate).ToList(),
        };
        // The list instance is reused, so anything holding Project.Frames sees the new order.
        // OrderBy is stable, so equal keys keep their previous order.
        Project.Frames.Clear();
        Project.Frames.AddRange(ordered);
    }
    /// Capture date first, file date when there's no shot info. Frames with
    /// neither sort to the end.
    public static DateTime CaptureDate(Frame f) {
        if (f.Shot?.DateOriginal is {} d) return d;
        try { var p = f.Path_; return File.Exists(p) ? File.GetLastWriteTime(p) : DateTime.MaxValue; }
        catch (IOException) { return DateTime.MaxValue; }
    }
    /// Any manual move makes the project's order "manual".
    public void NoteManualReorder() { if (Project.SortMode != SortMode.Manual) Project.SortMode = SortMode.Manual; }

    /// Moves a frame **before or after** the target. The same frame, or one
    /// that isn't in the list, does nothing.
    public void Move(Guid id, Guid target, bool after) {
        var i = Project.FrameIndex(id);
        // The undo step is recorded only after these early returns.
        if (id == target || i < 0) return;
        RegisterUndo(Loc.T("undo.frameOrder"));
        var f = Project.Frames[i];
        Project.Frames.RemoveAt(i);
        // The target's index is read after the removal. With A B C D, moving A after C gives B C
        // D, j = 1 + 1, and the result is B C A D.
        var j = Project.FrameIndex(target);
        // If the target is gone, the frame goes back where it was and the order is left as not
        // manual.
        if (j < 0) { Project.Frames.Insert(Math.Min(i, Project.Frames.Count), f); return; }
        if (after) j++;
        Project.Frames.Insert(Math.Min(j, Project.Frames.Count), f);
        NoteManualReorder();
        Changed?.Invoke();
    }

    public void MoveSelection(Guid target, bool after) {
        var moving = ActionTargets;
        // A single target takes the plain Move path, with its own checks.
        if (moving.Count <= 1) { if (moving.Count == 1) Move(moving[0], target, after); return; }
        // Dropping a block onto one of its own frames does nothing.
        if (moving.Contains(target)) return;
        RegisterUndo(Loc.T("undo.reorder", new Dictionary<string, object> { ["frames"] = Project.FramesCount(moving.Count) }));
        var set = moving.ToHashSet();
        // The block keeps its project order, not the order of selecting. It moves as one run.
        var block = Project.Frames.Where(f => set.Contains(f.Id)).ToList();
        Project.Frames.RemoveAll(f => set.Contains(f.Id));
        var j = Project.FrameIndex(target);
        // A target that isn't found sends the block to the end.
        if (j < 0) j = Project.Frames.Count; else if (after) j++;
        Project.Frames.InsertRange(Math.Min(j, Project.Frames.Count), block);
        NoteManualReorder();
        Changed?.Invoke();
    }

    // -----------------------------------------------------------------------
    // MARK: Marks

    public static string MarkTitle(Mark m) => m == Mark.Rejected ? Loc.T("mark.rejected.title") : Loc.T("mark.selected.title");
    public void SetMark(Guid id, Mark mark) {
        if (Project.Frame(id) is not {} f) return;
        RegisterUndo(Loc.T("undo.mark"));
        // Marking with the mark a frame already has clears it, so the same key toggles.
        f.Mark = f.Mark == mark ? Mark.None : mark;   // the same one clears
        // On the sheet, a cursor frame the filter now hides hands the cursor
        // to the nearest shown frame.
        if (Screen == ScreenKind.Grid && Cursor == id && !Marks.Includes(Project.Filter, f.Mark))
            Cursor = NearestVisibleId(id);
    }

    /// Key "r"/"s": the action targets get the mark. Several frames marked
    /// together are one undo step; if all of them already carry the mark,
    /// it is cleared.
    public void MarkCurrent(Mark mark) {
        var targets = ActionTargets; if (targets.Count == 0) return;
        if (targets.Count == 1) {
            // The cursor is remembered so the advance below can tell whether SetMark already moved
            // it.
            var before = Cursor; SetMark(targets[0], mark);
            if (Screen == ScreenKind.Grid) NormalizeSelection();
            // After deciding, move on so the next mark lands on a fresh
            // frame. Only if the cursor stayed put.
            if (AdvanceAfterMark && Cursor == before) Step(+1);
            Changed?.Invoke(); return;
        }
        // The mark is cleared only when every target carries it. With two rejected frames and one
        // unmarked, "r" rejects all three.
        var clearing = targets.All(id => Project.Frame(id)?.Mark == mark);
        RegisterUndo(Loc.T("undo.markMany", new Dictionary<string, object> { ["name"] = clearing ? Loc.T("mark.clear") : MarkTitle(mark), ["n"] = targets.Count }));
        foreach (var id in targets) if (Project.Frame(id) is {} f) f.Mark = clearing ? Mark.None : mark;
        // Newly marked frames may now be hidden by the filter; on the grid they leave the
        // selection.
        if (Screen == ScreenKind.Grid) NormalizeSelection();
        Changed?.Invoke();
    }

    /// <summary>
    /// Counts cover the whole project, whatever the filter shows.
    /// </summary>
    public (int Chosen, int Rejected) Counts =>
        (Project.Frames.Count(f => f.Mark == Mark.Selected), Project.Frames.Count(f => f.Mark == Mark.Rejected));

    /// The confirmation asked before removing frames; null when no question
    /// is needed.
    public (string Title, string Note)? RemoveQuestion(IReadOnlyList<Guid> ids) {
        var chosen = ids.Count(id => Project.Frame(id)?.Mark == Mark.Selected);
        // One picked frame gets the single-frame question. One unpicked frame, or an empty list,
        // gets none.
        if (ids.Count == 1 && chosen == 1)
            return (Loc.T("remove.oneTitle", new Dictionary<string, object> { ["label"] = Project.Label(ids[0]) }), Loc.T("remove.oneNote"));
        if (ids.Count < 2 && chosen == 0) return null;
        var tail = Loc.T("remove.tail");
        var title = Loc.T("remove.manyTitle", new Dictionary<string, object> { ["frames"] = Project.FramesCount(ids.Count) });
        // Two or more frames always ask; the note also gives the number of picked frames among
        // them.
        return (title, chosen > 0 ? Loc.T("remove.picked", chosen, new Dictionary<string, object> { ["tail"] = tail }) : tail);
    }

    /// Fired after presets were imported and the profiles re-read.
    public event Action? ProfilesImported;

    /// Fired with the ids of the frames removed from the project.
    public event Action<IReadOnlyList<Guid>>? FramesRemoved;

    /// Removes the action targets; the cursor moves to the nearest remaining
    /// frame. One undo step.
    public void RemoveSelected() {
        var targets = ActionTargets; if (targets.Count == 0) return;
        RegisterUndo(targets.Count == 1 ? Loc.T("undo.removeFrame") : Loc.T("undo.removeMany", new Dictionary<string, object> { ["frames"] = Project.FramesCount(targets.Count) }));
        var vis = VisibleIds;
        var gone = targets.ToHashSet();
        // The replacement is found before removing: the first surviving frame at or after the
        // cursor, else the last one before it. With visible A B C D, cursor B, and B C removed, D
        // is kept. A cursor not in view counts as index 0.
        var at = Cursor is {} c ? Math.Max(vis.IndexOf(c), 0) : 0;
        var next = vis.Skip(at).Cast<Guid?>().FirstOrDefault(x => !gone.Contains(x!.Value));
        var prev = vis.Take(at).Cast<Guid?>().LastOrDefault(x => !gone.Contains(x!.Value));
        Project.Frames.RemoveAll(f => gone.Contains(f.Id));
        _selection.Clear();
        _cursor = null;
        if ((next ?? prev) is {} keep && Project.Frame(keep) != null) SelectOnly(keep);
        // With no survivor in view, this picks the first shown frame, or clears everything.
        NormalizeSelection();
        // Listeners get every removed id, including ones no longer selected afterwards.
        FramesRemoved?.Invoke(targets);
        if (Screen == ScreenKind.Develop) {
            // The removed frame's tools end without being applied to another frame.
            if (Crop.Mode) Crop.CancelAndExit();
            ExitAb(AbSide.A);
            // Develop shows the new cursor frame, or falls back to the grid when none is left.
            if (Cursor is {} k) FrameOpened?.Invoke(k); else SetScreen(ScreenKind.Grid);
        }
        if (!HasFrames) SetScreen(ScreenKind.Grid);
        Changed?.Invoke();
    }

    /// Removes the given frames as one step.
    public void RemoveFrames(IEnumerable<Guid> ids) {
        var list = ids.ToList(); if (list.Count == 0) return;
        // The selection and cursor are set so RemoveSelected finds its targets and its replacement
        // search from them.
        SetSelection(list); _cursor = list[0];
        RemoveSelected();
    }

    // -----------------------------------------------------------------------
    // MARK: Adding frames

    public ProjectOps.AddResult AddFiles(IEnumerable<string> paths, Func<string, Native.ImageInfo>? info = null) =>
        AddPrepared(Prepare(paths, ProjectDir, info));

    /// Builds frames for the files without touching the project.
    public static List<Frame> Prepare(IEnumerable<string> paths, string? projectDir, Func<string, Native.ImageInfo>? info = null) =>
        ProjectOps.AddFiles(new Project(), projectDir, paths, info).Frames;

    /// Adds prepared frames, skipping paths already in the project and
    /// files whose content is already there. The added frames become the
    /// selection; one undo step.
    public ProjectOps.AddResult AddPrepared(IReadOnlyList<Frame> fresh) {
        // Paths compare case-insensitively.
        var known = Project.Frames.Select(f => f.Path_).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var contents = Project.Frames.Where(f => f.Fingerprint != null).Select(f => f.Fingerprint!.Value.ContentKey).ToHashSet();
        var added = new List<Frame>();
        foreach (var f in fresh) {
            // Both sets grow as frames are accepted. A file appearing twice in one batch, by path
            // or by content, is added once.
            if (!known.Add(f.Path_)) continue;
            // A frame without a fingerprint is checked by path only.
            if (f.Fingerprint is {} fp && !contents.Add(fp.ContentKey)) continue;
            added.Add(f);
        }
        // Added count, skipped count and the frames added.
        var result = new ProjectOps.AddResult(added.Count, fresh.Count - added.Count, added);
        // Nothing new means no undo step and no events.
        if (added.Count == 0) return result;
        RegisterUndo(Loc.T("undo.addFrames", new Dictionary<string, object> { ["frames"] = Project.FramesCount(added.Count) }));
        Project.Frames.AddRange(added);
        // New frames are marked Ok without looking at the disk.
        foreach (var f in added) _states[f.Id] = FileState.Ok;
        // New frames the filter would hide switch the filter off.
        if (added.Any(f => !Marks.Includes(Project.Filter, f.Mark))) Project.Filter = GridFilter.All;
        SetSelection(added.Select(f => f.Id));
        // Cursor and anchor go to the first new frame, so shift+click extends from there.
        _cursor = added[0].Id;
        Anchor = _cursor;
        Changed?.Invoke();
        return result;
    }

    // -----------------------------------------------------------------------
    // MARK: Orientation

    public static string OrientUndoName(OrientAction a) => a switch {
        OrientAction.Right or OrientAction.Left => Loc.T("orient.rotate"),
        OrientAction.FlipH or OrientAction.FlipV => Loc.T("orient.mirror"),
        _ => Loc.T("orient.reset") };

    /// Fired after one frame's settings, crop, orientation or file changed.
    public event Action<Guid>? FrameChanged;

    /// Turns or mirrors the current frame on the develop screen, the action
    /// targets on the grid. Several frames are one undo step.
    public void OrientTarget(OrientAction action) {
        // Develop turns only the open frame; the grid turns every action target.
        var targets = Screen != ScreenKind.Grid ? (Cursor is {} c ? [c] : new List<Guid>()) : ActionTargets;
        if (targets.Count == 0) return;
        // A single frame records its own step, and only when its orientation really changes.
        if (targets.Count == 1) OrientFrame(targets[0], action);
        else {
            // Several frames share this one step; each frame below records none.
            RegisterUndo(OrientUndoName(action) + $" ({targets.Count})");
            foreach (var id in targets) OrientFrame(id, action, false);
        }
        Changed?.Invoke();
    }
    public bool OrientTargetIsDefault {
        get {
            var targets = Screen != ScreenKind.Grid ? (Cursor is {} c ? [c] : new List<Guid>()) : ActionTargets;
            // An empty target list, or a frame that can't be found, counts as default.
            return targets.All(id => Project.Frame(id)?.Orient.IsDefault ?? true);
        }
    }
    public void OrientFrame(Guid id, OrientAction action, bool recordUndo = true) {
        if (Project.Frame(id) is not {} f) return;
        var was = f.Orient;
        // Any other action resets to the default orientation.
        var now = action switch {
            OrientAction.Right => was.Turned(true),
            OrientAction.Left => was.Turned(false),
            OrientAction.FlipH => was.Flipped(true),
            OrientAction.FlipV => was.Flipped(false),
            _ => default(Orient),
        };
        // A turn that changes nothing is not an undo step.
        if (now == was) return;
        if (recordUndo) RegisterUndo(OrientUndoName(action));
        f.Orient = now;
        f.ExportedAt = null;   // re-export required — the mark says stale
        FrameChanged?.Invoke(id);
    }

    // -----------------------------------------------------------------------
    // MARK: File status

    private readonly Dictionary<Guid, FileState> _states = new();

    /// <summary>
    /// Ids never checked read as Ok.
    /// </summary>
    public FileState FileStateOf(Guid id) => _states.GetValueOrDefault(id, FileState.Ok);

    /// Revalidate the whole list. A file found at a new place is re-pointed.
    public void RefreshFileStates() {
        foreach (var f in Project.Frames) {
            // An unreadable file is not rechecked here. Only LinkFile, RelinkFromFolder or a new
            // project clear that state.
            if (_states.GetValueOrDefault(f.Id) == FileState.Unreadable) continue;
            var p = f.Path_;
            // Fast path: a local file that exists needs no resolving.
            if (FileResolver.IsLocalPath(p) && File.Exists(p)) { _states[f.Id] = FileState.Ok; continue; }
            var r = FileResolver.Resolve(f, ProjectDir);
            // A moved file is re-pointed in place, with no undo step.
            if (r.State == FileState.Moved) f.Url = FileUrl.FromPath(r.Path);
            _states[f.Id] = r.State;
        }
        Changed?.Invoke();
    }

    /// The frame's pixels could not be read: unreadable if the file exists,
    /// else missing.
    public void MarkUnreadable(Guid id) {
        var f = Project.Frame(id);
        // Unreadable only when the resolved file exists; otherwise the file is treated as missing.
        _states[id] = f != null && File.Exists(FileResolver.Resolve(f, ProjectDir).Path)
            ? FileState.Unreadable : FileState.Missing;
    }

    public List<Frame> LostFrames => Project.Frames.Where(f => FileStates.CanRelink(FileStateOf(f.Id))).ToList();
    public List<Frame> UnreadableFrames => Project.Frames.Where(f => FileStateOf(f.Id) == FileState.Unreadable).ToList();

    // -----------------------------------------------------------------------
    // MARK: Relink (reach the lost file)

    /// Point one frame at a file; one undo step.
    public void LinkFile(Guid id, string path) {
        if (Project.Frame(id) is not {} f) return;
        RegisterUndo(Loc.T("undo.linkFile"));
        FileResolver.Stamp(f, path, ProjectDir);
        _states[id] = FileState.Ok;
        FileLinked?.Invoke(id);
        FrameChanged?.Invoke(id);
        Changed?.Invoke();
    }
    /// Whether the file's content differs from the frame's stamped
    /// fingerprint; false when either is unknown.
    public bool IsOtherContent(Guid id, string path) {
        if (Project.Frame(id)?.Fingerprint is not {} fix
            || Fingerprint.Of(path) is not {} other) return false;
        return !other.SameContent(fix);
    }

    /// A file link has been made — whoever drew that frame forgets the
    /// picture it had drawn of the old file.
    public event Action<Guid>? FileLinked;

    /// Find the lost files in a folder by name; when the frame has a
    /// fingerprint, the first candidate with the same content wins. Returns
    /// how many were found, and the names of those not found.
    public (int Found, List<string> NotFound) RelinkFromFolder(string folder) {
        var lost = LostFrames; if (lost.Count == 0) return (0, new());
        // Files are keyed by name, case-insensitively. Same-named files from different places are
        // all kept as candidates, in scan order.
        var index = FolderScan.Scan(folder, 20000).Files.ToLookup(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        var found = new List<(Frame f, string path)>();
        var missing = new List<string>();
        foreach (var f in lost) {
            string? path = null;
            if (index.TryGetValue(f.FileName, out var candidates))
                path = candidates.FirstOrDefault(c =>
                    f.Fingerprint is not {} want
                    || Fingerprint.Of(c) is not {} got
                    || got.SameContent(want));
            // Missing names are listed per frame, so the same name can appear twice.
            if (path == null) missing.Add(f.FileName); else found.Add((f, path));
        }
        // When nothing was found, no undo step is recorded.
        if (found.Count > 0) {
            RegisterUndo(found.Count == 1 ? Loc.T("undo.linkFile") : Loc.T("undo.linkFiles", new Dictionary<string, object> { ["n"] = found.Count }));
            foreach (var (f, path) in found) { FileResolver.Stamp(f, path, ProjectDir); _states[f.Id] = FileState.Ok; FileLinked?.Invoke(f.Id); FrameChanged?.Invoke(f.Id); }
        }
        Changed?.Invoke();
        return (found.Count, missing);
    }

    // -----------------------------------------------------------------------
    // MARK: Crop

    /// State of the current frame's crop tool.
    public CropTool Crop => _crop ??= new(this);
    private CropTool? _crop;

    /// <summary>
    /// Pass false for recordUndo when the caller has already recorded a step that covers this
    /// change.
    /// </summary>
    public void SetCrop(Guid id, Crop? crop, bool recordUndo = true) {
        var f = Project.Frame(id);
        if (f == null || Equals(f.Crop, crop)) return;   // a click that changed nothing is not one
        if (recordUndo) RegisterUndo(Loc.T("undo.crop"));
        f.Crop = crop;
        f.ExportedAt = null;   // re-export required — the mark says stale
        FrameChanged?.Invoke(id);
        Changed?.Invoke();
    }

    // -----------------------------------------------------------------------
    // MARK: A/B compare

    public enum AbSide { A, B }

    /// Compare on: B exists.
    public bool AbEnabled { get; private set; }
    /// B — its own copy of the process settings.
    public ProcessSettings? AbB { get; private set; }
    /// The side the rack shows and drives.
    public AbSide AbFocus { get; private set; } = AbSide.A;

    /// Turn the compare on — only on the develop screen with a frame open
    /// and no crop in progress. B starts as a copy of the frame's process.
    public void EnterAb() {
        if (Screen != ScreenKind.Develop || CurrentFrame is not { } f || Crop.Mode) return;
        // B is its own clone, so editing B never touches the frame. A frame without a process of
        // its own gives B neutral settings.
        AbB = (f.Process ?? ProcessSettings.Neutral()).Clone();
        AbFocus = AbSide.A;
        AbEnabled = true;
        Changed?.Invoke();
    }
    /// `keep B` commits B to the frame — one undo step. Keeping A drops B.
    public void ExitAb(AbSide keep) {
        if (!AbEnabled) return;
        // B is committed only while a frame is open; otherwise it is dropped like A.
        if (keep == AbSide.B && AbB is {} b && CurrentFrame is {} f) {
            RegisterUndo("A/B");
            f.Process = b;
            f.ExportedAt = null;   // re-export required — the mark says stale
            FrameChanged?.Invoke(f.Id);
        }
        // Every exit, either side, leaves the compare fully reset.
        AbEnabled = false; AbB = null; AbFocus = AbSide.A;
        Changed?.Invoke();
    }
    /// <summary>
    /// Toggling off keeps A.
    /// </summary>
    public void ToggleAb() { if (AbEnabled) ExitAb(AbSide.A); else EnterAb(); }
    /// Switches which side the rack shows and drives; the compare stays on.
    public void FocusAb(AbSide side) {
        if (!AbEnabled || AbFocus == side) return;
        AbFocus = side;
        Changed?.Invoke();
    }

    // -----------------------------------------------------------------------
    // MARK: Rack (develop screen sliders)

    public PresetStore? Presets { get; set; }
    /// The film, paper and preset profiles.
    public ProfileStore Profiles { get; set; } = ProfileStore.Shared;
    /// Single-use name for the next rack change's undo step.
    public string? RackStepName { get; set; }

    /// Fired when B of the A/B compare changed.
    public event Action? AbChanged;
}

}
