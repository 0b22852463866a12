/*
 * Reads and writes the settings as JSON in the data folder, falling back to defaults (port 25)
 * when the file is missing or unreadable.
 */
using System.IO;
using System.Text.Json;

namespace TestMailServer;

/// <summary>
/// Instellingen van de app, opgeslagen als JSON in de data-map.
/// </summary>
public sealed class AppSettings
{
    public int Port { get; set; } = 25;

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
            {
                // A file holding the JSON literal null deserializes to null, hence the fallback.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile)) ?? new AppSettings();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // Onleesbare instellingen → standaardinstellingen
        }
        return new AppSettings();
    }

    public void Save()
    {
        // WriteAllText fails if the folder does not exist yet, so create it first.
        Directory.CreateDirectory(AppPaths.DataFolder);
        File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(this));
    }
}
