/*
 * Code-behind for the main window, which carries out the UI work that the shared MainViewModel
 * asks for through events: opening the settings, log and server-selection dialogs, starting system
 * tools, relaunching elevated and moving focus to a field. Window lifetime is forwarded to the
 * view model. Loaded runs its initialization, Activated notifies it, and Closing disposes it.
 * Keyboard shortcuts and Enter handling in the input fields map to view-model commands. The
 * _dialogOpen flag is shared by the three dialog handlers so that only one of those modal dialogs
 * is open from this window at a time.
 */
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using IscsiMate.Services;
using IscsiMate.ViewModels;

namespace IscsiMate;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Set while the settings, log or server-selection dialog is showing. A second request during
    /// that time is ignored, and the selection request returns null. Each handler clears the flag
    /// in finally, so an exception thrown from a dialog cannot leave it stuck.
    /// </summary>
    private bool _dialogOpen;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // The view model only raises these requests. The window decides how each one is shown,
        // which keeps the view model free of window types.
        viewModel.ElevateRequested += OnElevateRequested;
        viewModel.OpenSettingsRequested += OnOpenSettingsRequested;
        viewModel.OpenLogsRequested += OnOpenLogsRequested;
        viewModel.OpenSystemPanelRequested += OnOpenSystemPanelRequested;
        viewModel.OpenDiskManagementRequested += OnOpenDiskManagementRequested;
        viewModel.FocusFieldRequested += OnFocusFieldRequested;
        viewModel.SelectServerRequested += OnSelectServerRequested;
        Loaded += OnLoaded;
        SourceInitialized += (_, _) => WindowChromeHelper.ApplyRoundedCorners(this);
        Activated += (_, _) => _viewModel.NotifyActivated();
        // The Closing handler never cancels the close, so the view model is disposed on every
        // close attempt.
        Closing += (_, _) => _viewModel.Dispose();
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>
    /// The maximized size is capped to the work area, and the cap is removed again once the window
    /// is restored. The glyph, tooltip and automation name switch between the restore and maximize
    /// forms to match the current state.
    /// </summary>
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);

        var maximized = WindowState == WindowState.Maximized;
        if (maximized)
        {
            MaxWidth = SystemParameters.WorkArea.Width;
            MaxHeight = SystemParameters.WorkArea.Height;
        }
        else
        {
            MaxWidth = double.PositiveInfinity;
            MaxHeight = double.PositiveInfinity;
        }

        GlyphMax.Visibility = maximized ? Visibility.Collapsed : Visibility.Visible;
        GlyphRestore.Visibility = maximized ? Visibility.Visible : Visibility.Collapsed;
        MaximizeButton.ToolTip = maximized ? "还原" : "最大化";
        AutomationProperties.SetName(MaximizeButton, maximized ? "还原" : "最大化");
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e) =>
        WindowState = WindowState.Minimized;

    private void OnMaximizeClick(object sender, RoutedEventArgs e) =>
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// This is async void, so every failure from initialization is caught and logged here rather
    /// than left to reach the dispatcher. FitToWorkArea runs before the await. Focus goes to the
    /// host box only when initialization has left Host empty or whitespace.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        WindowChromeHelper.FitToWorkArea(this);
        try
        {
            await _viewModel.InitializeAsync();
            if (string.IsNullOrWhiteSpace(_viewModel.Host))
            {
                HostBox.Focus();
            }
        }
        catch (Exception ex)
        {
            _viewModel.Log.WriteException("初始化窗口", ex);
        }
    }

    /// <summary>
    /// If the elevated relaunch starts, the relaunch is first recorded on the view model and then
    /// this instance shuts down. If it fails, the failure text is handed to the view model to
    /// report, and the app keeps running.
    /// </summary>
    private void OnElevateRequested()
    {
        if (AdminHelper.TryRestartElevated(string.Empty, out var failure))
        {
            _viewModel.MarkElevationRelaunch();
            Application.Current.Shutdown();
            return;
        }

        _viewModel.NotifyElevationFailed(failure);
    }

    private void OnOpenSettingsRequested()
    {
        if (_dialogOpen)
        {
            return;
        }

        _dialogOpen = true;
        try
        {
            new SettingsWindow(_viewModel) { Owner = this }.ShowDialog();
        }
        finally
        {
            _dialogOpen = false;
        }
    }

    private void OnOpenLogsRequested()
    {
        if (_dialogOpen)
        {
            return;
        }

        _dialogOpen = true;
        try
        {
            new LogWindow(_viewModel.Log) { Owner = this }.ShowDialog();
        }
        finally
        {
            _dialogOpen = false;
        }
    }

    private void OnOpenSystemPanelRequested()
    {
        try
        {
            Process.Start(new ProcessStartInfo("iscsicpl.exe") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _viewModel.Log.WriteException("打开系统 iSCSI 面板", ex);
            MessageBox.Show(this, ex.Message, "无法打开系统面板", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns a candidate only when the dialog ends with DialogResult true. Cancelling, closing
    /// the dialog, or having another dialog already open all yield null.
    /// </summary>
    private DiscoveryCandidate OnSelectServerRequested(IReadOnlyList<DiscoveryCandidate> candidates)
    {
        if (_dialogOpen)
        {
            return null;
        }

        _dialogOpen = true;
        try
        {
            var dialog = new ServerSelectionWindow(candidates) { Owner = this };
            return dialog.ShowDialog() == true ? dialog.SelectedCandidate : null;
        }
        finally
        {
            _dialogOpen = false;
        }
    }

    private void OnOpenDiskManagementRequested()
    {
        try
        {
            Process.Start(new ProcessStartInfo("diskmgmt.msc") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _viewModel.Log.WriteException("打开磁盘管理", ex);
            MessageBox.Show(this, ex.Message, "无法打开磁盘管理", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Any field name not listed here does nothing. The host and port boxes also select their text,
    /// so typing replaces the existing value.
    /// </summary>
    private void OnFocusFieldRequested(string field)
    {
        switch (field)
        {
            case "host":
                HostBox.Focus();
                HostBox.SelectAll();
                break;
            case "port":
                PortBox.Focus();
                PortBox.SelectAll();
                break;
            case "chap-user":
                ChapUserBox.Focus();
                break;
            case "chap-password":
                ChapPasswordBox.FocusInput();
                break;
            case "targets":
                TargetList.Focus();
                break;
        }
    }

    /// <summary>
    /// Enter is marked handled even when the primary action cannot run, so it never reaches any
    /// other handler.
    /// </summary>
    private void OnFieldKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        e.Handled = true;
        if (_viewModel.PrimaryActionCommand.CanExecute(null))
        {
            _viewModel.PrimaryActionCommand.Execute(null);
        }
    }

    /// <summary>
    /// Runs as a preview handler, so these shortcuts fire before the focused control sees the key.
    /// Modifiers are compared exactly: Ctrl+R matches but Ctrl+Shift+R does not, and Shift+F5 is
    /// ignored.
    /// </summary>
    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            // Escape is left unhandled, so after these cancellations it still reaches controls and
            // popups.
            _viewModel.CancelDisconnectCommand.Execute(null);
            if (_viewModel.CancelAutoDiscoverCommand.CanExecute(null))
            {
                _viewModel.CancelAutoDiscoverCommand.Execute(null);
            }

            return;
        }

        if (e.Key == System.Windows.Input.Key.F5
            && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
        {
            e.Handled = true;
            if (_viewModel.RefreshSessionsCommand.CanExecute(null))
            {
                _viewModel.RefreshSessionsCommand.Execute(null);
            }

            return;
        }

        if (e.Key == System.Windows.Input.Key.L && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            e.Handled = true;
            _viewModel.OpenLogsCommand.Execute(null);
            return;
        }

        if (e.Key == System.Windows.Input.Key.R
            && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            e.Handled = true;
            if (_viewModel.PrimaryActionCommand.CanExecute(null))
            {
                _viewModel.PrimaryActionCommand.Execute(null);
            }
        }
    }

    /// <summary>
    /// Enter in a credential field connects the selected target rather than running the primary
    /// action.
    /// </summary>
    private void OnCredentialKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        e.Handled = true;
        if (_viewModel.ConnectSelectedTargetCommand.CanExecute(null))
        {
            _viewModel.ConnectSelectedTargetCommand.Execute(null);
        }
    }

    /// <summary>
    /// Reacts only when the key came from the focused ListBoxItem itself. Enter pressed inside a
    /// control in an item template is left alone. The key is marked handled only when the toggle
    /// actually runs.
    /// </summary>
    private void OnTargetListKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter
            || e.OriginalSource is not System.Windows.Controls.ListBoxItem)
        {
            return;
        }

        var target = _viewModel.SelectedTarget;
        if (target != null && _viewModel.ToggleTargetCommand.CanExecute(target))
        {
            e.Handled = true;
            _viewModel.ToggleTargetCommand.Execute(target);
        }
    }

    /// <summary>
    /// The probe runs each time an endpoint field loses focus, even when its value has not changed.
    /// </summary>
    private async void OnEndpointLostFocus(object sender, RoutedEventArgs e)
    {
        await _viewModel.ProbeAsync();
    }

    /// <summary>The port box accepts digits only.</summary>
    private void OnPortPreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // char.IsDigit accepts any Unicode decimal digit, not only 0 through 9.
        e.Handled = e.Text.Any(c => !char.IsDigit(c));
    }

    /// <summary>
    /// Pasting does not raise PreviewTextInput, so it is checked here. For example, "3260" is
    /// accepted, while "32 60", an empty string or non-text data cancels the paste.
    /// </summary>
    private void OnPortPasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }

        var text = e.DataObject.GetData(DataFormats.Text) as string;
        if (string.IsNullOrEmpty(text) || !text.All(char.IsDigit))
        {
            e.CancelCommand();
        }
    }
}
