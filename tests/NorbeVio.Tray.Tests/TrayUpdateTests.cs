/*
 * Drives the tray's app-update flow through a scripted reply function. Each command the tray sends
 * is answered with a status reply whose update or installation payload depends on the command
 * type. The tests then check the tray's visible controls, its message text, the commands it sent
 * and the launcher's records. Candidate builds the same candidate-2 update from 1.0.0 to 2.0.0 in
 * either state, so the check, download and install replies agree on the candidate id that the
 * assertions look for.
 */
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

namespace NorbeVio.Tray.Tests;

/// <summary>The update card and the install hand-off, run through TrayApplicationContext with a fake Service.</summary>
public sealed class TrayUpdateTests
{
    /// <summary>
    /// Returned by the fake install authorization, and expected back both in the launcher call and
    /// in the lifecycle command that reports how the install ended.
    /// </summary>
    private const string AuthorizationId = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// The downloaded installer path that a ReadyToInstall candidate carries; the install test
    /// expects the launcher to receive exactly this path together with the authorization id.
    /// </summary>
    private const string SetupPath = "/var/tmp/NorbeVio.Momentum-Setup-winx64.exe";

    /// <summary>
    /// Only a ReadyToInstall candidate gets a downloaded path and Verified authenticity; any other
    /// state leaves the path null and authenticity NotChecked.
    /// </summary>
    private static AppUpdateInfo Candidate(AppUpdateState state) => AppUpdateInfo.ForCandidate(
        state,
        "candidate-2",
        "1.0.0",
        "2.0.0",
        "https://localhost/NorbeVio.Momentum-Setup-winx64.exe",
        new string('a', 64),
        signature: null,
        mandatory: false,
        releaseNotes: null,
        downloadedFilePath: state == AppUpdateState.ReadyToInstall ? SetupPath : null,
        authenticityState: state == AppUpdateState.ReadyToInstall ? AppUpdateAuthenticityState.Verified : AppUpdateAuthenticityState.NotChecked);

    [Fact]
    public void The_update_found_at_start_can_be_put_off_viewed_again_and_downloaded()
    {
        // The check answers with an available candidate and the download answers with the same
        // candidate, now ready. The card therefore moves from download to install with nothing
        // else changing, and every other command gets no update payload.
        TrayHarness.Run(command => TrayHarness.Reply(
            VpnConnectionState.Disconnected,
            update: command.Command switch
            {
                VpnCommandType.CheckForAppUpdate => Candidate(AppUpdateState.UpdateAvailable),
                VpnCommandType.DownloadAppUpdate => Candidate(AppUpdateState.ReadyToInstall),
                _ => null
            }), tray =>
        {
            tray.Pump(() => tray.Shown("_updateCard") && tray.Shown("_downloadButton"));
            Assert.Equal(TrayResources.Format("ResponseUpdateAvailable", "2.0.0"), tray.Field<Label>("_updateMessage").Text);

            // Deferring hides the download button and the card message but keeps a view button,
            // and the deferral text moves to the main message.
            tray.Raise("LaterUpdateRequested", EventArgs.Empty);
            Assert.True(tray.Shown("_viewButton") && !tray.Shown("_downloadButton") && !tray.Shown("_updateMessage"));
            Assert.Equal(TrayResources.Format("ResponseUpdateDeferred", "2.0.0"), tray.Message);

            tray.Raise("ViewUpdateRequested", EventArgs.Empty);
            Assert.True(tray.Shown("_downloadButton") && !tray.Shown("_viewButton"));

            tray.Raise("DownloadUpdateRequested", EventArgs.Empty);
            tray.Pump(() => tray.Shown("_installButton"));
            Assert.Equal(TrayResources.Format("ResponseUpdateReady", "2.0.0"), tray.Message);
            // Exactly one download command is sent, and it names the candidate id from the check
            // reply.
            Assert.Equal("candidate-2", Assert.Single(tray.Client.SentOf(VpnCommandType.DownloadAppUpdate)).AppUpdateCandidateId);
        });
    }

    [Fact]
    public void Check_for_updates_when_up_to_date_says_so()
    {
        // Only the check command carries an up-to-date payload, with equal current and latest
        // versions.
        TrayHarness.Run(command => TrayHarness.Reply(
            VpnConnectionState.Disconnected,
            update: command.Command == VpnCommandType.CheckForAppUpdate ? AppUpdateInfo.UpToDate("1.0.0", "1.0.0") : null), tray =>
        {
            // Waits for the start-up check so that the manual check raised next comes after it.
            tray.Pump(() => tray.Client.SentOf(VpnCommandType.CheckForAppUpdate).Length == 1);

            tray.Raise("CheckForUpdatesRequested", EventArgs.Empty);

            tray.Pump(() => tray.Message == TrayResources.Get("ResponseNoUpdateAvailable"));
            // Passes as long as the card and the download button are not both shown.
            Assert.False(tray.Shown("_updateCard") && tray.Shown("_downloadButton"));
        });
    }

    /// <summary>
    /// Each row pairs a launch disposition, given as its integer value and cast below, with the
    /// lifecycle command the tray is expected to send about the authorization and the message box
    /// text it should show.
    /// </summary>
    [Theory]
    [InlineData(0, VpnCommandType.ReportAppUpdateInstallerExited, "ErrorUpdateInstallationFailed")]
    [InlineData(1, VpnCommandType.ReleaseAppUpdateInstall, "ResponseUpdateUacCanceled")]
    [InlineData(2, VpnCommandType.ReleaseAppUpdateInstallLaunchFailure, "ErrorUpdateInstallationFailed")]
    public void Install_hands_the_authorized_installer_to_the_helper_and_tells_the_service_how_it_ended(
        int launchDisposition, VpnCommandType lifecycleCommand, string messageKey)
    {
        var launch = (AppUpdateInstallerLaunchDisposition)launchDisposition;
        // The start-up check already reports a ready candidate, so the install button appears
        // without a download step. The install command is granted an authorization that expires
        // five minutes after the reply is built.
        TrayHarness.Run(command => command.Command switch
        {
            VpnCommandType.CheckForAppUpdate => TrayHarness.Reply(VpnConnectionState.Disconnected, update: Candidate(AppUpdateState.ReadyToInstall)),
            VpnCommandType.InstallAppUpdate => TrayHarness.Reply(VpnConnectionState.Disconnected, installation: new AppUpdateInstallationInfo
            {
                State = AppUpdateInstallationState.Authorized,
                AuthorizationId = AuthorizationId,
                CandidateId = "candidate-2",
                ExpectedVersion = "2.0.0",
                ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(5)
            }),
            _ => TrayHarness.Reply(VpnConnectionState.Disconnected)
        }, tray =>
        {
            // Set before anything is pumped, so the launcher already answers with the chosen
            // disposition when install is raised.
            tray.Launcher.Disposition = launch;
            tray.Pump(() => tray.Shown("_installButton"));

            tray.Raise("InstallUpdateRequested", EventArgs.Empty);
            tray.Pump(() => tray.Launcher.Launches.Count == 1);
            // Only the started case has a process to end here; the other dispositions reach the
            // message box without an exit.
            if (launch == AppUpdateInstallerLaunchDisposition.Started)
            {
                tray.Launcher.Process.Exit();
            }

            // A single message box marks the end of the hand-off in every row, so the assertions
            // after it see the finished lifecycle.
            tray.Pump(() => tray.MessageBoxes.Count == 1);
            Assert.Equal((AuthorizationId, SetupPath), tray.Launcher.Launches[0]);
            Assert.Equal("candidate-2", Assert.Single(tray.Client.SentOf(VpnCommandType.InstallAppUpdate)).AppUpdateCandidateId);
            Assert.Equal(AuthorizationId, Assert.Single(tray.Client.SentOf(lifecycleCommand)).AppUpdateInstallAuthorizationId);
            Assert.Equal(TrayResources.Get(messageKey), tray.MessageBoxes[0]);
        });
    }
}
