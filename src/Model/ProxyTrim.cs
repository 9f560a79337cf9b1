using System.IO;

namespace Daltarel.Core.Model;

/// <summary>The purge rules of the proxy cache, as a pure
/// function of the index and of the world around it. Every time is a parameter and every
/// look at the world goes through a callback, so the whole decision runs under test with
/// no session, no filesystem and no waiting.</summary>
/// <remarks><para>One decision of the rules is structural rather than a figure this code
/// could get wrong: proxies are never deleted here. <see cref="Plan"/> returns the keys to
/// purge and the adapter is the only code that deletes — a proxy that has left the index
/// but is still on disk is an orphan nothing references, which is recoverable, where a
/// proxy still in the index with no file behind it is data loss. Writing the index first
/// is what makes the purge itself interruptible.</para></remarks>
public static class ProxyTrim
{
    /// <summary>Cold: the working set has not touched it in a month.</summary>
    public const double ColdDays = 30;

    /// <summary>How long a file has to stay missing before its proxies become garbage.
    /// A drive that is not plugged in must not erase the work that happens to live there.</summary>
    public const double GoneDays = 30;

    /// <summary>Free-space floor: below it, purge until this much is free again.</summary>
    public const long DiskFloor = 10L * 1024 * 1024 * 1024;

    /// <summary>Hysteresis multiplier: once a cap fires, trim down to this fraction of it.</summary>
    public const double Hysteresis = 0.9;

    /// <summary>A project is gone when its file is missing and it has not been opened for
    /// <see cref="GoneDays"/>.</summary>
    public static bool Gone(ProjectRegistry.Entry p, Input i)
        => !(i.Exists?.Invoke(p.Path) ?? File.Exists(p.Path)) && i.Now - p.LastOpened > GoneDays * 86400;

    /// <summary>Every live project a proxy belongs to. A reference to a project that is no
    /// longer registered holds no claim.</summary>
    public static List<ProjectRegistry.Entry> LiveOwners(ProxyIndex.Entry e, Input i)
        => [.. e.Projects.Select(id => i.Projects.GetValueOrDefault(id)).OfType<ProjectRegistry.Entry>().Where(p => !Gone(p, i))];

    /// <summary>The temperature of a proxy from what the index already says: the dead marks
    /// and the live owners. Working wins over everything but dead — a proxy the open project
    /// owns is never cold. A proxy created this session counts as working too: it is by
    /// construction one the user is working on, even when no project is open.</summary>
    public static Temperature TemperatureOf(ProxyIndex.Entry e, Input i)
    {
        // Dead is checked before the open project, so a dead mark outranks working. A proxy the
        // open project owns is still purged once it is marked.
        if (i.Dead.Contains(e.Key)) return Temperature.Dead;
        // This matches the raw ids the proxy holds, not its live owners, so the open project
        // counts even when the registry has lost it.
        if (i.Open is not null && e.Projects.Contains(i.Open)) return Temperature.Working;
        // Created at the session's first instant still counts as this session's. SessionStart of
        // zero skips the rule.
        if (i.SessionStart > 0 && e.Created >= i.SessionStart) return Temperature.Working;
        var owners = LiveOwners(e, i);
        // No live owner covers ids missing from the registry as well as projects that are Gone.
        if (owners.Count is 0) return Temperature.Orphan;
        // Cold means the last open of EVERY owner is a month old — the max of the opens,
        // so one recent open of one branch is enough to keep it warm.
        return owners.All(p => p.SettledAtClose && i.Now - p.LastOpened > ColdDays * 86400)
            ? Temperature.Cold : Temperature.Warm;
    }

    /// <summary>What to purge, in the order to purge it. Empty when there is nothing to do.</summary>
    public static List<string> Plan(Input i)
    {
        var victims = new List<string>();
        var keep = new Dictionary<string, ProxyIndex.Entry>(StringComparer.Ordinal);
        // For a duplicated key, TryAdd keeps the first row, so its bytes are counted once and the
        // sweep sees one row per key.
        foreach (var e in i.Entries) keep.TryAdd(e.Key, e);
        // One decision per key, not per row. Two rows for one key used to decide different
        // temperatures on different runs; the First is an arbitrary pick, but it is a pick.
        var temp = i.Entries.GroupBy(e => e.Key).ToDictionary(g => g.Key, g => TemperatureOf(g.First(), i));
        // Dead first: a proxy nobody will decode is the whole point of the pass.
        var dead = i.Entries.Where(e => temp[e.Key] == Temperature.Dead).DistinctBy(e => e.Key).OrderBy(e => e.LastUsed);
        foreach (var e in dead)
        { victims.Add(e.Key); keep.Remove(e.Key); }
        // Only what survives the dead pass counts toward the budget.
        var bytes = keep.Values.Sum(e => e.Bytes);
        // A cap of 100 GiB trims to 90 GiB; the cast truncates. With no cap the target is
        // unbounded, so only the disk floor can start a sweep.
        var target = i.CapBytes is long cap ? (long)(cap * Hysteresis) : long.MaxValue;
        // How many bytes fill the floor. When that asks for more than the cap with its
        // hysteresis, the floor is the binding need, and a sweep stopped at the cap would
        // never reach it.
        if (i.FreeBytes < DiskFloor) target = Math.Min(target, bytes - (DiskFloor - i.FreeBytes));
        // When under target, or under the cap with the floor met (the cap has not fired), only
        // the dead are returned.
        if (bytes <= target || (i.FreeBytes >= DiskFloor && bytes <= (i.CapBytes ?? long.MaxValue))) return victims;
        while (bytes > target)
        {
            List<ProxyIndex.Entry> pool = [];
            // Dead entries are already out of keep, and Working is not in this list, so neither is
            // ever swept here.
            foreach (var group in new[] { Temperature.Orphan, Temperature.Cold, Temperature.Warm })
            {
                // This reads from keep, so anything taken in an earlier round drops out of its
                // class.
                var members = keep.Values.Where(e => temp[e.Key] == group).ToList();
                if (members.Count is 0) continue;
                // The orphan class is taken one at a time, so it is never worth clearing a
                // whole set when one proxy alone covers the bytes.
                if (group is Temperature.Orphan) { pool = [members.MinBy(e => e.LastUsed)!]; break; }
                // The victim project is the least recently opened registered project among the
                // class's references.
                var owner = members.SelectMany(e => e.Projects).Distinct().Select(id => i.Projects.GetValueOrDefault(id))
                    .OfType<ProjectRegistry.Entry>().Where(p => !Gone(p, i)).MinBy(p => p.LastOpened);
                // No live owner at all — every reference is dead or gone — moves on to the next class.
                if (owner is null) continue;
                // Only proxies whose one live owner is that project are taken, so a proxy shared
                // with another project survives this round. An empty pool falls through to the
                // next class.
                pool = [.. members.Where(e => LiveOwners(e, i).Select(o => o.Id).SequenceEqual([owner.Id]))];
                if (pool.Count is not 0) break;
            }
            // No class offered a pool, so stop even above target rather than loop forever.
            if (pool.Count is 0) break;
            // Highest tier first, then key descending by ordinal, keeps the order the same from
            // run to run.
            foreach (var e in pool.OrderByDescending(e => e.Tier).ThenByDescending(e => e.Key, StringComparer.Ordinal))
            {
                victims.Add(e.Key); keep.Remove(e.Key); bytes -= e.Bytes;
                // A project's set may be cut partway once the target is met.
                if (bytes <= target) break;
            }
        }
        return victims;
    }

    /// <param name="Projects">every registered entry by id — the ids a proxy holds may
    /// already be gone from the registry.</param>
    /// <param name="Open">the project the session is editing, if any.</param>
    /// <param name="Dead">keys marked dead whose mark has not been cleared.</param>
    /// <param name="CapBytes">the proxy space budget; null is no budget at all.</param>
    /// <param name="SessionStart">when this session began — proxies created since are the
    /// user's own work and are as hot as the working set. Zero turns the rule off.</param>
    /// <remarks><paramref name="Exists"/> tells whether a project file is there; <c>null</c>
    /// goes to the real filesystem.</remarks>
    /// <param name="FreeBytes">free space on the device holding the proxies — below
    /// <see cref="DiskFloor"/> it triggers a purge on its own.</param>
    /// <param name="Now">Seconds since the Unix epoch, as ProjectRegistry.Entry.LastOpened measures them.</param>
    public sealed record Input(IReadOnlyList<ProxyIndex.Entry> Entries,
        IReadOnlyDictionary<string, ProjectRegistry.Entry> Projects,
        string? Open, IReadOnlySet<string> Dead, long? CapBytes, long FreeBytes = long.MaxValue, double Now = 0, double SessionStart = 0,
        Func<string, bool>? Exists = null);

    /// <summary>The classes a proxy falls in. Dead goes first; working is never purged.</summary>
    public enum Temperature { Dead, Working, Orphan, Cold, Warm }
}
