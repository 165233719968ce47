/*
 * The outcome a log entry records.
 */
namespace DatabaseSync.Models;

public enum LogStatus
{
    Success,
    Error
}
