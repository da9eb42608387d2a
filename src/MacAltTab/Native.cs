/*
 * Collects the Win32 constants, callback delegate types, sequential structs and P/Invoke
 * signatures from user32, kernel32 and dwmapi that other code calls directly. The class holds no
 * state. Its only logic is in two wrappers: GetWindowLongPtr picks the export that matches the
 * pointer width, and MessageBoxTopmost combines the private MB_ flags. Delegates passed to
 * SetWindowsHookEx, SetWinEventHook or EnumWindows are marshalled as function pointers. The caller
 * must keep each delegate instance referenced for as long as Windows may call it, or the garbage
 * collector can free it under a live hook.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace MacAltTab;

/// <summary>Win32 imports (user32, kernel32, dwmapi) shared by the hook, the MRU tracker and the window list.</summary>
internal static class Native
{
    // ---- Messages -----------------------------------------------------------

    public const int WM_KEYDOWN = 0x0100;
    public const int WM_KEYUP = 0x0101;
    /// <summary>
    /// Keys pressed while Alt is held arrive as WM_SYSKEYDOWN and WM_SYSKEYUP rather than
    /// WM_KEYDOWN and WM_KEYUP, so an Alt+Tab hook has to test both pairs.
    /// </summary>
    public const int WM_SYSKEYDOWN = 0x0104;
    public const int WM_SYSKEYUP = 0x0105;
    public const uint WM_GETTEXT = 0x000D;
    public const uint WM_CLOSE = 0x0010;
    /// <summary>
    /// With SMTO_ABORTIFHUNG, SendMessageTimeout returns at once when the target thread is hung
    /// instead of waiting out the timeout.
    /// </summary>
    public const uint SMTO_ABORTIFHUNG = 0x0002;

    // ---- Virtual keys -------------------------------------------------------

    public const int VK_TAB = 0x09;
    public const int VK_RETURN = 0x0D;
    public const int VK_SHIFT = 0x10;
    public const int VK_MENU = 0x12;
    public const int VK_ESCAPE = 0x1B;
    public const int VK_SPACE = 0x20;
    public const int VK_LEFT = 0x25;
    public const int VK_UP = 0x26;
    public const int VK_RIGHT = 0x27;
    public const int VK_DOWN = 0x28;
    /// <summary>
    /// A low-level hook reports the side-specific codes VK_LMENU and VK_RMENU for Alt, while
    /// GetAsyncKeyState also accepts the generic VK_MENU.
    /// </summary>
    public const int VK_LMENU = 0xA4;
    public const int VK_RMENU = 0xA5;
    /// <summary>
    /// VK_OEM_3 is the key left of 1 on a US layout; on other layouts the same code can sit on a
    /// different key.
    /// </summary>
    public const int VK_OEM_3 = 0xC0;

    // ---- Window styles, positions and states ---------------------------------

    public const int GWL_EXSTYLE = -20;
    /// <summary>
    /// Tool windows are normally left out of the taskbar and the Alt+Tab list, and WS_EX_APPWINDOW
    /// forces a top-level window in; both are read through GWL_EXSTYLE.
    /// </summary>
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const int WS_EX_APPWINDOW = 0x00040000;
    public const int WS_EX_NOACTIVATE = 0x08000000;
    /// <summary>
    /// GetWindow with GW_OWNER returns the owner window, or zero for an unowned window.
    /// </summary>
    public const uint GW_OWNER = 4;
    public const int SW_RESTORE = 9;
    /// <summary>
    /// For DWMWA_CLOAKED, DwmGetWindowAttribute writes a nonzero value when DWM hides the window
    /// (for example on another virtual desktop), even though IsWindowVisible still returns true.
    /// </summary>
    public const int DWMWA_CLOAKED = 14;
    /// <summary>
    /// HWND_TOPMOST is the sentinel handle -1 for SetWindowPos; IntPtr cannot be const, hence
    /// static readonly.
    /// </summary>
    public static readonly IntPtr HWND_TOPMOST = new(-1);
    /// <summary>
    /// Together these three flags make SetWindowPos change only the Z order, leaving position, size
    /// and activation as they are.
    /// </summary>
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOACTIVATE = 0x0010;

    // ---- Hooks and processes --------------------------------------------------

    public const int WH_KEYBOARD_LL = 13;
    public const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    /// <summary>
    /// Out-of-context events are queued to the thread that called SetWinEventHook, which must pump
    /// messages; SKIPOWNPROCESS drops events raised by this process's own windows.
    /// </summary>
    public const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    public const uint WINEVENT_SKIPOWNPROCESS = 0x0002;
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    private const uint MB_ICONWARNING = 0x00000030;
    private const uint MB_SETFOREGROUND = 0x00010000;
    private const uint MB_TOPMOST = 0x00040000;

    /// <summary>
    /// Returning false from the callback stops EnumWindows or EnumChildWindows early.
    /// </summary>
    public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
    /// <summary>
    /// For nCode &lt; 0 the callback must hand the call straight to CallNextHookEx; otherwise
    /// lParam points to a KBDLLHOOKSTRUCT, and a nonzero return swallows the key.
    /// </summary>
    public delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);
    public delegate void WinEventDelegate(IntPtr hWinEventHook, uint eventType, IntPtr hwnd,
        int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

    /// <summary>
    /// Field order must match the Win32 RECT. Width and Height are computed and add no storage:
    /// Left 100 and Right 900 give Width 800.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    /// <summary>
    /// Copied from the hook's lParam. dwExtraInfo is UIntPtr so the struct size follows the pointer
    /// width. In flags, bit 0x10 marks injected input, 0x20 Alt down and 0x80 key up.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public UIntPtr dwExtraInfo;
    }

    // ---- user32: windows ------------------------------------------------------

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr lParam);

    /// <summary>
    /// A handle can go stale between enumeration and use, which IsWindow detects.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsIconic(IntPtr hwnd);

    [DllImport("user32.dll")]
    public static extern IntPtr GetShellWindow();

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// Returns the thread id and writes the owning process id to processId.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr64(IntPtr hwnd, int index);

    /// <summary>
    /// The wrapper below widens this int into IntPtr, so 32-bit extended styles read the same on
    /// both paths.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(IntPtr hwnd, int index);

    /// <summary>user32 exports GetWindowLongPtr only in 64-bit Windows; a 32-bit process reads GetWindowLong.</summary>
    public static IntPtr GetWindowLongPtr(IntPtr hwnd, int index) =>
        IntPtr.Size == 8 ? GetWindowLongPtr64(hwnd, index) : new IntPtr(GetWindowLong32(hwnd, index));

    [DllImport("user32.dll")]
    public static extern IntPtr GetWindow(IntPtr hwnd, uint command);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(IntPtr hwnd, StringBuilder className, int maxCount);

    /// <summary>
    /// Returns the number of characters copied, or zero for no text or failure; maxCount should not
    /// exceed the StringBuilder capacity.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);

    /// <summary>
    /// Returns zero on timeout or failure. For WM_GETTEXT, wParam carries the buffer capacity and
    /// result receives the number of characters copied.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr wParam, StringBuilder lParam,
        uint flags, uint timeout, out IntPtr result);

    /// <summary>
    /// Queues the message and returns without waiting, so posting WM_CLOSE does not block on a
    /// window that opens a prompt.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// The return value reports the earlier visibility, not success; SW_RESTORE un-minimizes an
    /// iconic window.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShowWindow(IntPtr hwnd, int command);

    /// <summary>
    /// Windows limits which process may take the foreground; when refused, this returns false and
    /// the target may only flash.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool BringWindowToTop(IntPtr hwnd);

    /// <summary>
    /// With altTab true, a minimized window is also restored.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern void SwitchToThisWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool altTab);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr owner, string text, string caption, uint type);

    /// <summary>A topmost warning box that needs no WPF window (shown before any exists).</summary>
    public static void MessageBoxTopmost(string text, string caption) =>
        MessageBox(IntPtr.Zero, text, caption, MB_ICONWARNING | MB_SETFOREGROUND | MB_TOPMOST);

    // ---- user32: hooks and keys -------------------------------------------------

    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc callback, IntPtr module, uint threadId);

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error give the cause when a hook call returns zero or
    /// false.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    public static extern IntPtr CallNextHookEx(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// The sign bit (a negative result) means the key is down at the time of the call.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vk);

    /// <summary>
    /// Returns zero on failure; processId and threadId 0 watch every process, and eventMin equal to
    /// eventMax limits the hook to one event.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr module,
        WinEventDelegate callback, uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnhookWinEvent(IntPtr hook);

    // ---- kernel32 and dwmapi ------------------------------------------------------

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr GetModuleHandle(string? moduleName);

    /// <summary>
    /// Returns zero when access is denied, and any handle it returns must be released with
    /// CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

    /// <summary>
    /// size is in characters: in, the buffer capacity; out, the path length without the terminator.
    /// flags 0 asks for a Win32 path.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder exeName, ref uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Returns an HRESULT, 0 on success; size must be 4 for an int attribute such as DWMWA_CLOAKED.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out int value, int size);
}
