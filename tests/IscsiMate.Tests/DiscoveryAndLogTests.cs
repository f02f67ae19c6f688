/*
 * Checks two services end to end without WPF. A discovery scan over a loopback /24 must find a
 * real TcpListener, and the log must rotate once its file passes one mebibyte.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Windows.Threading;
using IscsiMate.Services;

namespace IscsiMate.Tests;

[Collection(SharedStateCollection.Name)]
public sealed class DiscoveryAndLogTests
{
    [Fact]
    public async Task ALoopbackScanFindsTheListenerAndReportsProgress()
    {
        // Only loopback: a test never scans a real interface's subnet.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            // Port 0 let the system pick a free port; reading it back gives the one port the scan
            // must probe.
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var progress = new Recorder();
            var found = await new ProtocolDiscoveryService().ScanAsync(["127.0.0.0/24"], port, progress);

            Assert.Equal("127.0.0.1:" + port, Assert.Single(found).Endpoint);
            // The test expects 254 addresses to be scanned for a /24, not 256, and every report to
            // carry that total.
            Assert.Equal(254, progress.Reports.Max(p => p.Scanned));
            Assert.All(progress.Reports, p => Assert.Equal(254, p.Total));
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void TheLogFileMovesToABackupPastOneMebibyte()
    {
        var log = new LogService(Dispatcher.CurrentDispatcher);
        // One byte past 1 MiB, so the next write must move the whole file to the .1 backup and
        // start a fresh one.
        File.WriteAllBytes(log.LogFilePath, new byte[1024 * 1024 + 1]);

        log.Info("轮换之后");

        Assert.Equal(1024 * 1024 + 1, new FileInfo(log.LogFilePath + ".1").Length);
        Assert.Contains("轮换之后", File.ReadAllText(log.LogFilePath));
        Assert.Contains(log.Entries, e => e.Message == "轮换之后");
    }

    private sealed class Recorder : IProgress<DiscoveryProgress>
    {
        public ConcurrentQueue<DiscoveryProgress> Reports { get; } = new();
        public void Report(DiscoveryProgress value) => Reports.Enqueue(value);
    }
}
