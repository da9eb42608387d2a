/*
 * Puts an icon with a context menu in the notification area. The menu items and a double-click
 * call the delegates passed to the constructor, while the autostart item toggles autostart itself
 * and resyncs on failure. ApplyLanguage fills every label from Loc and can be called again after a
 * language change. The icon is loaded once through a chain of fallbacks, and Dispose hides and
 * releases both the notify icon and that loaded icon.
 */
using System;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace MacAltTab;

/// <summary>Notification-area icon with a small context menu.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Forms.NotifyIcon _notify;
    private readonly Drawing.Icon _appIcon;
    private readonly Forms.ToolStripMenuItem _show;
    private readonly Forms.ToolStripMenuItem _settingsItem;
    private readonly Forms.ToolStripMenuItem _autostart;
    private readonly Forms.ToolStripMenuItem _folder;
    private readonly Forms.ToolStripMenuItem _quit;

    public TrayIcon(Action open, Action settings, Action exit)
    {
        _appIcon = LoadIcon();

        _show = new Forms.ToolStripMenuItem();
        _show.Click += (_, _) => open();
        _settingsItem = new Forms.ToolStripMenuItem();
        _settingsItem.Click += (_, _) => settings();
        // The checkmark starts from the real autostart state, and CheckOnClick flips it before the
        // Click handler runs, so the handler sees the state the user asked for.
        _autostart = new Forms.ToolStripMenuItem { CheckOnClick = true, Checked = Autostart.IsEnabled() };
        _autostart.Click += (_, _) =>
        {
            if (!Autostart.Set(_autostart.Checked))
            {
                // When setting autostart fails, the checkmark is reset from the actual state
                // before the warning appears.
                _autostart.Checked = Autostart.IsEnabled();
                Forms.MessageBox.Show(Loc.T("TrayAutostartFailed"), "MacAltTab",
                    Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Warning);
            }
        };
        _folder = new Forms.ToolStripMenuItem();
        _folder.Click += (_, _) => OpenProgramFolder();
        _quit = new Forms.ToolStripMenuItem();
        _quit.Click += (_, _) => exit();

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add(_show);
        menu.Items.Add(_settingsItem);
        menu.Items.Add(_autostart);
        menu.Items.Add(_folder);
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(_quit);

        _notify = new Forms.NotifyIcon
        {
            Icon = _appIcon,
            Visible = true,
            ContextMenuStrip = menu
        };
        _notify.DoubleClick += (_, _) => open();
        ApplyLanguage();
    }

    public void ApplyLanguage()
    {
        _show.Text = Loc.T("TrayShow");
        _settingsItem.Text = Loc.T("TraySettings");
        _autostart.Text = Loc.T("TrayAutostart");
        _folder.Text = Loc.T("TrayOpenFolder");
        _quit.Text = Loc.T("TrayExit");
        _notify.Text = Loc.T("TrayTip");
    }

    private static void OpenProgramFolder()
    {
        // The folder path is quoted so a path with spaces reaches Explorer as one argument; any
        // launch failure is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + AppContext.BaseDirectory + "\"") { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>Loads the tray icon, falling back to the executable's icon and then the stock one.</summary>
    private static Drawing.Icon LoadIcon()
    {
        // 1) Embedded .ico resource.
        try
        {
            var s = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/app.ico"))?.Stream;
            if (s != null)
            {
                // The resource stream is disposed when this block exits, including on the return
                // path.
                using (s)
                {
                    var ico = new Drawing.Icon(s);
                    Log.Write($"Tray icon: embedded {ico.Width}x{ico.Height}");
                    return ico;
                }
            }
        }
        catch (Exception ex) { Log.Write("Tray icon: embedded load failed: " + ex.Message); }

        // 2) The executable's own (embedded) icon resource.
        try
        {
            string? exe = Environment.ProcessPath;
            // When ProcessPath is null, the main module's file name is tried instead.
            exe ??= System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(exe))
            {
                var ico = Drawing.Icon.ExtractAssociatedIcon(exe);
                if (ico != null) { Log.Write($"Tray icon: exe fallback {ico.Width}x{ico.Height}"); return ico; }
            }
        }
        catch { }

        // 3) Stock app icon.
        Log.Write("Tray icon: stock fallback");
        return Drawing.SystemIcons.Application;
    }

    public void Dispose()
    {
        // Hiding before disposal takes the icon out of the notification area right away.
        _notify.Visible = false;
        _notify.Dispose();
        _appIcon.Dispose();
    }
}
