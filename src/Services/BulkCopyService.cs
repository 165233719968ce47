/*
 * Streams every row of one table from a source SQL Server database into the table with the same
 * schema and name at a destination. A data reader feeds SqlBulkCopy directly, so the rows are
 * never held in memory as a whole. SyncOptions set the bulk copy flags, the batch size and the
 * timeout. Columns are mapped by name from the reader, so each source column must exist under the
 * same name at the destination. Progress comes from the SqlRowsCopied event at most about once a
 * second, then one final report follows, and the method returns the number of rows copied.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DatabaseSync.Models;
using Microsoft.Data.SqlClient;

namespace DatabaseSync.Services;

public sealed class BulkCopyService : IBulkCopyService
{
    public async Task<long> BulkCopyAsync(
        string sourceConnectionString,
        string destinationConnectionString,
        TableInfo tableInfo,
        SyncOptions options,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The stopwatch is started before the connections open, so the elapsed time and the final
        // rate include connecting and running the query, not just the bulk write.
        var stopwatch = Stopwatch.StartNew();
        long totalRowsCopied = 0;

        try
        {
            // Create connections
            await using var sourceConnection = new SqlConnection(sourceConnectionString);
            await using var destinationConnection = new SqlConnection(destinationConnectionString);

            // Both connections must be open before the reader and the bulk copy can use them; if
            // either open fails, the catch below stops the stopwatch and rethrows the error.
            await sourceConnection.OpenAsync(cancellationToken);
            await destinationConnection.OpenAsync(cancellationToken);

            // Read data from source
            string selectQuery = $"SELECT * FROM {QuoteIdentifier(tableInfo.Schema)}.{QuoteIdentifier(tableInfo.TableName)}";
            await using var command = new SqlCommand(selectQuery, sourceConnection);
            // The same timeout from SyncOptions bounds both the source query here and the bulk
            // write below.
            command.CommandTimeout = options.TimeoutSeconds;

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);

            // Configure BulkCopy
            var bulkCopyOptions = SqlBulkCopyOptions.Default;
            
            if (options.KeepIdentity)
                bulkCopyOptions |= SqlBulkCopyOptions.KeepIdentity;
            
            if (options.KeepNulls)
                bulkCopyOptions |= SqlBulkCopyOptions.KeepNulls;
            
            if (options.CheckConstraints)
                bulkCopyOptions |= SqlBulkCopyOptions.CheckConstraints;
            
            if (options.FireTriggers)
                bulkCopyOptions |= SqlBulkCopyOptions.FireTriggers;

            // No external transaction is passed, so this method does not roll back rows that were
            // already sent if a later batch or a cancellation ends the copy.
            using var bulkCopy = new SqlBulkCopy(destinationConnection, bulkCopyOptions, null);
            
            // Both parts are bracket-quoted, so names with spaces or brackets survive. For
            // example, schema dbo and table Order]s become [dbo].[Order]]s].
            bulkCopy.DestinationTableName = $"{QuoteIdentifier(tableInfo.Schema)}.{QuoteIdentifier(tableInfo.TableName)}";
            bulkCopy.BatchSize = options.BatchSize;
            bulkCopy.BulkCopyTimeout = options.TimeoutSeconds;

            // Map columns
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var columnName = reader.GetName(i);
                // Mapping by name rather than by position lets the destination table list its
                // columns in a different order.
                bulkCopy.ColumnMappings.Add(columnName, columnName);
            }

            // Report progress
            long lastRowsCopied = 0;
            var lastUpdate = DateTime.Now;
            // The handler runs every NotifyAfter rows and writes to totalRowsCopied, which is
            // shared through the closure. It only reports once at least one second has passed
            // since the last report. Example: 5000 rows copied 1.25 s after the previous report
            // gives 4000 rows per second.
            bulkCopy.SqlRowsCopied += (sender, e) =>
            {
                // The running total is updated even when the report is skipped, so the next report
                // still counts every row since the previous one.
                totalRowsCopied = e.RowsCopied;
                const double minSecondsBetweenUpdates = 1.0;
                if ((DateTime.Now - lastUpdate).TotalSeconds >= minSecondsBetweenUpdates)
                {
                    var rowsInInterval = totalRowsCopied - lastRowsCopied;
                    var elapsed = (DateTime.Now - lastUpdate).TotalSeconds;
                    var rowsPerSecond = elapsed > 0 ? rowsInInterval / elapsed : 0;

                    progress?.Report(new TransferProgress
                    {
                        CurrentTable           = tableInfo.FullName,
                        CurrentRowsCopied      = totalRowsCopied,
                        TotalRowsToProcess     = tableInfo.RowCount,
                        PercentComplete        = tableInfo.RowCount > 0
                            ? ((double)totalRowsCopied / tableInfo.RowCount) * 100 : 0,
                        ElapsedTime            = stopwatch.Elapsed,
                        RowsPerSecond          = rowsPerSecond,
                    });

                    lastRowsCopied = totalRowsCopied;
                    lastUpdate = DateTime.Now;
                }
            };

            // The event fires every 1000 rows. With the one-second throttle, a copy of 50,000 rows
            // that takes 2 seconds produces only about two interim reports.
            bulkCopy.NotifyAfter = 1000;

            // Perform the copy
            await bulkCopy.WriteToServerAsync(reader, cancellationToken);

            // The final count is read from the bulk copy itself because the event only fires at
            // multiples of 1000. For example, 2500 rows would otherwise be counted as 2000.
            totalRowsCopied = bulkCopy.RowsCopied;

            stopwatch.Stop();

            // Final progress report
            progress?.Report(new TransferProgress
            {
                CurrentTable       = tableInfo.FullName,
                CurrentRowsCopied  = totalRowsCopied,
                TotalRowsToProcess = tableInfo.RowCount,
                PercentComplete    = 100,
                ElapsedTime      = stopwatch.Elapsed,
                RowsPerSecond    = stopwatch.Elapsed.TotalSeconds > 0
                                    ? totalRowsCopied / stopwatch.Elapsed.TotalSeconds
                                    : 0,
            });
        }
        catch (Exception)
        {
            // The stopwatch is stopped and the original exception is rethrown with its stack
            // intact; no final progress report is sent on failure.
            stopwatch.Stop();
            throw;
        }

        return totalRowsCopied;
    }

    /// <summary>
    /// A closing bracket is doubled so that it cannot end the quoted identifier early; a null name
    /// yields "[]".
    /// </summary>
    internal static string QuoteIdentifier(string? name) => $"[{name?.Replace("]", "]]")}]";
}
