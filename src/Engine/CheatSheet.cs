using System.Collections.Generic;
using System.Linq;


namespace Daltarel.Core.Engine;


/// What the Help screen lists, per work screen: the explanation text and the key–effect pairs.
public static class CheatSheet
{
    /// <summary>
    /// Every screen other than Grid gets the develop wording.
    /// </summary>
    public static string Intro(ScreenKind s) =>
        Loc.T(s == ScreenKind.Grid ? "cheat.grid.intro" : "cheat.develop.intro");

    /// <summary>
    /// Both texts are looked up each time Keys is called; nothing here keeps them.
    /// </summary>
    static (string K, string V) Pair(string kKey, string vKey) => (Loc.T(kKey), Loc.T(vKey));

    /// <summary>
    /// Any screen but Grid gets the develop list. The order is kept as written, and the undo and
    /// screens pairs end both lists.
    /// </summary>
    public static List<(string Key, string What)> Keys(ScreenKind s) => s == ScreenKind.Grid
        ? [Pair("cheat.grid.marks.k", "cheat.grid.marks.v"),
           Pair("cheat.grid.cursor.k", "cheat.grid.cursor.v"),
           Pair("cheat.grid.extend.k", "cheat.grid.extend.v"),
           Pair("cheat.grid.select.k", "cheat.grid.select.v"),
           Pair("cheat.grid.reorder.k", "cheat.grid.reorder.v"),
           Pair("cheat.grid.open.k", "cheat.grid.open.v"),
           Pair("cheat.grid.orient.k", "cheat.grid.orient.v"),
           Pair("cheat.grid.crop.k", "cheat.grid.crop.v"),
           Pair("cheat.grid.copy.k", "cheat.grid.copy.v"),
           Pair("cheat.grid.filter.k", "cheat.grid.filter.v"),
           Pair("cheat.grid.size.k", "cheat.grid.size.v"),
           Pair("cheat.grid.add.k", "cheat.grid.add.v"),
           Pair("cheat.grid.delete.k", "cheat.grid.delete.v"),
           Pair("cheat.grid.export.k", "cheat.grid.export.v"),
           Pair("cheat.grid.panels.k", "cheat.grid.panels.v"),
           Pair("cheat.undo.k", "cheat.undo.v"),
           Pair("cheat.screens.k", "cheat.screens.v")]
        : [Pair("cheat.develop.neighbour.k", "cheat.develop.neighbour.v"),
           Pair("cheat.develop.back.k", "cheat.develop.back.v"),
           Pair("cheat.develop.zoom.k", "cheat.develop.zoom.v"),
           Pair("cheat.develop.zoomKeys.k", "cheat.develop.zoomKeys.v"),
           Pair("cheat.develop.original.k", "cheat.develop.original.v"),
           Pair("cheat.develop.ab.k", "cheat.develop.ab.v"),
           Pair("cheat.develop.marks.k", "cheat.develop.marks.v"),
           Pair("cheat.develop.orient.k", "cheat.develop.orient.v"),
           Pair("cheat.develop.crop.k", "cheat.develop.crop.v"),
           Pair("cheat.develop.cropKeys.k", "cheat.develop.cropKeys.v"),
           Pair("cheat.develop.angle.k", "cheat.develop.angle.v"),
           Pair("cheat.develop.knob.k", "cheat.develop.knob.v"),
           Pair("cheat.develop.reset.k", "cheat.develop.reset.v"),
           Pair("cheat.develop.copy.k", "cheat.develop.copy.v"),
           Pair("cheat.develop.delete.k", "cheat.develop.delete.v"),
           Pair("cheat.develop.export.k", "cheat.develop.export.v"),
           Pair("cheat.develop.panels.k", "cheat.develop.panels.v"),
           Pair("cheat.undo.k", "cheat.undo.v"),
           Pair("cheat.screens.k", "cheat.screens.v")];

    /// Text built from the keys and effects: explanation then pairs. Used for tests of wording.
    public static string Text(ScreenKind s) => string.Join(" ", new[] { Intro(s) }.Concat(Keys(s).SelectMany(p => new[] { p.Key, p.What })));

    // ---- checking key combinations ----

    /// Canonical form of one combination: `ESCAPE`→`ESC`, `RETURN`→`ENTER`, `+`→`=`, `−`→`-`, modifiers in the fixed order Ctrl·Alt·Shift.
    public static string Normalize(string k)
    {
        // A combination can end with the + key: Ctrl++ and Shift++ (that zoom level).
        var parts = k.Split('+').ToList();
        // Split alone would leave two empty parts for a trailing +. Instead the last two
        // characters are cut off and + becomes the key, so Ctrl++ gives [Ctrl, +] and then Ctrl+=.
        if (k.EndsWith("++", StringComparison.Ordinal)) parts = [.. k[..^2].Split('+'), "+"];
        // Modifiers match without regard to case, and duplicates merge. Any modifier other than
        // Ctrl, Alt or Shift is dropped when the result is joined below.
        var mods = parts.Take(parts.Count - 1).Select(p => p.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The key is uppercased, so ctrl+z and Ctrl+Z normalise alike.
        var key = parts[^1].Trim().ToUpperInvariant() switch
        {
            "+" => "=",                   // zoom: + and Ctrl/Shift/Alt with + is the same as with =
            "−" or "-" => "-",
            "ESCAPE" => "ESC",
            "RETURN" => "ENTER",
            var x => x
        };
        // A fixed order makes shift+ctrl+z and Ctrl+Shift+Z both give Ctrl+Shift+Z.
        var order = new List<string>();
        if (mods.Contains("Ctrl")) order.Add("Ctrl");
        if (mods.Contains("Alt")) order.Add("Alt");
        if (mods.Contains("Shift")) order.Add("Shift");
        order.Add(key);
        return string.Join("+", order);
    }

    /// The listed combinations of one sheet, written as key combinations (normalised). Everything
    /// that stands on its own (separator `·`, commas, parentheses, marks) drops out — only
    /// combination tokens remain.
    public static HashSet<string> Tokens(string text) =>
        text.Split([' ', '\u00A0', '\n', '\t', '·', ',', ';', ':', '(', ')', '«', '»', '—', '/', '…'], StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim('.'))
            .Where(t => t.Length > 0)
            .Select(Normalize)
            .ToHashSet();
}
