/*
 * Copies every row of one table from a source to a destination database and returns the count.
 */
using DatabaseSync.Models;

namespace DatabaseSync.Services;

public interface IBulkCopyService
{
    Task<long> BulkCopyAsync(
        string sourceConnectionString,
        string destinationConnectionString,
        TableInfo tableInfo,
        SyncOptions options,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
