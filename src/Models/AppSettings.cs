/*
 * The settings saved in settings.json.
 */
namespace DatabaseSync.Models;

public sealed class AppSettings
{
    public CredentialStorageSettings CredentialStorage { get; set; } = new();
}
