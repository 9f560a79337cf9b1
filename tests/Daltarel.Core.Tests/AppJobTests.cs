/*
 * Exercises AppModel and its helper classes through public calls on models built from generated
 * JPEG files in temporary folders. The tests cover selection and cursor, navigation and screens,
 * filter and sort order, marks, removal prompts, orientation, file states and relinking, the crop
 * gate, A/B compare, viewer and knob maths, backups and settings. Each test builds its own model
 * and checks state after a chain of calls. Several then undo to show that a step was recorded as
 * one history entry.
 */
using Daltarel.Core.Engine;
using Daltarel.Core.Model;

namespace Daltarel.Core.Tests;

/// <summary>The app-model jobs: J1-J4, J6, J7, J10, J11, J16, J18, J42.</summary>
public class AppJobTests
{
    /// <summary>A model with frames f0..f(n-1) added as a caller adds them; the ids in project order.</summary>
    static (AppModel M, List<Guid> Ids, string Dir) With(int n, Func<int, string>? name = null)
    {
        // Each model gets a fresh temporary folder, and file i is written with seed i.
        var dir = Support.TempDir();
        var m = new AppModel();
        m.AddFiles(Enumerable.Range(0, n).Select(i => Support.Jpeg(dir, name?.Invoke(i) ?? $"f{i}.jpg", seed: i)).ToList());
        // Ids are taken right after adding, so ids[k] keeps meaning the k-th added file even after
        // later sorts and moves.
        return (m, m.Project.Frames.Select(f => f.Id).ToList(), dir);
    }

    [Fact]
    public void SelectionByClickRangeToggleMarqueeAndAll()
    {
        var (m, ids, _) = With(5);
        m.ClickFrame(ids[1], extend: false, toggle: false);
        Assert.Equal([ids[1]], m.ActionTargets);
        // Extending from the anchor ids[1] to ids[4] selects ids[1] to ids[4] in project order.
        m.ClickFrame(ids[4], extend: true, toggle: false);
        Assert.Equal(ids[1..5], m.ActionTargets);
        m.ExtendSelection(ids[2]);   // back toward the anchor drops the stepped-over tail
        Assert.Equal(ids[1..3], m.ActionTargets);
        Assert.Equal((ids[1], ids[2]), (m.Anchor, m.Cursor));

        // A toggle click adds ids[4] without dropping the range.
        m.ClickFrame(ids[4], extend: false, toggle: true);
        Assert.Equal([ids[1], ids[2], ids[4]], m.ActionTargets);
        m.ToggleSelection(ids[4]);
        Assert.Equal(ids[2], m.Cursor);   // the cursor leaves the frame toggled off
        m.SelectOnly(ids[0]);
        // Turning off the only selected frame is refused.
        m.ToggleSelection(ids[0]);   // the last selected frame stays
        Assert.Equal([ids[0]], m.ActionTargets);

        // Targets come back in project order, whatever order the sets list them in.
        m.SelectMarquee(new HashSet<Guid> { ids[3], ids[2] }, new HashSet<Guid> { ids[0] });
        Assert.Equal([ids[0], ids[2], ids[3]], m.ActionTargets);
        Assert.Equal(ids[2], m.Cursor);
        // The context menu on a selected frame targets the whole selection, and on an unselected
        // frame only that frame.
        Assert.Equal([ids[0], ids[2], ids[3]], m.ContextTargets(ids[3]));
        Assert.Equal([ids[1]], m.ContextTargets(ids[1]));
        m.SelectMarquee(new HashSet<Guid>());
        Assert.Equal([ids[2]], m.ActionTargets);
        m.SelectAllVisible();
        Assert.Equal(ids, m.ActionTargets);
        m.CollapseSelection();
        Assert.Equal([ids[2]], m.ActionTargets);
    }

    [Fact]
    public void NavigationScreensChromeHudAndThumbSize()
    {
        var (m, ids, _) = With(7);
        // With three columns, StepRow(+1) from ids[1] extends to ids[4]. StepRow(+5) would pass
        // the end and stops at the last frame.
        m.GridColumns = 3;
        m.SelectOnly(ids[0]);
        m.Step(+1);
        Assert.Equal(ids[1], m.Cursor);
        m.StepRow(+1, extend: true);
        Assert.Equal(ids[1..5], m.ActionTargets);
        m.StepRow(+5);
        Assert.Equal(ids[6], m.Cursor);
        m.Step(+1);   // past the end: no wrap
        Assert.Equal(ids[6], m.Cursor);
        m.MoveCursorToEdge(first: true, extend: true);
        Assert.Equal(ids, m.ActionTargets);

        var opened = new List<Guid>();
        m.FrameOpened += opened.Add;
        // Develop opens on ids[0], where the edge move left the cursor. Stepping there opens
        // ids[1], and both opens reach FrameOpened.
        m.ToggleScreen();
        Assert.Equal((ScreenKind.Develop, ids[0]), (m.Screen, m.CurrentFrame!.Id));
        m.Step(+1);
        Assert.Equal([ids[0], ids[1]], opened);
        // The shallow toggle hides only the panels, and the deep one hides the title as well.
        m.ToggleChrome(deep: false);
        Assert.True(m.PanelsHidden && !m.TitleHidden);
        m.ToggleChrome(deep: true);
        Assert.True(m.TitleHidden);
        // The grid has its own chrome level of 0, and develop gets its hidden title back on
        // reopening.
        m.BackToGrid();
        Assert.Equal((ScreenKind.Grid, 0), (m.Screen, m.HiddenChrome(ScreenKind.Grid)));
        m.OpenFrame();
        Assert.True(m.TitleHidden);   // each screen keeps its own level
        m.ShowChrome();
        Assert.False(m.PanelsHidden);

        m.HudVisible = false;
        Assert.False(new AppModel().HudVisible);
        m.HudVisible = true;
        // An oversized thumbnail size is clamped to ThumbMax.
        m.SetThumbSize(10_000);
        Assert.Equal(AppModel.ThumbMax, m.Project.ThumbSize);
    }

    [Fact]
    public void FilterSortReverseAndReorder()
    {
        // Digits compare as numbers and case is ignored, so Frame_9 falls between frame_2 and
        // frame_10.
        var names = new[] { "frame_10.jpg", "Frame_9.jpg", "frame_2.jpg", "a.jpg" };
        var (m, ids, _) = With(4, i => names[i]);
        m.SetSortMode(SortMode.Name);
        Assert.Equal(["a.jpg", "frame_2.jpg", "Frame_9.jpg", "frame_10.jpg"], m.Project.Frames.Select(f => f.FileName));

        // Dates follow the added index: ids[1] is day 1, ids[3] day 2, ids[0] day 3 and ids[2] day
        // 4, which gives the shot order checked below.
        var dates = new[] { 3, 1, 4, 2 };
        for (int i = 0; i < 4; i++)
            m.Project.Frame(ids[i])!.Shot = new ShotInfo(null, null, null, null, null, null, new DateTime(2024, 1, dates[i]));
        m.SetSortMode(SortMode.Shot);
        Assert.Equal([ids[1], ids[3], ids[0], ids[2]], m.Project.Frames.Select(f => f.Id));
        m.ReverseFrames();
        Assert.Equal([ids[2], ids[0], ids[3], ids[1]], m.Project.Frames.Select(f => f.Id));

        // In [2,0,3,1], moving ids[2] after ids[1] gives [0,3,1,2], and a manual move switches the
        // sort mode to Manual.
        m.Move(ids[2], ids[1], after: true);
        Assert.Equal([ids[0], ids[3], ids[1], ids[2]], m.Project.Frames.Select(f => f.Id));
        Assert.Equal(SortMode.Manual, m.Project.SortMode);
        m.SetSelection([ids[0], ids[1]]);
        // Moving {0,1} after ids[2] in [0,3,1,2] gives [3,2,0,1], and one Undo restores the whole
        // move.
        m.MoveSelection(ids[2], after: true);
        Assert.Equal([ids[3], ids[2], ids[0], ids[1]], m.Project.Frames.Select(f => f.Id));
        m.Undo();
        Assert.Equal([ids[0], ids[3], ids[1], ids[2]], m.Project.Frames.Select(f => f.Id));

        // With the cursor on ids[3] in [0,3,1,2], hiding it leaves ids[0] before and ids[1] after.
        // The test expects ids[1].
        m.SetMark(ids[3], Mark.Rejected);
        m.SelectOnly(ids[3]);
        m.SetFilter(GridFilter.HideRejected);
        Assert.DoesNotContain(ids[3], m.VisibleIds);
        Assert.Equal(ids[1], m.Cursor);   // moved to the nearest shown frame
        m.SetFilter(GridFilter.Selected);
        Assert.Empty(m.VisibleIds);
        Assert.Null(m.Cursor);
    }

    [Fact]
    public void MarksToggleAdvanceAndCount()
    {
        var (m, ids, _) = With(3);
        m.SelectOnly(ids[0]);
        // AdvanceAfterMark moves the cursor on after marking, and marking again with the same mark
        // clears it.
        m.AdvanceAfterMark = true;
        m.MarkCurrent(Mark.Selected);
        Assert.Equal((Mark.Selected, ids[1]), (m.Project.Frame(ids[0])!.Mark, m.Cursor));
        m.SelectOnly(ids[0]);
        m.MarkCurrent(Mark.Selected);   // the same mark clears
        Assert.Equal(Mark.None, m.Project.Frame(ids[0])!.Mark);

        m.SetSelection(ids);
        // One of three frames already carries Rejected: marking all three gives three rejected,
        // and a second mark clears all of them as a single undo step.
        m.Project.Frame(ids[0])!.Mark = Mark.Rejected;
        m.MarkCurrent(Mark.Rejected);
        Assert.Equal((0, 3), m.Counts);
        m.MarkCurrent(Mark.Rejected);   // all carry it: cleared, one step
        Assert.Equal((0, 0), m.Counts);
        m.Undo();
        Assert.Equal((0, 3), m.Counts);
    }

    [Fact]
    public void RemoveQuestionAsksAccordingToPicks()
    {
        var (m, ids, _) = With(3);
        // With no picks or no targets there is no question. The note keys pin the text for each
        // mix of picked and unpicked targets.
        Assert.Null(m.RemoveQuestion([ids[0]]));
        Assert.Null(m.RemoveQuestion([]));
        m.SetMark(ids[0], Mark.Selected);
        Assert.Equal(Loc.T("remove.oneNote"), m.RemoveQuestion([ids[0]])!.Value.Note);
        Assert.Equal(Loc.T("remove.tail"), m.RemoveQuestion([ids[1], ids[2]])!.Value.Note);
        Assert.Equal(Loc.T("remove.picked", 1, new Dictionary<string, object> { ["tail"] = Loc.T("remove.tail") }),
            m.RemoveQuestion(ids)!.Value.Note);

        m.SetSelection([ids[1], ids[2]]);
        // After removal the cursor falls on ids[0], the only frame left.
        m.RemoveSelected();
        Assert.Equal([ids[0]], m.Project.Frames.Select(f => f.Id));
        Assert.Equal(ids[0], m.Cursor);
    }

    [Fact]
    public void OrientOneOrManyFrames()
    {
        var (m, ids, _) = With(2);
        m.SetSelection(ids);
        // Rotating two frames is one history entry whose name carries the count.
        m.OrientTarget(OrientAction.Right);
        Assert.All(m.Project.Frames, f => Assert.Equal(90, f.Orient.Degrees));
        Assert.Equal(Loc.T("orient.rotate") + " (2)", m.History.UndoName);
        m.OpenFrame(ids[1]);
        // On develop the open frame alone is the target: ids[1] is flipped and ids[0] keeps its
        // 90° state. The three undos revert reset, flip and rotate.
        m.OrientTarget(OrientAction.FlipH);
        Assert.Equal(new Orient(3, true), m.Project.Frame(ids[1])!.Orient);
        Assert.Equal(new Orient(1, false), m.Project.Frame(ids[0])!.Orient);
        m.OrientTarget(OrientAction.Reset);
        Assert.True(m.OrientTargetIsDefault);
        m.Undo(); m.Undo(); m.Undo();
        Assert.All(m.Project.Frames, f => Assert.True(f.Orient.IsDefault));
    }

    [Fact]
    public void FileStatesFollowMovedFilesAndRelinkByNameAndContent()
    {
        var root = Support.TempDir();
        var proj = Path.Combine(root, "proj");
        Directory.CreateDirectory(Path.Combine(proj, "img"));
        var m = new AppModel { ProjectDir = proj };
        m.AddFiles([Support.Jpeg(Path.Combine(proj, "img"), "a.jpg"), Support.Jpeg(Path.Combine(proj, "img"), "b.jpg", seed: 1)]);
        var (a, b) = (m.Project.Frames[0], m.Project.Frames[1]);

        // Moving the whole project folder keeps RelPath valid, so the refresh marks a frame as
        // Moved and repoints its path.
        var moved = Path.Combine(root, "moved");
        Directory.Move(proj, moved);
        m.ProjectDir = moved;
        m.RefreshFileStates();
        Assert.Equal(FileState.Moved, m.FileStateOf(a.Id));
        Assert.Equal(Path.Combine(moved, "img", "a.jpg"), a.Path_);
        Assert.Empty(m.LostFrames);

        // The bytes of a are kept so a copy with the same content can be found again under another
        // name.
        var bytesA = File.ReadAllBytes(a.Path_);
        File.Delete(a.Path_);
        File.Delete(b.Path_);
        m.RefreshFileStates();
        Assert.Equal([a.Id, b.Id], m.LostFrames.Select(f => f.Id));
        // Marking a file unreadable while it is absent still reports Missing.
        m.MarkUnreadable(a.Id);
        Assert.Equal(FileState.Missing, m.FileStateOf(a.Id));

        var found = Path.Combine(root, "found", "deep");
        Directory.CreateDirectory(found);
        // A.JPG has a's content under a differently cased name and is relinked. b.jpg matches by
        // name but differs in content, so it is listed as not found until LinkFile is called
        // explicitly.
        File.WriteAllBytes(Path.Combine(found, "A.JPG"), bytesA);
        Support.Jpeg(found, "b.jpg", seed: 9);   // same name, other content
        var (n, notFound) = m.RelinkFromFolder(Path.Combine(root, "found"));
        Assert.Equal(1, n);
        Assert.Equal(["b.jpg"], notFound);
        Assert.Equal(FileState.Ok, m.FileStateOf(a.Id));
        Assert.True(m.IsOtherContent(b.Id, Path.Combine(found, "b.jpg")));
        m.LinkFile(b.Id, Path.Combine(found, "b.jpg"));
        Assert.Empty(m.LostFrames);
        // RelPath is measured from the moved project folder.
        Assert.Equal(Path.Combine("..", "found", "deep", "b.jpg"), b.RelPath);
    }

    [Fact]
    public void CropGateIsKeptPerProjectAndAsDefault()
    {
        var (m, _, _) = With(1);
        // The gate is stored both in the project and as the app default. Undo drops only the
        // project's copy, so CropGate falls back to the default.
        m.SetCropGate("texture");
        Assert.Equal(("texture", "texture"), (m.CropGate, AppModel.DefaultCropGate));
        Assert.Equal(Loc.T("undo.cropGate"), m.History.UndoName);
        m.Undo();
        Assert.Equal("texture", m.CropGate);   // the project's own gate is gone, the default stays
        Assert.Null(m.Project.CropGate);
        m.SetCropGate("full");
        Assert.Equal("full", new AppSettings().GetString("cropGate"));
    }

    [Fact]
    public void AbCompareKeepsTheChosenSide()
    {
        var (m, ids, _) = With(1);
        // A/B is ignored outside the develop screen. Edits on side B leave the frame's Process
        // untouched until ExitAb(B) commits them as one "A/B" step.
        m.EnterAb();
        Assert.False(m.AbEnabled);   // only on the develop screen
        m.OpenFrame(ids[0]);
        m.EnterAb();
        m.FocusAb(AppModel.AbSide.B);
        m.Edit(s => s.Options.Set("ev", 1.0));
        Assert.Null(m.CurrentFrame!.Process);
        Assert.Equal(1.0, m.RackSettings.Options.D("ev"));
        m.ExitAb(AppModel.AbSide.B);
        Assert.Equal(1.0, m.CurrentFrame!.Process!.Options.D("ev"));
        Assert.Equal("A/B", m.History.UndoName);

        m.ToggleAb();
        m.FocusAb(AppModel.AbSide.B);
        m.Edit(s => s.Options.Set("ev", 2.0));
        // Switching A/B off keeps side A, so the 2.0 edit on B is dropped.
        m.ToggleAb();   // off keeps A
        Assert.Equal((false, 1.0), (m.AbEnabled, m.CurrentFrame!.Process!.Options.D("ev")));
    }

    [Fact]
    public void ViewerMathsAndLabels()
    {
        var v = new Viewport { SourceLong = 6000, DisplayScale = 2 };
        var (fw, fh) = Viewport.FitRect(1548, 1048, 6000, 4000);
        Assert.Equal((1500, 1000), (fw, fh));
        v.Report(1548, 1048, fw, fh);
        Assert.Equal((2.0, "fit"), (v.OneToOne, v.Label));
        v.ToggleOneToOne();
        Assert.Equal((2.0, "100%"), (v.Zoom, v.Label));
        // A huge pan is limited to half the overflow at 100%: (1500×2 − 1548) / 2 = 726.
        v.PanBy(10_000, 0);
        Assert.Equal((1500 * 2 - 1548) / 2.0, v.PanX);
        Assert.True(v.StepZoom(+1));
        Assert.Equal("150%", v.Label);
        while (v.StepZoom(-1)) { }
        Assert.Equal(25, v.ZoomPercent, 6);
        Assert.False(v.CanStep(-1));

        Assert.Equal((2048, 3072, 4000), (Tiers.WorkingTier(1000, 6000), Tiers.WorkingTier(3000, 6000), Tiers.WorkingTier(3000, 4000)));
        Assert.Equal(("F", "S", "P"), (Tiers.Badge(4000, 0, 4000, true), Tiers.Badge(3000, 0, 4000, true), Tiers.Badge(2048, 0, 4000, false)));
        Assert.Equal(2.0, Tiers.CropDecodeFactor(new Crop(0, 0, 0.5, 0.5, 0), 6000, 4000));
        Assert.Equal(Loc.T("detail.master"), Tiers.Word(5000, 5000, 6000, true));

        // 0.26 snaps to the nearest 0.1 step, 0.3. Typed input accepts a comma decimal and a
        // trailing unit.
        Assert.Equal(0.3, KnobMath.Snap(0.26, 0, 1, 0.1), 9);
        Assert.Equal((1.5, "+1.50"), (KnobMath.ParseTyped("+1,5 EV")!.Value, KnobMath.Format(1.5, true)));
        Assert.False(KnobMath.TickShown(0, 0, 100));
        Assert.Equal(("Lens", "50 mm"), RackRules.LensCaption("Lens (50 mm)"));
        Assert.Equal((18, 0), (RackRules.SheetTag(18, false), RackRules.SheetTag(18, true)));

        var keys = CheatSheet.Keys(ScreenKind.Grid);
        Assert.Equal((Loc.T("cheat.undo.k"), Loc.T("cheat.undo.v")), keys[^2]);
        Assert.Contains("Ctrl+Z", CheatSheet.Tokens(CheatSheet.Text(ScreenKind.Develop)));
        Assert.Equal("Ctrl+Shift+Z", CheatSheet.Normalize("shift+ctrl+z"));

        // An unknown accent name falls back to Amber.
        Assert.Equal(AccentPalette.Amber, AccentPalette.Named("nope"));
        Assert.Equal(Loc.T("accent.tiffany") + " · #0ABAB5", AccentPalette.Named("tiffany").Label);
    }

    [Fact]
    public void BackupsAreKeptAndThinnedByAge()
    {
        var dir = Support.TempDir();
        var project = Path.Combine(dir, "Trip.daltarel");
        var (m, _, _) = With(2);
        m.Project.Write(project);
        // A fixed "now" and a write one minute earlier make the age thinning predictable. Keep
        // copies once and returns null while the file is unchanged.
        var now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Local);
        File.SetLastWriteTime(project, now.AddMinutes(-1));
        var kept = ProjectBackups.Keep(project, now);
        Assert.NotNull(kept);
        Assert.Null(ProjectBackups.Keep(project, now));   // unchanged file: no second copy
        Assert.Equal(2, ProjectBackups.ListFor(project).Single().Frames);

        var folder = ProjectBackups.Dir(project);
        // Seven dated copies plus the kept one make eight. Prune removes three, leaving five.
        // Purging everything older than three minutes removes four of them and leaves only the
        // kept copy.
        foreach (var minutesAgo in new[] { 5, 40, 45, 50, 60 * 30, 60 * 31, 60 * 24 * 100 })
            File.Copy(project, Path.Combine(folder, ProjectBackups.Stamp(now.AddMinutes(-minutesAgo)) + ".daltarel"));
        Assert.Equal(3, ProjectBackups.Prune(folder, now));   // one of 40/45/50, one of 30 h/31 h, the 100-day one
        Assert.Equal(5, ProjectBackups.List(folder, frames: false).Count);
        Assert.Equal(4, ProjectBackups.Purge(0, now.AddMinutes(-3)));
        Assert.Equal([kept], ProjectBackups.ListFor(project).Select(i => i.Path));
    }

    [Fact]
    public void SettingsRoundTripThroughTheStateFolder()
    {
        // The values go to settings.json in the state folder. A double read as a string gives
        // null, an unknown accent id reads back as amber, and a broken file reads as empty.
        var s = new AppSettings();
        s.Set("thumb", 3.5); s.Set("flag", true); s.Set("names", ["a", "b"]);
        s.Lang = Loc.Lang.En;
        s.AccentId = "patina";
        s.Save();
        Assert.True(File.Exists(Path.Combine(AppSettings.Dir, "settings.json")));
        var back = new AppSettings();
        Assert.Equal((3.5, true, Loc.Lang.En, "patina"), (back.GetDouble("thumb"), back.GetBool("flag"), back.Lang, back.AccentId));
        Assert.Equal(["a", "b"], back.GetStrings("names"));
        Assert.Null(back.GetString("thumb"));
        back.AccentId = "unknown";
        Assert.Equal("amber", back.AccentId);

        var broken = Path.Combine(Support.TempDir(), "settings.json");
        File.WriteAllText(broken, "{broken");
        Assert.Null(new AppSettings(broken).GetBool("flag"));
    }
}
