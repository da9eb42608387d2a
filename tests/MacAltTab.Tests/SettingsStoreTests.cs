/*
 * Runs SettingsStore against a throwaway data folder. The constructor points XDG_DATA_HOME, which
 * .NET uses for LocalApplicationData on Linux, at a fresh temporary directory. Dispose restores
 * the variable and deletes the directory. xUnit builds a new instance for each test, so no test
 * sees another's file.
 */
using Xunit;

namespace MacAltTab.Tests;

/// <summary>SettingsStore as App uses it, with LocalApplicationData (XDG_DATA_HOME on Linux) in a temporary folder.</summary>
public sealed class SettingsStoreTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the earlier value is captured before
    /// it is overwritten.
    /// </summary>
    private readonly string? _savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _dataHome = Directory.CreateTempSubdirectory("macalttab-").FullName;

    public SettingsStoreTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _savedDataHome);
        Directory.Delete(_dataHome, true);
    }

    /// <summary>
    /// Builds the same MacAltTab\settings.json path that SettingsStore derives, so raw text can be
    /// fed to Load.
    /// </summary>
    private void WriteFile(string text)
    {
        Directory.CreateDirectory(Path.Combine(_dataHome, "MacAltTab"));
        File.WriteAllText(Path.Combine(_dataHome, "MacAltTab", "settings.json"), text);
    }

    [Fact]
    public void SavedSettingsLoadAsSaved()
    {
        // FixedRows 0 and HoverThresholdPx 240 must come back unchanged, so Normalize keeps both
        // as in range.
        var saved = new AppSettings
        {
            Language = "en-US", FixedRows = 0, ShowHints = false, ShowWindowTitle = false,
            HoverSelects = false, MiddleClickCloses = false, HoverThresholdPx = 240,
        };
        Assert.True(SettingsStore.Save(saved));

        var loaded = SettingsStore.Load();
        Assert.Equal(
            (saved.Language, saved.FixedRows, saved.ShowHints, saved.ShowWindowTitle, saved.HoverSelects, saved.MiddleClickCloses, saved.HoverThresholdPx),
            (loaded.Language, loaded.FixedRows, loaded.ShowHints, loaded.ShowWindowTitle, loaded.HoverSelects, loaded.MiddleClickCloses, loaded.HoverThresholdPx));
    }

    [Fact]
    public void UnreadableFileLoadsTheDefaults()
    {
        WriteFile("not json {");
        var loaded = SettingsStore.Load();
        // A parse failure in Load falls to its catch, so every field comes from a fresh
        // AppSettings: "system", 3 rows, 100 px and hints shown.
        Assert.Equal(("system", 3, 100, true), (loaded.Language, loaded.FixedRows, loaded.HoverThresholdPx, loaded.ShowHints));
    }

    [Fact]
    public void OutOfRangeValuesLoadNormalized()
    {
        // Traced through Normalize: FixedRows 5 becomes 3, "fr" becomes "system" and
        // HoverThresholdPx 5 rises to 20, while the valid ShowHints false is kept.
        WriteFile("""{ "FixedRows": 5, "Language": "fr", "HoverThresholdPx": 5, "ShowHints": false }""");
        var loaded = SettingsStore.Load();
        Assert.Equal(("system", 3, 20, false), (loaded.Language, loaded.FixedRows, loaded.HoverThresholdPx, loaded.ShowHints));
    }
}
