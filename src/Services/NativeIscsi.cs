using System.Runtime.InteropServices;

namespace IscsiMate.Services;

/// <summary>
/// Bindings to the Windows iSCSI discovery library. Every function returns a Win32 or iSCSI status
/// code, where 0 means success.
/// </summary>
internal static class NativeIscsi
{
    internal const string Dll = "iscsidsc.dll";
    internal const uint ErrorSuccess = 0;
    internal const uint ErrorInsufficientBuffer = 122;
    internal const uint ErrorAlreadyExists = 183;
    internal const uint ErrorAccessDenied = 5;
    /// <summary>
    /// Passed as the initiator port number to let the initiator choose any port.
    /// </summary>
    internal const uint AnyInitiatorPort = 0xFFFFFFFF;
    internal const uint ConnectionAlreadyExists = 0xEFFF0015;
    internal const uint SessionAlreadyExists = 0xEFFF0016;
    internal const uint TargetAlreadyLoggedIn = 0xEFFF003F;
    /// <summary>
    /// Bit flags for LoginOptions.InformationSpecified. Each one marks which option fields the call
    /// should read.
    /// </summary>
    internal const uint LoginOptionUsername = 0x00000020;
    internal const uint LoginOptionPassword = 0x00000040;
    internal const uint LoginOptionAuthType = 0x00000080;
    internal const int AuthTypeChap = 1;
    internal const int TargetInfoDiscoveryMechanisms = 2;

    [DllImport(Dll, EntryPoint = "AddIScsiSendTargetPortalW", CharSet = CharSet.Unicode)]
    internal static extern uint AddSendTargetPortal(string initiatorInstance, uint initiatorPortNumber,
        IntPtr loginOptions, ulong securityFlags, ref TargetPortal portal);

    [DllImport(Dll, EntryPoint = "RefreshIScsiSendTargetPortalW", CharSet = CharSet.Unicode)]
    internal static extern uint RefreshSendTargetPortal(string initiatorInstance, uint initiatorPortNumber,
        ref TargetPortal portal);

    [DllImport(Dll, EntryPoint = "ReportIScsiTargetsW", CharSet = CharSet.Unicode)]
    internal static extern uint ReportTargets(byte forceUpdate, ref uint bufferSize, IntPtr buffer);

    /// <summary>
    /// Sized by a portal count rather than a byte count, unlike the neighbouring report functions.
    /// </summary>
    [DllImport(Dll, EntryPoint = "ReportIScsiSendTargetPortalsW", CharSet = CharSet.Unicode)]
    internal static extern uint ReportSendTargetPortals(ref uint portalCount, IntPtr portalInfo);

    [DllImport(Dll, EntryPoint = "RemoveIScsiSendTargetPortalW", CharSet = CharSet.Unicode)]
    internal static extern uint RemoveSendTargetPortal(string initiatorInstance, uint initiatorPortNumber,
        ref TargetPortal portal);

    [DllImport(Dll, EntryPoint = "LoginIScsiTargetW", CharSet = CharSet.Unicode)]
    internal static extern uint LoginTarget(string targetName, byte isInformationalSession,
        string initiatorInstance, uint initiatorPortNumber, IntPtr targetPortal, ulong securityFlags,
        IntPtr mappings, IntPtr loginOptions, uint keySize, IntPtr key, byte isPersistent,
        out UniqueSessionId uniqueSessionId, out UniqueSessionId uniqueConnectionId);

    /// <summary>
    /// Takes no strings, so there is no W suffix and no CharSet.
    /// </summary>
    [DllImport(Dll, EntryPoint = "LogoutIScsiTarget")]
    internal static extern uint LogoutTarget(ref UniqueSessionId uniqueSessionId);

    /// <summary>
    /// The argument order differs from the other report calls: the count comes first and the byte
    /// size last.
    /// </summary>
    [DllImport(Dll, EntryPoint = "ReportIScsiPersistentLoginsW", ExactSpelling = true)]
    internal static extern uint ReportPersistentLogins(out uint count, IntPtr logins, ref uint bufferSize);

    [DllImport(Dll, EntryPoint = "RemoveIScsiPersistentTargetW", CharSet = CharSet.Unicode)]
    internal static extern uint RemovePersistentTarget(string initiatorInstance, uint initiatorPortNumber,
        string targetName, ref TargetPortal portal);

    [DllImport(Dll, EntryPoint = "GetIScsiSessionListW", CharSet = CharSet.Unicode)]
    internal static extern uint GetSessionList(ref uint bufferSize, out uint sessionCount, IntPtr sessionInfo);

    [DllImport(Dll, EntryPoint = "GetDevicesForIScsiSessionW", CharSet = CharSet.Unicode)]
    internal static extern uint GetDevicesForSession(ref UniqueSessionId uniqueSessionId,
        ref uint deviceCount, IntPtr devices);

    [DllImport(Dll, EntryPoint = "ReportIScsiInitiatorListW", CharSet = CharSet.Unicode)]
    internal static extern uint ReportInitiatorList(ref uint bufferSize, IntPtr buffer);

    [DllImport(Dll, EntryPoint = "GetIScsiTargetInformationW", CharSet = CharSet.Unicode)]
    internal static extern uint GetTargetInformation(string targetName, string discoveryMechanism,
        int infoClass, ref uint bufferSize, IntPtr buffer);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WideCharToMultiByte(uint codePage, uint flags, string wideCharStr,
        int wideCharCount, byte[]? multiByteStr, int multiByteCount, IntPtr defaultChar, IntPtr usedDefaultChar);

    [DllImport("kernel32.dll")]
    internal static extern IntPtr LocalFree(IntPtr handle);

    /// <summary>
    /// Converts with code page 0, the system ANSI code page. The first call only measures the
    /// needed length. No terminating zero is added, because the length is text.Length. If either
    /// call fails, the result falls back to UTF-8 bytes. Empty or null input gives an empty array.
    /// </summary>
    internal static byte[] ToAnsi(string text)
    {
        if (string.IsNullOrEmpty(text)) return [];
        var count = WideCharToMultiByte(0, 0, text, text.Length, null, 0, IntPtr.Zero, IntPtr.Zero);
        if (count <= 0) return System.Text.Encoding.UTF8.GetBytes(text);
        var bytes = new byte[count];
        return WideCharToMultiByte(0, 0, text, text.Length, bytes, bytes.Length,
            IntPtr.Zero, IntPtr.Zero) > 0 ? bytes : System.Text.Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// Copies exactly charCapacity characters and returns the text up to the first NUL, so only the
    /// first string of a multi-string list is returned. Without a NUL, the whole copy is returned.
    /// A zero pointer or a non-positive capacity gives null.
    /// </summary>
    internal static string? ReadMultiSz(IntPtr buffer, int charCapacity)
    {
        if (buffer == IntPtr.Zero || charCapacity <= 0) return null;
        var chars = new char[charCapacity];
        Marshal.Copy(buffer, chars, 0, chars.Length);
        var value = new string(chars);
        var terminator = value.IndexOf('\0');
        return terminator < 0 ? value : value[..terminator];
    }

    /// <summary>
    /// A session or connection identity, passed back unchanged to LogoutTarget and
    /// GetDevicesForSession.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct UniqueSessionId { internal ulong AdapterUnique; internal ulong AdapterSpecific; }

    /// <summary>
    /// Field order and sizes must match the native layout exactly, because PtrToStructure reads it
    /// straight from unmanaged memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ConnectionInfoW
    {
        internal UniqueSessionId ConnectionId;
        internal IntPtr InitiatorAddress, TargetAddress;
        internal ushort InitiatorSocket, TargetSocket;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] internal byte[] Cid;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PersistentLoginInfoW
    {
        /// <summary>
        /// ByValTStr fields are fixed character arrays stored inline. Changing a SizeConst shifts
        /// every later field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 224)] internal string TargetName;
        internal byte IsInformationalSession;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] internal string InitiatorInstance;
        internal uint InitiatorPortNumber;
        internal TargetPortal TargetPortal;
        internal ulong SecurityFlags;
        internal IntPtr Mappings;
        internal LoginOptions LoginOptions;
    }

    /// <summary>
    /// Marshal.SizeOf of this struct is the stride the session reader uses between entries. The
    /// name fields are pointers to Unicode strings, and Connections points to the connection
    /// entries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SessionInfoW
    {
        internal UniqueSessionId SessionId;
        internal IntPtr InitiatorName, TargetNodeName, TargetName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] internal byte[] Isid;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] internal byte[] Tsid;
        internal uint ConnectionCount;
        internal IntPtr Connections;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct TargetPortal
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] internal string SymbolicName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] internal string Address;
        internal ushort Socket;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct TargetPortalInfoW
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] internal string InitiatorName;
        internal uint InitiatorPortNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] internal string SymbolicName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] internal string Address;
        internal ushort Socket;
    }

    /// <summary>
    /// Username and Password are raw pointers whose sizes come from UsernameLength and
    /// PasswordLength.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct LoginOptions
    {
        internal uint Version, InformationSpecified, LoginFlags;
        internal int AuthType, HeaderDigest, DataDigest;
        internal uint MaximumConnections, DefaultTime2Wait, DefaultTime2Retain;
        internal uint UsernameLength, PasswordLength;
        internal IntPtr Username, Password;
    }
}
