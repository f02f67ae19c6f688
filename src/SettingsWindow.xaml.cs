/*
 * Settings dialog bound to the same MainViewModel as the main window. Its buttons create an
 * administrator desktop shortcut, clear the saved CHAP password after confirmation, open the data
 * folder in Explorer, and open the log window. Each outcome is written to the log or shown in a
 * hint text block, and Escape closes the dialog.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using IscsiMate.Services;
using IscsiMate.ViewModels;

namespace IscsiMate;

public partial class SettingsWindow : Window
{
    private readonly MainViewModel _viewModel;

    public SettingsWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowChromeHelper.ApplyRoundedCorners(this);
        _viewModel = viewModel;
        DataContext = viewModel;
        Loaded += (_, _) => WindowChromeHelper.FitToWorkArea(this);
        // Handled in preview, so Escape closes the dialog before any focused control can react to
        // it.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnCreateShortcutClick(object sender, RoutedEventArgs e)
    {
        // On success the hint shows the success brush with the shortcut path as its tooltip. On
        // failure it shows the failure text, or a fallback message when that text is null.
        if (AdminHelper.TryCreateAdminShortcut(out var path, out var failure))
        {
            _viewModel.Log.Info("已创建桌面快捷方式：" + path);
            ShortcutHint.Text = "已创建";
            ShortcutHint.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
            ShortcutHint.ToolTip = path;
        }
        else
        {
            _viewModel.Log.Warn("创建快捷方式失败：" + failure);
            ShortcutHint.Text = failure ?? "创建失败";
            ShortcutHint.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
        }

        ShortcutHint.Visibility = Visibility.Visible;
    }

    private void OnClearPasswordClick(object sender, RoutedEventArgs e)
    {
        // Only an explicit Yes continues. No, or closing the message box, leaves the saved
        // password untouched.
        if (MessageBox.Show(
                this,
                "清除本机保存的 CHAP 口令？\n下次连接时需要重新输入。",
                "iSCSI 助手",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        _viewModel.ClearSavedPassword();
        CopyHint.Visibility = Visibility.Collapsed;
        DataHint.Text = "已清除保存的口令";
        DataHint.Visibility = Visibility.Visible;
    }

    private void OnOpenDataFolderClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder path is wrapped in quotes so a path containing spaces reaches Explorer as
            // a single argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _viewModel.DataFolder + "\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _viewModel.Log.WriteException("打开数据目录", ex);
            MessageBox.Show(this, ex.Message, "无法打开目录", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnOpenLogsClick(object sender, RoutedEventArgs e)
    {
        // The log window opens with this settings dialog as its owner.
        new LogWindow(_viewModel.Log) { Owner = this }.ShowDialog();
    }
}
