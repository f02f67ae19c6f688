/*
 * Drives the Windows iSCSI initiator through the NativeIscsi wrappers. It discovers targets on a
 * portal, logs in with optional CHAP and boot-time persistence, logs out, and reads sessions, disk
 * counts, discovery portals and the local initiator name. Every public method goes through
 * RunExclusiveAsync, which holds a one-slot semaphore and runs the matching synchronous Core
 * method on the thread pool, so only one of these operations runs at a time. Core methods call
 * each other directly, because the gate cannot be entered twice by the same caller. Native list
 * calls either probe for a size or try a guessed buffer, then grow it on the insufficient-buffer
 * code for a fixed number of attempts. Hard failures become IscsiException through Fail, while
 * several readers log a warning and return an empty list, an empty string or zero.
 */
using System.Runtime.InteropServices;
using System.Text;
using IscsiMate.Models;

namespace IscsiMate.Services;

public sealed class IscsiService
{
    private readonly LogService _log;
    /// <summary>
    /// One slot, so at most one public operation runs at a time. It is not reentrant: a Core method
    /// that awaited another public method of this class would wait on itself forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Caches the first initiator name read by GetInitiatorIqnCore. It is only read or written
    /// inside the gate. A blank value is never treated as cached, so a failed read is tried again
    /// on the next call.
    /// </summary>
    private string? _initiatorIqn;

    public IscsiService(LogService log)
    {
        _log = log;
    }

    public async Task<ScanResult> ScanAsync(string host, int port, CancellationToken cancellationToken = default)
    {
        return await RunExclusiveAsync(() => ScanCore(host, port), cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<ConnectResult> ConnectAsync(
        string targetIqn,
        string host,
        int port,
        bool useChap,
        string chapUser,
        string chapPassword,
        bool persistent,
        CancellationToken cancellationToken = default)
    {
        return await RunExclusiveAsync(
                () => ConnectCore(targetIqn, host, port, useChap, chapUser, chapPassword, persistent),
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<int> DisconnectAsync(string targetIqn, CancellationToken cancellationToken = default)
    {
        return await RunExclusiveAsync(() => DisconnectCore(targetIqn), cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<IscsiSessionInfo>> GetSessionsAsync(CancellationToken cancellationToken = default)
    {
        return await RunExclusiveAsync(GetSessionsCore, cancellationToken).ConfigureAwait(false);
    }

    public async Task<int> GetDeviceCountAsync(IscsiSessionInfo session, CancellationToken cancellationToken = default)
    {
        return await RunExclusiveAsync(() => GetDeviceCountCore(session), cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<string> GetLocalInitiatorAsync(CancellationToken cancellationToken = default)
    {
        return await RunExclusiveAsync(GetInitiatorIqnCore, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<TargetPortalInfo>> GetSendTargetPortalsAsync(CancellationToken cancellationToken = default)
    {
        return await RunExclusiveAsync(GetPortalsCore, cancellationToken).ConfigureAwait(false);
    }

    public async Task RemoveSendTargetPortalAsync(TargetPortalInfo portal, CancellationToken cancellationToken = default)
    {
        // The lambda returns a throwaway 0 because RunExclusiveAsync only accepts a function with
        // a result.
        await RunExclusiveAsync(() =>
        {
            EnsureLibrary();
            // The port is cast unchecked, so values outside 0–65535 wrap instead of throwing; for
            // example, 70000 becomes 4464. The other portal structs in this class follow the same
            // rule.
            var target = new NativeIscsi.TargetPortal
            {
                SymbolicName = string.Empty,
                Address = portal.Address,
                Socket = unchecked((ushort)portal.Port),
            };
            // Removal targets any initiator port. A nonzero result throws, and the log line is
            // written only on success.
            var result = NativeIscsi.RemoveSendTargetPortal(null, NativeIscsi.AnyInitiatorPort, ref target);
            if (result != 0)
            {
                throw Fail("移除发现门户", result);
            }
            _log.Info($"已移除发现门户 {portal.Display}");
            return 0;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The token can cancel the wait for the gate, or stop the work before Task.Run starts it. Once
    /// the action is running it is not interrupted. The finally block releases the gate only after
    /// the action has finished, whether it succeeded or threw.
    /// </summary>
    private async Task<T> RunExclusiveAsync<T>(Func<T> action, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await Task.Run(action, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Makes sure a discovery portal exists for host:port, asks the service to refresh it, then
    /// polls the target list. Each discovered name is paired with this host and port.
    /// </summary>
    private ScanResult ScanCore(string host, int port)
    {
        EnsureLibrary();
        EnsureServiceRunning();
        _log.Info($"开始发现目标：{host}:{port}");

        var target = new NativeIscsi.TargetPortal
        {
            SymbolicName = string.Empty,
            Address = host,
            Socket = unchecked((ushort)port),
        };
        // Set only when this call itself added the portal. It is returned in ScanResult so the
        // caller can tell a new portal from an existing one.
        var portalAdded = false;
        // If the portal list cannot be read, PortalExists returns false, so the add is attempted
        // anyway. An already-exists error from the add is then treated like the existing-portal
        // path.
        if (!PortalExists(host, port))
        {
            var addResult = NativeIscsi.AddSendTargetPortal(
                null,
                NativeIscsi.AnyInitiatorPort,
                IntPtr.Zero,
                0,
                ref target);
            if (addResult != 0)
            {
                if (!Win32Errors.IsAlreadyExists(addResult))
                {
                    throw Fail("添加发现门户", addResult);
                }
                _log.Info("发现门户已存在，直接刷新");
            }
            else
            {
                portalAdded = true;
                _log.Info($"已添加发现门户 {host}:{port}");
            }
        }
        else
        {
            _log.Info("发现门户已存在，直接刷新");
        }

        // A failed refresh is only logged, because the target list may still be readable from
        // earlier discovery.
        var refreshResult = NativeIscsi.RefreshSendTargetPortal(null, NativeIscsi.AnyInitiatorPort, ref target);
        if (refreshResult != 0)
        {
            _log.Warn($"刷新门户返回 0x{refreshResult:X8}，继续读取目标列表");
        }

        var result = new List<string>();
        // Up to six reads with 500 ms pauses between them, about 2.5 s in all. Only the first read
        // asks for a forced update. The loop stops at the first non-empty list.
        for (var i = 0; i < 6; i++)
        {
            result = ReportTargetsCore(forceUpdate: i == 0);
            if (result.Count > 0)
            {
                break;
            }
            if (i < 5)
            {
                Thread.Sleep(500);
            }
        }

        // Targets are sorted by IQN, ignoring case, so the order does not depend on how the
        // service reported them.
        var targets = result
            .Select(name => new DiscoveredTarget(name, host, port))
            .OrderBy(t => t.Iqn, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (targets.Count == 0)
        {
            _log.Warn("门户可访问，但没有返回任何目标");
        }
        else
        {
            _log.Success($"发现 {targets.Count} 个目标");
        }
        return new ScanResult(targets, portalAdded);
    }

    /// <summary>
    /// Builds unmanaged portal and login-option blocks, logs in or reuses a live session, and
    /// optionally records a persistent login. Every unmanaged block is freed in the finally block.
    /// The disk count is read afterwards, and a failure there is only logged.
    /// </summary>
    private ConnectResult ConnectCore(
        string targetIqn,
        string host,
        int port,
        bool useChap,
        string chapUser,
        string chapPassword,
        bool persistent)
    {
        EnsureLibrary();
        EnsureServiceRunning();
        // The session list is taken before any login attempt. If a session for this IQN already
        // exists, the login delegate returns it without calling LoginTarget.
        var existing = GetSessionsCore().FirstOrDefault(s => TargetMatches(s.TargetName, targetIqn));

        _log.Info($"登录目标：{targetIqn}，{(useChap ? "CHAP（" + chapUser + "）" : "无认证")}"
            + (persistent ? "，开机自动连接" : ""));
        var portal = new NativeIscsi.TargetPortal
        {
            SymbolicName = string.Empty,
            Address = host,
            Socket = unchecked((ushort)port),
        };
        var portalPtr = IntPtr.Zero;
        var optionsPtr = IntPtr.Zero;
        var userPtr = IntPtr.Zero;
        var passPtr = IntPtr.Zero;
        // When CHAP is off, both arrays are empty. The finally block then has nothing to wipe, and
        // the persistence delegate receives an empty username.
        var username = useChap ? NativeIscsi.ToAnsi(chapUser) : Array.Empty<byte>();
        var password = useChap ? NativeIscsi.ToAnsi(chapPassword) : Array.Empty<byte>();

        ConnectResult result;
        try
        {
            portalPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeIscsi.TargetPortal>());
            Marshal.StructureToPtr(portal, portalPtr, false);

            // The auth-type bit is always set, so a login without CHAP explicitly passes auth type
            // 0.
            var options = new NativeIscsi.LoginOptions
            {
                InformationSpecified = NativeIscsi.LoginOptionAuthType,
                AuthType = useChap ? NativeIscsi.AuthTypeChap : 0,
            };
            if (useChap)
            {
                // Each credential buffer gets one extra byte for a terminating zero. The lengths
                // stored in the options exclude that byte; for example, a 6-byte password gets 7
                // bytes allocated and PasswordLength 6.
                userPtr = Marshal.AllocHGlobal(username.Length + 1);
                passPtr = Marshal.AllocHGlobal(password.Length + 1);
                Marshal.Copy(username, 0, userPtr, username.Length);
                Marshal.Copy(password, 0, passPtr, password.Length);
                Marshal.WriteByte(userPtr, username.Length, 0);
                Marshal.WriteByte(passPtr, password.Length, 0);
                options.InformationSpecified |= NativeIscsi.LoginOptionUsername | NativeIscsi.LoginOptionPassword;
                options.UsernameLength = (uint)username.Length;
                options.PasswordLength = (uint)password.Length;
                options.Username = userPtr;
                options.Password = passPtr;
                _log.Info($"CHAP 参数：名称 {chapUser}（{username.Length} 字节），口令 {password.Length} 字节");
            }

            // The options are marshaled only after the CHAP fields are filled in. Marshaling
            // earlier would copy the struct without credentials.
            optionsPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeIscsi.LoginOptions>());
            Marshal.StructureToPtr(options, optionsPtr, false);

            // Both delegates use optionsPtr, portalPtr and the credential pointers. These stay
            // allocated until IscsiLoginFlow.Connect returns, because the finally block runs only
            // after that.
            result = IscsiLoginFlow.Connect(
                persistent,
                () =>
                {
                    if (existing is not null)
                    {
                        _log.Info("复用现有活动会话");
                        return existing;
                    }

                    // Local helper so the portal fallback below can repeat the same login with
                    // only the portal pointer changed.
                    uint LoginWith(IntPtr selectedPortal)
                    {
                        return NativeIscsi.LoginTarget(
                            targetIqn,
                            0,
                            null,
                            NativeIscsi.AnyInitiatorPort,
                            selectedPortal,
                            0,
                            IntPtr.Zero,
                            optionsPtr,
                            0,
                            IntPtr.Zero,
                            0,
                            out _,
                            out _);
                    }

                    var loginResult = LoginWith(portalPtr);
                    // These are the two results this code treats as an invalid portal argument, as
                    // its log line says. The login is then retried with a null portal so the
                    // service picks one itself.
                    if (loginResult == 87u
                        || loginResult == 0x80070057u)
                    {
                        _log.Warn("指定门户参数无效，改为由 iSCSI 服务选择门户");
                        loginResult = LoginWith(IntPtr.Zero);
                    }

                    // The service can claim the target is logged in while no session for it
                    // exists. In that case, persistent records for the target are removed and the
                    // login is tried once more, with the same portal fallback.
                    if (IscsiLoginConfirmation.IsAlreadyLoggedIn(loginResult)
                        && !GetSessionsCore().Any(s => TargetMatches(s.TargetName, targetIqn)))
                    {
                        _log.Warn("Windows 报告目标已登录但没有活动会话，清理残留的自动连接记录后重试");
                        RemovePersistentLoginsForTarget(targetIqn);
                        loginResult = LoginWith(portalPtr);
                        if (loginResult == 87u
                            || loginResult == 0x80070057u)
                        {
                            loginResult = LoginWith(IntPtr.Zero);
                        }
                    }

                    // The raw login result, a session reader and a sleep function are handed to
                    // WaitForSession, which produces the session that Connect returns.
                    return IscsiLoginConfirmation.WaitForSession(
                        targetIqn,
                        loginResult,
                        GetSessionsCore,
                        Thread.Sleep,
                        _log.Warn);
                },
                () =>
                {
                    // Runs only as the persistence step: it sets the service to start
                    // automatically, then refreshes the persistent login records for this target.
                    WindowsServiceHelper.EnsureAutomaticStart();
                    IscsiPersistentLogins.Refresh(
                        targetIqn,
                        host,
                        port,
                        options.AuthType,
                        username,
                        IscsiPersistentLogins.Read,
                        RemovePersistentLogin,
                        record =>
                        {
                            // Without an existing record, the portal and options of this login are
                            // used. Initiator instance, port and security flags then fall back to
                            // null, any port and 0.
                            var recordPortal = record?.Portal ?? portal;
                            var recordOptions = record?.Options ?? options;
                            recordOptions.Version = 0;
                            // Only the username, password and auth-type bits are cleared before
                            // this call's flags are merged in. Any other flags already stored in
                            // the record stay as they were. The auth type and the credential
                            // pointers are then always taken from this call's options.
                            recordOptions.InformationSpecified &= ~(NativeIscsi.LoginOptionUsername
                                | NativeIscsi.LoginOptionPassword | NativeIscsi.LoginOptionAuthType);
                            recordOptions.InformationSpecified |= options.InformationSpecified;
                            recordOptions.AuthType = options.AuthType;
                            recordOptions.Username = options.Username;
                            recordOptions.UsernameLength = options.UsernameLength;
                            recordOptions.Password = options.Password;
                            recordOptions.PasswordLength = options.PasswordLength;

                            // Fresh unmanaged copies are made for each record login and freed
                            // right after it. The credential pointers inside still refer to
                            // userPtr and passPtr, which are owned by the outer method.
                            var recordPortalPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeIscsi.TargetPortal>());
                            var recordOptionsPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeIscsi.LoginOptions>());
                            try
                            {
                                Marshal.StructureToPtr(recordPortal, recordPortalPtr, false);
                                Marshal.StructureToPtr(recordOptions, recordOptionsPtr, false);
                                // Same call as LoginWith except for the record's initiator, port
                                // and security flags, and the eleventh argument, which is 1 here
                                // instead of 0.
                                return NativeIscsi.LoginTarget(
                                    targetIqn,
                                    0,
                                    record?.InitiatorInstance,
                                    record?.InitiatorPortNumber ?? NativeIscsi.AnyInitiatorPort,
                                    recordPortalPtr,
                                    record?.SecurityFlags ?? 0,
                                    IntPtr.Zero,
                                    recordOptionsPtr,
                                    0,
                                    IntPtr.Zero,
                                    1,
                                    out _,
                                    out _);
                            }
                            finally
                            {
                                Marshal.FreeHGlobal(recordOptionsPtr);
                                Marshal.FreeHGlobal(recordPortalPtr);
                            }
                        },
                        _log.Info);
                });
        }
        finally
        {
            // The password buffer is overwritten with zeros, including its terminator, before it
            // is freed. The managed byte array is cleared just after.
            if (passPtr != IntPtr.Zero)
            {
                Marshal.Copy(new byte[password.Length + 1], 0, passPtr, password.Length + 1);
                Marshal.FreeHGlobal(passPtr);
            }
            Array.Clear(password);
            if (userPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(userPtr);
            }
            if (optionsPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(optionsPtr);
            }
            if (portalPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(portalPtr);
            }
        }

        // A failed disk-count read does not undo a confirmed connection. It is logged and the
        // count stays 0.
        var deviceCount = 0;
        try
        {
            deviceCount = GetDeviceCountWithRetry(result.Session);
        }
        catch (Exception ex)
        {
            _log.Warn("会话已确认，但读取磁盘信息失败：" + ex.Message);
        }

        if (result.PersistenceWarning is not null)
        {
            _log.Warn("目标已连接，但开机自动连接未配置成功：" + result.PersistenceWarning);
        }
        _log.Success($"已连接 {targetIqn}，发现 {deviceCount} 个磁盘");
        // A with-expression copies the result with DeviceCount set; the other fields stay as
        // Connect returned them.
        return result with { DeviceCount = deviceCount };
    }

    /// <summary>
    /// Logs out every session for the IQN and returns how many logouts succeeded. Persistent
    /// records for the target are removed even when no session exists.
    /// </summary>
    private int DisconnectCore(string targetIqn)
    {
        EnsureLibrary();
        // The sessions are listed before the records are removed, so the logout list reflects the
        // state at entry.
        var matches = GetSessionsCore().Where(s => TargetMatches(s.TargetName, targetIqn)).ToList();
        RemovePersistentLoginsForTarget(targetIqn);
        if (matches.Count == 0)
        {
            _log.Warn($"没有找到 {targetIqn} 的活动会话，已清理其自动连接记录");
            return 0;
        }

        var disconnected = 0;
        Exception? lastError = null;
        // One failed logout does not stop the others. Each failure is logged and kept as
        // lastError.
        foreach (var match in matches)
        {
            var session = new NativeIscsi.UniqueSessionId
            {
                AdapterUnique = match.AdapterUnique,
                AdapterSpecific = match.AdapterSpecific,
            };
            var result = NativeIscsi.LogoutTarget(ref session);
            if (result == 0)
            {
                disconnected++;
            }
            else
            {
                lastError = Fail("断开目标", result);
                _log.Warn($"断开 {targetIqn} 的一个会话失败：0x{result:X8}");
            }
        }

        // Throws only when every logout failed. A partial success returns the success count
        // without raising an error.
        if (disconnected == 0 && lastError is not null)
        {
            throw lastError;
        }

        // Waits up to ten checks, 200 ms apart (about 2 s), for the sessions to disappear. It
        // continues and reports success even if they have not.
        for (var i = 0; i < 10; i++)
        {
            if (!GetSessionsCore().Any(s => TargetMatches(s.TargetName, targetIqn)))
            {
                break;
            }
            Thread.Sleep(200);
        }
        _log.Success($"已断开 {targetIqn}");
        return disconnected;
    }

    /// <summary>
    /// Wraps a native result code into an IscsiException whose message combines the operation name
    /// with Win32Errors.Describe.
    /// </summary>
    private static IscsiException Fail(string operation, uint result) =>
        new(operation, result, $"{operation}失败：{Win32Errors.Describe(result)}");

    /// <summary>
    /// Removes persistent logins for the target in two passes: first each stored record whose name
    /// matches ignoring case, then one removal by the local initiator name with an empty portal.
    /// Returns how many removals succeeded.
    /// </summary>
    private int RemovePersistentLoginsForTarget(string targetIqn)
    {
        var removed = 0;
        try
        {
            // If reading or walking the records throws, the error is logged and swallowed, and the
            // initiator-based pass below still runs.
            foreach (var record in IscsiPersistentLogins.Read()
                .Where(r => string.Equals(r.TargetName, targetIqn, StringComparison.OrdinalIgnoreCase)))
            {
                var portal = record.Portal;
                var result = NativeIscsi.RemovePersistentTarget(
                    record.InitiatorInstance,
                    record.InitiatorPortNumber,
                    record.TargetName,
                    ref portal);
                // Result 1168 is skipped silently; any other nonzero result is logged, and the
                // loop goes on.
                if (result == 0)
                {
                    removed++;
                }
                else if (result != 1168u)
                {
                    _log.Warn($"清理自动连接记录返回 0x{result:X8}");
                }
            }
        }
        catch (Exception ex)
        {
            _log.Warn("读取自动连接记录失败：" + ex.Message);
        }

        // May return an empty string, in which case the second pass is skipped.
        var initiator = GetInitiatorIqnCore();
        if (!string.IsNullOrWhiteSpace(initiator))
        {
            var emptyPortal = new NativeIscsi.TargetPortal
            {
                SymbolicName = string.Empty,
                Address = string.Empty,
                Socket = 0,
            };
            var result = NativeIscsi.RemovePersistentTarget(
                initiator,
                NativeIscsi.AnyInitiatorPort,
                targetIqn,
                ref emptyPortal);
            // Here a failure other than 1168 is logged only if the first pass removed nothing.
            if (result == 0)
            {
                removed++;
            }
            else if (result != 1168u && removed == 0)
            {
                _log.Warn($"清理自动连接记录返回 0x{result:X8}");
            }
        }
        if (removed > 0)
        {
            _log.Info($"已清理 {targetIqn} 的自动连接记录（{removed} 条）");
        }
        return removed;
    }

    /// <summary>
    /// Used as the remove callback for IscsiPersistentLogins.Refresh. The portal is copied into a
    /// local because the native call takes it by ref.
    /// </summary>
    private static uint RemovePersistentLogin(PersistentLoginRecord record)
    {
        var portal = record.Portal;
        return NativeIscsi.RemovePersistentTarget(
            record.InitiatorInstance,
            record.InitiatorPortNumber,
            record.TargetName,
            ref portal);
    }

    /// <summary>
    /// All session lookups in this class go through here, and they match sessions to targets with
    /// TargetMatches.
    /// </summary>
    private IReadOnlyList<IscsiSessionInfo> GetSessionsCore()
    {
        EnsureLibrary();
        return IscsiSessionReader.Read(NativeIscsi.GetSessionList);
    }

    /// <summary>
    /// Asks for the disks of one session, doubling the buffer when it is too small. Any other
    /// failure is logged and counted as 0 disks.
    /// </summary>
    private int GetDeviceCountCore(IscsiSessionInfo session)
    {
        var id = new NativeIscsi.UniqueSessionId
        {
            AdapterUnique = session.AdapterUnique,
            AdapterSpecific = session.AdapterSpecific,
        };
        // Starts at 256 KiB. After two insufficient-buffer results it reaches 1 MiB on the third
        // attempt; if that also fails, the method returns 0.
        var capacity = 1024 * 256;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var buffer = Marshal.AllocHGlobal(capacity);
            try
            {
                // The count passed in is the capacity divided by 4096; for 262144 bytes that is
                // 64. On success the call overwrites it with the actual number of devices.
                var count = checked((uint)(capacity / 4096));
                var result = NativeIscsi.GetDevicesForSession(ref id, ref count, buffer);
                if (result == 0)
                {
                    return checked((int)count);
                }
                if (result == NativeIscsi.ErrorInsufficientBuffer)
                {
                    capacity *= 2;
                    continue;
                }
                _log.Warn($"读取磁盘数量失败：0x{result:X8}");
                return 0;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        return 0;
    }

    /// <summary>
    /// Right after a login the service may still be enumerating the disks, so the first read can
    /// return 0.
    /// </summary>
    private int GetDeviceCountWithRetry(IscsiSessionInfo session)
    {
        // Up to seven reads with a 350 ms sleep after each zero, so about 2.45 s of waiting before
        // giving up and returning 0.
        for (var attempt = 0; attempt < 7; attempt++)
        {
            var count = GetDeviceCountCore(session);
            if (count > 0)
            {
                return count;
            }
            Thread.Sleep(350);
        }
        return 0;
    }

    /// <summary>
    /// Reads the target names as a double-null-terminated UTF-16 list. It first probes the size
    /// with a null buffer, then fills a buffer that grows when it is too small.
    /// </summary>
    private List<string> ReportTargetsCore(bool forceUpdate)
    {
        uint size = 0;
        // Only the probe may force an update; the buffered reads below always pass 0.
        var result = NativeIscsi.ReportTargets(forceUpdate ? (byte)1 : (byte)0, ref size, IntPtr.Zero);
        if (result == 0 && size == 0)
        {
            return new List<string>();
        }
        if (result != 0 && result != NativeIscsi.ErrorInsufficientBuffer)
        {
            throw Fail("读取目标列表", result);
        }

        // The size is counted in characters and clamped to 64…1,000,000. For example, a reported
        // size of 10 gives 64 characters, or 128 bytes.
        var capacity = Math.Clamp(size, 64u, 1000000u);
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var bytes = checked((int)capacity * sizeof(char));
            var buffer = Marshal.AllocHGlobal(bytes);
            try
            {
                // The buffer is zeroed first, so parsing finds a terminator even if the call
                // writes fewer characters than requested.
                Marshal.Copy(new byte[bytes], 0, buffer, bytes);
                var returned = capacity;
                result = NativeIscsi.ReportTargets(0, ref returned, buffer);
                if (result == NativeIscsi.ErrorInsufficientBuffer)
                {
                    // Takes the size the service asked for, or double the current capacity if that
                    // is larger; for example, 64 grows to at least 128.
                    capacity = Math.Max(returned, capacity * 2);
                    continue;
                }
                if (result != 0)
                {
                    throw Fail("读取目标列表", result);
                }

                // Parses no more than was allocated, but at least two characters. A reported
                // length of 0 therefore reads the zeroed start and yields an empty list.
                var charsToParse = (int)Math.Min(capacity, Math.Max(returned, 2));
                return ParseMultiSz(buffer, charsToParse);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        // After three insufficient-buffer results, no names are returned.
        return new List<string>();
    }

    /// <summary>
    /// Reads the registered discovery portals into a fixed-size struct array. Failures are logged
    /// and return an empty list rather than throwing.
    /// </summary>
    private IReadOnlyList<TargetPortalInfo> GetPortalsCore()
    {
        EnsureLibrary();
        var itemSize = Marshal.SizeOf<NativeIscsi.TargetPortalInfoW>();
        // Starts with room for 8 portals and grows to 16, 32, 64 and 128 over five attempts,
        // unless the service asks for more.
        uint count = 8;
        for (var attempt = 0; attempt < 5; attempt++)
        {
            var buffer = Marshal.AllocHGlobal(checked((int)count) * itemSize);
            try
            {
                var requested = count;
                var result = NativeIscsi.ReportSendTargetPortals(ref requested, buffer);
                if (result == 0)
                {
                    // Never reads past the allocated entries, even if the service reports more
                    // than requested.
                    var length = (int)Math.Min(requested, count);
                    var portals = new List<TargetPortalInfo>(length);
                    for (var i = 0; i < length; i++)
                    {
                        var item = Marshal.PtrToStructure<NativeIscsi.TargetPortalInfoW>(
                            IntPtr.Add(buffer, i * itemSize));
                        // Entries with a blank address are dropped.
                        if (!string.IsNullOrWhiteSpace(item.Address))
                        {
                            portals.Add(new TargetPortalInfo(item.Address, item.Socket));
                        }
                    }
                    return portals;
                }
                if (result == NativeIscsi.ErrorInsufficientBuffer)
                {
                    count = Math.Max(count * 2, requested);
                    continue;
                }
                _log.Warn($"读取发现门户失败：0x{result:X8}");
                return [];
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        return [];
    }

    /// <summary>
    /// Compares port exactly and address after trimming, ignoring case, so " Host " and "host"
    /// count as the same.
    /// </summary>
    private bool PortalExists(string host, int port)
    {
        try
        {
            return GetPortalsCore().Any(p =>
                p.Port == port
                && p.Address.Trim().Equals(host.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // Any failure while listing portals counts as "not present", which lets ScanCore try
            // to add the portal.
            return false;
        }
    }

    /// <summary>
    /// Returns the first name from the initiator list and caches it. Failures are logged and return
    /// an empty string, which is not cached.
    /// </summary>
    private string GetInitiatorIqnCore()
    {
        if (!string.IsNullOrWhiteSpace(_initiatorIqn))
        {
            return _initiatorIqn;
        }

        EnsureLibrary();
        uint length = 0;
        var result = NativeIscsi.ReportInitiatorList(ref length, IntPtr.Zero);
        // The probe and buffered reads follow the same size-clamp, zeroing and growth rules as
        // ReportTargetsCore.
        if (result == 0 && length == 0)
        {
            return string.Empty;
        }
        if (result != 0 && result != NativeIscsi.ErrorInsufficientBuffer)
        {
            _log.Warn($"读取本机 iSCSI 名称失败：0x{result:X8}");
            return string.Empty;
        }

        var capacity = Math.Clamp(length, 64u, 1000000u);
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var buffer = Marshal.AllocHGlobal(checked((int)capacity * sizeof(char)));
            try
            {
                var bytes = new byte[checked((int)capacity * sizeof(char))];
                Marshal.Copy(bytes, 0, buffer, bytes.Length);
                var returned = capacity;
                result = NativeIscsi.ReportInitiatorList(ref returned, buffer);
                if (result == NativeIscsi.ErrorInsufficientBuffer)
                {
                    capacity = Math.Max(returned, capacity * 2);
                    continue;
                }
                if (result != 0)
                {
                    _log.Warn($"读取本机 iSCSI 名称失败：0x{result:X8}");
                    return string.Empty;
                }

                var values = ParseMultiSz(buffer, checked((int)Math.Min(capacity, Math.Max(returned, 2))));
                // Only the first name in the list is kept; an empty list caches and returns an
                // empty string.
                _initiatorIqn = values.FirstOrDefault() ?? string.Empty;
                return _initiatorIqn;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Splits a UTF-16 multi-string into its entries. For "a\0b\0\0" it returns ["a","b"]. An empty
    /// entry ends the scan, so a buffer starting with a zero yields an empty list.
    /// </summary>
    private static List<string> ParseMultiSz(IntPtr buffer, int charCapacity)
    {
        var result = new List<string>();
        if (buffer == IntPtr.Zero || charCapacity <= 0)
        {
            return result;
        }

        var current = new StringBuilder();
        for (var i = 0; i < charCapacity; i++)
        {
            // Each character is read as a 16-bit unit at offset i*2, so surrogate pairs are
            // appended as two separate units.
            var item = unchecked((char)Marshal.ReadInt16(buffer, i * 2));
            if (item == '\0')
            {
                if (current.Length == 0)
                {
                    break;
                }
                result.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(item);
            }
        }
        // Text that reaches the character limit without a terminator is still returned as a last
        // entry.
        if (current.Length > 0)
        {
            result.Add(current.ToString());
        }
        return result;
    }

    /// <summary>
    /// Ordinal comparison that ignores case; two nulls count as a match.
    /// </summary>
    private static bool TargetMatches(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Throws with code 2 when AdminHelper reports that the initiator library is missing. Most
    /// entry points call this before any native call.
    /// </summary>
    private static void EnsureLibrary()
    {
        if (!AdminHelper.IscsiLibraryExists)
        {
            throw new IscsiException(
                "初始化 iSCSI",
                2,
                "未找到 Microsoft iSCSI 发起程序，请先在 Windows 功能中启用它");
        }
    }

    /// <summary>
    /// Passes when the service status text is the running value. If the service is not installed,
    /// it throws. If the service is stopped, it tries to start it only when the process is
    /// elevated.
    /// </summary>
    private void EnsureServiceRunning()
    {
        var status = WindowsServiceHelper.GetStatusText();
        if (status == "运行中")
        {
            return;
        }
        if (status == "未安装")
        {
            throw new IscsiException(
                "初始化 iSCSI",
                1060u,
                "Microsoft iSCSI 服务未安装");
        }

        string? error = null;
        // TryStart is attempted only when elevated. Its error text is kept for the final
        // exception.
        if (AdminHelper.IsElevated && WindowsServiceHelper.TryStart(out error))
        {
            _log.Info("已启动 Microsoft iSCSI 服务");
            return;
        }

        if (!AdminHelper.IsElevated)
        {
            throw new IscsiException(
                "初始化 iSCSI",
                NativeIscsi.ErrorAccessDenied,
                "需要管理员权限才能启动 iSCSI 服务");
        }

        // Reached only when elevated and the start attempt failed.
        throw new IscsiException(
            "初始化 iSCSI",
            1062u,
            "Microsoft iSCSI 服务未运行：" + error);
    }
}
