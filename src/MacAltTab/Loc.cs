/*
 * Holds the current UI language as static state and translates keys through two in-memory tables.
 * Set maps a preference to "zh-CN" or "en-US". Any other value resolves from the system UI
 * culture. Changed is raised only when the result differs from the current language. T looks the
 * key up in the table for the current language and falls back to the key itself. Its formatting
 * overload then fills numbered placeholders.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace MacAltTab;

/// <summary>Picks the UI language from settings, defaulting to the system language.</summary>
public static class Loc
{
    /// <summary>
    /// The starting value is Chinese. Calling Set(null) on a system whose UI language is not
    /// Chinese switches to English and raises Changed. On a Chinese system, the same call raises
    /// nothing.
    /// </summary>
    private static string _language = "zh-CN";

    /// <summary>
    /// Raised after _language changes, so handlers already read the new value through T.
    /// </summary>
    public static event Action? Changed;

    public static string Language => _language;
    /// <summary>
    /// Every other value, and in practice only "en-US" remains, selects the English table.
    /// </summary>
    public static bool IsChinese => _language == "zh-CN";

    public static void Set(string? preference)
    {
        // Only the exact strings "zh-CN" and "en-US" are honoured. Null, empty or other values
        // follow the system, and any two-letter code other than "zh" gives English.
        var next = preference switch
        {
            "zh-CN" => "zh-CN",
            "en-US" => "en-US",
            _ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh"
                ? "zh-CN" : "en-US",
        };
        // Setting the same language again is a no-op and raises no event.
        if (next == _language) return;
        _language = next;
        Changed?.Invoke();
    }

    /// <summary>
    /// A key missing from the selected table returns the key unchanged, so a missing translation
    /// shows as its key on screen.
    /// </summary>
    public static string T(string key) =>
        (IsChinese ? Zh : En).TryGetValue(key, out var value) ? value : key;

    /// <summary>
    /// Example: in English, T("WindowInfo", 2, 5) gives "Window 2/5". string.Format throws
    /// FormatException if fewer arguments are supplied than the text's placeholders need.
    /// </summary>
    public static string T(string key, params object?[] args) =>
        string.Format(T(key), args);

    /// <summary>
    /// Keys must match those of En. A key present in only one table shows as the raw key in the
    /// other language.
    /// </summary>
    private static readonly Dictionary<string, string> Zh = new()
    {
        ["TrayShow"] = "显示切换器",
        ["TraySettings"] = "设置...",
        ["TrayAutostart"] = "开机自动启动",
        ["TrayOpenFolder"] = "打开程序目录",
        ["TrayExit"] = "退出 MacAltTab",
        ["TrayTip"] = "MacAltTab · macOS 风格 Alt+Tab",
        ["TrayAutostartFailed"] = "无法创建开机启动快捷方式。\n请把程序放在普通目录（例如 C:\\Users\\你的用户名\\Apps\\MacAltTab）后再试，\n不要放在沙箱或受限目录里。",
        ["SettingsTitle"] = "MacAltTab 设置",
        ["Layout"] = "布局",
        ["RowsAuto"] = "自动",
        ["Rows3"] = "固定 3 行",
        ["Rows4"] = "固定 4 行",
        ["RowsHint"] = "固定行数后，切换器面板的高度不会随应用数量在 3 行 / 4 行之间跳动。",
        ["Hover"] = "鼠标悬停选中",
        ["HoverMove"] = "启用前需移动",
        ["HoverHint"] = "防止打开切换器时鼠标抢占键盘选择：移动超过该距离后才响应悬停，可关闭上面的开关。",
        ["Middle"] = "按下滚轮（中键）关闭当前窗口",
        ["ShowTitles"] = "显示多窗口的窗口标题",
        ["ShowHints"] = "显示底部操作提示",
        ["WindowsTray"] = "打开 Windows 托盘图标设置",
        ["Cancel"] = "取消",
        ["Save"] = "保存",
        ["Language"] = "语言",
        ["LangSystem"] = "跟随系统",
        ["LangZh"] = "中文",
        ["LangEn"] = "English",
        ["SwitcherHint"] = "滚轮切换   ·   中键关闭窗口   ·   松开 Alt / 回车切换   ·   Esc 取消",
        ["WindowInfo"] = "窗口 {0}/{1}",
        ["CycleHint"] = "按 ` 切换",
        ["CloseError"] = "无法关闭该窗口：它可能以管理员身份运行",
        ["UnknownApp"] = "未知应用",
        ["HookFailed"] = "安装全局键盘钩子失败，无法接管 Alt+Tab。",
        ["StartupFailed"] = "启动失败：",
        ["Fatal"] = "MacAltTab 遇到未处理的错误，即将退出。\n日志：{0}",
        ["LowIntegrity"] =
            "MacAltTab 正在以“低完整性”（Low integrity）运行。\n\n" +
            "这通常是因为直接从 PRILAVEL 的 default-workspace 里双击了 exe，或者文件被沙箱/解压工具打上了 Low 标签。\n" +
            "Windows 会禁止低完整性进程注册托盘图标、接管 Alt+Tab。\n\n" +
            "请任选一种方式：\n" +
            "1. 双击同目录的“启动 MacAltTab.cmd”（通过 dotnet 宿主启动，不会降级）；\n" +
            "2. 双击“修复权限并启动.cmd”；\n" +
            "3. 把整个文件夹复制到 C:\\Users\\你的用户名\\Apps\\MacAltTab 后再运行。\n\n" +
            "本次启动将退出。",
    };

    /// <summary>
    /// LangZh stays in Chinese here as well, so a user can recognise that option whatever language
    /// is active.
    /// </summary>
    private static readonly Dictionary<string, string> En = new()
    {
        ["TrayShow"] = "Show switcher",
        ["TraySettings"] = "Settings...",
        ["TrayAutostart"] = "Start with Windows",
        ["TrayOpenFolder"] = "Open program folder",
        ["TrayExit"] = "Exit MacAltTab",
        ["TrayTip"] = "MacAltTab · macOS-style Alt+Tab",
        ["TrayAutostartFailed"] = "Could not create the startup shortcut.\nPut the program in a normal folder (e.g. C:\\Users\\you\\Apps\\MacAltTab) and try again.\nDo not run it from a sandbox or a restricted folder.",
        ["SettingsTitle"] = "MacAltTab Settings",
        ["Layout"] = "Layout",
        ["RowsAuto"] = "Auto",
        ["Rows3"] = "Fixed 3 rows",
        ["Rows4"] = "Fixed 4 rows",
        ["RowsHint"] = "With a fixed row count the panel height no longer jumps between 3 and 4 rows.",
        ["Hover"] = "Select on hover",
        ["HoverMove"] = "Move before enabling",
        ["HoverHint"] = "Stops the mouse from stealing the keyboard selection when the switcher opens. Hover starts only after this distance; turn the switch above off to disable hover entirely.",
        ["Middle"] = "Middle-click closes the current window",
        ["ShowTitles"] = "Show window titles for multi-window apps",
        ["ShowHints"] = "Show footer hints",
        ["WindowsTray"] = "Open Windows tray icon settings",
        ["Cancel"] = "Cancel",
        ["Save"] = "Save",
        ["Language"] = "Language",
        ["LangSystem"] = "System",
        ["LangZh"] = "中文",
        ["LangEn"] = "English",
        ["SwitcherHint"] = "Scroll to switch   ·   Middle-click to close   ·   Release Alt / Enter to switch   ·   Esc to cancel",
        ["WindowInfo"] = "Window {0}/{1}",
        ["CycleHint"] = "Press ` to cycle",
        ["CloseError"] = "Can't close this window: it may be running as administrator",
        ["UnknownApp"] = "Unknown app",
        ["HookFailed"] = "Failed to install the global keyboard hook; Alt+Tab cannot be taken over.",
        ["StartupFailed"] = "Startup failed: ",
        ["Fatal"] = "MacAltTab hit an unhandled error and will exit.\nLog: {0}",
        ["LowIntegrity"] =
            "MacAltTab is running at Low integrity.\n\n" +
            "This usually happens when the exe is launched directly from the PRILAVEL default-workspace, " +
            "or the files were labeled Low by a sandbox/extractor.\n" +
            "Windows blocks low-integrity processes from registering a tray icon and taking over Alt+Tab.\n\n" +
            "Please do one of the following:\n" +
            "1. Double-click \"启动 MacAltTab.cmd\" in the same folder (starts through the dotnet host, no downgrade);\n" +
            "2. Double-click \"修复权限并启动.cmd\";\n" +
            "3. Copy the whole folder to C:\\Users\\<you>\\Apps\\MacAltTab and run it there.\n\n" +
            "This launch will exit.",
    };
}
