using System;
using System.Collections.Generic;
using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

/// <summary>
/// The session-only undo history: one encoded whole-project snapshot per step.
/// </summary>
public sealed class History
{
    public sealed record Step(string Name, byte[] Snapshot, string Key, DateTime Stamp)
    {
        /// <summary>
        /// This is settable because coalescing moves the stamp forward.
        /// </summary>
        public DateTime Stamp { get; set; } = Stamp;
        // Optional actions kept beside the snapshot; Inverse steps the other way.
        public Action? Action { get; init; }
        public Action? Inverse { get; init; }
    }

    public const int Depth = 200;
    public static readonly TimeSpan GestureWindow = TimeSpan.FromSeconds(0.4);

    readonly List<Step> _undo = [], _redo = [];
    string _openKey;     // the gesture a commit may still continue
    // Append order is oldest → newest, so the backs are the steps.
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoName => _undo.Count > 0 ? _undo[^1].Name : null;
    public string? RedoName => _redo.Count > 0 ? _redo[^1].Name : null;

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        _openKey = null;
    }

    /// <summary>
    /// Keyed steps coalesce inside GestureWindow measured against the gesture's
    /// LAST commit. Anything unkeyed, or a different key, ends the gesture.
    /// A coalesced step keeps its OLDEST snapshot: the state before the gesture.
    /// </summary>
    public void Record(string name, Project before, string key = null, DateTime? now = null,
        Action action = null, Action inverse = null)
    {
        var t = now ?? DateTime.UtcNow;
        // Redo is cleared even when the commit is merged into the open step.
        _redo.Clear(); // an edit out of the past forfeits the future
        // A step that carries an action is never merged.
        if (key is not null && key == _openKey && _undo.Count > 0
            && _undo[^1].Key == key && t - _undo[^1].Stamp < GestureWindow && action is null)
        {
            // Moving the stamp forward lets a steady gesture chain. For example, commits at 0, 0.3
            // and 0.6 seconds form one step, because each gap is under 0.4 seconds.
            _undo[^1].Stamp = t;
            return; // the snapshot stays the gesture's original state
        }
        _undo.Add(new Step(name, before.Encoded(), key, t) { Action = action, Inverse = inverse });
        _openKey = key;
        // Past Depth steps, the oldest are dropped.
        if (_undo.Count > Depth) _undo.RemoveRange(0, _undo.Count - Depth);
    }

    public void EndGesture() => _openKey = null;

    /// <summary>
    /// Undo steps the document back, redo walks forward — each step's snapshot is
    /// its own "after", so going back banks the current state for the way forward.
    /// </summary>
    public Step Undo(Project current)
    {
        if (_undo.Count == 0) return null;
        var step = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        // Action and Inverse are swapped, so replaying this step runs the opposite direction. A
        // null key means the step never merges.
        _redo.Add(new Step(step.Name, current.Encoded(), null, DateTime.UtcNow) { Action = step.Inverse, Inverse = step.Action });
        // The next commit always starts a fresh step.
        _openKey = null;
        return step;
    }

    public Step Redo(Project current)
    {
        if (_redo.Count == 0) return null;
        var step = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        _undo.Add(new Step(step.Name, current.Encoded(), null, DateTime.UtcNow) { Action = step.Inverse, Inverse = step.Action });
        _openKey = null;
        return step;
    }

    /// <summary>
    /// A restored snapshot keeps the live filter, thumbnail size and last export
    /// set: they are not the picture's history.
    /// </summary>
    public static Project Merged(byte[] snapshot, Project live, ProfileStore store = null)
    {
        var p = Project.Parse(snapshot, store);
        p.Filter = live.Filter;
        p.ThumbSize = live.ThumbSize;
        p.LastExportSet = live.LastExportSet;
        return p;
    }
}
