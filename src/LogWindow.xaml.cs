/*
 * Shows the log service's entries in a list with the log file's path, and scrolls to the newest
 * entry when the window loads and each time the log adds an entry.
 */
using System.Windows;
using IscsiMate.Services;

namespace IscsiMate;

public partial class LogWindow : Window
{
    private readonly LogService _log;

    public LogWindow(LogService log)
    {
        InitializeComponent();
        _log = log;
        EntryList.ItemsSource = log.Entries;
        LogPath.Text = log.LogFilePath;
        log.EntryAdded += OnEntryAdded;
        // The log service outlives this window, so the handler must not keep it alive.
        Closed += (_, _) => log.EntryAdded -= OnEntryAdded;
        Loaded += (_, _) => ScrollToNewest();
    }

    private void OnEntryAdded(object? sender, EventArgs e) => ScrollToNewest();

    private void ScrollToNewest()
    {
        // The count check covers an empty log, where the index ^1 would throw.
        if (_log.Entries.Count > 0) EntryList.ScrollIntoView(_log.Entries[^1]);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
