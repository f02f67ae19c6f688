/*
 * Runs IscsiService against the StandIn initiator, which each test resets to one loopback server
 * with a plain target and a CHAP target. The tests cover a failed portal scan, reuse of an active
 * session, start-at-boot records that keep only the latest CHAP name, and cleanup of those records
 * after the session is gone.
 */
using System.Text;
using System.Windows.Threading;
using IscsiMate.Models;
using IscsiMate.Services;

namespace IscsiMate.Tests;

[Collection(SharedStateCollection.Name)]
public sealed class IscsiServiceTests
{
    private readonly LogService _log = new(Dispatcher.CurrentDispatcher);
    private readonly IscsiService _service;

    public IscsiServiceTests()
    {
        // Reset runs before the service is made, so every test begins from the same two targets
        // whatever an earlier test left.
        StandIn.Reset();
        _service = new IscsiService(_log);
    }

    [Fact]
    public async Task AScanOfAnAddressWithNoServerFails()
    {
        var error = await Assert.ThrowsAsync<IscsiException>(() => _service.ScanAsync("127.0.0.9", 3260));
        Assert.Equal("添加发现门户", error.Operation);
    }

    [Fact]
    public async Task ConnectReusesAnExistingSession()
    {
        var first = await _service.ConnectAsync(StandIn.Plain, StandIn.Host, 3260, false, "", "", false);
        // Counting the lines first lets the check below look only at what the second connect
        // wrote.
        var lines = File.ReadAllLines(_log.LogFilePath).Length;

        var second = await _service.ConnectAsync(StandIn.Plain, StandIn.Host, 3260, false, "", "", false);

        Assert.Equal(first.Session, second.Session);
        Assert.Contains(File.ReadAllLines(_log.LogFilePath).Skip(lines), l => l.Contains("复用现有活动会话"));
        Assert.Single(await _service.GetSessionsAsync());
    }

    [Fact]
    public async Task AStartAtBootConnectKeepsOneRecordWithTheLatestChapName()
    {
        var result = await _service.ConnectAsync(StandIn.Chap, StandIn.Host, 3260, true, "alice", "secret-12345", true);
        Assert.Null(result.PersistenceWarning);
        Assert.Equal("alice", Encoding.UTF8.GetString(Assert.Single(IscsiPersistentLogins.Read()).Username));

        result = await _service.ConnectAsync(StandIn.Chap, StandIn.Host, 3260, true, "bob", "secret-12345", true);
        Assert.Null(result.PersistenceWarning);
        var record = Assert.Single(IscsiPersistentLogins.Read());
        Assert.Equal(("bob", NativeIscsi.AuthTypeChap), (Encoding.UTF8.GetString(record.Username), record.Options.AuthType));
    }

    [Fact]
    public async Task DisconnectRemovesStartAtBootRecordsOfATargetWithoutSession()
    {
        var session = (await _service.ConnectAsync(StandIn.Plain, StandIn.Host, 3260, false, "", "", true)).Session;
        var id = new NativeIscsi.UniqueSessionId
        {
            AdapterUnique = session.AdapterUnique,
            AdapterSpecific = session.AdapterSpecific,
        };
        // Logging out directly, around the service, leaves a start-at-boot record whose target has
        // no session. DisconnectAsync must still remove it and return 0.
        Assert.Equal(0u, NativeIscsi.LogoutTarget(ref id));

        Assert.Equal(0, await _service.DisconnectAsync(StandIn.Plain));
        Assert.Empty(IscsiPersistentLogins.Read());
    }
}
