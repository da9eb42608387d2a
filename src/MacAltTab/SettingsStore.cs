using System.Text.Json;

namespace MacAltTab;

/// <summary>Reads and writes the settings as JSON in LocalAppData\MacAltTab.</summary>
public static class SettingsStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MacAltTab", "settings.json");

    /// <summary>Never throws: a missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        try
        {
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
            settings.Normalize();
            return settings;
        }
        catch (Exception ex)
        {
            Log.Write("Settings not loaded, using defaults: " + ex.Message);
            return new AppSettings();
        }
    }

    /// <summary>Returns false when the file could not be written.</summary>
    public static bool Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("Writing the settings file failed:\n" + ex);
            return false;
        }
    }
}
