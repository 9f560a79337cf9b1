/*
 * Drives AppModel's undo history. Each edit is a step, and AddFiles itself is an undoable step.
 * RegisterUndo is called before a change. Steps registered under the same key merge until
 * EndGesture closes them.
 */
using Daltarel.Core.Engine;
using Daltarel.Core.Model;

namespace Daltarel.Core.Tests;

/// <summary>J8: undo and redo through AppModel's history snapshots.</summary>
public class UndoTests
{
    static AppModel ModelWith(int n)
    {
        var dir = Support.TempDir();
        var m = new AppModel();
        // Each seed gives distinct pixels, so no file is skipped as a duplicate.
        m.AddFiles(Enumerable.Range(0, n).Select(i => Support.Jpeg(dir, $"f{i}.jpg", seed: i)).ToList());
        return m;
    }

    [Fact]
    public void UndoAndRedoWalkTheSteps()
    {
        var m = ModelWith(2);
        var id = m.Project.Frames[0].Id;
        m.SetMark(id, Mark.Rejected);
        m.ReverseFrames();
        Assert.Equal(id, m.Project.Frames[1].Id);

        m.Undo();
        Assert.Equal(id, m.Project.Frames[0].Id);
        Assert.Equal(Mark.Rejected, m.Project.Frame(id)!.Mark);
        m.Undo();
        Assert.Equal(Mark.None, m.Project.Frame(id)!.Mark);
        // The third undo removes the AddFiles step, leaving no frames.
        m.Undo();
        Assert.Empty(m.Project.Frames);
        m.Undo();   // nothing left: no change
        Assert.Empty(m.Project.Frames);

        m.Redo();
        m.Redo();
        Assert.Equal(Mark.Rejected, m.Project.Frame(id)!.Mark);
        // Setting the same mark again still counts as an edit and clears redo.
        m.SetMark(id, Mark.Rejected);   // a new edit forfeits the redo
        Assert.False(m.History.CanRedo);
    }

    [Fact]
    public void KeyedStepsCoalesceUntilTheGestureEnds()
    {
        var m = ModelWith(1);
        var f = m.Project.Frames[0];
        foreach (var mark in new[] { Mark.Selected, Mark.Rejected, Mark.Selected })
        {
            // Inside one gesture the three registrations merge into one step, which restores None.
            m.RegisterUndo("mark", "mark");
            f.Mark = mark;
        }
        m.EndGesture();
        m.RegisterUndo("mark", "mark");
        f.Mark = Mark.Rejected;

        m.Undo();
        Assert.Equal(Mark.Selected, m.Project.Frames[0].Mark);
        m.Undo();
        Assert.Equal(Mark.None, m.Project.Frames[0].Mark);
        // After both mark steps are undone, the next step is the AddFiles step, named by its
        // localized key.
        Assert.Equal(m.History.UndoName, Loc.T("undo.addFrames", new Dictionary<string, object> { ["frames"] = Project.FramesCount(1) }));
    }
}
