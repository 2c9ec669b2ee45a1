/*
 * Drives the Service's app update install flow end to end. A downloaded candidate is authorized
 * once through InstallAppUpdate. The helper-only steps (prepare launch, confirm started, report
 * exit) are then sent straight to VpnCoordinator under the TrustedElevatedUpdateHandoff context,
 * while pipe clients may request, release and report. The tests cover release and retry, an
 * installer changed after authorization, an authorization kept across a Service restart, the
 * refusal of helper-only commands on the pipe, and a served installer that fails its hash check.
 */
using NorbeVio.Service.Vpn;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;
using NorbeVio.Shared.Update;
using NorbeVio.Tests.Support;

namespace NorbeVio.Tests.Updates;

[Collection(ServiceCollection.Name)]
public sealed class AppUpdateInstallTests
{
    /// <summary>
    /// Calls the coordinator in process with the trusted handoff context, bypassing the pipe.
    /// Sending the same commands over the pipe is refused, as
    /// The_trusted_only_commands_are_refused_on_the_pipe shows.
    /// </summary>
    private static Task<VpnResponse> SendTrustedAsync(ServiceHarness harness, VpnCommandType command, string authorizationId, int? exitCode = null) =>
        ((VpnCoordinator)harness.Services.GetService(typeof(VpnCoordinator))!).ExecuteAsync(
            new VpnCommand { Command = command, AppUpdateInstallAuthorizationId = authorizationId, AppUpdateInstallerExitCode = exitCode },
            VpnCommandExecutionContext.TrustedElevatedUpdateHandoff,
            CancellationToken.None);

    [Fact]
    public async Task A_downloaded_candidate_is_authorized_once_and_an_unknown_candidate_is_refused()
    {
        await using var harness = await ServiceHarness.StartAsync();
        var ready = await AppUpdateSteps.DownloadAsync(harness);
        Assert.Equal(AppUpdateState.ReadyToInstall, ready.State);
        Assert.Equal(AppUpdateAuthenticityState.NotRequired, ready.AuthenticityState);
        // This staging policy uses a fixed artifact resolver over the Service's Updates folder. It
        // checks that the downloaded path is one the policy accepts as a staged installer.
        var staged = new AppUpdateStagingPolicy(_ => new AppUpdateVerifiedArtifact("NorbeVio", "setup.exe"), Path.Combine(harness.DataDirectory, "Updates"));
        Assert.True(staged.IsStagedInstaller(ready.DownloadedFilePath!));

        // The order matters. A random candidate id is stale, the real one is authorized, and
        // asking again for it is refused because an install is now in progress.
        var unknown = await harness.SendAsync(VpnCommandType.InstallAppUpdate, candidateId: Guid.NewGuid().ToString("N"));
        var install = await harness.SendAsync(VpnCommandType.InstallAppUpdate, candidateId: ready.CandidateId);
        var again = await harness.SendAsync(VpnCommandType.InstallAppUpdate, candidateId: ready.CandidateId);

        Assert.Equal(VpnErrorCodes.AppUpdateCandidateStale, unknown.ErrorCode);
        Assert.True(install.Success, install.Message);
        Assert.Equal(AppUpdateInstallationState.Authorized, install.AppUpdateInstallation!.State);
        Assert.True(install.AppUpdateInstallation.HasValidShape());
        Assert.Equal("1.1.0", install.AppUpdateInstallation.ExpectedVersion);
        Assert.Equal(VpnErrorCodes.AppUpdateInstallInProgress, again.ErrorCode);
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(1, false)]
    public async Task The_trusted_helper_launches_the_reverified_installer_and_its_exit_report_ends_the_authorization(int exitCode, bool succeeded)
    {
        await using var harness = await ServiceHarness.StartAsync();
        var authorized = await AppUpdateSteps.AuthorizeAsync(harness);
        var installerPath = (await harness.SendAsync(VpnCommandType.Status)).AppUpdate!.DownloadedFilePath!;

        // The steps run in order. Prepare moves the authorization to Launching, Confirm moves it
        // to Starting, and the exit report ends it, so the repeated report finds no valid
        // authorization.
        var launch = await SendTrustedAsync(harness, VpnCommandType.PrepareAppUpdateInstallLaunch, authorized.AuthorizationId);
        var started = await SendTrustedAsync(harness, VpnCommandType.ConfirmAppUpdateInstallStarted, authorized.AuthorizationId);
        var exited = await SendTrustedAsync(harness, VpnCommandType.ReportAppUpdateInstallerExited, authorized.AuthorizationId, exitCode);
        var repeated = await SendTrustedAsync(harness, VpnCommandType.ReportAppUpdateInstallerExited, authorized.AuthorizationId, exitCode);

        Assert.Equal(AppUpdateInstallationState.Launching, launch.AppUpdateInstallation!.State);
        Assert.Equal(installerPath, launch.AppUpdateInstallation.InstallerFilePath);
        Assert.True(launch.AppUpdateInstallation.HasValidShape());
        Assert.Equal(AppUpdateInstallationState.Starting, started.AppUpdateInstallation!.State);
        Assert.Equal(succeeded, exited.Success);
        Assert.Equal(succeeded ? null : VpnErrorCodes.AppUpdateInstallFailed, exited.ErrorCode);
        Assert.Equal(VpnErrorCodes.AppUpdateInstallAuthorizationInvalid, repeated.ErrorCode);
        // Exit code 0 leaves no installer on disk, while a nonzero code keeps the file.
        Assert.Equal(!succeeded, File.Exists(installerPath));
    }

    [Theory]
    [InlineData(VpnCommandType.ReleaseAppUpdateInstall)]
    [InlineData(VpnCommandType.ReleaseAppUpdateInstallLaunchFailure)]
    public async Task A_canceled_or_failed_launch_releases_the_authorization_and_the_update_can_be_retried(VpnCommandType release)
    {
        await using var harness = await ServiceHarness.StartAsync();
        var authorized = await AppUpdateSteps.AuthorizeAsync(harness);

        // The release goes over the ordinary pipe client, not the trusted path. Afterwards the old
        // id is invalid for Prepare, but the same candidate can be authorized again.
        var released = await harness.Client.SendAsync(new VpnCommand { Command = release, AppUpdateInstallAuthorizationId = authorized.AuthorizationId });
        var stale = await SendTrustedAsync(harness, VpnCommandType.PrepareAppUpdateInstallLaunch, authorized.AuthorizationId);
        var retry = await harness.SendAsync(VpnCommandType.InstallAppUpdate, candidateId: authorized.CandidateId);

        Assert.True(released.Success, released.Message);
        Assert.Equal(VpnErrorCodes.AppUpdateInstallAuthorizationInvalid, stale.ErrorCode);
        Assert.True(retry.Success, retry.Message);
        // The retry gets a new authorization id rather than reviving the released one.
        Assert.NotEqual(authorized.AuthorizationId, retry.AppUpdateInstallation!.AuthorizationId);
    }

    [Fact]
    public async Task An_installer_changed_after_authorization_is_not_launched()
    {
        await using var harness = await ServiceHarness.StartAsync();
        var authorized = await AppUpdateSteps.AuthorizeAsync(harness);
        var installerPath = (await harness.SendAsync(VpnCommandType.Status)).AppUpdate!.DownloadedFilePath!;
        // Appending changes the installer after authorization. The launch must then fail
        // re-verification, set the update to VerificationFailed and delete the file.
        await File.AppendAllTextAsync(installerPath, "tampered");

        var launch = await SendTrustedAsync(harness, VpnCommandType.PrepareAppUpdateInstallLaunch, authorized.AuthorizationId);

        Assert.Equal(VpnErrorCodes.AppUpdateInstallVerificationFailed, launch.ErrorCode);
        Assert.Equal(AppUpdateState.VerificationFailed, launch.AppUpdate!.State);
        Assert.False(File.Exists(installerPath));
    }

    [Fact]
    public async Task An_authorization_claimed_for_launch_outlives_a_service_restart_until_the_exit_report()
    {
        await using var harness = await ServiceHarness.StartAsync();
        var authorized = await AppUpdateSteps.AuthorizeAsync(harness);
        // Prepare claims the authorization for launch. The restart below reuses the same
        // DataDirectory, and the new host still reports the install as Starting.
        await SendTrustedAsync(harness, VpnCommandType.PrepareAppUpdateInstallLaunch, authorized.AuthorizationId);

        await harness.StopServiceAsync();
        await harness.StartServiceAsync();
        var status = await harness.SendAsync(VpnCommandType.Status);
        var blockedCheck = await harness.SendAsync(VpnCommandType.CheckForAppUpdate);
        // The exit report comes over the pipe after the restart. Code 2 ends the authorization as
        // failed, and only then is a new update check accepted.
        var exited = await harness.Client.SendAsync(new VpnCommand
        {
            Command = VpnCommandType.ReportAppUpdateInstallerExited,
            AppUpdateInstallAuthorizationId = authorized.AuthorizationId,
            AppUpdateInstallerExitCode = 2
        });

        Assert.Equal(AppUpdateInstallationState.Starting, status.AppUpdateInstallation!.State);
        Assert.Equal(VpnErrorCodes.AppUpdateInstallInProgress, blockedCheck.ErrorCode);
        Assert.Equal(VpnErrorCodes.AppUpdateInstallFailed, exited.ErrorCode);
        Assert.True((await harness.SendAsync(VpnCommandType.CheckForAppUpdate)).Success);
    }

    [Theory]
    [InlineData(VpnCommandType.PrepareAppUpdateInstallLaunch)]
    [InlineData(VpnCommandType.ConfirmAppUpdateInstallStarted)]
    public async Task The_trusted_only_commands_are_refused_on_the_pipe(VpnCommandType command)
    {
        await using var harness = await ServiceHarness.StartAsync();
        var authorized = await AppUpdateSteps.AuthorizeAsync(harness);

        var response = await harness.Client.SendAsync(new VpnCommand { Command = command, AppUpdateInstallAuthorizationId = authorized.AuthorizationId });

        Assert.False(response.Success);
        Assert.Equal("app_update_handoff_client_untrusted", response.ErrorCode);
    }

    [Fact]
    public async Task A_served_installer_whose_hash_differs_from_the_manifest_is_refused_and_not_kept()
    {
        await using var harness = await ServiceHarness.StartAsync();
        // From here on, the control plane serves installer bytes that do not match the manifest's
        // hash.
        harness.ControlPlane.ServeTamperedInstaller(true);

        var outcome = await AppUpdateSteps.DownloadAsync(harness);

        // Either failure state is accepted. The test only requires that the download does not end
        // ready to install.
        Assert.Contains(outcome.State, new[] { AppUpdateState.DownloadFailed, AppUpdateState.VerificationFailed });
        var updates = Path.Combine(harness.DataDirectory, "Updates");
        // No NorbeVio-Update-* file may remain, and a missing Updates folder counts as empty.
        Assert.Empty(Directory.Exists(updates) ? Directory.GetFiles(updates, "NorbeVio-Update-*") : []);
    }
}
