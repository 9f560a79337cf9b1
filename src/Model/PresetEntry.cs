/*
 * Records carrying a preset's id, path and flags, and an action result with warnings.
 */
namespace Daltarel.Core.Model;

public sealed record PresetEntry(string Id, string Path, bool Builtin, bool Hidden);

public sealed record PresetImportResult(string Action, string Id, string Path,
    IReadOnlyList<string> Warnings);
