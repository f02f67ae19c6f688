/*
 * Drives MainViewModel through its commands, as the window would, against the StandIn targets
 * reset before each test. Commands are awaited through ExecuteAsync, so every assertion runs after
 * the command's work has finished. Names raised by FocusFieldRequested are collected to check
 * which input the view model asks for when validation fails.
 */
using System.Net;
using System.Net.Sockets;
using System.Windows.Threading;
using IscsiMate.Services;
using IscsiMate.ViewModels;

namespace IscsiMate.Tests;

/// <summary>
/// The view model made from the same three services as the start makes them, on the stand-in.
/// </summary>
[Collection(SharedStateCollection.Name)]
public sealed class MainViewModelTests
{
    private readonly LogService _log = new(Dispatcher.CurrentDispatcher);
    private readonly MainViewModel _viewModel;
    private readonly List<string> _focused = [];

    public MainViewModelTests()
    {
        StandIn.Reset();
        _viewModel = NewViewModel();
        _viewModel.FocusFieldRequested += _focused.Add;
    }

    [Fact]
    public async Task ListingTargetsShowsThemAndTheNextStartRestoresTheEndpoint()
    {
        await _viewModel.InitializeAsync();
        _viewModel.Host = StandIn.Host;
        _viewModel.Port = "3260";

        // With a host and a valid port set, the primary action lists that portal's targets.
        await _viewModel.PrimaryActionCommand.ExecuteAsync(null);

        Assert.Equal([StandIn.Chap, StandIn.Plain], _viewModel.Targets.Select(t => t.Iqn));
        Assert.All(_viewModel.Targets, t => Assert.False(t.IsConnected));
        Assert.Equal("127.0.0.1:3260", Assert.Single(_viewModel.Portals).Display);

        // A second view model built on the same log and data folder must restore the last host and
        // port when it starts, and report the service as running.
        var next = NewViewModel();
        await next.InitializeAsync();
        Assert.Equal((StandIn.Host, "3260", "运行中"), (next.Host, next.Port, next.ServiceStatus));
        Assert.False(string.IsNullOrEmpty(next.InitiatorName));
    }

    [Fact]
    public async Task AnEmptyHostOrABadPortAsksForTheFieldAndListsNothing()
    {
        await _viewModel.InitializeAsync();
        _viewModel.Host = " ";
        await _viewModel.PrimaryActionCommand.ExecuteAsync(null);
        _viewModel.Host = StandIn.Host;
        // 65536 is one past the largest TCP port, so it is rejected just like the blank host.
        _viewModel.Port = "65536";
        await _viewModel.PrimaryActionCommand.ExecuteAsync(null);

        // Each rejected attempt raises one focus request, in the order of the attempts, and no
        // target gets listed.
        Assert.Equal(["host", "port"], _focused);
        Assert.Empty(_viewModel.Targets);
    }

    [Fact]
    public async Task ConnectingWithChapShowsTheDisks()
    {
        await ListTargetsAsync();
        _viewModel.SelectedTarget = _viewModel.Targets.Single(t => t.Iqn == StandIn.Chap);
        _viewModel.UseChap = true;
        // With CHAP on and no user, the first attempt asks for the user field. The second, with no
        // password, asks for the password field, and only the third connects.
        await _viewModel.ConnectSelectedTargetCommand.ExecuteAsync(null);
        _viewModel.ChapUser = "alice";
        await _viewModel.ConnectSelectedTargetCommand.ExecuteAsync(null);
        _viewModel.ChapPassword = "secret-12345";
        await _viewModel.ConnectSelectedTargetCommand.ExecuteAsync(null);

        Assert.Equal(["chap-user", "chap-password"], _focused);
        Assert.Equal((true, 1), (_viewModel.SelectedTarget.IsConnected, _viewModel.SelectedTarget.DiskCount));
    }

    [Fact]
    public async Task AWrongChapSecretLeavesTheTargetDisconnectedWithTheReason()
    {
        await ListTargetsAsync();
        var target = _viewModel.Targets.Single(t => t.Iqn == StandIn.Chap);
        _viewModel.UseChap = true;
        _viewModel.ChapUser = "alice";
        _viewModel.ChapPassword = "wrong-secret";

        // Toggling a disconnected target connects it. With a wrong secret it stays disconnected
        // and Status carries the login failure.
        await _viewModel.ToggleTargetCommand.ExecuteAsync(target);

        Assert.False(target.IsConnected);
        Assert.Contains("登录目标失败", _viewModel.Status);
    }

    [Fact]
    public async Task DisconnectingTakesASecondClickAndEscapeCancelsTheFirst()
    {
        await ListTargetsAsync();
        var target = _viewModel.Targets.Single(t => t.Iqn == StandIn.Plain);
        await _viewModel.ToggleTargetCommand.ExecuteAsync(target);
        Assert.True(target.IsConnected);

        // A toggle on a connected target only arms the confirmation, and Cancel clears it while
        // keeping the session. Once armed again, the next toggle really disconnects, and a fresh
        // service sees no sessions.
        await _viewModel.ToggleTargetCommand.ExecuteAsync(target);
        _viewModel.CancelDisconnectCommand.Execute(null);
        Assert.Equal((true, false), (target.IsConnected, target.IsDisconnectPending));

        await _viewModel.ToggleTargetCommand.ExecuteAsync(target);
        Assert.True(target.IsDisconnectPending);
        await _viewModel.ToggleTargetCommand.ExecuteAsync(target);
        Assert.False(target.IsConnected);
        Assert.Empty(await new IscsiService(_log).GetSessionsAsync());
    }

    [Fact]
    public async Task RefreshingShowsASessionMadeElsewhere()
    {
        await _viewModel.InitializeAsync();
        // The session is opened through a separate IscsiService; the refresh must still add its
        // target with the portal and the disk count of 2.
        await new IscsiService(_log).ConnectAsync(StandIn.Plain, StandIn.Host, 3260, false, "", "", false);

        await _viewModel.RefreshSessionsCommand.ExecuteAsync(null);

        var target = Assert.Single(_viewModel.Targets);
        Assert.Equal((StandIn.Plain, "127.0.0.1:3260", true, 2), (target.Iqn, target.Portal, target.IsConnected, target.DiskCount));
    }

    [Fact]
    public async Task ProbingTellsAReachableEndpointFromAnUnreachableOne()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _viewModel.Host = StandIn.Host;
        _viewModel.Port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        // The first probe runs while the listener accepts. After Stop the same port refuses, so
        // the probe text must change.
        await _viewModel.ProbeAsync();
        Assert.Contains("可访问，延迟", _viewModel.ProbeText);

        listener.Stop();
        await _viewModel.ProbeAsync();
        Assert.Contains("无法访问", _viewModel.ProbeText);
    }

    private MainViewModel NewViewModel() => new(_log, new IscsiService(_log), new ProtocolDiscoveryService());

    /// <summary>
    /// The same steps as the listing test, for tests that need the targets in place first.
    /// </summary>
    private async Task ListTargetsAsync()
    {
        await _viewModel.InitializeAsync();
        _viewModel.Host = StandIn.Host;
        _viewModel.Port = "3260";
        await _viewModel.PrimaryActionCommand.ExecuteAsync(null);
    }
}
