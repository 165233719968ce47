/*
 * What synchronizing does with one table.
 */
namespace DatabaseSync.Models;

public enum SyncAction
{
    Skip,
    CopyData,
    AppendData,
    TruncateAndCopy,
    DropCreateAndCopy,
    CreateTableOnly
}
