/*
 * Builds connection strings, tests connections, and saves, loads and deletes connection profiles.
 */
using DatabaseSync.Models;

namespace DatabaseSync.Services;

public interface IConnectionService
{
    Task<bool> TestConnectionAsync(string server, string database, AuthenticationType authType, string username, string password, CancellationToken cancellationToken = default);
    Task<bool> ConnectAsync(string server, string database, AuthenticationType authType, string username, string password, CancellationToken cancellationToken = default);
    string GetConnectionString(string server, string database, AuthenticationType authType, string username, string password);
    Task SaveConnectionProfileAsync(ConnectionProfile profile);
    Task<List<ConnectionProfile>> LoadConnectionProfilesAsync();
    Task DeleteConnectionProfileAsync(ConnectionProfile profile);
}
