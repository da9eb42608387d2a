/*
 * Shows a topmost overlay of application tiles on the monitor under the cursor, keeps one selected
 * entry and reports the user's choice through events rather than switching windows itself.
 * ShowApps fills the shared collection, sizes and places the window, lays out the grid and selects
 * the start index. Keyboard, wheel, hover and click handlers then move the selection through
 * Select, which clears the old tile's flag, sets the new one and refreshes the subtitle.
 * LayoutTiles stores the row and column counts that MoveVertical later steps by. HideOverlay
 * resets the selection and raises Dismissed, and a close request becomes a hide unless
 * CloseForShutdown ran first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace MacAltTab;

/// <summary>
/// Fullscreen overlay with a grid of app tiles (macOS-style Cmd+Tab).
/// Items are per APPLICATION; Alt+` cycles through windows of the selected app.
/// </summary>
public partial class SwitcherWindow : Window
{
    /// <summary>
    /// While false, the Closing handler cancels the close and hides the overlay instead; only
    /// CloseForShutdown sets it.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Tracking is on from ShowApps until HideOverlay; arming happens once the cursor has travelled
    /// HoverThresholdPx from _hoverOrigin, so a tile that merely sits under the cursor at open time
    /// is not picked.
    /// </summary>
    private bool _hoverTracking;
    private bool _hoverArmed;
    private Drawing.Point _hoverOrigin;
    private readonly ObservableCollection<AppEntry> _apps = new();
    /// <summary>
    /// Grid size from the last LayoutTiles call; MoveVertical uses it to jump by whole rows.
    /// </summary>
    private int _columns = 1;
    private int _rows = 1;
    private AppSettings _settings = new AppSettings();

    /// <summary>
    /// -1 means no selection; it is reset to -1 on hide and before re-selecting, so Select never
    /// clears a stale index.
    /// </summary>
    public int SelectedIndex { get; private set; } = -1;

    public SwitcherWindow()
    {
        InitializeComponent();
        // Binding the observable collection lets the tile grid follow every Clear, Add and Remove
        // on _apps.
        Items.ItemsSource = _apps;

        Dim.MouseLeftButtonDown += (_, e) => { HideOverlay(); e.Handled = true; };
        Closing += (_, e) =>
        {
            if (_allowClose) return;
            e.Cancel = true;
            // Posted to the dispatcher so the hide runs after this Closing handler has returned,
            // not inside it.
            Dispatcher.BeginInvoke(new Action(HideOverlay));
        };
        PreviewKeyDown += OnPreviewKeyDown;

        IsVisibleChanged += (_, _) => Log.Write($"Overlay IsVisible={IsVisible}");
        Activated += (_, _) => Log.Write("Overlay Activated");
        Deactivated += (_, _) => Log.Write("Overlay Deactivated");

        ApplyLanguage();
    }

    public event Action<AppEntry>? ItemClicked;
    public event Action<AppEntry>? CloseRequested;
    public event Action? Dismissed;

    public bool IsOpen { get; private set; }
    public AppEntry? Selected => SelectedIndex >= 0 && SelectedIndex < _apps.Count ? _apps[SelectedIndex] : null;
    public int AppCount => _apps.Count;

    public void ApplyLanguage()
    {
        FooterHint.Text = Loc.T("SwitcherHint");
        UpdateSubtitle();
    }

    public void ApplySettings(AppSettings settings)
    {
        _settings = settings ?? new AppSettings();
        FooterHint.Visibility = _settings.ShowHints ? Visibility.Visible : Visibility.Collapsed;
        if (IsOpen) { LayoutTiles(); UpdateSubtitle(); }
    }

    public void ShowApps(IReadOnlyList<AppEntry> apps, int initialIndex)
    {
        // An empty list leaves the overlay exactly as it was.
        if (apps.Count == 0) return;

        Log.Write($"ShowApps enter apps={apps.Count} isOpen={IsOpen} visible={IsVisible}");

        _apps.Clear();
        foreach (var app in apps)
        {
            // Entries are reset so each open starts unhighlighted and on its first window.
            app.IsSelected = false;
            app.SelectedWindowIndex = 0;
            _apps.Add(app);
        }
        SelectedIndex = -1;

        // Kept invisible while it is moved, resized and laid out, so no half-placed frame is
        // shown.
        Opacity = 0;
        if (!IsVisible) Show(); else Visibility = Visibility.Visible;
        IsOpen = true;

        var bounds = Forms.Screen.FromPoint(Forms.Cursor.Position).WorkingArea;
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Covers the working area of the monitor under the cursor and puts the window in the
        // topmost band.
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x0040u);
        Activate();
        // Forces a layout pass so ActualWidth and ActualHeight reflect the new size before
        // LayoutTiles reads them.
        UpdateLayout();
        LayoutTiles();
        // Select wraps the index, so any integer is accepted here.
        Select(initialIndex);
        Opacity = 1; // instant

        // Take keyboard focus and reassert TOPMOST so the overlay stays on top.
        Focus();
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0,
            Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);

        // Arm the mouse-hover selection only once the user actually moves the mouse.
        _hoverOrigin = Forms.Cursor.Position;
        _hoverArmed = false;
        _hoverTracking = true;

        Log.Write($"ShowApps done visible={IsVisible} opacity={Opacity} " +
                  $"hoverOrigin={_hoverOrigin.X},{_hoverOrigin.Y} threshold={_settings.HoverThresholdPx} " +
                  $"fg0x{Native.GetForegroundWindow().ToInt64():X}");
    }

    public void HideOverlay()
    {
        // Returns when already hidden, so Dismissed is raised once per opened overlay.
        if (!IsOpen) return;
        Log.Write("HideOverlay enter");
        IsOpen = false;
        _hoverTracking = false;
        _hoverArmed = false;
        // Removes any running opacity animation so the local value of 0 actually takes effect.
        BeginAnimation(OpacityProperty, null);
        Opacity = 0;
        Hide();
        foreach (var app in _apps) app.IsSelected = false;
        SelectedIndex = -1;
        Log.Write("HideOverlay done");
        Dismissed?.Invoke();
    }

    public void CloseForShutdown()
    {
        _allowClose = true;
        Close();
    }

    /// <summary>Show a transient message in the subtitle (used during closing).</summary>
    public void ShowStatus(string message) => Subtitle.Text = message;

    /// <summary>Remove a window from its app entry; drops the entry when empty.</summary>
    public void RemoveWindow(AppEntry app, WindowRef window)
    {
        // The position is taken before removal so the selection can stay at the same slot
        // afterwards.
        int idx = _apps.IndexOf(app);
        if (idx < 0) return;
        app.RemoveWindow(window);
        if (app.Windows.Count == 0) _apps.Remove(app);

        if (_apps.Count == 0) { HideOverlay(); return; }
        foreach (var item in _apps) item.IsSelected = false;
        SelectedIndex = -1;
        LayoutTiles();
        // Example: removing the last tile of five at index 4 leaves four, and Math.Min(4, 3)
        // selects index 3.
        Select(Math.Min(idx, _apps.Count - 1));
    }

    public void Select(int index)
    {
        int count = _apps.Count;
        if (count == 0) return;
        // Example with five entries: -1 becomes ((-1 % 5) + 5) % 5 = 4 and 5 becomes 0, so moving
        // past either end wraps.
        index = ((index % count) + count) % count;

        // The old index is checked because the collection may have shrunk since it was set.
        if (SelectedIndex >= 0 && SelectedIndex < count) _apps[SelectedIndex].IsSelected = false;
        SelectedIndex = index;
        _apps[index].IsSelected = true;
        UpdateSubtitle();
    }

    public void MoveSelection(int delta)
    {
        if (!IsOpen) return;
        Select(SelectedIndex + delta);
    }

    public void MoveVertical(int direction) // -1 = up, +1 = down
    {
        if (!IsOpen) return;
        int count = _apps.Count;
        if (count == 0) return;

        int cols = Math.Max(1, _columns);
        // Example with seven apps in three columns and three rows: up from 1 gives -2, wraps to 1
        // + 2*3 = 7 and is clipped to 6; down from 4 gives 7, row 1 is not last, so target is 2*3
        // + 1 = 7, clipped to 6; down from 6 stops on the last row.
        int target = SelectedIndex + direction * cols;
        if (direction < 0 && target < 0)
        {
            target = SelectedIndex + (_rows - 1) * cols; // wrap to bottom
            if (target >= count) target = count - 1;
        }
        else if (direction > 0 && target >= count)
        {
            if (SelectedIndex / cols >= _rows - 1) return; // on last row already
            target = (_rows - 1) * cols + SelectedIndex % cols;
            if (target >= count) target = count - 1;
        }
        Select(target);
    }

    /// <summary>Cycle to the selected app's next/previous window.</summary>
    public void CycleWindow(int delta)
    {
        var app = Selected;
        // Single-window apps have nothing to cycle, so the subtitle is left unchanged.
        if (app == null || app.WindowCount < 2) return;
        app.SelectedWindowIndex += delta;
        UpdateSubtitle();
    }

    private void UpdateSubtitle()
    {
        var app = Selected;
        // The subtitle is only filled for an app with two or more windows.
        if (app == null || app.WindowCount < 2) { Subtitle.Text = ""; return; }
        string title = _settings.ShowWindowTitle ? " · " + app.CurrentWindow.Title : "";
        // The window position is shown 1-based next to the window count.
        Subtitle.Text = Loc.T("WindowInfo", app.SelectedWindowIndex + 1, app.WindowCount) + title + " · " + Loc.T("CycleHint");
    }

    /// <summary>
    /// Chooses rows and columns for the tiles and scales the panel down
    /// when the grid doesn't fit on screen.
    /// </summary>
    private void LayoutTiles()
    {
        int n = _apps.Count;
        if (n == 0) return;

        double cw = ActualWidth, ch = ActualHeight;
        // Before the window has been measured, the monitor bounds are used, divided by the DPI
        // scale to get device-independent units; a failed DPI query keeps 1.0.
        if (cw < 200 || ch < 200)
        {
            var b = Forms.Screen.FromPoint(Forms.Cursor.Position).Bounds;
            double dpi = 1.0;
            try { dpi = VisualTreeHelper.GetDpi(this).DpiScaleX; } catch { }
            cw = b.Width / dpi;
            ch = b.Height / dpi;
        }

        const double tile = 156;
        double availW = cw * 0.92;
        double availH = ch * 0.86;
        // Fixed rows when set; otherwise pick columns with readable tiles.
        int rows, cols;
        if (_settings.FixedRows > 0)
        {
            // Example: FixedRows 2 with five apps gives two rows of three columns.
            rows = Math.Min(_settings.FixedRows, n);
            cols = (int)Math.Ceiling(n / (double)rows);
        }
        else
        {
            // Example: a 1920-wide area gives availW 1766.4, fitting 11 tiles, capped at 9; twelve
            // apps then need two rows, and the columns are rebalanced to 6 instead of 9 plus 3.
            int maxCols = Math.Max(1, Math.Min(9, (int)(availW / tile)));
            rows = (int)Math.Ceiling(n / (double)maxCols);
            cols = (int)Math.Ceiling(n / (double)rows);
        }
        Items.Width = cols * tile;
        _columns = cols;
        _rows = rows;

        const double tileH = 180;
        bool footer = FooterHint.Visibility == Visibility.Visible;
        double contentW = cols * tile + 60;
        double contentH = rows * tileH + (footer ? 110 : 86);
        // The panel is only ever shrunk, never enlarged beyond 1, and the next line stops it at
        // 0.55 even if the grid then overflows.
        double scale = Math.Min(1.0, Math.Min(availW / contentW, availH / contentH));
        scale = Math.Max(0.55, scale); // never unreadably small
        PanelScale.ScaleX = scale;
        PanelScale.ScaleY = scale;
    }

    private void OnItemsMouseMove(object sender, MouseEventArgs e)
    {
        // Hover-to-select is opt-in.
        if (!IsOpen || !_settings.HoverSelects || !_hoverTracking) return;

        if (!_hoverArmed)
        {
            // Arm only after real travel from the open point.
            var p = Forms.Cursor.Position;
            int dx = p.X - _hoverOrigin.X, dy = p.Y - _hoverOrigin.Y;
            int thresh = Math.Max(1, _settings.HoverThresholdPx);
            // Squared distances are compared in long, which needs no square root and cannot
            // overflow int.
            if ((long)dx * dx + (long)dy * dy < (long)thresh * thresh) return;
            _hoverArmed = true;
            Log.Write($"Hover armed after {Math.Sqrt((double)dx * dx + (double)dy * dy):F0}px");
        }

        // The tile is found by walking up to the ContentPresenter whose DataContext is the
        // AppEntry it shows.
        var container = FindAncestor<ContentPresenter>(e.OriginalSource as DependencyObject);
        if (container?.DataContext is not AppEntry app) return;

        int index = _apps.IndexOf(app);
        // Reselecting the current tile is skipped, so plain mouse movement does not keep
        // refreshing the subtitle.
        if (index >= 0 && index != SelectedIndex) Select(index);
    }

    private void OnItemsMouseDown(object sender, MouseButtonEventArgs e)
    {
        var container = FindAncestor<ContentPresenter>(e.OriginalSource as DependencyObject);
        if (container?.DataContext is not AppEntry app) return;

        int index = _apps.IndexOf(app);
        if (index < 0) return;

        if (e.ChangedButton == MouseButton.Middle)
        {
            // Middle-click closes the highlighted window (per preferences).
            if (!_settings.MiddleClickCloses) return;
            // The tile is selected first so the highlight matches the entry passed to
            // CloseRequested.
            Select(index);
            e.Handled = true;
            CloseRequested?.Invoke(app);
            return;
        }

        if (e.ChangedButton != MouseButton.Left) return;

        // Unlike Enter, a click raises ItemClicked while the overlay is still open.
        Select(index);
        e.Handled = true;
        ItemClicked?.Invoke(app);
    }

    /// <summary>Walks up from the element under the mouse to the nearest <typeparamref name="T"/>.</summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null && current is not T)
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        return current as T;
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!IsOpen) return;
        // Scrolling up (positive delta) moves back one tile and scrolling down moves forward.
        MoveSelection(e.Delta > 0 ? -1 : 1);
        e.Handled = true;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!IsOpen) return;
        switch (e.Key)
        {
            case Key.Escape:
                HideOverlay();
                e.Handled = true;
                break;
            case Key.Left:
                MoveSelection(-1);
                e.Handled = true;
                break;
            case Key.Right:
            case Key.Tab:
                // Shift reverses the direction, so Shift+Tab steps backwards like Left.
                MoveSelection(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
                e.Handled = true;
                break;
            case Key.Up:
                MoveVertical(-1);
                e.Handled = true;
                break;
            case Key.Down:
                MoveVertical(1);
                e.Handled = true;
                break;
            case Key.OemTilde:
                CycleWindow(1);
                e.Handled = true;
                break;
            case Key.Enter:
                if (Selected is { } app)
                {
                    // The overlay is hidden before ItemClicked is raised, so handlers see it
                    // already dismissed.
                    HideOverlay();
                    ItemClicked?.Invoke(app);
                }
                e.Handled = true;
                break;
        }
    }
}
