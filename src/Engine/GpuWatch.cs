using System;
using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

/// <summary>
/// The poll-driven watch on the graphics adapter: each poll reads the
/// shim's device state and reports a new loss or a recovery.
/// </summary>
public static class GpuWatch
{
    static readonly object Gate = new();
    static bool _blocked;

    // Raised on the polling thread; subscribers marshal to the UI themselves.
    public static event Action<Native.GpuState, bool> Loss;
    public static event Action ViewLost;
    public static bool Blocked { get { lock (Gate) return _blocked; } }

    /// <summary>
    /// Tells the subscribers that the view lost its device.
    /// </summary>
    public static void ReportViewLost() => ViewLost?.Invoke();

    /// <summary>
    /// transfer=true is a recovery. Otherwise the event fires only on the
    /// first poll that sees the device blocked.
    /// </summary>
    public static void Poll()
    {
        Native.GpuState st;
        bool edge, transfer;
        // The read and the update of _blocked happen under one lock, so two polls cannot both see
        // the same blocked edge.
        lock (Gate)
        {
            st = Native.GpuStateNow();
            // A recovery fires on every poll that reports one, whatever the blocked state.
            transfer = st.Recovered > 0;
            edge = transfer || (st.Blocked && !_blocked);
            _blocked = st.Blocked;
        }
        // The event is raised outside the lock, so a slow subscriber never stalls other polls or
        // readers of Blocked.
        if (edge) Loss?.Invoke(st, transfer);
    }
}
