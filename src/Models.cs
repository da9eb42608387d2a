/*
 * Holds the switcher's bindable data. Each AppEntry groups the WindowRef records of one
 * application, tracks whether its tile is selected and which of its windows is targeted, and
 * raises PropertyChanged so that bound UI refreshes the labels derived from that state.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace MacAltTab;

/// <summary>
/// Set only at construction, and ToString returns the title. OwnerPid is the process that owns the
/// handle, which for hosted UWP frames differs from the owning AppEntry's Pid.
/// </summary>
public sealed class WindowRef
{
    public nint Hwnd { get; init; }
    public string Title { get; init; } = "";
    public uint OwnerPid { get; init; }
    public override string ToString() => Title;
}

/// <summary>One switcher tile = one application (like macOS ⌘-tab); one of its
/// open windows can be targeted via the per-tile window ring.</summary>
public sealed class AppEntry : INotifyPropertyChanged
{
    private bool _isSelected;
    private int _selectedWindowIndex;

    public uint Pid { get; init; }
    public string Name { get; init; } = "";
    public string ExePath { get; init; } = "";
    public BitmapSource? Icon { get; init; }
    /// <summary>
    /// Editing this list directly raises no notifications; only RemoveWindow announces count
    /// changes.
    /// </summary>
    public List<WindowRef> Windows { get; } = new();

    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
    }

    public int SelectedWindowIndex
    {
        get => _selectedWindowIndex;
        set
        {
            // With no windows the setter does nothing, which avoids a modulo by zero.
            if (Windows.Count == 0) return;
            int count = Windows.Count;
            // C# % keeps the dividend's sign, hence the extra +count: with 3 windows, -1 gives
            // ((-1 % 3) + 3) % 3 = 2 and 4 gives 1.
            int normalized = ((value % count) + count) % count; // wrap both directions
            if (_selectedWindowIndex == normalized) return;
            _selectedWindowIndex = normalized;
            // WindowLabel and CurrentWindow are computed from the index, so their notifications
            // are raised here as well.
            OnPropertyChanged(nameof(SelectedWindowIndex));
            OnPropertyChanged(nameof(WindowLabel));
            OnPropertyChanged(nameof(CurrentWindow));
        }
    }

    public int WindowCount => Windows.Count;
    public bool HasMultipleWindows => Windows.Count > 1;
    public string WindowLabel => HasMultipleWindows ? $"{SelectedWindowIndex + 1}/{WindowCount}" : "";

    /// <summary>
    /// Throws on an empty list, so callers must check WindowCount first.
    /// </summary>
    public WindowRef CurrentWindow => Windows.Count != 0
        ? Windows[SelectedWindowIndex]
        : throw new InvalidOperationException("App has no windows.");

    public void RemoveWindow(WindowRef window)
    {
        // Windows that are not in the list are ignored.
        if (!Windows.Remove(window)) return;
        // Removing the last window can leave the index past the end, so it is clamped. Removing an
        // earlier window keeps the index, which shifts the target to the following window.
        if (Windows.Count > 0 && SelectedWindowIndex >= Windows.Count)
            SelectedWindowIndex = Windows.Count - 1;
        OnPropertyChanged(nameof(WindowCount));
        OnPropertyChanged(nameof(HasMultipleWindows));
        OnPropertyChanged(nameof(WindowLabel));
        OnPropertyChanged(nameof(CurrentWindow));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
