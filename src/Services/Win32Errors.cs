/*
 * Turns a Win32 or iSCSI status code into a display text that ends with the code in hex, using the
 * table of known texts first.
 */
using System.ComponentModel;

namespace IscsiMate.Services;

internal static class Win32Errors
{
    private static readonly Dictionary<uint, string> Known = new()
    {
        [NativeIscsi.ErrorAccessDenied] = "拒绝访问，请以管理员身份运行",
        [13] = "数据无效",
        [50] = "不支持该操作",
        [87] = "参数错误",
        [NativeIscsi.ErrorInsufficientBuffer] = "缓冲区不足",
        [NativeIscsi.ErrorAlreadyExists] = "对象已存在",
        [1060] = "服务未安装",
        [1062] = "服务未启动",
        [1168] = "未找到该项",
        [NativeIscsi.ConnectionAlreadyExists] = "连接已存在",
        [NativeIscsi.SessionAlreadyExists] = "会话已存在",
        [NativeIscsi.TargetAlreadyLoggedIn] = "目标已登录",
    };

    internal static bool IsAlreadyExists(uint code) =>
        code == NativeIscsi.ErrorAlreadyExists || IscsiLoginConfirmation.IsAlreadyLoggedIn(code);

    /// <summary>
    /// Codes not in the table fall back to the system message; the unchecked cast lets codes above
    /// int.MaxValue through. For example, code 2 gives the Win32Exception text followed by
    /// （0x00000002）.
    /// </summary>
    internal static string Describe(uint code) =>
        $"{(Known.TryGetValue(code, out var text) ? text : new Win32Exception(unchecked((int)code)).Message)}（0x{code:X8}）";
}
