/*
 * A progress report of one table's copy.
 */
namespace DatabaseSync.Models;

public sealed class TransferProgress
{
    public string CurrentTable { get; set; } = string.Empty;
    public long CurrentRowsCopied { get; set; }
    public long TotalRowsToProcess { get; set; }
    public double PercentComplete { get; set; }
    public TimeSpan ElapsedTime { get; set; }
    public double RowsPerSecond { get; set; }
}
