/*
 * Stores the chosen interface language as a single-field JSON file in the app data folder and
 * reads it back with a culture-based fallback.
 */
using System.Text.Json;
using StreamCam.Models;

namespace StreamCam.Services;

public sealed class AppPreferences
{
    private readonly string _path = Path.Combine(AppPaths.AppDataFolder, "preferences.json");

    /// <summary>
    /// A saved name that parses wins; a missing, unreadable or unparsable file falls back to Arabic
    /// when the current UI culture's two-letter code is "ar" and English otherwise, so a culture
    /// such as ar-EG yields Arabic.
    /// </summary>
    public AppLanguage LoadLanguage()
    {
        try
        {
            if (File.Exists(_path))
            {
                var store = JsonSerializer.Deserialize<PreferencesStore>(File.ReadAllText(_path));
                if (Enum.TryParse<AppLanguage>(store?.Language, out var saved))
                {
                    return saved;
                }
            }
        }
        catch
        {
            // Preferences are optional; Windows culture or English are suitable fallbacks.
        }

        return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
            .Equals("ar", StringComparison.OrdinalIgnoreCase)
            ? AppLanguage.Arabic
            : AppLanguage.English;
    }

    /// <summary>
    /// Overwrites the whole file each time, and write errors propagate to the caller.
    /// </summary>
    public void SaveLanguage(AppLanguage language)
    {
        Directory.CreateDirectory(AppPaths.AppDataFolder);
        var json = JsonSerializer.Serialize(new PreferencesStore { Language = language.ToString() });
        File.WriteAllText(_path, json);
    }

    private sealed class PreferencesStore
    {
        public string Language { get; set; } = AppLanguage.English.ToString();
    }
}
