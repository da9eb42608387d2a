/*
 * Fills each control from the passed settings with texts from Loc.T, then on Save builds a new
 * AppSettings from the controls, normalizes it, stores it in Result and closes the dialog with a
 * true result.
 */
using System.Windows;
using System.Windows.Controls;

namespace MacAltTab;

/// <summary>Edits a copy of the settings; <see cref="Result"/> is set only on Save.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Only OnSaveClick sets this, so it stays null unless the user saves.
    /// </summary>
    public AppSettings? Result { get; private set; }

    public SettingsWindow(AppSettings settings)
    {
        InitializeComponent();

        Title = Loc.T("SettingsTitle");
        LanguageLabel.Text = Loc.T("Language");
        Fill(LanguageBox, settings.Language, ("LangSystem", "system"), ("LangZh", "zh-CN"), ("LangEn", "en-US"));
        LayoutLabel.Text = Loc.T("Layout");
        Fill(RowsBox, settings.FixedRows, ("RowsAuto", 0), ("Rows3", 3), ("Rows4", 4));
        RowsHint.Text = Loc.T("RowsHint");
        HoverBox.Content = Loc.T("Hover");
        HoverBox.IsChecked = settings.HoverSelects;
        HoverMoveLabel.Text = Loc.T("HoverMove");
        HoverSlider.Value = settings.HoverThresholdPx;
        HoverHint.Text = Loc.T("HoverHint");
        MiddleBox.Content = Loc.T("Middle");
        MiddleBox.IsChecked = settings.MiddleClickCloses;
        TitlesBox.Content = Loc.T("ShowTitles");
        TitlesBox.IsChecked = settings.ShowWindowTitle;
        HintsBox.Content = Loc.T("ShowHints");
        HintsBox.IsChecked = settings.ShowHints;
        TrayButton.Content = Loc.T("WindowsTray");
        SaveButton.Content = Loc.T("Save");
        CancelButton.Content = Loc.T("Cancel");
    }

    /// <summary>
    /// Each choice becomes an item tagged with its value, and the item equal to current is
    /// selected. A value not among the choices, such as FixedRows 5, leaves the box empty.
    /// </summary>
    private static void Fill(ComboBox box, object current, params (string Key, object Value)[] choices)
    {
        foreach (var (key, value) in choices)
        {
            var item = new ComboBoxItem { Content = Loc.T(key), Tag = value };
            box.Items.Add(item);
            if (value.Equals(current)) box.SelectedItem = item;
        }
    }

    /// <summary>
    /// Gives null when no item is selected.
    /// </summary>
    private static object? Chosen(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag;

    private void OnTrayClick(object sender, RoutedEventArgs e)
    {
        // Windows shows or hides tray icons on its taskbar settings page.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:taskbar") { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("Opening taskbar settings failed: " + ex.Message); }
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // Empty boxes fall back to "system" and 3 rows. The slider value is rounded, so 7.6 gives
        // 8 px.
        var result = new AppSettings
        {
            Language = Chosen(LanguageBox) as string ?? "system",
            FixedRows = Chosen(RowsBox) as int? ?? 3,
            HoverSelects = HoverBox.IsChecked == true,
            HoverThresholdPx = (int)Math.Round(HoverSlider.Value),
            MiddleClickCloses = MiddleBox.IsChecked == true,
            ShowWindowTitle = TitlesBox.IsChecked == true,
            ShowHints = HintsBox.IsChecked == true,
        };
        // Runs the same Normalize that Load applies, so the saved settings hold the same rules as
        // loaded ones.
        result.Normalize();
        Result = result;
        // In a window opened with ShowDialog, this closes it and makes ShowDialog return true.
        DialogResult = true;
    }
}
