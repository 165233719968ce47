/*
 * One source table compared with the destination: existence, row counts, schema differences, the
 * status, the recommended action and the action the user chose (which starts as the recommended one).
 */
namespace DatabaseSync.Models;

public sealed class TableComparisonResult
{
    public string Schema { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public bool ExistsInSource { get; set; }
    public bool ExistsInDestination { get; set; }
    public TableInfo? SourceTableInfo { get; set; }
    public TableInfo? DestinationTableInfo { get; set; }
    public long SourceRowCount { get; set; }
    public long DestinationRowCount { get; set; }
    public bool HasSchemaChanges { get; set; }
    public SyncStatus Status { get; set; }
    public SyncAction UserAction { get; set; }
    public string RecommendedAction { get; set; } = string.Empty;
}
