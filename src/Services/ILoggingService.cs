/*
 * Records, lists, clears and exports log entries, and locates or opens their folder.
 */
using DatabaseSync.Models;

namespace DatabaseSync.Services;

public interface ILoggingService
{
    void Log(LogEntry entry);
    List<LogEntry> GetLogs();
    void ClearLogs();
    Task ExportLogsAsync(string filePath);
    string GetLogFolderPath();
    void OpenLogFolder();
}
