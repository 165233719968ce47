/*
 * Compares source and destination databases, either table by table or column by column within one
 * table, and then assigns each table result a status and a recommended action.
 */
using DatabaseSync.Models;

namespace DatabaseSync.Services;

public interface ISchemaComparisonService
{
    Task<List<TableComparisonResult>> CompareDatabasesAsync(
        string sourceConnectionString,
        string destinationConnectionString,
        CancellationToken cancellationToken = default);
    
    Task<List<ColumnComparisonResult>> CompareTableSchemaAsync(
        string sourceConnectionString,
        string destinationConnectionString,
        string schema,
        string tableName,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Synchronous, unlike the comparisons; it works from a result that the comparison methods have
    /// already produced.
    /// </summary>
    SyncAction GetRecommendedAction(TableComparisonResult comparisonResult);
        
    SyncStatus DetermineStatus(TableComparisonResult comparisonResult);
}
