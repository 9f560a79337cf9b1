using System.Globalization;

namespace Daltarel.Core.Licensing;

/// <summary>The anonymous usage counters for the activation call: launches, exports, consecutive active minutes, plus a field marking the current platform.
/// Persisted in the defaults document under the key usage.{machine}.*, so each device (machine hash) has its own set. Aggregate only, without email or content.</summary>
public sealed class UsageCounters
{
    readonly IDefaults _defaults;
    readonly string _prefix;
    readonly Lock _lock = new();

    public UsageCounters(IDefaults defaults, string machine)
    {
        _defaults = defaults;
        _prefix = "usage." + machine + ".";
    }

    /// <summary>
    /// A missing or unparsable entry reads as 0, so a damaged value restarts that count instead of
    /// throwing.
    /// </summary>
    int Get(string key) =>
        int.TryParse(_defaults.Get(_prefix + key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

    void Put(string key, int n) => _defaults.Set(_prefix + key, n.ToString(CultureInfo.InvariantCulture));

    public int Launches => Get("launches");
    public int Exports => Get("exports");
    /// <summary>Consecutive active minutes of work.</summary>
    public int Minutes => Get("minutes");

    void Bump(string key, int n)
    {
        // Get and Put are separate calls on the defaults, so the lock keeps two bumps on this
        // instance from both reading the same old value.
        using var _ = _lock.EnterScope();
        Put(key, Get(key) + n);
    }

    public void AddLaunch() => Bump("launches", 1);
    /// <summary>n — how many files an export saved (more than one for a multi-page PDF).</summary>
    public void AddExport(int n = 1) => Bump("exports", n);

    /// <summary>Accumulates the active seconds across sessions; every 60 of them are converted into a minute.</summary>
    public void AddActiveSeconds(int seconds)
    {
        // Zero or negative input is ignored, so the counts never go down.
        if (seconds <= 0) return;
        using var _ = _lock.EnterScope();
        var total = Get("seconds") + seconds;
        // Only the remainder stays in seconds. For example, 50 stored plus 130 gives 180: seconds
        // becomes 0 and minutes grows by 3.
        Put("seconds", total % 60);
        if (total / 60 > 0) Put("minutes", Get("minutes") + total / 60);
    }

    /// <summary>The counters and the platform as query parameters for GET /license/activate.</summary>
    public IEnumerable<(string Key, string Value)> QueryItems =>
        [("launches", Launches.ToString(CultureInfo.InvariantCulture)),
         ("exports", Exports.ToString(CultureInfo.InvariantCulture)),
         ("minutes", Minutes.ToString(CultureInfo.InvariantCulture)),
         .. LicenseClient.SystemFields];
}
