/*
 * These tests cover the server catalogue and selection through the Service pipe. They check that
 * both persist across a stop and start, that a bad selection is refused, and that an already
 * provisioned device moves to a newly selected server. Each test starts its own harness.
 */
using NorbeVio.Shared.Ipc;
using NorbeVio.Tests.Support;

namespace NorbeVio.Tests.Service;

[Collection(ServiceCollection.Name)]
public sealed class ServerTests
{
    [Fact]
    public async Task The_catalogue_and_the_selection_survive_a_restart()
    {
        await using var harness = await ServiceHarness.StartAsync();

        var update = await harness.SendAsync(VpnCommandType.UpdateServers);
        // "se-sto-1" is the second entry of the catalogue fetched just before.
        var select = await harness.SendAsync(VpnCommandType.SelectServer, serverId: "se-sto-1");
        await harness.StopServiceAsync();
        await harness.StartServiceAsync();
        var list = await harness.SendAsync(VpnCommandType.ListServers);
        var selected = await harness.SendAsync(VpnCommandType.GetSelectedServer);

        Assert.True(update.Success);
        Assert.Equal(["no-osl-1", "se-sto-1"], update.Servers.Select(server => server.Id));
        // The second server's endpoint uses port 51821, while the first server's config in the
        // connection tests uses 51820.
        Assert.Equal("localhost:51821", update.Servers[1].Endpoint);
        Assert.True(select.Success);
        Assert.Equal(["no-osl-1", "se-sto-1"], list.Servers.Select(server => server.Id));
        Assert.True(selected.Success);
        Assert.Equal("se-sto-1", selected.SelectedServer!.Id);
    }

    [Theory]
    [InlineData("atlantis-1", VpnErrorCodes.ServerNotFound)]
    [InlineData("", VpnErrorCodes.ServerIdRequired)]
    public async Task Selecting_a_server_that_is_not_listed_keeps_the_current_one(string serverId, string errorCode)
    {
        await using var harness = await ServiceHarness.StartAsync();
        await harness.SendAsync(VpnCommandType.UpdateServers);

        var response = await harness.SendAsync(VpnCommandType.SelectServer, serverId: serverId);

        Assert.False(response.Success);
        Assert.Equal(errorCode, response.ErrorCode);
        Assert.Equal("no-osl-1", response.SelectedServerId);
    }

    [Fact]
    public async Task A_provisioned_device_moves_to_the_newly_selected_server()
    {
        await using var harness = await ServiceHarness.StartAsync();
        harness.ControlPlane.MarkPaid("alice@example.test");
        await harness.SendAsync(VpnCommandType.UpdateServers);
        await harness.LoginAsync();
        var before = Assert.Single(harness.ControlPlane.Devices);

        // RegisterDevice after the new selection must move the existing device rather than create
        // a second one. The Single check and the unchanged Id prove it.
        await harness.SendAsync(VpnCommandType.SelectServer, serverId: "se-sto-1");
        var register = await harness.SendAsync(VpnCommandType.RegisterDevice);

        var after = Assert.Single(harness.ControlPlane.Devices);
        Assert.Equal("no-osl-1", before.ServerId);
        Assert.True(register.Success);
        Assert.Equal(before.Id, after.Id);
        Assert.Equal("se-sto-1", after.ServerId);
        Assert.Equal(after.AssignedAddress, register.VpnProfile!.AssignedAddress);
        Assert.Contains("stockholm", register.Status.Message);
        // When the move completes, no server-migration.json may remain in the data directory.
        Assert.False(File.Exists(Path.Combine(harness.DataDirectory, "server-migration.json")));
    }
}
