/*
 * Enumerates top-level windows, drops shell surfaces, tool, owned, untitled, cloaked and
 * near-empty windows, and groups the rest into AppEntry tiles keyed by executable path, or by
 * process id when the path can't be read. Windows of the ApplicationFrameHost process are credited
 * to the hosted app's process. Build orders each app's windows, and then the apps, by their
 * position in the MruTracker snapshot, so windows absent from it sort last. SeedMru gives the
 * tracker a looser list of visible windows. Display names and icons are cached per key across
 * builds.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media.Imaging;

namespace MacAltTab;

/// <summary>Enumerate joinable top-level windows and group them into app entries.</summary>
public sealed class WindowListService
{
    /// <summary>
    /// Used to keep the switcher's own windows out of both the seed and the list.
    /// </summary>
    private static readonly uint OwnPid = (uint)Environment.ProcessId;

    // Shell/system surfaces that should never appear in the switcher.
    private static readonly HashSet<string> SkipClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
        "ForegroundStaging", "MultitaskingViewFrame", "XamlExplorerHostIslandWindow",
        "TopLevelWindowForOverflowXamlIsland", "NotifyIconOverflowWindow",
        "TaskListThumbnailWnd", "Windows.UI.Composition.DesktopWindowContentBridge"
    };

    /// <summary>
    /// Matched against Process.ProcessName, which has no extension, ignoring case.
    /// </summary>
    private static readonly HashSet<string> SkipProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "TextInputHost", "ShellExperienceHost", "SearchHost", "SearchApp",
        "StartMenuExperienceHost", "LockApp", "Widgets", "WidgetService"
    };

    private readonly MruTracker _mru;
    private readonly IconLoader _icons = new();
    /// <summary>
    /// Survives across Build calls; it is emptied once it exceeds 256 entries.
    /// </summary>
    private readonly Dictionary<string, Meta> _meta = new(StringComparer.OrdinalIgnoreCase);

    private sealed record Meta(string Name, BitmapSource? Icon);

    public WindowListService(MruTracker mru) => _mru = mru;

    /// <summary>Cold-start MRU seed: also picks up joinable windows that never activate.</summary>
    public void SeedMru()
    {
        // Only visibility and pid are checked here, not the full Consider filter, so the seed may
        // hold handles that Build later drops; these only affect ranking.
        var handles = new List<nint>();
        Native.EnumWindows((hwnd, _) =>
        {
            try
            {
                if (!Native.IsWindowVisible(hwnd)) return true;
                Native.GetWindowThreadProcessId(hwnd, out var pid);
                if (pid == 0 || pid == OwnPid) return true;
                handles.Add(hwnd);
            }
            catch { /* best effort */ }
            return true;
        }, IntPtr.Zero);
        _mru.Seed(handles);
    }

    public List<AppEntry> Build()
    {
        var byKey = new Dictionary<string, AppEntry>(StringComparer.OrdinalIgnoreCase);
        Native.EnumWindows((hwnd, _) =>
        {
            try { Consider(hwnd, byKey); }
            catch { /* skip this window */ }
            return true;
        }, IntPtr.Zero);

        // A snapshot position becomes a rank: snapshot [B, A] gives B 0 and A 1, and unknown
        // handles get int.MaxValue. A repeated handle keeps its later index.
        var snapshot = _mru.Snapshot();
        var rank = new Dictionary<nint, int>(snapshot.Count);
        for (int i = 0; i < snapshot.Count; i++) rank[snapshot[i]] = i;
        int RankOf(nint h) => rank.TryGetValue(h, out var r) ? r : int.MaxValue;

        List<AppEntry> apps = byKey.Values.ToList();
        foreach (var app in apps)
        {
            // OrderBy is stable, so unranked windows keep their EnumWindows order.
            var ordered = app.Windows.OrderBy(w => RankOf(w.Hwnd)).ToList();
            app.Windows.Clear();
            app.Windows.AddRange(ordered);
        }
        // After the sort above, an app's first window is its best-ranked one, so that window's
        // rank orders the app.
        return apps.OrderBy(a => a.Windows.Count > 0 ? RankOf(a.Windows[0].Hwnd) : int.MaxValue).ToList();
    }

    private void Consider(nint hwnd, Dictionary<string, AppEntry> byKey)
    {
        if (!Native.IsWindow(hwnd) || !Native.IsWindowVisible(hwnd)) return;
        if (hwnd == Native.GetShellWindow()) return;
        if (IsCloaked(hwnd)) return; // other virtual desktop / suspended UWP

        var className = ClassName(hwnd);
        if (SkipClasses.Contains(className)) return;

        // The extended style decides which windows count as switchable apps.
        long ex = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE).ToInt64();
        if ((ex & Native.WS_EX_TOOLWINDOW) != 0) return;
        if ((ex & Native.WS_EX_NOACTIVATE) != 0) return;
        if ((ex & Native.WS_EX_APPWINDOW) == 0 && Native.GetWindow(hwnd, Native.GW_OWNER) != IntPtr.Zero)
            return; // owned palettes/dialogs that lack the app-window flag

        var title = WindowTitle(hwnd);
        if (title.Length == 0) return;

        // If GetWindowRect fails, the window is kept; only a successful read of 1 pixel or less
        // rejects it.
        if (Native.GetWindowRect(hwnd, out var rect))
        {
            if (rect.Width <= 1 || rect.Height <= 1) return;
        }

        Native.GetWindowThreadProcessId(hwnd, out var pid);
        // Pid 0 means the owner lookup failed.
        if (pid == 0 || pid == OwnPid) return;

        var process = ProcessName(pid);
        if (process.Length == 0 || SkipProcesses.Contains(process)) return;

        // UWP frame host: the real program lives in a child window owned by another process.
        uint effectivePid = pid;
        if (process.Equals("ApplicationFrameHost", StringComparison.OrdinalIgnoreCase))
        {
            var hosted = FindHostedAppPid(hwnd, pid);
            if (hosted == 0) return; // suspended/empty UWP frame: hide
            effectivePid = hosted;
            var hostedProcess = ProcessName(effectivePid);
            // The hosted process gets the same name filter as the frame host.
            if (hostedProcess.Length == 0 || SkipProcesses.Contains(hostedProcess)) return;
        }

        var exePath = ProcessPaths.GetExePath(effectivePid);
        // The "#pid:" prefix keeps pid keys apart from paths. Several processes of one executable
        // merge into one tile whose Pid is the first one seen.
        var key = exePath.Length > 0 ? exePath : "#pid:" + effectivePid;

        if (!byKey.TryGetValue(key, out var app))
        {
            var meta = GetMeta(key, effectivePid, exePath);
            app = new AppEntry { Pid = effectivePid, Name = meta.Name, ExePath = exePath, Icon = meta.Icon };
            byKey[key] = app;
        }

        // OwnerPid keeps the window's real owner, which is the frame host in the UWP case.
        app.Windows.Add(new WindowRef { Hwnd = hwnd, Title = title, OwnerPid = pid });
    }

    private Meta GetMeta(string key, uint pid, string exePath)
    {
        if (_meta.TryGetValue(key, out var cached)) return cached;

        // The process name is the fallback name and also feeds CleanName's length checks.
        string proc = ProcessName(pid);
        string name = proc;
        if (exePath.Length > 0)
        {
            try
            {
                var info = FileVersionInfo.GetVersionInfo(exePath);
                // A non-blank FileDescription is preferred; read failures keep the process name.
                if (!string.IsNullOrWhiteSpace(info.FileDescription)) name = info.FileDescription;
            }
            catch { }
        }
        name = CleanName(name, proc);

        var meta = new Meta(name, _icons.Get(exePath));
        // The whole cache is dropped rather than evicting single entries.
        if (_meta.Count > 256) _meta.Clear();
        _meta[key] = meta;
        return meta;
    }

    // Windows file descriptions often end in the copyright (CorelDRAW Graphics Suite,
    // "Corel Corporation. Alle Rechte vorbehalten."). Keep the product part before the
    // symbol and drop a trailing executable extension; fall back to the process name if
    // nothing readable remains.
    private static string CleanName(string raw, string fallback)
    {
        // Parentheses can be product suffixes or copyright data; only © is unambiguous.
        var name = (raw ?? "").Trim();
        // Requiring sym > 0 keeps a leading © from emptying the name: "Foo Editor © Bar" becomes
        // "Foo Editor".
        int sym = name.IndexOf('©');
        if (sym > 0) name = name[..sym].Trim();
        // Drops a trailing ".exe", for example "tool.exe" becomes "tool".
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4].Trim();
        // Long descriptions that contain the process name give way to it: a 26-character
        // description containing "notepad" becomes "notepad". Names of 3 or fewer characters are
        // too short to trust for this match.
        if (name.Length > 24 && fallback.Length >= 4 && name.Contains(fallback, StringComparison.OrdinalIgnoreCase))
            name = fallback.Trim();
        // Anything over 40 characters falls back even when the fallback is empty; the next check
        // covers that case.
        if (name.Length > 40) name = fallback.Trim();
        if (string.IsNullOrWhiteSpace(name)) name = Loc.T("UnknownApp");
        return name;
    }

    private static uint FindHostedAppPid(nint frame, uint hostPid)
    {
        var candidates = new List<(uint pid, string cls)>();
        Native.EnumChildWindows(frame, (child, _) =>
        {
            Native.GetWindowThreadProcessId(child, out var pid);
            if (pid != 0 && pid != hostPid && pid != OwnPid)
                candidates.Add((pid, ClassName(child)));
            return true;
        }, IntPtr.Zero);

        // A CoreWindow child marks the hosted app, so it wins first; otherwise the first foreign
        // child whose process is not skip-listed is taken.
        foreach (var (pid, cls) in candidates)
            if (cls.Equals("Windows.UI.Core.CoreWindow", StringComparison.OrdinalIgnoreCase)) return pid;
        foreach (var (pid, _) in candidates)
            if (!SkipProcesses.Contains(ProcessName(pid))) return pid;
        return 0;
    }

    private static bool IsCloaked(nint hwnd)
    {
        try
        {
            // A zero HRESULT means the attribute was read; on failure or exception the window
            // counts as visible.
            if (Native.DwmGetWindowAttribute(hwnd, Native.DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0)
                return cloaked != 0;
        }
        catch { }
        return false;
    }

    private static string WindowTitle(nint hwnd)
    {
        var sb = new StringBuilder(512);
        // A 120 ms timeout with SMTO_ABORTIFHUNG means a hung window yields an empty title, so it
        // is skipped instead of stalling enumeration. A zero return is treated as failure.
        if (Native.SendMessageTimeout(hwnd, Native.WM_GETTEXT, sb.Capacity, sb,
            Native.SMTO_ABORTIFHUNG, 120, out _) != IntPtr.Zero)
            return sb.ToString().Trim();
        return "";
    }

    private static string ClassName(nint hwnd)
    {
        var sb = new StringBuilder(256);
        // Names longer than the buffer are cut off, and a failed call yields "", which matches no
        // skip entry.
        Native.GetClassName(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    private static string ProcessName(uint pid)
    {
        try
        {
            // An exited or inaccessible process yields "", which Consider treats as a reason to
            // skip the window.
            using var p = Process.GetProcessById((int)pid);
            return p.ProcessName;
        }
        catch { return ""; }
    }
}

internal static class ProcessPaths
{
    /// <summary>
    /// Limited-information access is enough to read the image path. Any failure returns "", and the
    /// caller then keys by pid.
    /// </summary>
    public static string GetExePath(uint pid)
    {
        var h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h != IntPtr.Zero)
        {
            try
            {
                var sb = new StringBuilder(1024);
                uint size = (uint)sb.Capacity;
                // size goes in as the buffer capacity and comes back as the number of characters
                // written; the handle is closed in every case.
                if (Native.QueryFullProcessImageName(h, 0, sb, ref size)) return sb.ToString(0, (int)size);
            }
            finally { Native.CloseHandle(h); }
        }
        return "";
    }
}
