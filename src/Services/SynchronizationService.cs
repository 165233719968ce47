/*
 * Copies tables through the bulk copy service and reports each table as one log entry: Success
 * with its rows and duration, or Error with the message. A list of tables is taken in turn; a
 * table that fails is logged and the next one goes on, while a cancellation ends the whole run.
 */
using System.Diagnostics;
using DatabaseSync.Models;

namespace DatabaseSync.Services;

public sealed class SynchronizationService : ISynchronizationService
{
    private readonly IBulkCopyService _bulkCopyService;

    public SynchronizationService(IBulkCopyService bulkCopyService)
    {
        _bulkCopyService = bulkCopyService;
    }

    public async Task SynchronizeTablesAsync(
        string sourceConnectionString,
        string destinationConnectionString,
        List<TableInfo> tables,
        SyncOptions options,
        IProgress<TransferProgress>? progress = null,
        Action<LogEntry>? logAction = null,
        CancellationToken cancellationToken = default)
    {
        foreach (var table in tables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await SynchronizeTableAsync(sourceConnectionString, destinationConnectionString, table,
                    options, progress, logAction, cancellationToken);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // Already logged by SynchronizeTableAsync; the next table still runs.
            }
        }
    }

    public async Task SynchronizeTableAsync(
        string sourceConnectionString,
        string destinationConnectionString,
        TableInfo table,
        SyncOptions options,
        IProgress<TransferProgress>? progress = null,
        Action<LogEntry>? logAction = null,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var rows = await _bulkCopyService.BulkCopyAsync(sourceConnectionString, destinationConnectionString,
                table, options, progress, cancellationToken);
            logAction?.Invoke(new LogEntry
            {
                TableName = table.FullName,
                Status = LogStatus.Success,
                RowsCopied = rows,
                Duration = stopwatch.Elapsed,
                Message = $"Copied {rows} rows"
            });
        }
        catch (Exception ex)
        {
            logAction?.Invoke(new LogEntry
            {
                TableName = table.FullName,
                Status = LogStatus.Error,
                Duration = stopwatch.Elapsed,
                Message = ex.Message
            });
            throw;
        }
    }
}
