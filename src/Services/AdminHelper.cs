/*
 * Supports running with administrator rights. It reports whether the process is elevated and
 * checks that the iSCSI library can be loaded. It can relaunch the program through the shell's
 * runas verb, and it can place a desktop shortcut marked to run as administrator. Both Try methods
 * report failure through an out text instead of throwing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace IscsiMate.Services;

internal static class AdminHelper
{
    /// <summary>
    /// This is the Win32 code raised when the elevation prompt is declined, and it gets its own
    /// cancelled message instead of the generic one.
    /// </summary>
    private const int ErrorCancelled = 1223;
    /// <summary>
    /// The "run as administrator" bit (SLDF_RUNAS_USER, 0x2000) of the LinkFlags field, which
    /// starts at byte 0x14 of a .lnk file.
    /// </summary>
    private const int RunAsFlagOffset = 0x15;
    /// <summary>
    /// LinkFlags is little-endian, so bit 0x2000 is bit 0x20 of its second byte, at 0x14 + 1 =
    /// 0x15.
    /// </summary>
    private const byte RunAsFlag = 0x20;

    internal static bool IsElevated => Environment.IsPrivilegedProcess;

    internal static bool IscsiLibraryExists
    {
        get
        {
            // The assembly overload also searches the program's own folder.
            if (!NativeLibrary.TryLoad(NativeIscsi.Dll, typeof(NativeIscsi).Assembly, null, out var handle))
                return false;
            // The handle is freed at once, because the check only needs to prove that the library
            // loads.
            NativeLibrary.Free(handle);
            return true;
        }
    }

    internal static bool TryRestartElevated(string arguments, out string failure)
    {
        try
        {
            // The runas verb needs UseShellExecute; the new process runs the same executable with
            // the given arguments, and this one keeps running.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            failure = null;
            return true;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            failure = "已取消管理员授权";
            return false;
        }
        catch (Exception ex)
        {
            failure = "无法以管理员身份重新启动：" + ex.Message;
            return false;
        }
    }

    internal static bool TryCreateAdminShortcut(out string path, out string failure)
    {
        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "iSCSI 助手（管理员）.lnk");
        try
        {
            // This is null off Windows or when WScript.Shell is not registered, and both cases end
            // in the unsupported message.
            var shellType = OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("WScript.Shell") : null;
            if (shellType is null)
            {
                failure = "此系统不支持创建快捷方式";
                return false;
            }
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic link = shell.CreateShortcut(path);
            link.TargetPath = Environment.ProcessPath;
            link.WorkingDirectory = AppContext.BaseDirectory;
            link.Description = "以管理员身份运行 iSCSI 助手";
            link.Save();

            // The shell object cannot set "run as administrator", so the flag is set in the file.
            var bytes = File.ReadAllBytes(path);
            bytes[RunAsFlagOffset] |= RunAsFlag;
            File.WriteAllBytes(path, bytes);
            failure = null;
            return true;
        }
        catch (Exception ex)
        {
            failure = ex.Message;
            return false;
        }
    }
}
