/*
 * Builds SQL Server connection strings, checks whether a connection can be opened, and keeps named
 * connection profiles as one indented JSON list in the user's application data folder. Saving and
 * deleting both load the whole list, change it in memory and rewrite the file. Profile names match
 * without regard to case, so saving under an existing name replaces that profile. Read errors give
 * an empty list instead of an exception when loading; saving and deleting then fail and leave the
 * file as it is.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DatabaseSync.Models;
using Microsoft.Data.SqlClient;

namespace DatabaseSync.Services;

public sealed class ConnectionService : IConnectionService
{
    private readonly ICredentialService _credentialService;
    private readonly string _profilesFolder;
    private readonly string _profilesFilePath;
    private readonly JsonSerializerOptions _jsonOptions;

    public ConnectionService(ICredentialService credentialService)
    {
        _credentialService = credentialService;
        // The folder lives under the per-user ApplicationData folder, so each user account has its
        // own profiles file.
        _profilesFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DatabaseSync");
        _profilesFilePath = Path.Combine(_profilesFolder, "connection-profiles.json");
        // Case-insensitive property matching lets a file whose property names differ only in case
        // still load into ConnectionProfile.
        _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };
    }

    public async Task<bool> TestConnectionAsync(
        string server,
        string database,
        AuthenticationType authType,
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        // Any failure, such as an unknown server, a rejected login, a timeout or a cancellation,
        // becomes false, so the caller cannot tell these cases apart.
        try
        {
            var connectionString = GetConnectionString(server, database, authType, username, password);
            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> ConnectAsync(
        string server,
        string database,
        AuthenticationType authType,
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        // Connecting only runs the same open test; no connection is kept afterwards.
        return await TestConnectionAsync(server, database, authType, username, password, cancellationToken);
    }

    public string GetConnectionString(string server, string database, AuthenticationType authType, string username, string password)
    {
        // The 30-second connect timeout caps how long a test waits on a server that cannot be
        // reached.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = server,
            InitialCatalog = database,
            ConnectTimeout = 30
        };

        // Windows authentication ignores the username and password entirely.
        if (authType == AuthenticationType.Windows)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.IntegratedSecurity = false;
            // Null credentials become empty strings, so the builder always receives a string.
            builder.UserID = username ?? string.Empty;
            builder.Password = password ?? string.Empty;
        }

        return builder.ConnectionString;
    }

    public async Task SaveConnectionProfileAsync(ConnectionProfile profile)
    {
        // Unlike Load, the read lets an unreadable file's error through, so the file is not
        // overwritten with the new profile alone.
        var profiles = await ReadConnectionProfilesAsync();
        
        // Remove existing profile with same name
        profiles.RemoveAll(p => p.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase));
        
        // Add new profile
        profiles.Add(profile);
        
        // Save to file
        Directory.CreateDirectory(_profilesFolder);
        var json = System.Text.Json.JsonSerializer.Serialize(profiles, _jsonOptions);
        await File.WriteAllTextAsync(_profilesFilePath, json);
        
        // Debug output to verify password is saved
        Debug.WriteLine($"Profile '{profile.Name}' saved. Has password: {!string.IsNullOrEmpty(profile.EncryptedPassword)}");
        Debug.WriteLine($"Saved to: {_profilesFilePath}");
    }

    public async Task<List<ConnectionProfile>> LoadConnectionProfilesAsync()
    {
        try
        {
            return await ReadConnectionProfilesAsync();
        }
        catch
        {
            return new List<ConnectionProfile>();
        }
    }

    private async Task<List<ConnectionProfile>> ReadConnectionProfilesAsync()
    {
        // A missing file is the normal first-run case and means no profiles yet.
        if (!File.Exists(_profilesFilePath))
            return new List<ConnectionProfile>();

        var json = await File.ReadAllTextAsync(_profilesFilePath);
        // A file containing the JSON literal null deserializes to null, which the fallback
        // turns into an empty list.
        return System.Text.Json.JsonSerializer.Deserialize<List<ConnectionProfile>>(json, _jsonOptions)
               ?? new List<ConnectionProfile>();
    }

    public async Task DeleteConnectionProfileAsync(ConnectionProfile profile)
    {
        try
        {
            // As in saving, an unreadable file throws here rather than being emptied.
            var profiles = await ReadConnectionProfilesAsync();
            // Deleting a name that is not present still rewrites the file, unchanged; any error is
            // swallowed, so the caller gets no failure signal.
            profiles.RemoveAll(p => p.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase));
            
            Directory.CreateDirectory(_profilesFolder);
            var json = System.Text.Json.JsonSerializer.Serialize(profiles, _jsonOptions);
            await File.WriteAllTextAsync(_profilesFilePath, json);
        }
        catch
        {
            // Ignore deletion errors
        }
    }
}
