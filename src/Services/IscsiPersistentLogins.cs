/*
 * Reads the system's persistent boot-time iSCSI login records with a native query that first asks
 * for the size and then fills a buffer. Each non-informational entry becomes a record holding its
 * own copy of the username bytes, with the pointer fields cleared. Refresh uses injected read,
 * remove and register delegates to create or replace the records for one target portal, then reads
 * them again to check the result. Both passes use Matches, and failures are raised as
 * IscsiException with an operation name and a status code.
 */
using System.Runtime.InteropServices;
using IscsiMate.Models;

namespace IscsiMate.Services;

internal static class IscsiPersistentLogins
{
    internal static IReadOnlyList<PersistentLoginRecord> Read()
    {
        uint byteCount = 0;
        // The first call passes no buffer, so the native side reports the size it needs in
        // byteCount; a zero status with zero bytes means there are no records.
        uint status = NativeIscsi.ReportPersistentLogins(out _, nint.Zero, ref byteCount);
        if (status == 0 && byteCount == 0) return Array.Empty<PersistentLoginRecord>();
        if (status != 0 && status != NativeIscsi.ErrorInsufficientBuffer) throw Failure("读取开机自动连接", status);
        int size = Marshal.SizeOf<NativeIscsi.PersistentLoginInfoW>();
        // Three attempts allow for the list growing between the sizing call and the fill call;
        // each insufficient-buffer result retries with the updated byteCount.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // At least one structure is always allocated, so a reported size of zero still gives a
            // usable buffer.
            uint allocated = Math.Max(byteCount, (uint)size);
            nint buffer = Marshal.AllocHGlobal(checked((int)allocated));
            try
            {
                byteCount = allocated;
                status = NativeIscsi.ReportPersistentLogins(out uint count, buffer, ref byteCount);
                if (status == NativeIscsi.ErrorInsufficientBuffer) continue;
                if (status != 0) throw Failure("读取开机自动连接", status);
                // Rejects a size or count that would read past the buffer; for example, 1000 bytes
                // with a 400-byte structure allows at most 2 entries.
                if (byteCount > allocated || count > byteCount / (uint)size) throw Failure("读取开机自动连接", 13);
                var records = new List<PersistentLoginRecord>();
                for (int index = 0; index < count; index++)
                {
                    var info = Marshal.PtrToStructure<NativeIscsi.PersistentLoginInfoW>(IntPtr.Add(buffer, index * size));
                    if (info.IsInformationalSession != 0) continue;
                    // The username length is capped before allocating, and a nonzero length with a
                    // null pointer is rejected.
                    if (info.LoginOptions.UsernameLength > 1024) throw Failure("读取开机自动连接", 13);
                    byte[] username = new byte[checked((int)info.LoginOptions.UsernameLength)];
                    if (username.Length > 0)
                    {
                        if (info.LoginOptions.Username == 0) throw Failure("读取开机自动连接", 13);
                        Marshal.Copy(info.LoginOptions.Username, username, 0, username.Length);
                    }
                    var options = info.LoginOptions;
                    // The username and password pointers point into the buffer that is freed
                    // below, so they are zeroed before the options are stored.
                    options.Username = options.Password = 0;
                    records.Add(new PersistentLoginRecord(
                        info.TargetName, info.InitiatorInstance, info.InitiatorPortNumber, info.TargetPortal,
                        info.SecurityFlags, info.Mappings != 0, options, username));
                }
                return records;
            }
            finally
            {
                // The buffer is zeroed before it is freed, so credential bytes from the native
                // call do not stay in released memory.
                checked { Marshal.Copy(new byte[(int)allocated], 0, buffer, (int)allocated); }
                Marshal.FreeHGlobal(buffer);
            }
        }
        throw Failure("读取开机自动连接", NativeIscsi.ErrorInsufficientBuffer);
    }

    /// <summary>
    /// The target name and host compare without regard to case, and the host also ignores
    /// surrounding whitespace; the port must match exactly.
    /// </summary>
    internal static bool Matches(PersistentLoginRecord record, string iqn, string host, int port) =>
        string.Equals(record.TargetName, iqn, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(record.Portal.Address.Trim(), host.Trim(), StringComparison.OrdinalIgnoreCase) &&
        record.Portal.Socket == port;

    internal static void Refresh(string iqn, string host, int port, int authType, byte[] username,
        Func<IReadOnlyList<PersistentLoginRecord>> read, Func<PersistentLoginRecord, uint> remove,
        Func<PersistentLoginRecord, uint> register, Action<string> info)
    {
        var matches = read().Where(r => Matches(r, iqn, host, port)).ToList();
        // Records with custom mappings are refused before any record is removed.
        if (matches.Any(r => r.HasCustomMappings))
            throw new IscsiException("保存开机自动连接", 50,
                "该目标配置了自定义 LUN 映射，请在系统 iSCSI 面板中更新自动连接凭据");
        // With no existing record, register gets null; otherwise each match is removed and then
        // re-registered, and a failed removal stops before its registration.
        if (matches.Count == 0) CheckRegistration(register(null));
        else
        {
            info("正在更新此目标的开机自动连接凭据");
            foreach (var record in matches)
            {
                uint removal = remove(record);
                if (removal != 0) throw Failure("更新开机自动连接记录", removal);
                CheckRegistration(register(record));
            }
        }
        // At least one match must exist, and every match must have the requested auth type and
        // exactly the given username bytes.
        var final = read().Where(r => Matches(r, iqn, host, port)).ToList();
        if (final.Count == 0 || final.Any(r => r.Options.AuthType != authType ||
            !r.Username.SequenceEqual(username)))
            throw new IscsiException("核对开机自动连接", 13, "开机自动连接记录未正确更新，请重新连接后再试");
        info("已保存并核对开机自动连接记录");
    }

    private static void CheckRegistration(uint status)
    {
        if (status != 0) throw Failure("保存开机自动连接", status);
    }

    private static IscsiException Failure(string operation, uint code) =>
        new(operation, code, $"{operation}失败：{Win32Errors.Describe(code)}");
}
