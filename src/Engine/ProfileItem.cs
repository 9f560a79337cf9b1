using System.Linq;
using System.Text.Json.Nodes;

namespace Daltarel.Core.Engine;

/// <summary>One named entry — a profile option label and its id.</summary>
public sealed record ProfileItem(string Id, string Title);

/// <summary>A titled group of Items (grouped option tiles).</summary>
public sealed record ProfileSection(string Title, string Type,
    IReadOnlyList<ProfileItem> Items);

/// <summary>
/// One curated paper family. A size family (one stock, its width variants) is
/// one of these with several options; an ungrouped paper is a single-option
/// family standing alone.
/// </summary>
public sealed record PaperFamily(
    string Id,                             // the curated identity
    string Title,                          // the display title
    string Pick,                           // the default member
    IReadOnlyList<ProfileItem> Options)    // the members' stock ids
{
    /// <summary>True when the family stands for a real choice among sizes.</summary>
    public bool IsFamily => Options.Count > 1;

    /// <summary>True when <paramref name="paper"/> is one of the members.</summary>
    public bool Contains(string paper) => Options.Any(o => o.Id == paper);
}
