using IscsiMate.Services;

namespace IscsiMate.Models;

public sealed record DiscoveredTarget(string Iqn, string Host, int Port);

/// <summary>
/// PortalAdded is true only when this scan added the discovery portal itself.
/// </summary>
public sealed record ScanResult(IReadOnlyList<DiscoveredTarget> Targets, bool PortalAdded);

public sealed record IscsiSessionInfo(string TargetName, ulong AdapterUnique, ulong AdapterSpecific,
    string Address, int Port, int ConnectionCount);

/// <summary>
/// PersistenceWarning is null unless the start-at-boot step failed after a successful login.
/// </summary>
public sealed record ConnectResult(IscsiSessionInfo Session, int DeviceCount, string? PersistenceWarning);

public sealed record TargetPortalInfo(string Address, int Port)
{
    public string Display => $"{Address}:{Port}";
}

internal sealed record PersistentLoginRecord(string TargetName, string InitiatorInstance, uint InitiatorPortNumber,
    NativeIscsi.TargetPortal Portal, ulong SecurityFlags, bool HasCustomMappings, NativeIscsi.LoginOptions Options,
    byte[] Username);
