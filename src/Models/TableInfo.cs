/*
 * One table of a database: its schema, name and row count.
 */
namespace DatabaseSync.Models;

public sealed class TableInfo
{
    public string Schema { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string FullName => $"{Schema}.{TableName}";
    public long RowCount { get; set; }
}
