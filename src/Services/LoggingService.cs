/*
 * Keeps transfer log entries in an in-memory list for the life of the instance. It can write them
 * out as a tab-separated text file or open the log folder in the system shell. Entries are not
 * saved automatically; only ExportLogsAsync writes them. Failures while exporting or opening the
 * folder are recorded as error entries instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using DatabaseSync.Models;

namespace DatabaseSync.Services;

public sealed class LoggingService : ILoggingService
{
    private readonly string _logFolder;
    /// <summary>
    /// Entries stay in the order they were added, which is also the export order.
    /// </summary>
    private readonly List<LogEntry> _logs = new();

    public LoggingService()
    {
        _logFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DatabaseSync",
            "Logs");
        Directory.CreateDirectory(_logFolder);
    }

    public void Log(LogEntry entry)
    {
        _logs.Add(entry);
    }

    /// <summary>
    /// This returns a copy of the list, so callers cannot add or remove stored entries, though the
    /// entry objects themselves are shared.
    /// </summary>
    public List<LogEntry> GetLogs() => new(_logs);

    public void ClearLogs() => _logs.Clear();

    public async Task ExportLogsAsync(string filePath)
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("Time\tTable\tStatus\tRows\tDuration\tMessage");
            
            foreach (var log in _logs)
            {
                // Each entry becomes one line below the header, with its time formatted to the
                // second.
                sb.AppendLine($"{log.Time:yyyy-MM-dd HH:mm:ss}\t{log.TableName}\t{log.Status}\t{log.RowsCopied}\t{log.Duration}\t{log.Message}");
            }
            
            await File.WriteAllTextAsync(filePath, sb.ToString());
        }
        catch (Exception ex)
        {
            // The error goes into the same list, so the next export includes it.
            Log(new LogEntry { Status = LogStatus.Error, Message = "Failed to export logs: " + ex.Message });
        }
    }

    public string GetLogFolderPath() => _logFolder;

    public void OpenLogFolder()
    {
        try
        {
            Directory.CreateDirectory(_logFolder);
            // UseShellExecute lets the operating system open the folder path in its default file
            // browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = _logFolder,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Log(new LogEntry { Status = LogStatus.Error, Message = "Failed to open log folder: " + ex.Message });
        }
    }
}
