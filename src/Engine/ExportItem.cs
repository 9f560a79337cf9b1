using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

/// Snapshot of one export request — everything needed to run it on the background thread, independent of the (possibly changed) UI state.
public sealed record ExportItem(Guid Id, string Stem, string Path, Fingerprint? Fingerprint, string WbMode,
    string RenderOptions, string CapsOptions, string Stock, string Lens, string? Paper, Crop? Crop, SourceStats Stats, (int W, int H)? Shape, OutputMetadata? Meta, string ProcessKey,
    Orient? Orient = null, string SrcExposure = "auto", bool? IsRaw = null);

/// <summary>
/// The record has no checks. ExportPrefs limits SocialPx to the pairs in SocialTargets, e.g. 1080
/// with "width".
/// </summary>
public sealed record ExportSettings(double Scale, bool Social, int SocialPx, string SocialBy, bool Reveal);
