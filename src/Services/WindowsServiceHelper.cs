/*
 * Opens the service manager and the iSCSI service through WithService, with only the access each
 * call needs, and closes both handles even when the action throws. The status query maps states to
 * texts, the start polls until the service reports running, and setting automatic start changes
 * only the start type. Failures to open or change the service become IscsiExceptions carrying the
 * Win32 code. GetStatusText and TryStart turn those exceptions into texts instead of passing them
 * on.
 */
using System.Runtime.InteropServices;
using IscsiMate.Models;

namespace IscsiMate.Services;

/// <summary>
/// Reads and changes the Microsoft iSCSI initiator service (MSiSCSI) through the service control
/// manager.
/// </summary>
internal static class WindowsServiceHelper
{
    private const string ServiceName = "MSiSCSI";
    private const string Dll = "advapi32.dll";
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceChangeConfig = 0x0002;
    private const uint ServiceQueryStatus = 0x0004;
    private const uint ServiceStart = 0x0010;
    /// <summary>
    /// This is passed for each ChangeServiceConfig field that must keep its current value.
    /// </summary>
    private const uint ServiceNoChange = 0xFFFFFFFF;
    private const uint ServiceAutoStart = 2;
    private const uint StateRunning = 4;
    /// <summary>
    /// OpenService fails with this code when the service is not installed, and GetStatusText maps
    /// it to its not-installed text.
    /// </summary>
    private const int ErrorServiceDoesNotExist = 1060;

    /// <summary>
    /// SetLastError lets LastError read each call's Win32 error right after it fails.
    /// </summary>
    [DllImport(Dll, EntryPoint = "OpenSCManagerW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint access);

    [DllImport(Dll, EntryPoint = "OpenServiceW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr manager, string serviceName, uint access);

    [DllImport(Dll, EntryPoint = "QueryServiceStatus", SetLastError = true)]
    private static extern bool QueryServiceStatus(IntPtr service, out ServiceStatus status);

    [DllImport(Dll, EntryPoint = "StartServiceW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartService(IntPtr service, uint argumentCount, IntPtr arguments);

    [DllImport(Dll, EntryPoint = "ChangeServiceConfigW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ChangeServiceConfig(IntPtr service, uint serviceType, uint startType,
        uint errorControl, string? binaryPath, string? loadOrderGroup, IntPtr tagId, string? dependencies,
        string? serviceStartName, string? password, string? displayName);

    [DllImport(Dll, EntryPoint = "CloseServiceHandle", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// IscsiService compares against "运行中" and "未安装", so those two texts must stay as they are.
    /// </summary>
    internal static string GetStatusText()
    {
        try
        {
            // The numbers are the SERVICE_STATUS states. A failed query yields a text instead of
            // throwing, so only failures to open the service reach the catches.
            return WithService(ServiceQueryStatus, service => QueryServiceStatus(service, out var status)
                ? status.CurrentState switch
                {
                    1 => "已停止",
                    2 => "正在启动",
                    3 => "正在停止",
                    StateRunning => "运行中",
                    5 => "正在继续",
                    6 => "正在暂停",
                    7 => "已暂停",
                    _ => $"未知状态 {status.CurrentState}",
                }
                : "无法查询：" + Win32Errors.Describe(LastError()));
        }
        catch (IscsiException ex) when (ex.Code == ErrorServiceDoesNotExist)
        {
            return "未安装";
        }
        catch (IscsiException ex)
        {
            return "无法查询：" + ex.Message;
        }
    }

    /// <summary>
    /// Starts the service and waits up to about 10 s for it to report running.
    /// </summary>
    internal static bool TryStart(out string error)
    {
        try
        {
            error = WithService(ServiceStart | ServiceQueryStatus, service =>
            {
                // A failed start returns its text rather than throwing, so WithService still
                // closes both handles and TryStart reports the text.
                if (!StartService(service, 0, IntPtr.Zero)) return "启动服务失败：" + Win32Errors.Describe(LastError());
                // 40 polls with 250 ms pauses give the roughly 10 s limit, and a failed query
                // simply counts as another attempt.
                for (var attempt = 0; attempt < 40; attempt++)
                {
                    if (QueryServiceStatus(service, out var status) && status.CurrentState == StateRunning) return null;
                    Thread.Sleep(250);
                }
                return "服务启动超时";
            });
        }
        catch (IscsiException ex)
        {
            error = ex.Message;
        }
        return error is null;
    }

    internal static void EnsureAutomaticStart() =>
        WithService(ServiceChangeConfig, service =>
        {
            // Only the start type changes; every other field is ServiceNoChange or null, which
            // leaves it as it is.
            if (!ChangeServiceConfig(service, ServiceNoChange, ServiceAutoStart, ServiceNoChange,
                    null, null, IntPtr.Zero, null, null, null, null))
                throw Failure("设置服务自动启动", LastError());
            // The value is unused and only satisfies WithService's generic result.
            return 0;
        });

    /// <summary>
    /// The finally blocks close the service handle before the manager handle, and the action's
    /// result or exception passes through unchanged.
    /// </summary>
    private static T WithService<T>(uint access, Func<IntPtr, T> action)
    {
        var manager = OpenSCManager(null, null, ScManagerConnect);
        // The last error is read right after the failing call, before other interop can overwrite
        // it.
        if (manager == IntPtr.Zero) throw Failure("打开服务管理器", LastError());
        try
        {
            var service = OpenService(manager, ServiceName, access);
            if (service == IntPtr.Zero) throw Failure("打开 iSCSI 服务", LastError());
            try
            {
                return action(service);
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// The error is read as uint so it compares directly with the codes in Win32Errors and
    /// IscsiException.
    /// </summary>
    private static uint LastError() => unchecked((uint)Marshal.GetLastPInvokeError());

    private static IscsiException Failure(string operation, uint code) =>
        new(operation, code, $"{operation}失败：{Win32Errors.Describe(code)}");

    /// <summary>
    /// The field order must match the native SERVICE_STATUS, because QueryServiceStatus fills it by
    /// position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        internal uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode,
            CheckPoint, WaitHint;
    }
}
