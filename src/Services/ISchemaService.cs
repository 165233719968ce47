/*
 * Reads tables, columns, row counts and whether a table exists from the database a connection
 * string names, and scripts, creates, drops or empties tables there.
 */
using DatabaseSync.Models;

namespace DatabaseSync.Services;

public interface ISchemaService
{
    Task<List<TableInfo>> GetTablesAsync(string connectionString, CancellationToken cancellationToken = default);
    Task<List<ColumnInfo>> GetColumnsAsync(string connectionString, string schema, string tableName, CancellationToken cancellationToken = default);
    /// <summary>
    /// The count is a long, so row counts beyond the int range still fit.
    /// </summary>
    Task<long> GetRowCountAsync(string connectionString, string schema, string tableName, CancellationToken cancellationToken = default);
    Task<bool> TableExistsAsync(string connectionString, string schema, string tableName, CancellationToken cancellationToken = default);
    /// <summary>
    /// The returned script text is what CreateTableAsync takes, so a table read through one
    /// connection can be created on another.
    /// </summary>
    Task<string> GenerateCreateTableScriptAsync(string connectionString, string schema, string tableName, CancellationToken cancellationToken = default);
    Task CreateTableAsync(string connectionString, string createScript, CancellationToken cancellationToken = default);
    Task DropTableAsync(string connectionString, string schema, string tableName, CancellationToken cancellationToken = default);
    Task TruncateTableAsync(string connectionString, string schema, string tableName, CancellationToken cancellationToken = default);
}
