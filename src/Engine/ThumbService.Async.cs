using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

public partial class ThumbService
{
    // The key each frame currently wants; a settled render for any other key is dropped.
    private readonly Dictionary<Guid, string> _wanted = [];

    // Limits concurrent disk-cache reads.
    private readonly SemaphoreSlim _diskSlots = new(4);

    /// <summary>
    /// Want is the frame's wanted key at queue time; the job stays live only while it still
    /// matches.
    /// </summary>
    private sealed record Job(Frame F, string Key, string Want, bool Big, bool Disk, bool Orig);
}
