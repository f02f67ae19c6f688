using System.Runtime.InteropServices;
using IscsiMate.Services;

namespace IscsiMate.Tests;

/// <summary>
/// The two exports of stubs/iscsidsc.c that set up its "network"; only tests call them.
/// </summary>
internal static class StandIn
{
    internal const string Host = "127.0.0.1";
    internal const string Plain = "iqn.2026-01.test:plain";
    internal const string Chap = "iqn.2026-01.test:chap";

    /// <summary>
    /// One server on loopback with a target without authentication (2 disks) and one with the CHAP
    /// account alice/secret-12345 (1 disk), and the iSCSI service running.
    /// </summary>
    internal static void Reset(int port = 3260)
    {
        StandInReset();
        StandInAddTarget(Host, port, Plain, 2, null, null);
        StandInAddTarget(Host, port, Chap, 1, "alice", "secret-12345");
        WindowsServiceHelper.TryStart(out _);
    }

    [DllImport("iscsidsc.dll")]
    private static extern void StandInReset();

    [DllImport("iscsidsc.dll", CharSet = CharSet.Unicode)]
    internal static extern void StandInAddTarget(string address, int port, string iqn, int disks,
        string? chapUser, string? chapSecret);
}
