/*
 * The jobs that need no server: connection profiles and strings, settings, and the transfer log.
 */
using DatabaseSync.Models;
using DatabaseSync.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;

namespace DatabaseSync.Tests;

/// <summary>
/// Exercises the services that need no database server. These are profile persistence in the shared
/// profiles file, connection-string building, a failed connection test, a settings round trip, and
/// the in-memory log with its export. Later reads go through new service instances, so the results
/// come from the files under the temporary application data folder and not from one object's state.
/// </summary>
public class LocalServicesTests
{
    private static ConnectionService NewConnectionService() =>
        new(new CredentialService(new CredentialStorageSettings(), NullLogger<CredentialService>.Instance));

    [Fact]
    public async Task Profiles_are_saved_replaced_by_name_without_case_loaded_and_deleted()
    {
        var service = NewConnectionService();
        await service.SaveConnectionProfileAsync(new ConnectionProfile { Name = "Prod", Server = "one" });
        await service.SaveConnectionProfileAsync(new ConnectionProfile { Name = "Test", Server = "two" });
        // "PROD" matches "Prod" ignoring case, so it replaces that profile. The expected order,
        // Test then PROD, shows the replacement lands at the end instead of in the old place.
        await service.SaveConnectionProfileAsync(new ConnectionProfile { Name = "PROD", Server = "three" });

        // Other test classes keep profiles in the same file; only these two names are looked at.
        async Task<List<ConnectionProfile>> LoadOwnAsync() =>
            (await NewConnectionService().LoadConnectionProfilesAsync()).Where(p => p.Name.ToLowerInvariant() is "prod" or "test").ToList();
        var profiles = await LoadOwnAsync();
        Assert.Equal(["Test", "PROD"], profiles.Select(p => p.Name));
        // profiles[1] is PROD, and its Server "three" shows the later save won.
        Assert.Equal("three", profiles[1].Server);

        // Deletion also matches names ignoring case: "test" removes "Test".
        await service.DeleteConnectionProfileAsync(new ConnectionProfile { Name = "test" });
        Assert.Equal(["PROD"], (await LoadOwnAsync()).Select(p => p.Name));

        // A file that cannot be read is kept: the save fails and the delete leaves it alone.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DatabaseSync", "connection-profiles.json");
        // Truncated JSON makes the profiles file unparseable.
        await File.WriteAllTextAsync(path, "[{");
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => service.SaveConnectionProfileAsync(new ConnectionProfile { Name = "New" }));
        await service.DeleteConnectionProfileAsync(new ConnectionProfile { Name = "PROD" });
        // The file still holds exactly "[{", so neither the failed save nor the delete, which
        // returns without throwing, overwrote it.
        Assert.Equal("[{", await File.ReadAllTextAsync(path));
        // Removed so later tests start without this broken file.
        File.Delete(path);
    }

    [Fact]
    public void Connection_strings_follow_the_authentication_type()
    {
        var service = NewConnectionService();
        var windows = new SqlConnectionStringBuilder(
            service.GetConnectionString("srv", "db", AuthenticationType.Windows, "user", "secret"));
        var sql = new SqlConnectionStringBuilder(
            service.GetConnectionString("srv", "db", AuthenticationType.SqlServer, "user", "secret"));

        // Windows authentication uses integrated security and leaves UserID empty even though a
        // user was passed.
        Assert.True(windows.IntegratedSecurity);
        Assert.Equal("", windows.UserID);
        Assert.Equal(("srv", "db"), (windows.DataSource, windows.InitialCatalog));
        Assert.False(sql.IntegratedSecurity);
        // SqlServer authentication carries the given user and password instead.
        Assert.Equal(("user", "secret"), (sql.UserID, sql.Password));
    }

    [Fact]
    public async Task Test_connection_is_false_where_nothing_listens()
    {
        // Nothing listens on loopback port 1, and TestConnectionAsync is expected to report that
        // as false, not throw.
        Assert.False(await NewConnectionService().TestConnectionAsync(
            "127.0.0.1,1", "db", AuthenticationType.SqlServer, "sa", "secret"));
    }

    [Fact]
    public async Task Settings_default_without_a_file_then_save_and_load()
    {
        var service = new SettingsService();
        // The folder is new, so no settings file exists, and the defaults give LocalEncrypted.
        Assert.Equal(CredentialStorageType.LocalEncrypted, (await service.LoadSettingsAsync()).CredentialStorage.StorageType);

        await service.SaveSettingsAsync(new AppSettings
        {
            CredentialStorage = { StorageType = CredentialStorageType.AzureKeyVault, KeyVaultUri = "https://vault/", TenantId = "t" }
        });
        // A new SettingsService reads back all three saved values, so they went through the file.
        var loaded = (await new SettingsService().LoadSettingsAsync()).CredentialStorage;
        Assert.Equal((CredentialStorageType.AzureKeyVault, "https://vault/", "t"), (loaded.StorageType, loaded.KeyVaultUri, loaded.TenantId));
    }

    [Fact]
    public async Task Logs_are_recorded_exported_tab_separated_and_cleared()
    {
        var service = new LoggingService();
        service.Log(new LogEntry
        {
            Time = new DateTime(2026, 1, 2, 3, 4, 5), TableName = "dbo.A", Status = LogStatus.Success,
            RowsCopied = 7, Duration = TimeSpan.FromSeconds(2), Message = "done"
        });
        Assert.Single(service.GetLogs());

        var file = Path.Combine(service.GetLogFolderPath(), "export.txt");
        await service.ExportLogsAsync(file);
        // A header and then one tab-separated line per entry. The time is written as yyyy-MM-dd
        // HH:mm:ss, and the 2-second duration as 00:00:02.
        Assert.Equal(
            ["Time\tTable\tStatus\tRows\tDuration\tMessage", "2026-01-02 03:04:05\tdbo.A\tSuccess\t7\t00:00:02\tdone"],
            await File.ReadAllLinesAsync(file));

        // This path runs through an existing file as if it were a folder, so the write fails. The
        // failure is expected to be logged as a second entry and not thrown.
        await service.ExportLogsAsync(Path.Combine(file, "not-a-folder", "x.txt"));
        var error = service.GetLogs()[1];
        Assert.Equal(LogStatus.Error, error.Status);
        Assert.StartsWith("Failed to export logs:", error.Message);

        service.ClearLogs();
        // ClearLogs empties the list, including the error entry.
        Assert.Empty(service.GetLogs());
    }
}
