/*
 * Loads and saves the application settings and reports the settings file path.
 */
using DatabaseSync.Models;

namespace DatabaseSync.Services;

public interface ISettingsService
{
    Task<AppSettings> LoadSettingsAsync();
    Task SaveSettingsAsync(AppSettings settings);
    string GetSettingsFilePath();
}
