using System.Runtime.InteropServices;
using IscsiMate.Models;

namespace IscsiMate.Services;

internal static class IscsiSessionReader
{
    /// <summary>
    /// Reads the session list in two phases: a size probe with no buffer, then up to three fill
    /// attempts. Taking the native call as a delegate lets a substitute stand in for
    /// GetSessionList.
    /// </summary>
    internal static IReadOnlyList<IscsiSessionInfo> Read(ReadSessionList read)
    {
        var entrySize = Marshal.SizeOf<NativeIscsi.SessionInfoW>();
        uint size = 0;
        var code = read(ref size, out var count, IntPtr.Zero);
        // Success with a reported size of zero means there are no sessions, so no buffer is
        // allocated.
        if (code == NativeIscsi.ErrorSuccess && size == 0) return [];
        if (code is not NativeIscsi.ErrorSuccess and not NativeIscsi.ErrorInsufficientBuffer)
            throw ReadFailure(code);

        // Allocates at least one entry's worth of bytes, even if the probe reported less.
        size = Math.Max(size, unchecked((uint)entrySize));
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var buffer = Marshal.AllocHGlobal(checked((int)size));
            try
            {
                var capacity = size;
                code = read(ref capacity, out var returnedCount, buffer);
                if (code == NativeIscsi.ErrorInsufficientBuffer)
                {
                    // The session list can grow between calls. The new size is the larger of the
                    // reported need and double the old size; after three misses the method throws.
                    size = Math.Max(capacity, checked(size * 2));
                    continue;
                }
                if (code != NativeIscsi.ErrorSuccess) throw ReadFailure(code);
                // Rejects a count that cannot fit in the returned bytes before any entry is read,
                // so entries are never read past the buffer.
                if (capacity > size || returnedCount > capacity / unchecked((uint)entrySize))
                    throw new IscsiException("读取会话列表", 13, "Windows 返回的 iSCSI 会话数据不完整");

                var sessions = new List<IscsiSessionInfo>(checked((int)returnedCount));
                for (var i = 0L; i < returnedCount; i++)
                {
                    var item = Marshal.PtrToStructure<NativeIscsi.SessionInfoW>(
                        IntPtr.Add(buffer, checked((int)(i * entrySize))));
                    var target = Marshal.PtrToStringUni(item.TargetNodeName);
                    if (string.IsNullOrWhiteSpace(target)) target = Marshal.PtrToStringUni(item.TargetName);
                    // Sessions with neither a node name nor a target name are skipped, so the
                    // result can be shorter than returnedCount.
                    if (string.IsNullOrWhiteSpace(target)) continue;
                    var address = string.Empty;
                    var port = 0;
                    if (item.Connections != IntPtr.Zero && item.ConnectionCount > 0)
                    {
                        // Only the first connection supplies the address and port, even when
                        // ConnectionCount is larger.
                        var connection = Marshal.PtrToStructure<NativeIscsi.ConnectionInfoW>(item.Connections);
                        address = Marshal.PtrToStringUni(connection.TargetAddress) ?? string.Empty;
                        port = connection.TargetSocket;
                    }
                    sessions.Add(new IscsiSessionInfo(target.Trim(), item.SessionId.AdapterUnique,
                        item.SessionId.AdapterSpecific, address, port, checked((int)item.ConnectionCount)));
                }
                return sessions;
            }
            finally
            {
                // Runs on every path, including the continue, so each retry frees its buffer
                // before a larger one is allocated.
                Marshal.FreeHGlobal(buffer);
            }
        }
        throw ReadFailure(NativeIscsi.ErrorInsufficientBuffer);
    }

    private static IscsiException ReadFailure(uint code) =>
        new("读取会话列表", code, "读取会话列表失败：" + Win32Errors.Describe(code));

    internal delegate uint ReadSessionList(ref uint bufferSize, out uint sessionCount, IntPtr buffer);
}
