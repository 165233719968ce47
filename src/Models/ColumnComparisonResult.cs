/*
 * One column compared between the source and the destination table.
 */
namespace DatabaseSync.Models;

public sealed class ColumnComparisonResult
{
    public string ColumnName { get; set; } = string.Empty;
    public bool ExistsInSource { get; set; }
    public bool ExistsInDestination { get; set; }
    public string SourceDataType { get; set; } = string.Empty;
    public string DestinationDataType { get; set; } = string.Empty;
    public bool SourceIsNullable { get; set; }
    public bool DestinationIsNullable { get; set; }
    public bool SourceIsIdentity { get; set; }
    public bool DestinationIsIdentity { get; set; }
    public bool SourceIsPrimaryKey { get; set; }
    public bool DestinationIsPrimaryKey { get; set; }
    public bool IsMatch { get; set; }
    public string MatchStatus { get; set; } = string.Empty;
}
