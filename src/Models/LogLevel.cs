/*
 * How serious a log entry is, from plain information up to error.
 */
namespace IscsiMate.Models;

public enum LogLevel
{
    Info,
    Success,
    Warning,
    Error,
}
