using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows.Threading;
using IscsiMate.Models;

namespace IscsiMate.Services;

public sealed record LogEntry(DateTime Time, LogLevel Level, string Message)
{
    public string TimeText => Time.ToString("HH:mm:ss");
}

/// <summary>
/// Keeps the newest 500 entries for display and appends every entry to a file that rotates at about
/// 1 MiB.
/// </summary>
public sealed class LogService
{
    private const int MaxEntries = 500;
    private const long MaxFileBytes = 1024 * 1024;
    private readonly Dispatcher _dispatcher;
    private readonly string _logFile;
    private readonly object _fileLock = new();
    public ObservableCollection<LogEntry> Entries { get; } = [];
    public event EventHandler? EntryAdded;

    public LogService(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "IscsiMate", "logs");
        Directory.CreateDirectory(dir);
        _logFile = Path.Combine(dir, "app.log");
    }

    public string LogFilePath => _logFile;

    public void Info(string message) => Write(LogLevel.Info, message);
    public void Success(string message) => Write(LogLevel.Success, message);
    public void Warn(string message) => Write(LogLevel.Warning, message);
    public void Error(string message) => Write(LogLevel.Error, message);

    public void Write(LogLevel level, string message)
    {
        var entry = new LogEntry(DateTime.Now, level, message);
        // The file is written on the caller's thread, so the disk line exists even before the UI
        // copy is queued.
        AppendFile(entry);
        // ObservableCollection must be changed on the dispatcher thread. Other threads queue the
        // add and do not wait for it.
        if (_dispatcher.CheckAccess())
            AddToCollection(entry);
        else
            _ = _dispatcher.BeginInvoke(() => AddToCollection(entry));
    }

    public void WriteException(string context, Exception ex)
    {
        if (ex is IscsiException iscsi)
            Error($"{context}：{iscsi.Message}（{iscsi.CodeText}）");
        else
            Error($"{context}：{ex}");
    }

    private void AddToCollection(LogEntry entry)
    {
        Entries.Add(entry);
        while (Entries.Count > MaxEntries) Entries.RemoveAt(0);
        EntryAdded?.Invoke(this, EventArgs.Empty);
    }

    private void AppendFile(LogEntry entry)
    {
        try
        {
            lock (_fileLock)
            {
                var info = new FileInfo(_logFile);
                // Past 1,048,576 bytes the file is moved to "app.log.1", overwriting any earlier
                // backup. At most one backup is kept.
                if (info.Exists && info.Length > MaxFileBytes)
                {
                    var backup = _logFile + ".1";
                    File.Copy(_logFile, backup, overwrite: true);
                    File.Delete(_logFile);
                }
                var line = $"{entry.Time:yyyy-MM-dd HH:mm:ss.fff}\t{entry.Level}\t{entry.Message}{Environment.NewLine}";
                // UTF-8 without a byte-order mark.
                File.AppendAllText(_logFile, line, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            }
        }
        catch { /* Logging must never break the caller. */ }
    }
}
