/*
 * Tests the shipped profile catalog and what the model does with it: named undo steps for rack
 * edits, per-frame undo and tools on the develop screen, the full preset life cycle, the settings
 * clipboard, process summaries and the localised strings. Most tests start from Develop, which
 * puts the user profiles and presets in a temp folder and opens the first frame, so edits go to
 * that frame. Tests that switch the language through Loc.Override restore it in a finally block,
 * because it is shared by every test.
 */
using Daltarel.Core.Engine;
using Daltarel.Core.Model;

namespace Daltarel.Core.Tests;

/// <summary>The shipped profile tree and strings: J12, J13, J14, J15, J23, J41.</summary>
public class DataJobTests
{
    /// <summary>A model with frames on the develop screen of the first, and presets in a temp folder.</summary>
    static AppModel Develop(int frames)
    {
        var dir = Support.TempDir();
        // User profiles and presets live under a temp folder, so saving, deleting and importing
        // here do not touch the shared store.
        var profiles = new ProfileStore(userRoot: Path.Combine(dir, "user"));
        var m = new AppModel { Profiles = profiles, Presets = new PresetStore(profiles, Path.Combine(dir, "user")) };
        m.AddFiles(Enumerable.Range(0, frames).Select(i => Support.Jpeg(dir, $"f{i}.jpg", seed: i)).ToList());
        m.OpenFrame(m.Project.Frames[0].Id);
        return m;
    }

    [Fact]
    public void CatalogListsTheShippedProfilesInSectionsWithBadges()
    {
        var c = new Catalog(ProfileStore.Shared);
        // The shipped films come in a fixed order, and the first section is the no-film one, found
        // by its localised title.
        Assert.Equal(["digital_negative", "bw_pan_400", "color_tungsten_500"], c.Films.Select(f => f.Id));
        Assert.Equal(["noFilm", "bw", "color"], c.FilmSections.Select(s =>
            s.Title == Loc.T("filmSection.noFilm") ? "noFilm" : s.Type));
        Assert.Equal(["modern_clean"], c.LensSections.Single().Items.Select(i => i.Id));
        Assert.Equal(["color_scan"], c.ScanPapers.Select(p => p.Id));
        Assert.Equal(["bw_neutral"], c.SilverBWPapers.Select(p => p.Id));
        Assert.Equal(Loc.Pick("Цветной тунгстен 500", "Colour tungsten 500"), c.FilmTitle("color_tungsten_500"));
        Assert.Equal((Loc.T("badge.datasheet"), Loc.T("badge.datasheet.help")), c.FilmBadge("bw_pan_400"));
        Assert.Equal(Loc.T("badge.measured.film"), c.FilmBadge("color_tungsten_500")!.Value.Help);
        Assert.Null(c.FilmBadge("digital_negative"));

        var tungsten = ProcessSettings.Neutral();
        tungsten.Stock = "color_tungsten_500";
        Assert.True(c.IsTungsten("color_tungsten_500"));
        // A tungsten stock shows the custom white-balance control; the neutral setting does not.
        Assert.True(RackVisibility.For(tungsten, ProfileStore.Shared).WbCustom);
        Assert.False(c.IsTungsten("digital_negative"));
        Assert.False(RackVisibility.For(ProcessSettings.Neutral(), ProfileStore.Shared).WbCustom);
        tungsten.Stock = "bw_pan_400";
        // For the B&W stock the paper resolves to the neutral B&W paper, and three film formats
        // are offered.
        Assert.Equal("bw_neutral", tungsten.ResolvedPaper(ProfileStore.Shared));
        Assert.Equal(["135", "120", "sheet"], RackVisibility.For(tungsten, ProfileStore.Shared).Formats);
    }

    [Fact]
    public void RackEditsMakeNamedUndoSteps()
    {
        var m = Develop(1);
        var f = m.Project.Frames[0];
        string Last() => m.History.UndoName!;

        m.Edit(s => s.Options.Set("ev", 1.0));
        // The frame's first edit gets the start-printing name, and later edits are named after the
        // knob they change.
        Assert.Equal(Loc.T("undo.startPrinting"), Last());
        m.Edit(s => s.Options.Set("push", 1.0));
        Assert.Equal(Loc.T("knob.push"), Last());
        Assert.Equal(1.0, f.Process!.Options.D("push"));
        m.Edit(s => s.Stock = "bw_pan_400");
        Assert.Equal(Loc.T("knob.stock"), Last());

        m.SetFilmFormat("120");
        // Choosing the 120 format also sets the frame size to "custom" in the same step.
        Assert.Equal((Loc.T("undo.filmFormat"), "120", "custom"), (Last(), m.Project.Frames[0].Process!.Options.S("format"), m.Project.Frames[0].Process!.Options.S("frame_size")));
        m.KnobToDefault(Loc.T("knob.push"), s => s.Options.Set("push", 0.0));
        Assert.Equal(0.0, m.Project.Frames[0].Process!.Options.D("push"));
        m.ResetBlock(Loc.T("block.light"), s => { s.ResetBlocks([PresetBlock.Light]); return s; });
        Assert.Equal(Loc.T("undo.resetBlock", new Dictionary<string, object> { ["title"] = Loc.T("block.light") }), Last());
        // Resetting the light block puts the exposure back to 0.
        Assert.Equal(0.0, m.Project.Frames[0].Process!.Options.D("ev"));
        m.Reroll("grain", "grain");
        Assert.Equal(Loc.T("undo.reroll", new Dictionary<string, object> { ["stream"] = "grain" }), Last());
        // A reroll records the stream's variant number 1 under seed_variants, and undoing it
        // removes the whole object again.
        Assert.Equal(1.0, ZJson.Dbl((System.Text.Json.Nodes.JsonObject)m.Project.Frames[0].Process!.Options.O["seed_variants"]!, "grain"));

        m.Undo();
        Assert.Null(m.Project.Frames[0].Process!.Options.O["seed_variants"]);
    }

    [Fact]
    public void DevelopScreenKeepsUndoStepsAndToolsToTheirFrame()
    {
        var m = Develop(4);
        double Ev(int i) => m.Project.Frames[i].Process?.Options.D("ev") ?? 0;
        // Every frame starts from neutral settings, so the first undo step is an ordinary knob
        // edit.
        foreach (var f in m.Project.Frames) f.Process = ProcessSettings.Neutral();
        m.Edit(s => s.Options.Set("ev", 1.0));
        // Step(1) moves the develop screen to the next frame. The undo below takes back only that
        // frame's edit, and the first frame keeps its exposure.
        m.Step(1);
        m.Edit(s => s.Options.Set("ev", 1.0));
        m.Undo();   // the second frame's move only
        Assert.Equal((1.0, 0.0), (Ev(0), Ev(1)));

        m.SavePreset("Bright");
        var step = m.History.UndoName;
        m.EnterAb();
        m.FocusAb(AppModel.AbSide.B);
        m.ApplyPreset("bright");
        // Applying a preset to side B of the compare leaves the undo history as it was.
        Assert.Equal(step, m.History.UndoName);   // edits to B are not undo steps

        m.Edit(s => s.Options.Set("ev", 2.0));
        m.RemoveSelected();   // removes the second frame during the compare
        // Removing the frame during the compare ends it. The frame that moves into its place keeps
        // exposure 0, so B's settings did not spread to it.
        Assert.Equal((false, 0.0), (m.AbEnabled, Ev(1)));

        m.Crop.SourceShape = _ => (64, 48);
        m.Crop.Enter();
        // The crop drag is never applied. After the frame is removed, crop mode is off and the
        // frame now at that position has no crop.
        m.Crop.Drag(CropHandle.TopLeft, m.Crop.Rect, 16, 12, false, false);
        m.RemoveSelected();
        Assert.False(m.Crop.Mode);
        m.BackToGrid();
        Assert.Null(m.Project.Frames[1].Crop);
    }

    [Fact]
    public async Task PresetsAreSavedAppliedManagedAndCarriedInAFile()
    {
        var m = Develop(2);
        var ps = m.Presets!;
        // A user film copied from the shipped tungsten file, so the preset below refers to a
        // profile that exists only in the user folder.
        var own = m.Profiles.SaveUserProfile("films", "own_film",
            System.Text.Encoding.UTF8.GetBytes(File.ReadAllText(Path.Combine(ProfilesDir.Root, "films", "color_tungsten_500.json"))));
        m.Edit(s => { s.Stock = "own_film"; s.Options.Set("ev", 0.7); });
        var path = m.SavePreset("Warm look");
        // The preset id comes from its name, lower-cased with the space turned into an underscore.
        Assert.Equal("warm_look", Path.GetFileNameWithoutExtension(path));
        Assert.Equal("Warm look", m.Project.Frames[0].Process!.PresetName);

        m.OpenFrame(m.Project.Frames[1].Id);
        m.ApplyPreset("warm_look");
        var second = m.Project.Frames[1].Process!;
        Assert.Equal(("own_film", 0.7), (second.Stock, second.Options.D("ev")));

        var json = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path!))!;
        json["name_en"] = "Warm look";   // a file that carries an English name as well
        File.WriteAllText(path!, json.ToJsonString());
        var lang = Loc.Override;
        Loc.Override = Loc.Lang.En;
        try
        {
            // With the English language forced, the rename trims the spaces and changes the name
            // shown. A name made only of spaces is refused.
            Assert.True(m.RenamePreset("warm_look", " Warmer "));
            Assert.Equal("Warmer", ps.Document("warm_look").Name);
        }
        finally { Loc.Override = lang; }
        Assert.False(m.RenamePreset("warm_look", "  "));
        m.DuplicatePreset("warm_look");
        Assert.Contains("warm_look_copy", ps.Entries().Select(e => e.Id));
        // A hidden preset leaves the default list but is still listed when hidden presets are
        // asked for.
        m.HidePreset("warm_look_copy", true);
        Assert.DoesNotContain("warm_look_copy", ps.Entries().Select(e => e.Id));
        Assert.Contains("warm_look_copy", ps.Entries(includeHidden: true).Select(e => e.Id));

        m.DeletePreset("warm_look");
        Assert.Null(ps.Entry("warm_look"));
        // Deleting a preset is an undo step, and undoing it brings back the file with its new
        // name.
        m.Undo();
        Assert.Equal("Warmer", ps.Document("warm_look").Name);

        var outDir = Support.TempDir();
        m.ExportPreset("warm_look", outDir);
        var file = Path.Combine(outDir, "warm_look.zpreset");
        Assert.True(File.Exists(file));
        // After the user film is deleted and the profiles reload, importing the exported preset
        // puts the film back, since the file carries it.
        File.Delete(own);   // the exported file carries the user's own film
        m.Profiles.Invalidate();
        // The conflict answer Copy keeps the existing preset and adds the import under a new id
        // that starts with warm_look_. The report line names that id.
        var (added, lines) = await m.ImportPresets([file], _ => Task.FromResult<PresetConflict?>(PresetConflict.Copy));
        Assert.Equal(1, added);
        var copy = Assert.Single(ps.Entries().Select(e => e.Id), id => id.StartsWith("warm_look_") && id != "warm_look_copy");
        Assert.Contains(copy, lines[0]);
        Assert.Equal(0.7, ps.Document(copy).Opts["ev"]!.GetValue<double>());
        Assert.True(File.Exists(own));

        var old = Path.Combine(outDir, "old.json");   // an old format whose block list holds a number
        // An old-format file with a number in its block list still imports. The null conflict
        // answer is never needed here, because no preset has that id yet.
        File.WriteAllText(old, """{"format":1,"name":"Old look","stock":"digital_negative","blocks":[3,"print"]}""");
        Assert.Equal(1, (await m.ImportPresets([old], _ => Task.FromResult<PresetConflict?>(null))).Added);
    }

    [Fact]
    public void SettingsClipboardCopiesPastesBlocksAndResets()
    {
        var m = Develop(3);
        string? clip = null;
        // The two hooks replace the system clipboard with a local string, so the copied text can
        // be checked and pasted back.
        m.ReadClipboard = () => clip;
        m.WriteClipboard = t => clip = t;
        var ids = m.Project.Frames.Select(f => f.Id).ToList();
        m.Edit(s => { s.Stock = "bw_pan_400"; s.Options.Set("push", 1.0); s.Options.Set("ev", 0.5); });
        m.CopySettings();
        Assert.NotNull(AppModel.ParseSettings(clip!));

        m.BackToGrid();
        m.SetSelection(ids.Skip(1));
        // Pasting to the two selected frames gives them the stock and push from the first. The
        // undo step is named with the count 2.
        m.PasteSettings();
        Assert.All(m.Project.Frames, f => Assert.Equal(("bw_pan_400", 1.0), (f.Process!.Stock, f.Process.Options.D("push"))));
        Assert.Equal(Loc.T("clipboard.paste.many", 2), m.History.UndoName);

        m.OpenFrame(ids[0]);
        m.Edit(s => s.Options.Set("ev", 1.5));
        // Only the light block is copied, so pasting it spreads the 1.5 exposure and leaves the
        // other settings as they were.
        m.CopyBlock([PresetBlock.Light], Loc.T("block.light"));
        m.BackToGrid();
        m.SetSelection(ids.Skip(1));
        m.PasteBlock();
        Assert.All(m.Project.Frames, f => Assert.Equal(1.5, f.Process!.Options.D("ev")));

        // Resetting a frame clears its Process to null. ApplyToAll without overwrite then fills
        // that frame from the first one.
        m.ResetSettings([ids[2]]);
        Assert.Null(m.Project.Frames[2].Process);
        m.ApplyToAll(ids[0], overwrite: false);
        Assert.Equal(1.5, m.Project.Frames[2].Process!.Options.D("ev"));
        m.ResetSettings(ids);
        Assert.All(m.Project.Frames, f => Assert.Null(f.Process));
        Assert.Equal(Loc.T("undo.resetSettingsMany", new Dictionary<string, object> { ["n"] = 3 }), m.History.UndoName);
    }

    [Fact]
    public void ProcessSummariesAndEdits()
    {
        var p = ProcessSettings.Neutral();
        p.Stock = "color_tungsten_500";
        p.Options.Set("ev", 0.5); p.Options.Set("push", 1.0); p.Options.Set("stop", 1.5);
        p.Options.Set("wb_temp", 0.0); p.Options.Set("wb_tint", 5.0);
        // The summary starts with the white balance, then lists lens, film and development, each
        // with its own adjustment.
        Assert.Equal(Loc.T("summary.wb", ("temp", "+0"), ("tint", "+5")) + "MODERN-CLEAN −1.5 ▸ COLOR-TUNGSTEN-500 +0.5 ▸ STA PUSH+1",
            ProcessOps.Summary(p, ProfileStore.Shared));
        p.Stock = "bw_pan_400";
        p.Options.Set("dev", "hand");
        // The "hand" developer is not used for B&W, so the summary keeps the standard one.
        Assert.Equal("STA PUSH+1", ProcessOps.DevSummary(p, ProfileStore.Shared));   // hand is not a B&W developer
        Assert.Equal("EXP 400", ProcessOps.ShortName("exp400"));

        p.Options.Set("coat", "thin"); p.Options.Set("ev", 0.5);
        p.SelectPrintProcess("color_scan");
        // Choosing the scan print process sets that paper and clears the coat option.
        Assert.Equal(("color_scan", null), (p.Paper, p.Options.S("coat")));
        p.SelectPaperVariant("bw_neutral");
        Assert.Equal("bw_neutral", p.Paper);
        p.ResetBlocks([PresetBlock.Light, PresetBlock.Film], identity: true);
        // Resetting the light and film blocks to identity sets exposure 0 and the digital negative
        // stock, but push stays at 1.0.
        Assert.Equal((0.0, "digital_negative"), (p.Options.D("ev"), p.Stock));
        Assert.Equal(1.0, p.Options.D("push"));
    }

    [Fact]
    public void StringsInBothLanguagesWithPluralsAndWindowsKeys()
    {
        var before = Loc.Override;
        try
        {
            Loc.Override = Loc.Lang.En;
            Assert.Equal("Untitled", Loc.T("project.untitled"));
            Assert.Equal(["1 frame", "2 frames"], new[] { Loc.T("project.frames", 1), Loc.T("project.frames", 2) });
            Assert.Equal("Ctrl+Z Ctrl+Shift+Z", Loc.T("cheat.undo.k"));
            Assert.Equal("The graphics device was lost", Loc.T("gpu.lost.title.win"));
            Assert.Equal("Frame 07", Loc.T("context.frame", ("label", "07")));
            Assert.Equal("no.such.key", Loc.T("no.such.key"));

            Loc.Override = Loc.Lang.Ru;
            // Russian plurals follow the last digits: 1 and 21 take one form, 3 another, and 5 and
            // 11 a third.
            Assert.Equal(["1 кадр", "3 кадра", "5 кадров", "11 кадров", "21 кадр"],
                new[] { 1, 3, 5, 11, 21 }.Select(n => Loc.T("project.frames", n)));
            Assert.Equal("Alt-клик", Loc.T("cheat.develop.reset.k"));
            // WinKeys turns the Option, Command and Return symbols into their Windows key names,
            // Ctrl first.
            Assert.Equal("Ctrl+Alt+Enter", Loc.WinKeys("⌥⌘Return"));
            // Both languages define the same set of keys. An unknown key comes back as the key
            // itself.
            Assert.Equal(Loc.Keys(Loc.Lang.En).Order(), Loc.Keys(Loc.Lang.Ru).Order());
        }
        finally { Loc.Override = before; }
    }
}
