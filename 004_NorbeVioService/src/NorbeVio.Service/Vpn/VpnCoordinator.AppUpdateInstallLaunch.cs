/*
 * Handles the three steps of handing a verified app update installer to an elevated helper:
 * authorizing the launch, releasing the authorization when the launch does not happen, and
 * recording the installer's exit. Each method passes the authorization id to the app update
 * install manager and turns its result into a VpnResponse. The published installation state
 * changes only after the manager accepts the call. A launch is authorized only for a client whose
 * execution context marks it as a trusted, elevated update handoff.
 */
using NorbeVio.Service.Api;
using NorbeVio.Service.Updates;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Vpn;

public sealed partial class VpnCoordinator
{
    /// <summary>
    /// Returns success only when the manager moves the installation into Launching with an
    /// installer path and a valid shape. A verification failure marks the current candidate as
    /// failed. Any other failure becomes an authorization error.
    /// </summary>
    private async Task<VpnResponse> PrepareAppUpdateInstallLaunchAsync(
        string? authorizationId,
        VpnCommandExecutionContext executionContext,
        CancellationToken cancellationToken)
    {
        // This check runs before the manager is called, so an untrusted client can never change
        // the authorization state.
        if (!executionContext.IsTrustedElevatedUpdateHandoff)
        {
            _logger.LogWarning(
                "Rejected an app update launch claim from an untrusted or unelevated pipe client.");
            return CreateResponse(
                success: false,
                message: "The app update launch authorization is unavailable to this process.",
                errorCode: "app_update_handoff_client_untrusted");
        }

        if (_appUpdateInstallManager is null)
        {
            return CreateResponse(false, "App update installation is unavailable.", "app_update_install_unavailable");
        }

        var prepareResult = await _appUpdateInstallManager
            .PrepareLaunchAsync(authorizationId, cancellationToken)
            .ConfigureAwait(false);
        // All four conditions must hold. A successful prepare whose installation is not Launching,
        // has no installer path, or fails HasValidShape falls through to the generic authorization
        // error.
        if (prepareResult.Success
            && prepareResult.Installation is { State: AppUpdateInstallationState.Launching } installation
            && installation.InstallerFilePath is not null
            && installation.HasValidShape())
        {
            return CreateResponse(
                true,
                "The elevated handoff helper may launch the exact reverified app update installer.") with
            {
                AppUpdateInstallation = installation
            };
        }

        // This branch applies only when the manager reports VerificationFailed and a candidate
        // with a non-blank id is still cached. Without such a candidate, the failure is reported
        // as an ordinary authorization failure.
        if (prepareResult.Failure is AppUpdateInstallAuthorizationFailure.VerificationFailed
            && GetAppUpdateCandidateSnapshot() is var (updateSnapshot, verifiedCandidate, verifiedCandidateId)
            && verifiedCandidate is not null
            && !string.IsNullOrWhiteSpace(verifiedCandidateId))
        {
            // A failure that was never checked for authenticity is recorded as UntrustedPublicKey,
            // so the failed update never claims a NotChecked authenticity state.
            var verificationStatus = prepareResult.AuthenticityState is AppUpdateAuthenticityState.NotChecked
                ? AppUpdateAuthenticityState.UntrustedPublicKey
                : prepareResult.AuthenticityState;
            var failedUpdate = BuildCandidateUpdate(
                verifiedCandidate,
                verifiedCandidateId,
                AppUpdateState.VerificationFailed,
                authenticityState: verificationStatus);
            SetAppUpdate(failedUpdate);
            // The pending installation is cleared together with marking the update failed, so
            // clients do not see an installation for an update that will not be installed.
            SetAppUpdateInstallation(null);
            return CreateResponse(
                false,
                "The NorbeVio update changed before launch and will not be installed.",
                "app_update_install_verification_failed",
                appUpdate: failedUpdate);
        }

        var errorCode = prepareResult.Failure is AppUpdateInstallAuthorizationFailure.InvalidAuthorization
            ? "app_update_install_authorization_invalid"
            : "app_update_install_authorization_failed";
        return CreateResponse(false, "The app update installation authorization is invalid or stale.", errorCode);
    }

    private async Task<VpnResponse> ReleaseAppUpdateInstallAsync(
        string? authorizationId,
        AppUpdateInstallReleaseReason reason,
        CancellationToken cancellationToken)
    {
        if (_appUpdateInstallManager is null)
        {
            return CreateResponse(false, "App update installation is unavailable.", "app_update_install_unavailable");
        }

        var result = await _appUpdateInstallManager
            .ReleaseAsync(authorizationId, reason, cancellationToken)
            .ConfigureAwait(false);
        if (!result.Success)
        {
            return CreateResponse(false, "The app update installation authorization is invalid.", result.ErrorCode);
        }

        // The published installation is cleared only after the manager accepts the release. A
        // rejected id leaves the current installation visible.
        SetAppUpdateInstallation(null);
        return CreateResponse(
            true,
            reason is AppUpdateInstallReleaseReason.UacCanceled
                ? "App update elevation was canceled. The verified update can be retried."
                : "App update launch failed. The verified update can be retried.");
    }

    private async Task<VpnResponse> ReportAppUpdateInstallerExitedAsync(
        string? authorizationId,
        int? installerExitCode,
        CancellationToken cancellationToken)
    {
        if (_appUpdateInstallManager is null)
        {
            return CreateResponse(false, "App update installation is unavailable.", "app_update_install_unavailable");
        }

        var result = await _appUpdateInstallManager
            .ReportInstallerExitedAsync(authorizationId, installerExitCode, cancellationToken)
            .ConfigureAwait(false);
        if (!result.Success)
        {
            return CreateResponse(false, "The app update installation authorization is invalid.", result.ErrorCode);
        }

        // The manager's installation is published before its state is checked. A null
        // installation, or any state other than Succeeded, is reported as a failed install with a
        // retry message.
        SetAppUpdateInstallation(result.Installation);
        if (result.Installation?.State == AppUpdateInstallationState.Succeeded)
        {
            return CreateResponse(true, "The app update installation completed.");
        }

        return CreateResponse(
            false,
            "The app update installation did not complete. The verified update can be retried.",
            "app_update_install_failed");
    }
}
