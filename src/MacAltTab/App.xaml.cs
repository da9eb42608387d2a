/*
 * Runs the tray-resident switcher. On startup it loads settings, refuses low-integrity and
 * duplicate launches, then wires a global KeyboardHook's events to handlers that open, move,
 * commit or cancel a SwitcherWindow over the list built by WindowListService. The MruTracker is
 * shared: the service seeds from it, and Commit records each chosen window into it. Each opening
 * discards the previous switcher window and builds a new one from the current settings. The
 * --test, --preview and --settings flags run scripted checks, a timed preview or the settings
 * dialog after normal startup, under a separate mutex name.
 */
using System.Windows;

namespace MacAltTab;

public partial class App : Application
{
    /// <summary>
    /// Replaced by the loaded settings in OnStartup and by each accepted settings dialog; every new
    /// switcher reads it in CreateSwitcher.
    /// </summary>
    private AppSettings _settings = new();
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session, so the single-instance rule holds
    /// per logged-on session.
    /// </summary>
    private const string MutexName = @"Local\MacAltTab.SingleInstance";

    private System.Threading.Mutex? _mutex;
    private TrayIcon? _tray;
    private KeyboardHook? _hook;
    private SwitcherWindow? _switcher;
    private WindowListService? _service;
    private MruTracker? _mru;
    /// <summary>
    /// Set once by ExitApp; it turns later exit requests, switcher opens and window closes into
    /// no-ops while teardown runs.
    /// </summary>
    private bool _exiting;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Logging starts first so the crash handlers and every later startup step can write to the
        // log.
        Log.Init();
        Log.Write($"Starting MacAltTab, pid={Environment.ProcessId}, runtime={Environment.Version}, " +
                  $"host={Environment.ProcessPath}");
        InstallCrashHandlers();

        _settings = SettingsStore.Load();
        // The language is applied before any localized text is shown, including the low-integrity
        // message box below.
        Loc.Set(_settings.Language);

        // A low-integrity process can never install the global hook: the tray
        // icon would be gone and the user would have no way in. Diagnostic
        // modes still run so the state can be inspected.
        var rid = IntegrityLevel.GetRid();
        Log.Write($"Process integrity rid={rid}");
        // Any one of the three flags counts as diagnostic: it bypasses the integrity exit and
        // selects a different mutex name below.
        var diagnostic = e.Args.Any(a =>
            a.Equals("--test", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--preview", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--settings", StringComparison.OrdinalIgnoreCase));
        if ((rid == 0 || rid == 0x1000) && !diagnostic)
        {
            Log.Write("Low integrity: tray icon and global hook are unavailable, exiting.");
            Native.MessageBoxTopmost(
                Loc.T("LowIntegrity"),
                "MacAltTab");
            Shutdown();
            return;
        }

        // Diagnostic runs use their own name, so one can start beside a normal instance but not
        // beside another diagnostic run; isNew is false when the name already exists.
        _mutex = new System.Threading.Mutex(true, diagnostic ? @"Local\MacAltTab.Diagnostic" : MutexName, out var isNew);
        if (!isNew)
        {
            Log.Write("Second instance ignored (already running).");
            Shutdown();
            return;
        }

        try
        {
            // Order matters: the service needs the tracker and seeds it before the hook exists to
            // raise any open request.
            _mru = new MruTracker();
            _service = new WindowListService(_mru);
            _service.SeedMru();
            _hook = new KeyboardHook(Dispatcher);
            // The lambda reads _switcher at call time, so it follows the replacement that
            // EnsureSwitcher makes on every opening.
            _hook.IsSwitcherOpen = () => _switcher?.IsOpen ?? false;
            _hook.OpenRequested += OpenSwitcher;
            _hook.NextRequested += MoveSelection;
            _hook.VerticalRequested += MoveVertical;
            _hook.WindowCycleRequested += CycleWindow;
            _hook.CommitRequested += CommitSelection;
            _hook.CancelRequested += Cancel;
            // Without the hook nothing can trigger the switcher, so the app quits instead of
            // sitting idle in the tray.
            if (!_hook.Install())
            {
                MessageBox.Show(Loc.T("HookFailed"), "MacAltTab", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }

            // The tray is created only after the hook is installed; its three callbacks open the
            // switcher, open settings and exit.
            _tray = new TrayIcon(OpenFromTray, OpenSettings, ExitApp);
            Log.Write("Started OK");

            // The flags are checked in this order, so when several are present only the first
            // match runs.
            if (e.Args.Any(a => a.Equals("--test", StringComparison.OrdinalIgnoreCase)))
                RunSelfTest();
            else if (e.Args.Any(a => a.Equals("--preview", StringComparison.OrdinalIgnoreCase)))
                RunPreview();
            else if (e.Args.Any(a => a.Equals("--settings", StringComparison.OrdinalIgnoreCase)))
                OpenSettings();
        }
        catch (Exception ex)
        {
            Log.Write("Startup failed:\n" + ex);
            MessageBox.Show(Loc.T("StartupFailed") + ex.Message, "MacAltTab", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    /// <summary>
    /// Errors on the UI thread are logged and marked handled. Domain-level exceptions can't be
    /// stopped, so they are logged and shown with the log path. Faulted tasks that nobody awaited
    /// are logged and marked observed.
    /// </summary>
    private void InstallCrashHandlers()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Write("Unhandled dispatcher exception:\n" + args.Exception);
            args.Handled = true; // keep the tray app alive
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            Log.Write("FATAL unhandled exception:\n" + args.ExceptionObject);
            try
            {
                // Guarded because showing UI can itself throw while the process is going down.
                MessageBox.Show(Loc.T("Fatal", Log.FilePath),
                    "MacAltTab", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Write("Unobserved task exception:\n" + args.Exception);
            args.SetObserved();
        };
    }

    /// <summary>
    /// Always returns a fresh window. Any existing one is closed through CloseForShutdown, with
    /// errors ignored, and then dropped, so no state carries over between openings.
    /// </summary>
    private SwitcherWindow EnsureSwitcher()
    {
        if (_switcher != null)
        {
            try { _switcher.CloseForShutdown(); } catch { }
            _switcher = null;
        }

        _switcher = CreateSwitcher();
        return _switcher;
    }

    private SwitcherWindow CreateSwitcher()
    {
        var sw = new SwitcherWindow();
        sw.ItemClicked += Commit;
        sw.CloseRequested += CloseAppWindow;
        // However the overlay goes away, the hook's switcher state is reset so the next key press
        // starts from scratch.
        sw.Dismissed += () => _hook?.ResetSwitcherState();
        sw.ApplySettings(_settings);
        return sw;
    }

    /// <summary>
    /// Does nothing if the overlay is already up; otherwise it opens with forward selection.
    /// </summary>
    private void OpenFromTray()
    {
        if (_switcher?.IsOpen == true) return;
        OpenSwitcher(false);
    }

    /// <summary>
    /// Changes apply only when the dialog returns true with a result. The new settings reach
    /// memory, the language, the tray and any switcher before saving, so a failed save is only
    /// logged and the session keeps the new values.
    /// </summary>
    private void OpenSettings()
    {
        try
        {
            var dialog = new SettingsWindow(_settings);
            if (dialog.ShowDialog() == true && dialog.Result is { } result)
            {
                _settings = result;
                Loc.Set(result.Language);
                _tray?.ApplyLanguage();
                _switcher?.ApplySettings(result);
                _switcher?.ApplyLanguage();
                if (!SettingsStore.Save(result))
                    Log.Write("Saving settings failed.");
            }
        }
        catch (Exception ex)
        {
            Log.Write("Opening settings failed:\n" + ex);
        }
    }

    /// <summary>
    /// The two guards make repeated open requests harmless. An empty list resets the hook, because
    /// no overlay will appear to clear it; a build exception is only logged.
    /// </summary>
    private void OpenSwitcher(bool backwards)
    {
        if (_exiting || _service == null) return;
        if (_switcher?.IsOpen == true) return;

        List<AppEntry> apps;
        try
        {
            apps = _service.Build();
        }
        catch (Exception ex)
        {
            Log.Write("Building app list failed:\n" + ex);
            return;
        }

        if (apps.Count == 0)
        {
            _hook?.ResetSwitcherState();
            return;
        }

        // Tab: select the next app (index 1); shift+Tab: the last app. With a
        // single entry both clamp to 0.
        var start = backwards ? apps.Count - 1 : Math.Min(1, apps.Count - 1);
        try
        {
            _switcher = EnsureSwitcher();
            _switcher.ShowApps(apps, start);
        }
        catch (Exception ex)
        {
            Log.Write("Showing switcher failed:\n" + ex);
        }
    }

    /// <summary>
    /// Steps one entry forward or back; ignored when no overlay is showing.
    /// </summary>
    private void MoveSelection(bool backwards)
    {
        if (_switcher?.IsOpen == true)
            _switcher.MoveSelection(backwards ? -1 : 1);
    }

    private void MoveVertical(int direction)
    {
        if (_switcher?.IsOpen == true)
            _switcher.MoveVertical(direction);
    }

    private void CycleWindow(int direction)
    {
        if (_switcher?.IsOpen == true)
            _switcher.CycleWindow(direction);
    }

    /// <summary>
    /// A null selection only hides the overlay; nothing is activated or recorded.
    /// </summary>
    private void CommitSelection()
    {
        if (_switcher?.IsOpen != true) return;
        var app = _switcher.Selected;
        if (app == null)
        {
            _switcher.HideOverlay();
            return;
        }
        Commit(app);
    }

    /// <summary>
    /// Shared by the keyboard commit and item clicks. If CurrentWindow throws, the overlay just
    /// closes. The target is recorded in the MRU before activation, so the order updates even when
    /// activation fails.
    /// </summary>
    private void Commit(AppEntry app)
    {
        WindowRef target;
        try { target = app.CurrentWindow; }
        catch
        {
            _switcher?.HideOverlay();
            return;
        }
        _mru?.RecordWindow(target.Hwnd);
        var ok = ActivateWindow(target.Hwnd);
        _switcher?.HideOverlay();
        if (!ok)
        {
            // Foreground stealing can fail while our topmost overlay is closing;
            // one more attempt right after the overlay is gone.
            ActivateWindow(target.Hwnd);
            var now = Native.GetForegroundWindow();
            Log.Write($"Switch fallback: target=0x{target.Hwnd.ToInt64():X} '{target.Title}' " +
                      $"fg=0x{now.ToInt64():X} fgOk={now == target.Hwnd}");
        }
    }

    /// <summary>
    /// WM_CLOSE is posted, not sent, and the entry leaves the switcher right away without waiting
    /// for the window to actually close.
    /// </summary>
    private void CloseAppWindow(AppEntry app)
    {
        if (_exiting) return;

        WindowRef target;
        try { target = app.CurrentWindow; }
        catch
        {
            return;
        }

        if (!Native.PostMessage(target.Hwnd, Native.WM_CLOSE, IntPtr.Zero, IntPtr.Zero))
        {
            // A failed post to a window that no longer exists counts as closed, so the stale entry
            // is still removed.
            if (!Native.IsWindow(target.Hwnd))
            {
                _switcher?.RemoveWindow(app, target);
                return;
            }
            Log.Write($"WM_CLOSE failed for 0x{target.Hwnd.ToInt64():X} '{target.Title}'");
            _switcher?.ShowStatus(Loc.T("CloseError"));
            return;
        }

        _switcher?.RemoveWindow(app, target);
    }

    private void Cancel()
    {
        _switcher?.HideOverlay();
    }

    /// <summary>
    /// Used for --preview: it waits 700 ms, shows the overlay for 8 s, then hides it. It is async
    /// void, so every exception is caught and logged here.
    /// </summary>
    private async void RunPreview()
    {
        try
        {
            await Task.Delay(700);
            if (_service == null) return;
            var apps = _service.Build();
            if (apps.Count == 0) return;
            _switcher = EnsureSwitcher();
            _switcher.ShowApps(apps, Math.Min(1, apps.Count - 1));
            await Task.Delay(8000);
            _switcher.HideOverlay();
        }
        catch (Exception ex)
        {
            Log.Write("Preview failed: " + ex);
        }
    }

    /// <summary>
    /// Used for --test: it logs each app, then drives vertical movement, window cycling and window
    /// removal, then commits the next selection, logging the foreground window before and after.
    /// </summary>
    private async void RunSelfTest()
    {
        try
        {
            await Task.Delay(900);
            Log.Write("TEST fg before: " + ForegroundTitle());
            var apps = _service?.Build() ?? new List<AppEntry>();
            foreach (var a in apps)
                Log.Write($"TEST app '{a.Name}' pid={a.Pid} windows={a.WindowCount} " +
                          $"icon={a.Icon?.PixelWidth}x{a.Icon?.PixelHeight} title='{a.Windows[0].Title}'");
            if (_service == null || apps.Count == 0) { Log.Write("TEST no apps to show"); return; }

            _switcher = EnsureSwitcher();

            _switcher.ShowApps(apps, Math.Min(1, apps.Count - 1));
            Log.Write("TEST overlay open=" + _switcher.IsOpen);
            await Task.Delay(900);

            // vertical navigation
            var before = _switcher.SelectedIndex;
            _switcher.MoveVertical(1);
            Log.Write($"TEST vertical: {before} -> {_switcher.SelectedIndex} '{_switcher.Selected?.Name}'");
            // Moves back so the later steps start from the original selection.
            _switcher.MoveVertical(-1);

            // per-app window cycling
            await Task.Delay(300);
            _switcher.CycleWindow(1);
            var cycled = _switcher.Selected;
            if (cycled != null)
                Log.Write($"TEST cycle: {cycled.SelectedWindowIndex + 1}/{cycled.WindowCount} " +
                          $"'{cycled.CurrentWindow.Title}'");

            // window deleted from within the switcher
            var multi = _switcher.Selected;
            if (multi != null && multi.WindowCount > 1)
            {
                var countBefore = multi.WindowCount;
                var current = multi.CurrentWindow;
                _switcher.RemoveWindow(multi, current);
                Log.Write($"TEST remove-window: '{multi.Name}' {countBefore}->{multi.WindowCount}, " +
                          $"apps={_switcher.AppCount}");
            }
            var single = apps.FirstOrDefault(a => a.WindowCount == 1);
            // IsOpen is checked again because the overlay may no longer be showing after the
            // earlier removal.
            if (single != null && _switcher.IsOpen)
            {
                var appsBefore = _switcher.AppCount;
                _switcher.RemoveWindow(single, single.CurrentWindow);
                Log.Write($"TEST remove-app: '{single.Name}', apps={appsBefore}->{_switcher.AppCount}");
            }

            await Task.Delay(600);
            Log.Write("TEST overlay fg: " + ForegroundTitle());
            _switcher.MoveSelection(1);
            Log.Write("TEST select: " + _switcher.Selected?.Name);
            // Goes through the same path as a keyboard commit, so activation and MRU recording are
            // exercised too.
            CommitSelection();
            await Task.Delay(1200);
            Log.Write("TEST fg after: " + ForegroundTitle());
            Log.Write("TEST DONE");
        }
        catch (Exception ex)
        {
            Log.Write("TEST failed: " + ex);
        }
    }

    /// <summary>
    /// Formats the foreground handle in hex with its title; the title is read into a 512-character
    /// buffer, so longer titles are cut off.
    /// </summary>
    private static string ForegroundTitle()
    {
        var fg = Native.GetForegroundWindow();
        var sb = new System.Text.StringBuilder(512);
        Native.GetWindowText(fg, sb, sb.Capacity);
        return $"0x{fg.ToInt64():X} '{sb}'";
    }

    /// <summary>
    /// Restores a minimized window, then requests the foreground and the top position, falling back
    /// to SwitchToThisWindow if the foreground still differs. It returns whether the window ended
    /// up in the foreground, and false for a zero or dead handle or any thrown error.
    /// </summary>
    private static bool ActivateWindow(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || !Native.IsWindow(hwnd)) return false;

        try
        {
            if (Native.IsIconic(hwnd)) Native.ShowWindow(hwnd, Native.SW_RESTORE);
            Native.SetForegroundWindow(hwnd);
            Native.BringWindowToTop(hwnd);

            if (Native.GetForegroundWindow() != hwnd)
            {
                Native.SwitchToThisWindow(hwnd, true);
            }

            return Native.GetForegroundWindow() == hwnd;
        }
        catch (Exception ex)
        {
            Log.Write("Activating window failed:\n" + ex);
            return false;
        }
    }

    /// <summary>
    /// The hook goes first so no new key events arrive, then the overlay, tray, tracker and mutex.
    /// Each step is guarded, so one failure does not stop the rest.
    /// </summary>
    private void ExitApp()
    {
        if (_exiting) return;
        _exiting = true;
        Log.Write("Exit requested from tray");
        try { _hook?.Dispose(); } catch { }
        try { _switcher?.CloseForShutdown(); } catch { }
        try { _tray?.Dispose(); } catch { }
        try { _mru?.Dispose(); } catch { }
        try { _mutex?.ReleaseMutex(); } catch { }
        Shutdown();
    }

    /// <summary>
    /// Runs on every Shutdown, including the early exits in OnStartup, so the hook and tracker are
    /// disposed on those paths too.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        Log.Write("Exited");
        try { _hook?.Dispose(); } catch { }
        try { _mru?.Dispose(); } catch { }
        base.OnExit(e);
    }
}
