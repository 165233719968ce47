/*
 * One line of the transfer log.
 */
namespace DatabaseSync.Models;

public sealed class LogEntry
{
    public DateTime Time { get; set; } = DateTime.Now;
    public string TableName { get; set; } = string.Empty;
    public LogStatus Status { get; set; }
    public long RowsCopied { get; set; }
    public TimeSpan Duration { get; set; }
    public string Message { get; set; } = string.Empty;
}
