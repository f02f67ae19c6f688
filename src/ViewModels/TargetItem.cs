namespace IscsiMate.ViewModels;

/// <summary>
/// One target in the list, with its portal and what the current sessions say about it.
/// </summary>
public sealed class TargetItem(string iqn, string host, int port) : ObservableObject
{
    private bool _isConnected;
    private int _diskCount;
    private bool _isDisconnectPending;

    public string Iqn { get; } = iqn;
    public string Host { get; } = host;
    public int Port { get; } = port;
    public string Portal => $"{Host}:{Port}";

    public bool IsConnected
    {
        get => _isConnected;
        set
        {
            if (SetProperty(ref _isConnected, value)) OnDisplayChanged();
        }
    }

    public int DiskCount
    {
        get => _diskCount;
        set
        {
            if (SetProperty(ref _diskCount, value)) OnDisplayChanged();
        }
    }

    /// <summary>
    /// Set by the first click on a connected target; the second click disconnects.
    /// </summary>
    public bool IsDisconnectPending
    {
        get => _isDisconnectPending;
        set
        {
            if (SetProperty(ref _isDisconnectPending, value)) OnDisplayChanged();
        }
    }

    public string StateText => IsConnected ? $"已连接 · {DiskCount} 个磁盘" : "未连接";
    public string ActionText => !IsConnected ? "连接" : IsDisconnectPending ? "确认断开" : "断开";

    private void OnDisplayChanged()
    {
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(ActionText));
    }
}
