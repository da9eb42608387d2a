/*
 * Installs a global low-level keyboard hook that turns Alt+Tab and related keys into switcher
 * events. OnKeyboard runs on the hook thread and keeps its own Alt state. For each key it either
 * swallows it by returning 1 or passes it down the chain. It queues event invocations onto the
 * dispatcher at Input priority through Post. A session starts at Alt+Tab and sets _active. While
 * it is active, Win and Escape cancel, Enter and Space commit, backtick and the arrow keys
 * navigate, and releasing Alt commits when the switcher is open. Install must be called after
 * construction, and Dispose unhooks and stops further posts.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace MacAltTab;

public sealed class KeyboardHook : IDisposable
{
    private const int VK_LWIN = 0x5B;
    private const int VK_RWIN = 0x5C;

    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Held in a field so the garbage collector cannot reclaim the delegate while unmanaged code
    /// still calls it.
    /// </summary>
    private readonly Native.LowLevelKeyboardProc _callback;
    private IntPtr _hook;
    private bool _active;      // a single Alt press window is in progress
    /// <summary>
    /// Set when a Tab press is swallowed, so that the matching release is swallowed too.
    /// </summary>
    private bool _swallowTabUp;
    private bool _altDown;     // Alt tracked via VK_MENU down/up

    private bool _disposed;

    public KeyboardHook(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _callback = OnKeyboard; // keep alive for the lifetime of the hook
    }

    public event Action<bool>? OpenRequested;      // reverse?
    public event Action<bool>? NextRequested;      // back?
    public event Action<int>? VerticalRequested;   // -1 up / +1 down  (grid rows)
    public event Action<int>? WindowCycleRequested; // -1 / +1  (backtick: cycle windows of app)
    public event Action? CommitRequested;
    public event Action? CancelRequested;

    /// <summary>True only when the switcher window is actually visible and frontmost.</summary>
    public Func<bool>? IsSwitcherOpen { get; set; }

    /// <summary>Installs the global keyboard hook. Returns false on failure.</summary>
    public bool Install()
    {
        // Passing thread id 0 makes the hook global.
        _hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, _callback, Native.GetModuleHandle(null), 0);
        return _hook != IntPtr.Zero;
    }

    private IntPtr OnKeyboard(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // Negative codes must be passed on without processing.
        if (nCode < 0) return Native.CallNextHookEx(_hook, nCode, wParam, lParam);
        try
        {
            var msg = wParam.ToInt32();
            // While Alt is held, keys arrive as WM_SYSKEYDOWN/WM_SYSKEYUP, so both message kinds
            // are checked.
            var down = msg == Native.WM_KEYDOWN || msg == Native.WM_SYSKEYDOWN;
            var up = msg == Native.WM_KEYUP || msg == Native.WM_SYSKEYUP;
            var data = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
            var vk = (int)data.vkCode;

            // Track Alt state ourselves; GetAsyncKeyState is unreliable inside low-level hooks.
            if (vk is Native.VK_MENU or Native.VK_LMENU or Native.VK_RMENU)
                _altDown = down;

            // The async state also catches an Alt press made before the hook saw it.
            var altDown = _altDown || IsDown(Native.VK_MENU);
            var shiftDown = IsDown(Native.VK_SHIFT);

            // Only act on Tab while Alt is held.
            if (down && vk == Native.VK_TAB && altDown)
            {
                // Whether the switcher is already shown decides between advancing and opening.
                // Shift reverses the direction.
                var open = SwitcherOpen();
                Log.Write($"Hook Tab down: active={_active} open={open} altTrack={_altDown} altAsync={IsDown(Native.VK_MENU)}");
                _active = true;
                _swallowTabUp = true;
                var back = shiftDown;
                if (open)
                {
                    Post(() => NextRequested?.Invoke(back));
                }
                else
                {
                    Post(() => OpenRequested?.Invoke(back));
                }
                // Swallowing Tab keeps the system's own Alt+Tab and the foreground app from seeing
                // it.
                return (IntPtr)1;
            }

            if (down && vk == Native.VK_TAB && _active)
            {
                // Tab without Alt ends the session; forward Tab to the app.
                Deactivate();
            }

            // Only one release is swallowed for each swallowed press.
            if (up && vk == Native.VK_TAB && _swallowTabUp)
            {
                _swallowTabUp = false;
                return (IntPtr)1;
            }

            if (_active)
            {
                // The pattern "or" binds tighter than &&, so this reads as down and one of the
                // three keys.
                if (down && vk is VK_LWIN or VK_RWIN or Native.VK_ESCAPE)
                {
                    Deactivate();
                    Post(CancelRequested);
                    // Win or Escape cancels; let the key through.
                    return Native.CallNextHookEx(_hook, nCode, wParam, lParam);
                }
                // Enter and Space are swallowed so the target app does not receive them after
                // switching.
                if (down && vk is Native.VK_RETURN or Native.VK_SPACE)
                {
                    Deactivate();
                    Post(CommitRequested);
                    return (IntPtr)1;
                }
                if (down && vk == Native.VK_OEM_3)
                {
                    var dir = shiftDown ? -1 : 1;
                    Post(() => WindowCycleRequested?.Invoke(dir));
                    return (IntPtr)1;
                }
                if (down && vk is Native.VK_LEFT or Native.VK_RIGHT)
                {
                    var back = vk == Native.VK_LEFT;
                    Post(() => NextRequested?.Invoke(back));
                    return (IntPtr)1;
                }
                if (down && vk is Native.VK_UP or Native.VK_DOWN)
                {
                    var dy = vk == Native.VK_UP ? -1 : 1;
                    Post(() => VerticalRequested?.Invoke(dy));
                    return (IntPtr)1;
                }
                // The Alt release is passed on so the system's modifier state is not left stuck.
                // Commit happens only when the switcher is shown.
                if (up && vk is Native.VK_MENU or Native.VK_LMENU or Native.VK_RMENU)
                {
                    var open = SwitcherOpen();
                    Log.Write($"Hook Alt up: open={open}");
                    Deactivate();
                    if (open)
                    {
                        Post(CommitRequested);
                    }
                    return Native.CallNextHookEx(_hook, nCode, wParam, lParam);
                }
            }
        }
        catch
        {
            // never break the input chain
        }
        return Native.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private void Deactivate()
    {
        _active = false;
        _swallowTabUp = false;
    }

    private static bool IsDown(int vk) => (Native.GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>
    /// An exception from the callback counts as closed.
    /// </summary>
    private bool SwitcherOpen()
    {
        try { return IsSwitcherOpen?.Invoke() == true; }
        catch { return false; }
    }

    /// <summary>Drops the swallow/active state when the panel closes by other means.</summary>
    public void ResetSwitcherState()
    {
        Deactivate();
    }

    /// <summary>
    /// The delegate is captured when posting, so handlers added before it runs are not included.
    /// Posts after Dispose are dropped.
    /// </summary>
    private void Post(Action? action)
    {
        if (action is null || _disposed) return;
        _dispatcher.BeginInvoke(DispatcherPriority.Input, action);
    }

    public void Dispose()
    {
        // Set first so callbacks still running stop queueing work.
        _disposed = true;
        if (_hook != IntPtr.Zero)
        {
            Native.UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }
    }
}
