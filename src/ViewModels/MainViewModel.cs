/*
 * Holds the main window's state and runs its work. Commands wrap async operations in RunAsync,
 * which lets one run at a time, logs any failure and shows its message as the status.
 * InitializeAsync loads the saved settings, the current sessions and the portals, and it must
 * finish before settings are saved or activation refreshes run. Scans fill Targets, session
 * refreshes mark which targets are connected, and connect and the two-click disconnect update each
 * TargetItem. Dialogs, server choice and focus moves go out as events for the windows to handle.
 */
using System.Collections.ObjectModel;
using IscsiMate.Models;
using IscsiMate.Services;

namespace IscsiMate.ViewModels;

/// <summary>
/// The one view model behind the main window and its dialogs. The windows react to its events; it
/// calls the services and keeps every failure in the log and the status line.
/// </summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    private readonly IscsiService _iscsi;
    private readonly ProtocolDiscoveryService _discovery;
    /// <summary>
    /// InitializeAsync replaces this with the loaded settings, and it is kept so the protected
    /// password survives saves of the other fields.
    /// </summary>
    private AppSettings _settings = new();
    /// <summary>
    /// This is set only while an automatic discovery runs, so the cancel command and Dispose can
    /// stop that discovery.
    /// </summary>
    private CancellationTokenSource? _discoveryCancellation;
    /// <summary>
    /// This becomes true at the end of InitializeAsync, and SaveSettings and NotifyActivated do
    /// nothing before then.
    /// </summary>
    private bool _initialized;
    private string _host = string.Empty;
    private string _port = AppSettings.DefaultPort.ToString();
    private bool _useChap;
    private string _chapUser = string.Empty;
    private string _chapPassword = string.Empty;
    private bool _persistentLogin;
    private TargetItem? _selectedTarget;
    private string _status = "就绪";
    private string _probeText = string.Empty;
    private bool _isBusy;
    private bool _isDiscovering;
    private string _discoveryText = string.Empty;
    private bool _isElevated;
    private string _initiatorName = string.Empty;
    private string _serviceStatus = string.Empty;
    private bool _hasSavedPassword;

    public MainViewModel(LogService log, IscsiService iscsi, ProtocolDiscoveryService discovery)
    {
        Log = log;
        _iscsi = iscsi;
        _discovery = discovery;
        // The commands with a !IsBusy check are exactly the six that IsBusy refreshes when it
        // changes.
        PrimaryActionCommand = new RelayCommand(_ => RunAsync("查找目标", ListTargetsCoreAsync), _ => !IsBusy);
        // The command connects the row selected in the list, and ConnectAsync handles a null
        // selection with a status message and a focus request.
        ConnectSelectedTargetCommand = new RelayCommand(_ => ConnectAsync(SelectedTarget), _ => !IsBusy);
        // The parameter is the clicked row's TargetItem, so one command serves every row.
        ToggleTargetCommand = new RelayCommand(p => ToggleTargetAsync((TargetItem)p!), p => p is TargetItem && !IsBusy);
        CancelDisconnectCommand = new RelayCommand(_ => CancelDisconnect());
        RefreshSessionsCommand = new RelayCommand(_ => RunAsync("刷新会话", async () =>
        {
            await ApplySessionsAsync();
            Status = $"已刷新，{Targets.Count(t => t.IsConnected)} 个目标已连接";
        }), _ => !IsBusy);
        AutoDiscoverCommand = new RelayCommand(_ => RunAsync("自动发现", AutoDiscoverCoreAsync), _ => !IsBusy);
        // This command is enabled only while discovering, and it cancels the token that
        // AutoDiscoverCoreAsync passes to the scan.
        CancelAutoDiscoverCommand = new RelayCommand(_ => _discoveryCancellation?.Cancel(), _ => IsDiscovering);
        RemovePortalCommand = new RelayCommand(p => RunAsync("移除发现门户", async () =>
        {
            var portal = (TargetPortalInfo)p!;
            await _iscsi.RemoveSendTargetPortalAsync(portal);
            await LoadPortalsAsync();
            Status = $"已移除发现门户 {portal.Display}";
        }), p => p is TargetPortalInfo && !IsBusy);
        OpenLogsCommand = new RelayCommand(_ => OpenLogsRequested?.Invoke());
        // RunAsync catches failures, so the settings window opens even when the read failed. It
        // also opens with older data when other work was running and the read was skipped.
        OpenSettingsCommand = new RelayCommand(async _ =>
        {
            await RunAsync("读取设置", async () =>
            {
                ServiceStatus = WindowsServiceHelper.GetStatusText();
                await LoadPortalsAsync();
            });
            OpenSettingsRequested?.Invoke();
        });
        OpenSystemPanelCommand = new RelayCommand(_ => OpenSystemPanelRequested?.Invoke());
        OpenDiskManagementCommand = new RelayCommand(_ => OpenDiskManagementRequested?.Invoke());
        ElevateCommand = new RelayCommand(_ => ElevateRequested?.Invoke());
    }

    public event Action? ElevateRequested;
    public event Action? OpenSettingsRequested;
    public event Action? OpenLogsRequested;
    public event Action? OpenSystemPanelRequested;
    public event Action? OpenDiskManagementRequested;
    /// <summary>
    /// Keys: "host", "port", "chap-user", "chap-password", "targets".
    /// </summary>
    public event Action<string>? FocusFieldRequested;
    /// <summary>
    /// Returns the chosen server, or null when none was chosen.
    /// </summary>
    public event Func<IReadOnlyList<DiscoveryCandidate>, DiscoveryCandidate>? SelectServerRequested;

    public LogService Log { get; }
    public string DataFolder => AppSettings.DataFolder;
    /// <summary>
    /// These are the rows of the target list, filled by scans and by session refreshes.
    /// </summary>
    public ObservableCollection<TargetItem> Targets { get; } = [];
    public ObservableCollection<TargetPortalInfo> Portals { get; } = [];

    public RelayCommand PrimaryActionCommand { get; }
    public RelayCommand ConnectSelectedTargetCommand { get; }
    public RelayCommand ToggleTargetCommand { get; }
    public RelayCommand CancelDisconnectCommand { get; }
    public RelayCommand RefreshSessionsCommand { get; }
    public RelayCommand AutoDiscoverCommand { get; }
    public RelayCommand CancelAutoDiscoverCommand { get; }
    public RelayCommand RemovePortalCommand { get; }
    public RelayCommand OpenLogsCommand { get; }
    public RelayCommand OpenSettingsCommand { get; }
    public RelayCommand OpenSystemPanelCommand { get; }
    public RelayCommand OpenDiskManagementCommand { get; }
    public RelayCommand ElevateCommand { get; }

    public string Host
    {
        get => _host;
        set => SetProperty(ref _host, value ?? string.Empty);
    }

    /// <summary>
    /// The port box's text; it is checked only when an operation needs it.
    /// </summary>
    public string Port
    {
        get => _port;
        set => SetProperty(ref _port, value ?? string.Empty);
    }

    public bool UseChap
    {
        get => _useChap;
        set => SetProperty(ref _useChap, value);
    }

    public string ChapUser
    {
        get => _chapUser;
        set => SetProperty(ref _chapUser, value ?? string.Empty);
    }

    public string ChapPassword
    {
        get => _chapPassword;
        set => SetProperty(ref _chapPassword, value ?? string.Empty);
    }

    public bool PersistentLogin
    {
        get => _persistentLogin;
        set => SetProperty(ref _persistentLogin, value);
    }

    public TargetItem? SelectedTarget
    {
        get => _selectedTarget;
        set => SetProperty(ref _selectedTarget, value);
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string ProbeText
    {
        get => _probeText;
        private set => SetProperty(ref _probeText, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value)) return;
            // These six commands must re-query CanExecute here, or their buttons keep the enabled
            // state they had before the work ended.
            foreach (var command in new[] { PrimaryActionCommand, ConnectSelectedTargetCommand, ToggleTargetCommand,
                         RefreshSessionsCommand, AutoDiscoverCommand, RemovePortalCommand })
                command.RaiseCanExecuteChanged();
        }
    }

    public bool IsDiscovering
    {
        get => _isDiscovering;
        private set
        {
            if (SetProperty(ref _isDiscovering, value)) CancelAutoDiscoverCommand.RaiseCanExecuteChanged();
        }
    }

    public string DiscoveryText
    {
        get => _discoveryText;
        private set => SetProperty(ref _discoveryText, value);
    }

    public bool IsElevated
    {
        get => _isElevated;
        private set => SetProperty(ref _isElevated, value);
    }

    public string InitiatorName
    {
        get => _initiatorName;
        private set => SetProperty(ref _initiatorName, value);
    }

    public string ServiceStatus
    {
        get => _serviceStatus;
        private set => SetProperty(ref _serviceStatus, value);
    }

    public bool HasSavedPassword
    {
        get => _hasSavedPassword;
        private set => SetProperty(ref _hasSavedPassword, value);
    }

    public async Task InitializeAsync()
    {
        _settings = AppSettings.Load();
        Host = _settings.Host;
        // A saved port outside 1 to 65535 falls back to the default; for example, 70000 becomes
        // 3260.
        Port = (_settings.Port is > 0 and <= 65535 ? _settings.Port : AppSettings.DefaultPort).ToString();
        UseChap = _settings.UseChap;
        ChapUser = _settings.ChapUser;
        PersistentLogin = _settings.PersistentLogin;
        HasSavedPassword = _settings.ProtectedChapPassword is not null;
        // A password that cannot be unprotected only logs a warning, which leaves the box empty
        // while HasSavedPassword stays true.
        if (HasSavedPassword)
        {
            try
            {
                ChapPassword = _settings.UnprotectPassword();
            }
            catch (Exception ex)
            {
                Log.Warn("无法读取保存的 CHAP 口令，请重新输入：" + ex.Message);
            }
        }
        // Elevation is read before the start work so the ready text can say that connect and
        // disconnect need administrator rights.
        IsElevated = AdminHelper.IsElevated;
        await RunAsync("初始化", async () =>
        {
            ServiceStatus = WindowsServiceHelper.GetStatusText();
            // The later calls cannot work without the initiator library, so the start stops here
            // with a hint.
            if (!AdminHelper.IscsiLibraryExists)
            {
                Status = "未找到 Microsoft iSCSI 发起程序，请先在 Windows 功能中启用它";
                return;
            }
            InitiatorName = await _iscsi.GetLocalInitiatorAsync();
            await ApplySessionsAsync();
            await LoadPortalsAsync();
            Status = IsElevated ? "就绪" : "就绪；连接和断开需要管理员权限";
        });
        // This is set even when the start work failed or was skipped, since RunAsync swallows the
        // exception, and from here on settings saves are allowed.
        _initialized = true;
    }

    /// <summary>
    /// Never throws: the window calls it from an async void handler without a catch.
    /// </summary>
    public async Task ProbeAsync()
    {
        var host = Host.Trim();
        if (host.Length == 0 || !TryGetPort(out var port))
        {
            ProbeText = string.Empty;
            return;
        }
        try
        {
            ProbeText = $"正在检测 {host}:{port}…";
            var candidate = await _discovery.ProbeAsync(host, port);
            // A null candidate means the address did not answer on that port.
            ProbeText = candidate is null
                ? $"{host}:{port} 无法访问"
                : $"{host}:{port} 可访问，延迟 {candidate.LatencyText}";
        }
        catch (Exception ex)
        {
            Log.WriteException("检测地址", ex);
            ProbeText = "检测失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Refreshes sessions when the window comes back to the front, so sessions made elsewhere show
    /// up; skipped while work runs or before the start has finished.
    /// </summary>
    public void NotifyActivated()
    {
        // The refresh goes through RunAsync and is not awaited, so its failures end up in the log
        // and the status.
        if (_initialized && !IsBusy) _ = RunAsync("刷新会话", ApplySessionsAsync);
    }

    /// <summary>
    /// Saves at once, because the elevated instance starts before this one closes.
    /// </summary>
    public void MarkElevationRelaunch()
    {
        Log.Info("正在以管理员身份重新启动");
        // SaveSettings still returns early if initialization has not finished.
        SaveSettings();
    }

    public void NotifyElevationFailed(string reason)
    {
        Log.Warn("以管理员身份重新启动失败：" + reason);
        Status = "未能以管理员身份重新启动：" + reason;
    }

    public void ClearSavedPassword()
    {
        // The field is cleared before saving, so the file no longer holds the protected password.
        _settings.ProtectedChapPassword = null;
        ChapPassword = string.Empty;
        HasSavedPassword = false;
        SaveSettings();
        Log.Info("已清除保存的 CHAP 口令");
    }

    public void Dispose()
    {
        // Cancelling stops any running scan, and the save that follows still obeys the
        // initialization check.
        _discoveryCancellation?.Cancel();
        SaveSettings();
    }

    private async Task RunAsync(string operation, Func<Task> work)
    {
        // A second operation started while one runs is dropped silently, not queued.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            // Each failure of the work lands here, logged under the operation name and shown as
            // the status.
            Log.WriteException(operation, ex);
            Status = ex.Message;
        }
        finally
        {
            // IsBusy is cleared in finally so a failed operation does not leave the commands
            // disabled.
            IsBusy = false;
        }
    }

    /// <summary>
    /// AutoDiscoverCoreAsync calls this directly, not through RunAsync, because it already runs
    /// inside RunAsync and the busy check would drop a second call.
    /// </summary>
    private async Task ListTargetsCoreAsync()
    {
        var host = Host.Trim();
        if (host.Length == 0)
        {
            Status = "请输入服务器地址";
            FocusFieldRequested?.Invoke("host");
            return;
        }
        if (!TryGetPort(out var port))
        {
            Status = "端口应在 1 到 65535 之间";
            FocusFieldRequested?.Invoke("port");
            return;
        }

        Status = $"正在查找 {host}:{port} 上的目标…";
        var result = await _iscsi.ScanAsync(host, port);
        // The list is rebuilt from this scan, and ApplySessionsAsync then adds back targets that
        // still have sessions.
        Targets.Clear();
        foreach (var target in result.Targets) Targets.Add(new TargetItem(target.Iqn, target.Host, target.Port));
        // A portal that this scan added and that leads nowhere would only clutter the initiator.
        if (result.Targets.Count == 0 && result.PortalAdded)
            await _iscsi.RemoveSendTargetPortalAsync(new TargetPortalInfo(host, port));
        await ApplySessionsAsync();
        await LoadPortalsAsync();
        // The settings are saved only when the scan and the refreshes succeeded, because a throw
        // skips this line.
        SaveSettings();
        Status = result.Targets.Count == 0 ? $"{host}:{port} 没有返回任何目标" : $"找到 {result.Targets.Count} 个目标";
    }

    private Task ConnectAsync(TargetItem? target) => RunAsync("连接目标", async () =>
    {
        if (target is null)
        {
            Status = "请先选择一个目标";
            FocusFieldRequested?.Invoke("targets");
            return;
        }
        // The CHAP name and password are checked only when CHAP is on, and each failed check moves
        // focus to the field to fix.
        if (UseChap && string.IsNullOrWhiteSpace(ChapUser))
        {
            Status = "请输入 CHAP 名称";
            FocusFieldRequested?.Invoke("chap-user");
            return;
        }
        if (UseChap && ChapPassword.Length == 0)
        {
            Status = "请输入 CHAP 口令";
            FocusFieldRequested?.Invoke("chap-password");
            return;
        }

        Status = $"正在连接 {target.Iqn}…";
        var result = await _iscsi.ConnectAsync(target.Iqn, target.Host, target.Port, UseChap, ChapUser, ChapPassword,
            PersistentLogin);
        // The row is updated from the connect result without a full session refresh.
        target.IsConnected = true;
        target.DiskCount = result.DeviceCount;
        Status = $"已连接 {target.Iqn}，发现 {result.DeviceCount} 个磁盘"
            + (result.PersistenceWarning is null ? string.Empty : "；开机自动连接未配置成功：" + result.PersistenceWarning);
        // The password is saved only after a CHAP login succeeded, so a password from a failed
        // login is not stored.
        if (UseChap) SavePassword();
    });

    private Task ToggleTargetAsync(TargetItem target)
    {
        // A click on a disconnected row connects it. On a connected row the first click marks it
        // pending and a second click disconnects.
        if (!target.IsConnected) return ConnectAsync(target);
        if (target.IsDisconnectPending)
            return RunAsync("断开目标", async () =>
            {
                // The pending mark is cleared first, so the row does not stay pending if the
                // disconnect throws.
                target.IsDisconnectPending = false;
                Status = $"正在断开 {target.Iqn}…";
                await _iscsi.DisconnectAsync(target.Iqn);
                target.IsConnected = false;
                target.DiskCount = 0;
                Status = $"已断开 {target.Iqn}";
            });

        // Only one row is pending at a time, because marking this one first clears any other.
        CancelDisconnect();
        target.IsDisconnectPending = true;
        Status = $"再次点击以断开 {target.Iqn}，按 Esc 取消";
        return Task.CompletedTask;
    }

    private void CancelDisconnect()
    {
        foreach (var target in Targets.Where(t => t.IsDisconnectPending)) target.IsDisconnectPending = false;
    }

    private async Task AutoDiscoverCoreAsync()
    {
        if (!TryGetPort(out var port))
        {
            Status = "端口应在 1 到 65535 之间";
            FocusFieldRequested?.Invoke("port");
            return;
        }

        IReadOnlyList<DiscoveryCandidate> found;
        // The finally block nulls the field before the using block disposes the source.
        using (var cancellation = new CancellationTokenSource())
        {
            _discoveryCancellation = cancellation;
            IsDiscovering = true;
            try
            {
                var subnets = _discovery.GetLocalSubnets();
                // With no local subnets there is nothing to scan, and the finally block still
                // resets the discovery state.
                if (subnets.Count == 0)
                {
                    Status = "没有可扫描的本地网络";
                    return;
                }
                Status = "正在扫描本地网络…";
                // Progress raises its handler on the context it was created on, so DiscoveryText
                // changes on the UI thread.
                var progress = new Progress<DiscoveryProgress>(p =>
                    DiscoveryText = $"{string.Join("、", p.Subnets)}：{p.Scanned}/{p.Total}");
                found = await _discovery.ScanAsync(subnets, port, progress, cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancelling is a normal outcome, so it goes to the status instead of the log.
                Status = "已取消自动发现";
                return;
            }
            finally
            {
                _discoveryCancellation = null;
                IsDiscovering = false;
                DiscoveryText = string.Empty;
            }
        }

        if (found.Count == 0)
        {
            Status = $"本地网络中没有找到开放 {port} 端口的服务器";
            return;
        }
        // With no handler attached the choice is null, which counts as nothing chosen.
        var chosen = SelectServerRequested?.Invoke(found);
        if (chosen is null)
        {
            Status = $"找到 {found.Count} 个服务器，未选择";
            return;
        }
        // The chosen server's address and port fill the fields, and then the usual target scan
        // runs on them.
        Host = chosen.Address;
        Port = chosen.Port.ToString();
        await ListTargetsCoreAsync();
    }

    /// <summary>
    /// Marks every target with the current sessions and adds the targets of sessions made
    /// elsewhere.
    /// </summary>
    private async Task ApplySessionsAsync()
    {
        var sessions = await _iscsi.GetSessionsAsync();
        foreach (var session in sessions)
        {
            // Targets of sessions that are not yet listed are added first, so the loop below marks
            // them connected too.
            if (!Targets.Any(t => string.Equals(t.Iqn, session.TargetName, StringComparison.OrdinalIgnoreCase)))
                Targets.Add(new TargetItem(session.TargetName, session.Address, session.Port));
        }
        foreach (var target in Targets)
        {
            var session = sessions.FirstOrDefault(s =>
                string.Equals(s.TargetName, target.Iqn, StringComparison.OrdinalIgnoreCase));
            target.IsConnected = session is not null;
            // Disks are counted only for connected targets, and a disconnected row also loses any
            // pending disconnect.
            target.DiskCount = session is null ? 0 : await _iscsi.GetDeviceCountAsync(session);
            if (session is null) target.IsDisconnectPending = false;
        }
    }

    private async Task LoadPortalsAsync()
    {
        var portals = await _iscsi.GetSendTargetPortalsAsync();
        // The collection is refilled from the initiator's current list of discovery portals.
        Portals.Clear();
        foreach (var portal in portals) Portals.Add(portal);
    }

    /// <summary>
    /// Spaces around the number are allowed, so " 3260 " gives 3260, while 0, 65536 or letters
    /// fail.
    /// </summary>
    private bool TryGetPort(out int port) =>
        int.TryParse(Port.Trim(), out port) && port is > 0 and <= 65535;

    /// <summary>
    /// Where DPAPI does not exist the password is not saved; the connect still counts.
    /// </summary>
    private void SavePassword()
    {
        try
        {
            // ProtectPassword assigns the field only after DPAPI returns, so on a throw the field,
            // HasSavedPassword and the file stay as they were.
            _settings.ProtectPassword(ChapPassword);
            HasSavedPassword = true;
            SaveSettings();
        }
        catch (Exception ex)
        {
            Log.Warn("无法在本机加密保存 CHAP 口令，未保存：" + ex.Message);
        }
    }

    /// <summary>
    /// Skipped before the start has read the file, so an early close cannot overwrite it with
    /// empty fields. The password is kept only as it was last saved.
    /// </summary>
    private void SaveSettings()
    {
        if (!_initialized) return;
        _settings.Host = Host.Trim();
        // An invalid port in the box keeps the last valid saved port instead of writing the bad
        // value.
        if (TryGetPort(out var port)) _settings.Port = port;
        _settings.UseChap = UseChap;
        _settings.ChapUser = ChapUser;
        _settings.PersistentLogin = PersistentLogin;
        try
        {
            _settings.Save();
        }
        catch (Exception ex)
        {
            // A failed save is logged rather than thrown, because Dispose and the command paths
            // call this method.
            Log.WriteException("保存设置", ex);
        }
    }
}
