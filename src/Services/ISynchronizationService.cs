/*
 * Copies data for one table or a list of tables from a source connection to a destination
 * connection under the given options.
 */
using DatabaseSync.Models;

namespace DatabaseSync.Services;

public interface ISynchronizationService
{
    /// <summary>
    /// The progress and log callbacks may be null, and the token defaults to none.
    /// </summary>
    Task SynchronizeTablesAsync(
        string sourceConnectionString,
        string destinationConnectionString,
        List<TableInfo> tables,
        SyncOptions options,
        IProgress<TransferProgress>? progress = null,
        Action<LogEntry>? logAction = null,
        CancellationToken cancellationToken = default);

    Task SynchronizeTableAsync(
        string sourceConnectionString,
        string destinationConnectionString,
        TableInfo table,
        SyncOptions options,
        IProgress<TransferProgress>? progress = null,
        Action<LogEntry>? logAction = null,
        CancellationToken cancellationToken = default);
}
