namespace MacAltTab;

internal static class Autostart
{
    private static string ShortcutPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "MacAltTab.lnk");

    /// <summary>
    /// Only checks that the shortcut file exists, not where it points.
    /// </summary>
    public static bool IsEnabled()
    {
        try { return File.Exists(ShortcutPath); }
        catch { return false; }
    }

    /// <summary>
    /// Creates or removes a Startup-folder shortcut that runs this app when
    /// Windows starts. Best-effort: failures return false rather than throwing.
    /// </summary>
    public static bool Set(bool enabled)
    {
        try
        {
            // Disabling counts as success even when there was no shortcut.
            if (!enabled)
            {
                if (File.Exists(ShortcutPath)) File.Delete(ShortcutPath);
                return true;
            }

            var (target, style) = ResolveTarget();
            if (!File.Exists(target))
                return false; // nothing sensible to launch
            // The shortcut is written through the WScript.Shell COM object with late binding, so
            // member names are checked only at run time.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return false; // Windows Script Host unavailable
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic link = shell.CreateShortcut(ShortcutPath);
            link.TargetPath = target;
            link.WorkingDirectory = AppContext.BaseDirectory;
            link.WindowStyle = style; // 1 = normal, 7 = minimized (for launchers)
            link.Description = "MacAltTab";
            // The icon always comes from the exe, even when the target is the launcher script.
            link.IconLocation = Path.Combine(AppContext.BaseDirectory, "MacAltTab.exe") + ",0";
            link.Save();
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("Autostart failed:\n" + ex);
            return false;
        }
    }

    private static (string Target, int Style) ResolveTarget()
    {
        var dir = AppContext.BaseDirectory;
        var exe = Path.Combine(dir, "MacAltTab.exe");
        var launcher = Path.Combine(dir, "start-macalttab.cmd");
        // Falls back to the second launcher name when the first is absent.
        if (!File.Exists(launcher)) launcher = Path.Combine(dir, "启动 MacAltTab.cmd");

        // When running from source the host is dotnet.exe, which would open a
        // console window at every logon; point the shortcut at the launcher.
        var processExe = Environment.ProcessPath ?? "";
        // The exe is preferred only when this process is itself MacAltTab.exe and that file
        // exists.
        if (string.Equals(Path.GetFileNameWithoutExtension(processExe), "MacAltTab", StringComparison.OrdinalIgnoreCase) &&
            File.Exists(exe))
        {
            return (exe, 1);
        }
        if (File.Exists(launcher)) return (launcher, 7);
        // The final fallback may name a missing exe; Set then returns false.
        return (exe, 1);
    }
}
