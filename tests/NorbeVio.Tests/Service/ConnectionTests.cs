/*
 * These tests drive the Service through ServiceHarness over its command pipe and check what a
 * connection leaves behind: the tunnel config file, the filters on the filtering platform, the
 * routes on the route manager, and the reports and heartbeats the control plane recorded. Most
 * tests start from StartPaidAsync, so Connect finds a paid account and a selected server.
 * LoseTunnelAsync deletes the tunnel file behind the Service's back and runs maintenance so that
 * later steps begin in recovery. The Collection attribute puts these tests in one xunit collection
 * with the other service tests, so they never run in parallel with each other.
 */
using System.Net.Http.Json;
using NorbeVio.Service.Vpn;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;
using NorbeVio.Stubs.WindowsHost;
using NorbeVio.Tests.Support;

namespace NorbeVio.Tests.Service;

[Collection(ServiceCollection.Name)]
public sealed class ConnectionTests
{
    /// <summary>
    /// This is the account the paid tests mark. The revocation test also logs in with it to the
    /// control plane's HTTP API.
    /// </summary>
    private const string Alice = "alice@example.test";

    /// <summary>
    /// The order matters. The theory further down shows that an unpaid account gets
    /// SubscriptionInactive and that a paid account logged in without UpdateServers gets
    /// ServerNotSelected. After this helper the control plane holds one device, which the tests
    /// read with Assert.Single.
    /// </summary>
    private static async Task<ServiceHarness> StartPaidAsync()
    {
        var harness = await ServiceHarness.StartAsync();
        harness.ControlPlane.MarkPaid(Alice);
        await harness.SendAsync(VpnCommandType.UpdateServers);
        await harness.LoginAsync();
        return harness;
    }

    /// <summary>
    /// The tests treat the existence of this file as "the tunnel is up". Deleting it is how they
    /// make the tunnel vanish under the Service.
    /// </summary>
    private static string TunnelState(ServiceHarness harness) => Path.Combine(harness.WireGuardStateDirectory, "NorbeVio.conf");

    /// <summary>
    /// This casts to the concrete type so the test can read its Filters list. It throws
    /// InvalidCastException if the harness registers another implementation.
    /// </summary>
    private static FilteringPlatformStandIn Filters(ServiceHarness harness) =>
        (FilteringPlatformStandIn)harness.Get<IWindowsFilteringPlatform>();

    /// <summary>
    /// This casts the same way as Filters, to read the installed Routes.
    /// </summary>
    private static IpRouteManagerStandIn Routes(ServiceHarness harness) =>
        (IpRouteManagerStandIn)harness.Get<IWindowsIpRouteManager>();

    [Fact]
    public async Task Connect_brings_the_tunnel_up_inside_the_network_policy_and_disconnect_takes_it_down()
    {
        await using var harness = await StartPaidAsync();
        // The device is captured before connecting so its assigned address can be compared with
        // both the status and the written config.
        var device = Assert.Single(harness.ControlPlane.Devices);

        var connect = await harness.SendAsync(VpnCommandType.Connect);
        var config = await File.ReadAllTextAsync(TunnelState(harness));
        // The snapshots are taken between connect and disconnect, because after disconnect both
        // lists must be empty.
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
        // One permit bound to an interface index plus at least one block filter: traffic through
        // that interface is allowed while the rest is blocked.
        Assert.Contains(filtersWhileConnected, filter => filter.Permit && filter.InterfaceIndex is not null);
        Assert.Contains(filtersWhileConnected, filter => !filter.Permit);
        Assert.Equal(["0.0.0.0/1", "128.0.0.0/1"], routesWhileConnected.Select(route => route.Destination + "/" + route.PrefixLength).Order());

        Assert.True(disconnect.Success, disconnect.Message);
        Assert.Equal(VpnConnectionState.Disconnected, disconnect.Status.State);
        Assert.False(File.Exists(TunnelState(harness)));
        Assert.Empty(Filters(harness).Filters);
        Assert.Empty(Routes(harness).Routes);
        // Exactly two state reports must reach the control plane, in this order.
        Assert.Equal(["connected", "disconnected"], harness.ControlPlane.ConnectionStateReports.Select(report => report.Request.State));
    }

    /// <summary>
    /// The test quits while connected, reconnects, then stops the service. upBeforeStop proves the
    /// second Connect worked, so the final missing file is due to the stop.
    /// </summary>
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

    /// <summary>
    /// With paid false the servers are fetched but the account is unpaid, giving
    /// SubscriptionInactive. With paid true the account is paid but UpdateServers is skipped, so no
    /// server is selected and the result is ServerNotSelected.
    /// </summary>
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

    /// <summary>
    /// A config copied back while the service is stopped stands for a tunnel left over across a
    /// restart. Startup must remove it and leave no network-policy.json in the data directory.
    /// </summary>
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

        // Maintenance is invoked directly so a heartbeat is sent before the assertions. Last()
        // skips any earlier heartbeats.
        await harness.Get<VpnCoordinator>().RunMaintenanceAsync(CancellationToken.None);

        var heartbeat = harness.ControlPlane.Heartbeats.Last().Request;
        Assert.True(heartbeat.TunnelConnected);
        Assert.Equal("no-osl-1", heartbeat.CurrentServerId);
    }

    /// <summary>
    /// Here the Service still believes it is connected, but the tunnel file is gone. Connect must
    /// still succeed and write the file again.
    /// </summary>
    [Fact]
    public async Task Connect_after_the_tunnel_went_away_takes_the_leftover_policy_down_and_connects_again()
    {
        await using var harness = await StartPaidAsync();
        await harness.SendAsync(VpnCommandType.Connect);
        File.Delete(TunnelState(harness));

        var connect = await harness.SendAsync(VpnCommandType.Connect);

        Assert.True(connect.Success, connect.Message);
        Assert.Equal(VpnConnectionState.Connected, connect.Status.State);
        Assert.True(File.Exists(TunnelState(harness)));
    }

    /// <summary>Connects, takes the tunnel away under the Service, and runs its background work until it enters recovery.</summary>
    private static async Task<(VpnCoordinator Coordinator, VpnResponse Recovering)> LoseTunnelAsync(ServiceHarness harness)
    {
        await harness.SendAsync(VpnCommandType.Connect);
        File.Delete(TunnelState(harness));
        var coordinator = harness.Get<VpnCoordinator>();
        // Three maintenance passes are used. The recovery test then expects Connecting with the
        // "Validating VPN access" message, so three passes reach recovery in these tests.
        for (var check = 0; check < 3; check++)
        {
            await coordinator.RunMaintenanceAsync(CancellationToken.None);
        }

        // Status is read only after the passes, so the returned response shows the recovery state.
        return (coordinator, await harness.SendAsync(VpnCommandType.Status));
    }

    [Fact]
    public async Task A_tunnel_lost_while_connected_is_recovered_over_the_control_plane_only()
    {
        await using var harness = await StartPaidAsync();
        var (coordinator, recovering) = await LoseTunnelAsync(harness);
        // These values are all read before the extra maintenance pass. They show the recovery
        // state; the assertions after them show the reconnected state.
        var securityWhileRecovering = harness.Get<IWindowsNetworkPolicyManager>().SecurityState;
        var filtersWhileRecovering = Filters(harness).Filters;
        var routesWhileRecovering = Routes(harness).Routes;
        // This counts the heartbeats now, so the check below sees only those sent during the next
        // pass.
        var heartbeatsBefore = harness.ControlPlane.Heartbeats.Count;

        await coordinator.RunMaintenanceAsync(CancellationToken.None);
        var status = await harness.SendAsync(VpnCommandType.Status);

        Assert.Equal(WindowsNetworkSecurityState.RecoveryControlOnly, securityWhileRecovering);
        Assert.Equal(VpnConnectionState.Connecting, recovering.Status.State);
        Assert.StartsWith("Validating VPN access", recovering.Status.Message);
        Assert.Contains(filtersWhileRecovering, filter => filter.Permit && filter.Purpose.StartsWith("recovery control HTTPS") && filter.RemotePort == 443);
        // Permits on interface indexes of 1000 or above appear again after the reconnect below,
        // and must be absent while recovering. Only HTTPS to the control plane is let through.
        Assert.DoesNotContain(filtersWhileRecovering, filter => filter.Permit && filter.InterfaceIndex >= 1000);
        Assert.DoesNotContain(filtersWhileRecovering, filter => filter.Purpose.StartsWith("wireguard endpoint"));
        Assert.NotEmpty(routesWhileRecovering);
        Assert.All(routesWhileRecovering, route => Assert.Equal(ManagedRouteKind.ControlPlane, route.Kind));
        // The single pass sends exactly two heartbeats: first with the tunnel down, then with it
        // up after the reconnect.
        Assert.Equal([false, true], harness.ControlPlane.Heartbeats.Skip(heartbeatsBefore).Select(heartbeat => heartbeat.Request.TunnelConnected));

        Assert.Equal(VpnConnectionState.Connected, status.Status.State);
        Assert.Equal("no-osl-1", status.Status.ConnectedServerId);
        Assert.Equal(WindowsNetworkSecurityState.ConnectedSecure, harness.Get<IWindowsNetworkPolicyManager>().SecurityState);
        Assert.True(File.Exists(TunnelState(harness)));
        Assert.Contains(Filters(harness).Filters, filter => filter.Permit && filter.InterfaceIndex >= 1000);
        Assert.Equal(["0.0.0.0/1", "128.0.0.0/1"], Routes(harness).Routes.Select(route => route.Destination + "/" + route.PrefixLength).Order());
    }

    /// <summary>
    /// The only device is revoked through the control plane's HTTP API, using Alice's bearer token,
    /// while the Service is in recovery. The next pass must then end disconnected and open, with
    /// nothing installed.
    /// </summary>
    [Fact]
    public async Task A_device_revoked_before_the_recovery_check_ends_disconnected_with_policy_and_tunnel_gone()
    {
        await using var harness = await StartPaidAsync();
        var (coordinator, _) = await LoseTunnelAsync(harness);
        using var http = new HttpClient { BaseAddress = new Uri("https://localhost/") };
        var login = await http.PostAsJsonAsync("api/auth/login", new ApiLoginRequest { Email = Alice, Password = "alice-password-1" });
        http.DefaultRequestHeaders.Authorization = new("Bearer", (await login.Content.ReadFromJsonAsync<ApiAuthResponse>())!.AccessToken);
        (await http.PostAsJsonAsync("api/vpn/revoke-device", new { DeviceId = Assert.Single(harness.ControlPlane.Devices).Id })).EnsureSuccessStatusCode();

        await coordinator.RunMaintenanceAsync(CancellationToken.None);
        var status = await harness.SendAsync(VpnCommandType.Status);

        Assert.Equal(VpnConnectionState.Disconnected, status.Status.State);
        Assert.Equal("access_revoked", status.Status.WarningCode);
        Assert.Equal(WindowsNetworkSecurityState.DisconnectedOpen, harness.Get<IWindowsNetworkPolicyManager>().SecurityState);
        Assert.False(File.Exists(TunnelState(harness)));
        Assert.Empty(Filters(harness).Filters);
        Assert.Empty(Routes(harness).Routes);
    }

    /// <summary>
    /// The WireGuard state directory is replaced by a plain file, so writing the tunnel config
    /// fails. The reconnect in the next pass fails, and traffic must stay blocked.
    /// </summary>
    [Fact]
    public async Task A_failed_reconnect_keeps_traffic_blocked_until_connect_cleans_up_and_reconnects()
    {
        await using var harness = await StartPaidAsync();
        var (coordinator, _) = await LoseTunnelAsync(harness);
        Directory.Delete(harness.WireGuardStateDirectory, recursive: true);
        await File.WriteAllTextAsync(harness.WireGuardStateDirectory, "the tunnel service cannot be installed");

        await coordinator.RunMaintenanceAsync(CancellationToken.None);
        var revival = await harness.SendAsync(VpnCommandType.Status);
        var securityAfterFailure = harness.Get<IWindowsNetworkPolicyManager>().SecurityState;
        // Removing the file lets the following Connect clean up and bring the tunnel up, ending in
        // ConnectedSecure.
        File.Delete(harness.WireGuardStateDirectory);
        var connect = await harness.SendAsync(VpnCommandType.Connect);

        Assert.Equal(VpnConnectionState.Error, revival.Status.State);
        Assert.StartsWith("Account access is valid", revival.Status.Message);
        Assert.NotEqual(WindowsNetworkSecurityState.DisconnectedOpen, securityAfterFailure);
        Assert.True(connect.Success, connect.Message);
        Assert.Equal(VpnConnectionState.Connected, connect.Status.State);
        Assert.Equal(WindowsNetworkSecurityState.ConnectedSecure, harness.Get<IWindowsNetworkPolicyManager>().SecurityState);
    }
}
