/*
 * Builds the log on the app dispatcher, then the services and view model that share it, and shows
 * the main window with them.
 */
using System.Windows;
using IscsiMate.Services;
using IscsiMate.ViewModels;

namespace IscsiMate;

public partial class App : Application
{
    private void OnStartup(object sender, StartupEventArgs e)
    {
        var log = new LogService(Dispatcher);
        var viewModel = new MainViewModel(log, new IscsiService(log), new ProtocolDiscoveryService());
        MainWindow = new MainWindow(viewModel);
        MainWindow.Show();
    }
}
