/*
 * Brings an update to the point of install over the pipe, as the Tray would. DownloadAsync checks
 * for an update, downloads the offered candidate and polls Status until the state leaves
 * Downloading. AuthorizeAsync then requests the install and returns the authorization that
 * InstallAppUpdate grants.
 */
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;
using NorbeVio.Tests.Support;

namespace NorbeVio.Tests.Updates;

/// <summary>What the Tray does over the pipe before an install: check, download, and wait for the download to end.</summary>
internal static class AppUpdateSteps
{
    public static async Task<AppUpdateInfo> DownloadAsync(ServiceHarness harness)
    {
        var check = await harness.SendAsync(VpnCommandType.CheckForAppUpdate);
        Assert.Equal(AppUpdateState.UpdateAvailable, check.AppUpdate!.State);
        var download = await harness.SendAsync(VpnCommandType.DownloadAppUpdate, candidateId: check.AppUpdate.CandidateId);
        Assert.True(download.Success, download.Message);
        // 200 polls at 100 ms apart give about twenty seconds before the TimeoutException. Any
        // state other than Downloading ends the wait, failed states included, so callers must
        // assert on the state they expect.
        for (var attempt = 0; attempt < 200; attempt++)
        {
            var update = (await harness.SendAsync(VpnCommandType.Status)).AppUpdate!;
            if (update.State is not AppUpdateState.Downloading)
            {
                return update;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException("The app update download did not end.");
    }

    public static async Task<AppUpdateInstallationInfo> AuthorizeAsync(ServiceHarness harness)
    {
        var ready = await DownloadAsync(harness);
        var install = await harness.SendAsync(VpnCommandType.InstallAppUpdate, candidateId: ready.CandidateId);
        Assert.True(install.Success, install.Message);
        return install.AppUpdateInstallation!;
    }
}
