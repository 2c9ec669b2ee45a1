/*
 * Tests of CheckForAppUpdate through ServiceHarness: how the offer from the update server maps to
 * a state, the failure when that server is gone, and how a minimum supported version above this
 * build blocks Connect.
 */
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;
using NorbeVio.Tests.Support;

namespace NorbeVio.Tests.Service;

[Collection(ServiceCollection.Name)]
public sealed class AppUpdateCheckTests
{
    /// <summary>
    /// Version 1.1.0 yields an update and 1.0.0 yields UpToDate. The mandatory flag alone separates
    /// a required update from an optional one.
    /// </summary>
    [Theory]
    [InlineData("1.1.0", false, AppUpdateState.UpdateAvailable)]
    [InlineData("1.1.0", true, AppUpdateState.RequiredUpdateAvailable)]
    [InlineData("1.0.0", false, AppUpdateState.UpToDate)]
    public async Task A_check_reports_what_the_update_server_offers(string version, bool mandatory, AppUpdateState expected)
    {
        await using var harness = await ServiceHarness.StartAsync();
        harness.ControlPlane.SetUpdateOffer(version, mandatory, minimumSupportedVersion: null);

        var response = await harness.SendAsync(VpnCommandType.CheckForAppUpdate);

        Assert.True(response.Success, response.Message);
        Assert.Equal(expected, response.AppUpdate!.State);
        Assert.True(response.AppUpdate.HasValidStateShape());
        // A candidate id is present exactly when the state is not UpToDate.
        Assert.Equal(expected != AppUpdateState.UpToDate, response.AppUpdate.CandidateId is not null);
    }

    [Fact]
    public async Task A_check_without_the_update_server_fails()
    {
        await using var harness = await ServiceHarness.StartAsync();
        // Disposing the fake control plane removes the update server. The response still carries
        // an AppUpdate in the CheckFailed state.
        await harness.ControlPlane.DisposeAsync();

        var response = await harness.SendAsync(VpnCommandType.CheckForAppUpdate);

        Assert.False(response.Success);
        Assert.Equal(VpnErrorCodes.AppUpdateCheckFailed, response.ErrorCode);
        Assert.Equal(AppUpdateState.CheckFailed, response.AppUpdate!.State);
    }

    [Fact]
    public async Task A_minimum_version_above_this_one_is_shown_and_blocks_connect()
    {
        await using var harness = await ServiceHarness.StartAsync();
        harness.ControlPlane.MarkPaid("alice@example.test");
        harness.ControlPlane.SetUpdateOffer("1.1.0", mandatory: true, minimumSupportedVersion: "1.1.0");
        // Servers are refreshed and a paid account is signed in first, so Connect can fail only
        // because of the version support check.
        await harness.SendAsync(VpnCommandType.UpdateServers);
        await harness.LoginAsync();

        var check = await harness.SendAsync(VpnCommandType.CheckForAppUpdate);
        var connect = await harness.SendAsync(VpnCommandType.Connect);

        Assert.Equal(AppVersionSupportState.Unsupported, check.Status.AppVersionSupport);
        Assert.False(connect.Success);
        Assert.Equal(VpnErrorCodes.AppVersionUnsupported, connect.ErrorCode);
    }
}
