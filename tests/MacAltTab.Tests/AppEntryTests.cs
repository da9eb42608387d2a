/*
 * Checks the window ring kept by AppEntry. SelectedWindowIndex wraps in both directions, and
 * WindowLabel shows the 1-based position, or an empty string for a single window. Moving the index
 * raises a change for CurrentWindow, and RemoveWindow pulls the selection back inside the list.
 * Once the list is empty, reading CurrentWindow throws.
 */
using System.ComponentModel;
using Xunit;

namespace MacAltTab.Tests;

/// <summary>The window ring of a tile, as SwitcherWindow's CycleWindow and RemoveWindow drive it.</summary>
public class AppEntryTests
{
    private static AppEntry App(int windows)
    {
        var app = new AppEntry { Name = "App" };
        // Handles run 1..n and titles W0..W(n-1), so a title names its list index.
        for (int i = 0; i < windows; i++) app.Windows.Add(new WindowRef { Hwnd = i + 1, Title = "W" + i });
        return app;
    }

    [Fact]
    public void CyclingWrapsBothWaysAndTheLabelFollows()
    {
        var app = App(3);
        // Traced with three windows: 0+2 gives 2, shown as "3/3"; adding 1 wraps to 0 ("1/3");
        // subtracting 1 wraps back to 2, title W2.
        app.SelectedWindowIndex += 2;
        Assert.Equal("3/3", app.WindowLabel);
        app.SelectedWindowIndex += 1;
        Assert.Equal("1/3", app.WindowLabel);
        app.SelectedWindowIndex -= 1;
        Assert.Equal("W2", app.CurrentWindow.Title);
        Assert.Equal("", App(1).WindowLabel);
    }

    [Fact]
    public void CyclingRaisesCurrentWindowForTheTileTitle()
    {
        var app = App(2);
        var raised = new List<string?>();
        app.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        app.SelectedWindowIndex += 1;
        Assert.Contains(nameof(AppEntry.CurrentWindow), raised);
    }

    [Fact]
    public void RemovingTheSelectedLastWindowSelectsTheNewLast()
    {
        var app = App(3);
        app.SelectedWindowIndex = 2;
        app.RemoveWindow(app.CurrentWindow);
        Assert.Equal((1, "W1", "2/2"), (app.SelectedWindowIndex, app.CurrentWindow.Title, app.WindowLabel));
    }

    [Fact]
    public void AnAppWithNoWindowsHasNoCurrentWindow()
    {
        var app = App(1);
        app.RemoveWindow(app.CurrentWindow);
        // The test requires InvalidOperationException, not null, once the last window is gone.
        Assert.Throws<InvalidOperationException>(() => app.CurrentWindow);
    }
}
