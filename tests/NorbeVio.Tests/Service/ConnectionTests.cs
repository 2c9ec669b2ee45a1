using NorbeVio.Service.Vpn;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;
using NorbeVio.Stubs.WindowsHost;
using NorbeVio.Tests.Support;

namespace NorbeVio.Tests.Service;

[Collection(ServiceCollection.Name)]
public sealed class ConnectionTests
{
    private const string Alice = "alice@example.test";

    private static async Task<ServiceHarness> StartPaidAsync()
    {
        var harness = await ServiceHarness.StartAsync();
        harness.ControlPlane.MarkPaid(Alice);
        await harness.SendAsync(VpnCommandType.UpdateServers);
        await harness.LoginAsync();
        return harness;
    }

    private static string TunnelState(ServiceHarness harness) => Path.Combine(harness.WireGuardStateDirectory, "NorbeVio.conf");

    private static FilteringPlatformStandIn Filters(ServiceHarness harness) =>
        (FilteringPlatformStandIn)harness.Get<IWindowsFilteringPlatform>();

    private static IpRouteManagerStandIn Routes(ServiceHarness harness) =>
        (IpRouteManagerStandIn)harness.Get<IWindowsIpRouteManager>();

    [Fact]
    public async Task Connect_brings_the_tunnel_up_inside_the_network_policy_and_disconnect_takes_it_down()
    {
        await using var harness = await StartPaidAsync();
        var device = Assert.Single(harness.ControlPlane.Devices);

        var connect = await harness.SendAsync(VpnCommandType.Connect);
        var config = await File.ReadAllTextAsync(TunnelState(harness));
        var filtersWhileConnected = Filters(harness).Filters;
        var routesWhileConnected = Routes(harness).Routes;
        var disconnect = await harness.SendAsync(VpnCommandType.Disconnect);

        Assert.True(connect.Success, connect.Message);
        Assert.Equal(VpnConnectionState.Connected, connect.Status.State);
        Assert.Equal("no-osl-1", connect.Status.ConnectedServerId);
        Assert.Equal(device.AssignedAddress, connect.Status.AssignedAddress);
        Assert.Contains("Address = " + device.AssignedAddress, config);
        Assert.Contains("PublicKey = " + connect.SelectedServer!.PublicKey, config);
        Assert.Contains("Endpoint = localhost:51820", config);
        Assert.Contains(filtersWhileConnected, filter => filter.Permit && filter.InterfaceIndex is not null);
        Assert.Contains(filtersWhileConnected, filter => !filter.Permit);
        Assert.Equal(["0.0.0.0/1", "128.0.0.0/1"], routesWhileConnected.Select(route => route.Destination + "/" + route.PrefixLength).Order());

        Assert.True(disconnect.Success, disconnect.Message);
        Assert.Equal(VpnConnectionState.Disconnected, disconnect.Status.State);
        Assert.False(File.Exists(TunnelState(harness)));
        Assert.Empty(Filters(harness).Filters);
        Assert.Empty(Routes(harness).Routes);
        Assert.Equal(["connected", "disconnected"], harness.ControlPlane.ConnectionStateReports.Select(report => report.Request.State));
    }

    [Fact]
    public async Task Quit_and_service_stop_each_leave_the_tunnel_down()
    {
        await using var harness = await StartPaidAsync();

        await harness.SendAsync(VpnCommandType.Connect);
        var quit = await harness.SendAsync(VpnCommandType.ApplicationQuit);
        await harness.SendAsync(VpnCommandType.Connect);
        var upBeforeStop = File.Exists(TunnelState(harness));
        await harness.StopServiceAsync();

        Assert.True(quit.Success, quit.Message);
        Assert.Equal(VpnConnectionState.Disconnected, quit.Status.State);
        Assert.True(upBeforeStop);
        Assert.False(File.Exists(TunnelState(harness)));
    }

    [Theory]
    [InlineData(false, VpnErrorCodes.SubscriptionInactive)]
    [InlineData(true, VpnErrorCodes.ServerNotSelected)]
    public async Task Connect_is_refused_for_an_unpaid_account_or_without_a_server_and_installs_nothing(bool paid, string errorCode)
    {
        await using var harness = await ServiceHarness.StartAsync();
        if (paid)
        {
            harness.ControlPlane.MarkPaid(Alice);
        }
        else
        {
            await harness.SendAsync(VpnCommandType.UpdateServers);
        }

        await harness.LoginAsync();
        var connect = await harness.SendAsync(VpnCommandType.Connect);

        Assert.False(connect.Success);
        Assert.Equal(errorCode, connect.ErrorCode);
        Assert.False(File.Exists(TunnelState(harness)));
        Assert.Empty(Filters(harness).Filters);
    }

    [Fact]
    public async Task A_tunnel_that_survived_a_restart_is_torn_down_at_start()
    {
        await using var harness = await StartPaidAsync();
        await harness.SendAsync(VpnCommandType.Connect);
        var survivor = await File.ReadAllTextAsync(TunnelState(harness));
        await harness.StopServiceAsync();
        await File.WriteAllTextAsync(TunnelState(harness), survivor);

        await harness.StartServiceAsync();
        var status = await harness.SendAsync(VpnCommandType.Status);

        Assert.False(File.Exists(TunnelState(harness)));
        Assert.Equal(VpnConnectionState.Disconnected, status.Status.State);
        Assert.False(File.Exists(Path.Combine(harness.DataDirectory, "network-policy.json")));
    }

    [Fact]
    public async Task While_connected_the_heartbeat_reaches_the_control_plane()
    {
        await using var harness = await StartPaidAsync();
        await harness.SendAsync(VpnCommandType.Connect);

        await harness.Get<VpnCoordinator>().RunMaintenanceAsync(CancellationToken.None);

        var heartbeat = harness.ControlPlane.Heartbeats.Last().Request;
        Assert.True(heartbeat.TunnelConnected);
        Assert.Equal("no-osl-1", heartbeat.CurrentServerId);
    }
}
