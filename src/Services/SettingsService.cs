/*
 * Keeps the application settings as indented JSON in settings.json, beside the connection
 * profiles in the user's application data folder. A missing or unreadable file gives defaults.
 */
using System.IO;
using System.Text.Json;
using DatabaseSync.Models;

namespace DatabaseSync.Services;

public sealed class SettingsService : ISettingsService
{
    private readonly string _settingsFolder;
    private readonly string _settingsFilePath;
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public SettingsService()
    {
        _settingsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DatabaseSync");
        _settingsFilePath = Path.Combine(_settingsFolder, "settings.json");
    }

    public async Task<AppSettings> LoadSettingsAsync()
    {
        try
        {
            if (!File.Exists(_settingsFilePath))
                return new AppSettings();

            var json = await File.ReadAllTextAsync(_settingsFilePath);
            return JsonSerializer.Deserialize<AppSettings>(json, _jsonOptions) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public async Task SaveSettingsAsync(AppSettings settings)
    {
        Directory.CreateDirectory(_settingsFolder);
        await File.WriteAllTextAsync(_settingsFilePath, JsonSerializer.Serialize(settings, _jsonOptions));
    }

    public string GetSettingsFilePath() => _settingsFilePath;
}
