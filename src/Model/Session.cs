/*
 * Enumerations for the session model: export scope, file status, grid filtering, marks, preset
 * blocks, preset-conflict choices and sort order.
 */
namespace Daltarel.Core.Model;

public enum ExportSet { Selected, NotRejected, All }

public enum FileState { Ok, Moved, Offline, Missing, Changed, Unreadable }

public enum GridFilter { All, HideRejected, Selected }

public enum Mark { None, Selected, Rejected }

public enum PresetBlock { Source, Light, Optics, Filter, Film, Develop, Print, Finish }

public enum PresetConflict { Ask, Replace, Copy, Cancel }

public enum SortMode { Name, Shot, Manual }
