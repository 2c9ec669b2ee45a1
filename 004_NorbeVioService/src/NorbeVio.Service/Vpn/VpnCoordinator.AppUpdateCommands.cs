/*
 * Handles the app update commands: checking for an update, starting a background download,
 * authorizing an install and confirming that the installer started. The check, download and
 * install commands run under _appUpdateLock, so each sees one consistent snapshot of the update
 * state and its candidate. Download and install go through WithCurrentCandidateAsync, which
 * rejects a client's candidate id once it no longer matches the current candidate. The download
 * then runs as a detached task that writes its outcome under _stateLock, and only while its
 * candidate is still current. A successful authorization returns an installation that
 * ConfirmAppUpdateInstallStartedAsync later confirms by its authorization id.
 */
using System.Text.Json;
using NorbeVio.Service.Updates;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Vpn;

public sealed partial class VpnCoordinator
{
    private async Task<VpnResponse> CheckForAppUpdateAsync(string? requestedBy, CancellationToken cancellationToken)
    {
        await _appUpdateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // While an install handoff is active, the check is refused before the update client is
            // called, so the state of the update being installed is not touched.
            if (IsAppUpdateInstallationHandoffActive())
            {
                return CreateResponse(false, "An app update is being installed.", VpnErrorCodes.AppUpdateInstallInProgress);
            }

            _logger.LogInformation("Checking for an app update. RequestedBy={RequestedBy}.", requestedBy);
            var result = await _updateClient.CheckForUpdateAsync(cancellationToken).ConfigureAwait(false);
            // The support policy is applied only when the response carries one and a policy store
            // exists; otherwise the version support status stays as it was.
            if (result.SupportPolicy is not null && _appSupportPolicyStore is not null)
            {
                var applied = await _appSupportPolicyStore.ApplyAsync(result.SupportPolicy, cancellationToken).ConfigureAwait(false);
                UpdateAppVersionSupportStatus(applied.Decision);
            }

            var (current, currentCandidate, _) = GetAppUpdateCandidateSnapshot();
            // A download that is running or ready survives a check that finds the same candidate
            // again. For example, if the state is ReadyToInstall for candidate X and the check
            // returns X, the current info is returned unchanged. If the check returns a different
            // candidate or none, ApplyAppUpdateDiscovery replaces it.
            var update = current.State is AppUpdateState.Downloading or AppUpdateState.ReadyToInstall
                         && result.Candidate is not null && result.Candidate == currentCandidate
                ? current
                : ApplyAppUpdateDiscovery(result, current);
            // Any state other than UpToDate or RequiredUpdateAvailable falls to the generic
            // "available" message.
            return CreateResponse(
                true,
                update.State switch
                {
                    AppUpdateState.UpToDate => "NorbeVio is up to date.",
                    AppUpdateState.RequiredUpdateAvailable => $"Required update {update.LatestVersion} is available.",
                    _ => $"Update {update.LatestVersion} is available."
                },
                appUpdate: update);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or InvalidDataException or IOException or JsonException or UnauthorizedAccessException
            || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Only network, data, IO, JSON and access errors are handled here, plus timeouts,
            // which arrive as a TaskCanceledException while the caller's token is not cancelled.
            // Caller cancellation and every other exception propagate, and the finally block still
            // releases the lock.
            _logger.LogWarning(ex, "The app update check failed.");
            var current = GetAppUpdate();
            // A failed check keeps a download that is running or ready; in any other state the
            // candidate is dropped and CheckFailed is recorded with the installed version.
            if (current.State is not (AppUpdateState.Downloading or AppUpdateState.ReadyToInstall))
            {
                ClearAppUpdateCandidate(AppUpdateInfo.CheckFailed(current.CurrentVersion));
            }

            return CreateResponse(false, "NorbeVio could not check for updates.", VpnErrorCodes.AppUpdateCheckFailed);
        }
        finally
        {
            _appUpdateLock.Release();
        }
    }

    /// <summary>Runs an app update command on the candidate the client names, when it is still the current one.</summary>
    private async Task<VpnResponse> WithCurrentCandidateAsync(
        string? candidateId,
        Func<AppUpdateInfo, AppUpdateCandidate, string, Task<VpnResponse>> command,
        CancellationToken cancellationToken)
    {
        // A blank id is rejected before the lock is awaited, so it never waits behind another
        // update command.
        if (string.IsNullOrWhiteSpace(candidateId))
        {
            return CreateResponse(false, "No app update is selected.", VpnErrorCodes.AppUpdateCandidateRequired);
        }

        await _appUpdateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var (update, candidate, currentId) = GetAppUpdateCandidateSnapshot();
            // Ids are compared ordinally, and a mismatch or a missing candidate is reported as
            // stale. The command runs while the lock is still held, so the state it acts on cannot
            // change underneath it.
            return candidate is null || !string.Equals(currentId, candidateId, StringComparison.Ordinal)
                ? CreateResponse(false, "The app update changed. Check for updates again.", VpnErrorCodes.AppUpdateCandidateStale)
                : await command(update, candidate, candidateId).ConfigureAwait(false);
        }
        finally
        {
            _appUpdateLock.Release();
        }
    }

    private Task<VpnResponse> DownloadAppUpdateAsync(string? candidateId, CancellationToken cancellationToken) =>
        WithCurrentCandidateAsync(candidateId, (update, candidate, id) =>
        {
            // A repeated download request reports the existing progress instead of starting a
            // second download.
            if (update.State is AppUpdateState.Downloading or AppUpdateState.ReadyToInstall)
            {
                return Task.FromResult(CreateResponse(true, update.State == AppUpdateState.Downloading ? "The update is downloading." : "The update is ready to install."));
            }

            // Downloading is recorded before the task starts, so a request that takes the lock
            // next already sees Downloading and returns early.
            var downloading = BuildCandidateUpdate(candidate, id, AppUpdateState.Downloading);
            SetAppUpdate(downloading);
            // The task is not awaited; it is handed to SetAppUpdateDownloadTask, and the command
            // returns at once.
            SetAppUpdateDownloadTask(DownloadAppUpdateInBackgroundAsync(candidate, id));
            return Task.FromResult(CreateResponse(true, $"Downloading update {candidate.Version}.", appUpdate: downloading));
        }, cancellationToken);

    private async Task DownloadAppUpdateInBackgroundAsync(AppUpdateCandidate candidate, string candidateId)
    {
        // Yielding hands control back before any download work runs, so the call in
        // DownloadAppUpdateAsync returns without doing that work while the lock is held.
        await Task.Yield();
        AppUpdateInfo outcome;
        try
        {
            // The shutdown token is used instead of a request token, so the download outlives the
            // request that started it.
            var download = await _updateClient.DownloadAndVerifyAsync(candidate, _appUpdateShutdown.Token).ConfigureAwait(false);
            outcome = BuildCandidateUpdate(candidate, candidateId, AppUpdateState.ReadyToInstall, download.FilePath, download.AuthenticityState);
            _logger.LogInformation("App update {Version} is downloaded and verified. Authenticity={Authenticity}.", candidate.Version, download.AuthenticityState);
        }
        catch (AppUpdateAuthenticityException ex)
        {
            _logger.LogWarning(ex, "The downloaded app update failed authenticity verification.");
            outcome = BuildCandidateUpdate(candidate, candidateId, AppUpdateState.VerificationFailed, authenticityState: ex.State);
        }
        catch (Exception ex)
        {
            // Any other exception, including cancellation by the shutdown token, ends as
            // DownloadFailed.
            _logger.LogWarning(ex, "The app update download failed.");
            outcome = BuildCandidateUpdate(candidate, candidateId, AppUpdateState.DownloadFailed);
        }

        lock (_stateLock)
        {
            // If a later check cleared or replaced the candidate, this outcome is dropped, so a
            // stale download cannot overwrite newer state.
            if (string.Equals(_appUpdateCandidateId, candidateId, StringComparison.Ordinal))
            {
                _appUpdate = outcome;
            }
        }
    }

    private Task<VpnResponse> InstallAppUpdateAsync(string? candidateId, CancellationToken cancellationToken) =>
        WithCurrentCandidateAsync(candidateId, async (update, candidate, id) =>
        {
            // Installing needs both the ReadyToInstall state and a non-blank downloaded file path.
            if (update.State != AppUpdateState.ReadyToInstall || string.IsNullOrWhiteSpace(update.DownloadedFilePath))
            {
                return CreateResponse(false, "The app update is not ready to install.", VpnErrorCodes.AppUpdateNotReady);
            }

            if (_appUpdateInstallManager is null)
            {
                return CreateResponse(false, "App update installation is unavailable.", VpnErrorCodes.AppUpdateInstallUnavailable);
            }

            var result = await _appUpdateInstallManager
                .AuthorizeAsync(candidate, id, update.DownloadedFilePath, cancellationToken)
                .ConfigureAwait(false);
            switch (result.Failure)
            {
                case AppUpdateInstallAuthorizationFailure.None:
                    // The record is copied with the installation attached, so the client gets what
                    // it needs to start the installer.
                    return CreateResponse(true, "The app update installation is authorized.") with
                    {
                        AppUpdateInstallation = result.Installation
                    };
                case AppUpdateInstallAuthorizationFailure.AlreadyInProgress:
                    return CreateResponse(false, "An app update is already being installed.", VpnErrorCodes.AppUpdateInstallInProgress);
                case AppUpdateInstallAuthorizationFailure.CandidateNoLongerNewer:
                    // The manager reports the installed version, which becomes the UpToDate state,
                    // and the candidate is dropped.
                    ClearAppUpdateCandidate(AppUpdateInfo.UpToDate(result.InstalledVersion, candidate.Version));
                    return CreateResponse(false, "This update is no longer newer than the installed version.", VpnErrorCodes.AppUpdateCandidateStale);
                case AppUpdateInstallAuthorizationFailure.VerificationFailed:
                    // After a failed verification the state is no longer ReadyToInstall, so a
                    // repeated install is refused as not ready, while a new download request is
                    // accepted.
                    var failed = BuildCandidateUpdate(candidate, id, AppUpdateState.VerificationFailed, authenticityState: result.AuthenticityState);
                    SetAppUpdate(failed);
                    return CreateResponse(false, "The downloaded update changed and will not be installed.", VpnErrorCodes.AppUpdateInstallVerificationFailed, appUpdate: failed);
                // Any other failure value, including ones added later, falls back to a generic
                // authorization failure.
                default:
                    return CreateResponse(false, "The app update installation could not be authorized.", VpnErrorCodes.AppUpdateInstallAuthorizationFailed);
            }
        }, cancellationToken);

    private async Task<VpnResponse> ConfirmAppUpdateInstallStartedAsync(string? authorizationId, CancellationToken cancellationToken)
    {
        if (_appUpdateInstallManager is null)
        {
            return CreateResponse(false, "App update installation is unavailable.", VpnErrorCodes.AppUpdateInstallUnavailable);
        }

        // A null id is passed on as an empty string, and the manager decides whether it is valid;
        // its error code is returned as given.
        var result = await _appUpdateInstallManager
            .ConfirmStartedAsync(authorizationId ?? string.Empty, cancellationToken)
            .ConfigureAwait(false);
        if (!result.Success)
        {
            return CreateResponse(false, "The app update installation authorization is invalid.", result.ErrorCode);
        }

        // The installation is recorded only after the manager confirms the authorization.
        SetAppUpdateInstallation(result.Installation);
        return CreateResponse(true, "The app update installer started.") with { AppUpdateInstallation = result.Installation };
    }
}
