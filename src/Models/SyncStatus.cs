/*
 * How a destination table stands against its source table.
 */
namespace DatabaseSync.Models;

public enum SyncStatus
{
    MissingInDestination,
    SchemaDifferent,
    RowCountMatch,
    ReadyToCopy,
    RowCountDifferent
}
