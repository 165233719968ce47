/*
 * Starts the SQL Server stand-in once for the tests that need a server, and gives each test its
 * own databases and the connection strings the program builds for them.
 */
using DatabaseSync.Models;
using DatabaseSync.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using SqlServerStandIn;

namespace DatabaseSync.Tests;

public sealed class SqlServerFixture : IDisposable
{
    public const string Password = "Str0ng!Pass";
    private int _databases;

    public StandInServer Server { get; } = StandInServer.Start(0, "sa", Password);
    public string ServerName => $"127.0.0.1,{Server.Port}";
    public ConnectionService Connections { get; } =
        new(new CredentialService(new CredentialStorageSettings(), NullLogger<CredentialService>.Instance));

    public string ConnectionString(string database, string password = Password) =>
        Connections.GetConnectionString(ServerName, database, AuthenticationType.SqlServer, "sa", password);

    /// <summary>Creates a new database, runs the T-SQL in it, and returns its connection string.</summary>
    public async Task<string> NewDatabaseAsync(string sql = "")
    {
        var name = $"db{Interlocked.Increment(ref _databases)}";
        await ExecuteAsync(ConnectionString("master"), $"CREATE DATABASE [{name}]");
        var connectionString = ConnectionString(name);
        if (sql != "") await ExecuteAsync(connectionString, sql);
        return connectionString;
    }

    public static async Task ExecuteAsync(string connectionString, string sql)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();
        await new SqlCommand(sql, connection).ExecuteNonQueryAsync();
    }

    /// <summary>Every row of a table, each as one comma-separated line, in stored order.</summary>
    public static async Task<List<string>> RowsAsync(string connectionString, string table)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();
        await using var reader = await new SqlCommand($"SELECT * FROM {table}", connection).ExecuteReaderAsync();
        var rows = new List<string>();
        while (await reader.ReadAsync())
        {
            rows.Add(string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "NULL" : reader.GetValue(i).ToString())));
        }
        return rows;
    }

    public void Dispose() => Server.Dispose();
}

/// <summary>Keeps every report, in the order made (Progress&lt;T&gt; would post them elsewhere).</summary>
public sealed class ProgressRecorder<T> : IProgress<T>
{
    public List<T> Reports { get; } = [];
    public void Report(T value) => Reports.Add(value);
}
