using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace IscsiMate;

internal static class WindowChromeHelper
{
    private const int DwmWindowCornerPreference = 33;
    private const int DwmCornerRound = 2;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>
    /// Windows before 11 answers the call with an error code, which leaves square corners.
    /// </summary>
    internal static void ApplyRoundedCorners(Window window)
    {
        var preference = DwmCornerRound;
        try
        {
            DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, DwmWindowCornerPreference,
                ref preference, sizeof(int));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    /// <summary>
    /// Shrinks a window that is larger than the work area and moves it fully onto it.
    /// </summary>
    internal static void FitToWorkArea(Window window)
    {
        var area = SystemParameters.WorkArea;
        if (window.ActualWidth > area.Width) window.Width = area.Width;
        if (window.ActualHeight > area.Height) window.Height = area.Height;
        var width = Math.Min(window.ActualWidth, area.Width);
        var height = Math.Min(window.ActualHeight, area.Height);
        if (!double.IsNaN(window.Left)) window.Left = Math.Clamp(window.Left, area.Left, area.Right - width);
        if (!double.IsNaN(window.Top)) window.Top = Math.Clamp(window.Top, area.Top, area.Bottom - height);
    }
}
