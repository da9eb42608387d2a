using System;
using System.Collections.Generic;
using System.Linq;

namespace MacAltTab;

/// <summary>
/// Tracks window focus order so the switcher can list the most recently used windows first.
/// </summary>
public sealed class MruTracker : IDisposable
{
    /// <summary>
    /// Kept in a field so the native event hook never calls a collected delegate.
    /// </summary>
    private readonly Native.WinEventDelegate _callback;
    private IntPtr _hook;
    private readonly List<IntPtr> _order = new();
    private readonly object _gate = new();
    private readonly uint _ownPid = (uint)Environment.ProcessId;

    public MruTracker()
    {
        _callback = OnWinEvent;
        _hook = Native.SetWinEventHook(
            Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND,
            IntPtr.Zero, _callback, 0, 0,
            Native.WINEVENT_OUTOFCONTEXT | Native.WINEVENT_SKIPOWNPROCESS);

        // Seed with the window that was already in the foreground at startup.
        var hwnd = Native.GetForegroundWindow();
        if (hwnd != IntPtr.Zero) RecordWindow(hwnd);
    }

    /// <summary>Most recently used first. Untouched windows keep Z order.</summary>
    public IReadOnlyList<IntPtr> Snapshot()
    {
        // A copy is returned, so callers can iterate while foreground events keep changing the
        // list.
        lock (_gate) return _order.ToArray();
    }

    public void RecordWindow(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return;
        Native.GetWindowThreadProcessId(hwnd, out var pid);
        // Windows of this process, and windows with no resolvable owner, never enter the list.
        if (pid == 0 || pid == _ownPid) return;
        lock (_gate)
        {
            // Remove then insert moves an existing handle to the front instead of duplicating it.
            _order.Remove(hwnd);
            _order.Insert(0, hwnd);
            // Only the 128 most recent entries are kept; the oldest are dropped.
            if (_order.Count > 128) _order.RemoveRange(128, _order.Count - 128);
        }
    }

    /// <summary>Inserts missing top-level windows in Z order (e.g. after startup).</summary>
    public void Seed(IEnumerable<IntPtr> handlesInZOrder)
    {
        lock (_gate)
        {
            foreach (var h in handlesInZOrder)
                if (h != IntPtr.Zero && !_order.Contains(h))
                    _order.Add(h);
        }
    }

    private void OnWinEvent(IntPtr hook, uint ev, IntPtr hwnd, int idObject, int idChild,
        uint thread, uint time)
    {
        try
        {
            if (ev == Native.EVENT_SYSTEM_FOREGROUND && hwnd != IntPtr.Zero)
                RecordWindow(hwnd);
        }
        catch { }
    }

    public void Dispose()
    {
        if (_hook != IntPtr.Zero)
        {
            Native.UnhookWinEvent(_hook);
            _hook = IntPtr.Zero;
        }
    }
}
