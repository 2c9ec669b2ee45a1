/*
 * Turns a service reply into the single line of localized text the tray shows. A failed reply is
 * described by its error code, whatever command was sent. A successful reply is described by its
 * command type: update, server-list, selection and login replies read their payload, and the
 * remaining commands defer to the status presentation. Error codes map many-to-one onto resource
 * keys, and unknown or missing codes fall back to a generic message.
 */
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

namespace NorbeVio.Tray;

internal static class TrayResponsePresentation
{
    /// <summary>
    /// The command matters only when Success is true; otherwise only the error code decides the
    /// text.
    /// </summary>
    public static string GetDisplayMessage(VpnCommandType command, VpnResponse response)
    {
        // Failure wins: even a command with its own success text, such as Login, shows only the
        // error-code text when Success is false.
        if (!response.Success)
        {
            // A null or unrecognized code still yields text, the generic error, through
            // GetErrorMessage's fallback arm.
            return GetErrorMessage(response.ErrorCode);
        }

        // Only successful replies reach this switch. Server list and update replies use the
        // singular key only for exactly one server: a count of 1 gives ResponseServerUpdated,
        // while 0 or 3 give ResponseServersUpdated with that count. A selection reply without a
        // SelectedServer gets the generic selection text. A login reply prefers response.Account
        // and otherwise uses the account from the status snapshot. Any unlisted command, such as
        // Status, shows the connection status.
        return command switch
        {
            VpnCommandType.CheckForAppUpdate => GetAppUpdateMessage(response.AppUpdate),
            VpnCommandType.DownloadAppUpdate => TrayResources.Get("ResponseUpdateElevationRequested"),
            VpnCommandType.InstallAppUpdate => TrayResources.Get("ResponseUpdateInstallationStarting"),
            VpnCommandType.ReleaseAppUpdateInstall => TrayResources.Get("ResponseUpdateUacCanceled"),
            VpnCommandType.ReportAppUpdateInstallerExited => TrayResources.Get("ErrorUpdateInstallationFailed"),
            VpnCommandType.ListServers or VpnCommandType.UpdateServers =>
                TrayResources.Format(
                    response.Servers.Count == 1 ? "ResponseServerUpdated" : "ResponseServersUpdated",
                    response.Servers.Count),
            VpnCommandType.SelectServer =>
                response.SelectedServer is null
                    ? TrayResources.Get("ResponseServerSelectionUpdated")
                    : TrayResources.Format("ResponseServerSelected", response.SelectedServer.Name),
            VpnCommandType.RegisterDevice => TrayResources.Get("ResponseDeviceRegistered"),
            VpnCommandType.Login => GetLoginMessage(response.Account ?? response.Status.Account),
            VpnCommandType.Logout => TrayResources.Get("ResponseLoggedOut"),
            VpnCommandType.ProvisionVpnProfile => TrayResources.Get("ResponseVpnProfileReady"),
            VpnCommandType.RevokeDevice => TrayResources.Get("ResponseDeviceRevoked"),
            _ => TrayStatusPresentation.GetDisplayMessage(response.Status)
        };
    }

    /// <summary>
    /// Matches the code by exact, case-sensitive string equality, so "Service_Shutting_Down" falls
    /// through to ErrorGeneric, as null does. Every arm must be a compile-time constant, which lets
    /// VpnErrorCodes members and bare literals sit side by side; if the same value appears twice,
    /// the compiler rejects it as an already-handled pattern. Several codes share one text: both
    /// OperationInProgress and InvalidLifecycleTransition show ErrorOperationInProgress, and a
    /// canceled UAC prompt reuses the ResponseUpdateUacCanceled text of a successful
    /// ReleaseAppUpdateInstall.
    /// </summary>
    public static string GetErrorMessage(string? errorCode) => errorCode switch
    {
        VpnErrorCodes.UnsupportedCommand or VpnErrorCodes.EmptyCommand =>
            TrayResources.Get("ErrorUnsupportedCommand"),
        VpnErrorCodes.InvalidLifecycleTransition or VpnErrorCodes.OperationInProgress =>
            TrayResources.Get("ErrorOperationInProgress"),
        VpnErrorCodes.OperationTimeout =>
            TrayResources.Get("ErrorOperationTimedOut"),
        VpnErrorCodes.OperationCanceled =>
            TrayResources.Get("ErrorOperationCanceled"),
        VpnErrorCodes.OperationTimeoutCleanupFailed =>
            TrayResources.Get("ErrorOperationCleanupFailed"),
        "service_shutting_down" =>
            TrayResources.Get("ErrorServiceUnavailable"),
        VpnErrorCodes.ClientIdentityMissing =>
            TrayResources.Get("ErrorClientIdentityMissing"),
        VpnErrorCodes.ServerNotSelected or VpnErrorCodes.SelectedServerMissing =>
            TrayResources.Get("ErrorServerNotSelected"),
        VpnErrorCodes.ServerIdRequired =>
            TrayResources.Get("ErrorServerRequired"),
        VpnErrorCodes.ServerNotFound =>
            TrayResources.Get("ErrorServerNotFound"),
        VpnErrorCodes.ConnectNotEstablished or VpnErrorCodes.ConnectFailed =>
            TrayResources.Get("ErrorConnectFailed"),
        VpnErrorCodes.AppVersionUnsupported => TrayResources.Get("ErrorAppVersionUnsupported"),
        VpnErrorCodes.AppSupportPolicyStale => TrayResources.Get("ErrorAppSupportPolicyStale"),
        VpnErrorCodes.DisconnectFailed or VpnErrorCodes.DisconnectNotTerminal or VpnErrorCodes.ReconnectCleanupFailed =>
            TrayResources.Get("ErrorDisconnectFailed"),
        VpnErrorCodes.ConnectionStateUnavailable =>
            TrayResources.Get("ErrorConnectionStateUnavailable"),
        VpnErrorCodes.AppUpdateCheckFailed =>
            TrayResources.Get("ErrorUpdateCheckFailed"),
        VpnErrorCodes.AppUpdateCandidateRequired =>
            TrayResources.Get("ErrorUpdateCandidateMissing"),
        VpnErrorCodes.AppUpdateCandidateStale =>
            TrayResources.Get("ErrorUpdateCandidateChanged"),
        VpnErrorCodes.AppUpdateNotReady =>
            TrayResources.Get("ErrorUpdateNotReady"),
        VpnErrorCodes.AppUpdateInstallVerificationFailed =>
            TrayResources.Get("ErrorUpdateReverificationFailed"),
        VpnErrorCodes.AppUpdateInstallInProgress =>
            TrayResources.Get("ErrorUpdateInstallationInProgress"),
        VpnErrorCodes.AppUpdateUacCanceled => TrayResources.Get("ResponseUpdateUacCanceled"),
        VpnErrorCodes.AppUpdateInstallLaunchFailed or
            VpnErrorCodes.AppUpdateInstallUnavailable or
            VpnErrorCodes.AppUpdateInstallAuthorizationFailed or
            VpnErrorCodes.AppUpdateInstallAuthorizationInvalid or
            VpnErrorCodes.AppUpdateInstallFailed => TrayResources.Get("ErrorUpdateInstallationFailed"),
        VpnErrorCodes.AppUpdateDownloadCanceled or
            VpnErrorCodes.AppUpdateDownloadFailed => TrayResources.Get("ErrorUpdateDownloadFailed"),
        VpnErrorCodes.AppUpdateAuthenticityFailed =>
            TrayResources.Get("ErrorUpdateAuthenticityFailed"),
        VpnErrorCodes.LoggedOut =>
            TrayResources.Get("ErrorLoggedOut"),
        VpnErrorCodes.DeviceRegistrationFailed =>
            TrayResources.Get("ErrorDeviceRegistrationFailed"),
        VpnErrorCodes.CredentialsRequired =>
            TrayResources.Get("ErrorCredentialsRequired"),
        VpnErrorCodes.InvalidCredentials =>
            TrayResources.Get("ErrorInvalidCredentials"),
        VpnErrorCodes.LoginFailed =>
            TrayResources.Get("ErrorLoginFailed"),
        VpnErrorCodes.LoginStorageUnavailable => TrayResources.Get("ErrorLoginStorageUnavailable"),
        VpnErrorCodes.LogoutInvalidLifecycleTransition => TrayResources.Get("ErrorLogoutOperationInProgress"),
        VpnErrorCodes.LogoutDisconnectFailed => TrayResources.Get("ErrorLogoutDisconnectFailed"),
        VpnErrorCodes.LogoutStorageUnavailable => TrayResources.Get("ErrorLogoutStorageUnavailable"),
        VpnErrorCodes.ApplicationQuitInvalidLifecycleTransition => TrayResources.Get("ErrorQuitOperationInProgress"),
        VpnErrorCodes.ApplicationQuitDisconnectFailed or VpnErrorCodes.ApplicationQuitNotDisconnected => TrayResources.Get("ErrorQuitDisconnectFailed"),
        VpnErrorCodes.ApplicationQuitTimeout => TrayResources.Get("ErrorQuitTimeout"),
        VpnErrorCodes.ProvisioningFailed =>
            TrayResources.Get("ErrorProvisioningFailed"),
        VpnErrorCodes.VpnProfileUnavailable =>
            TrayResources.Get("ErrorVpnProfileUnavailable"),
        VpnErrorCodes.DeviceIdRequired =>
            TrayResources.Get("ErrorDeviceIdRequired"),
        VpnErrorCodes.DeviceRevokeFailed =>
            TrayResources.Get("ErrorDeviceRevokeFailed"),
        VpnErrorCodes.SubscriptionInactive =>
            TrayResources.Get("ErrorSubscriptionInactive"),
        VpnErrorCodes.DevicePublicKeyConflict =>
            TrayResources.Get("ErrorDeviceIdentityConflict"),
        VpnErrorCodes.DevicePublicKeyServerConflict =>
            TrayResources.Get("ErrorDeviceIdentityServerConflict"),
        VpnErrorCodes.DevicePublicKeyRevoked =>
            TrayResources.Get("ErrorDeviceIdentityRevoked"),
        "device_reprovision_pending" =>
            TrayResources.Get("ErrorDeviceReprovisionPending"),
        "device_reprovision_already_started" or
            "device_reprovision_required" or
            "device_reprovision_concurrent_request" =>
            TrayResources.Get("ErrorDeviceReprovisionRequired"),
        VpnErrorCodes.PipeProcessingFailed or "command_timeout" =>
            TrayResources.Get("ErrorServiceRequestFailed"),
        _ => TrayResources.Get("ErrorGeneric")
    };

    /// <summary>
    /// Describes an update snapshot by its effective state; the available, required, downloading
    /// and ready texts include LatestVersion.
    /// </summary>
    internal static string GetAppUpdateMessage(AppUpdateInfo? update)
    {
        // A missing snapshot, such as a check reply without an AppUpdate payload, reads as unknown
        // rather than up to date.
        if (update is null)
        {
            return TrayResources.Get("ResponseUpdateStatusUnknown");
        }

        // ReadyToInstall switches to the closed-beta text when AuthenticityState is NotRequired.
        // The three failure states reuse the texts GetErrorMessage gives the matching update error
        // codes, and any unlisted state reads as unknown.
        return update.GetEffectiveState() switch
        {
            AppUpdateState.Checking => TrayResources.Get("ResponseUpdateChecking"),
            AppUpdateState.UpToDate => TrayResources.Get("ResponseNoUpdateAvailable"),
            AppUpdateState.UpdateAvailable => TrayResources.Format("ResponseUpdateAvailable", update.LatestVersion),
            AppUpdateState.RequiredUpdateAvailable => TrayResources.Format("ResponseRequiredUpdateAvailable", update.LatestVersion),
            AppUpdateState.Downloading => TrayResources.Format("ResponseUpdateDownloading", update.LatestVersion),
            AppUpdateState.ReadyToInstall => TrayResources.Format(
                update.AuthenticityState == AppUpdateAuthenticityState.NotRequired
                    ? "ResponseUpdateReadyClosedBeta"
                    : "ResponseUpdateReady",
                update.LatestVersion),
            AppUpdateState.CheckFailed => TrayResources.Get("ErrorUpdateCheckFailed"),
            AppUpdateState.DownloadFailed => TrayResources.Get("ErrorUpdateDownloadFailed"),
            AppUpdateState.VerificationFailed => TrayResources.Get("ErrorUpdateAuthenticityFailed"),
            _ => TrayResources.Get("ResponseUpdateStatusUnknown")
        };
    }

    /// <summary>
    /// Chooses the text for a successful login from the account state, so an inactive subscription
    /// or a provisioning failure is still reported even though the login succeeded.
    /// </summary>
    private static string GetLoginMessage(AccountStatusSnapshot account)
    {
        // Every state not listed falls back to the plain logged-in message.
        return account.State switch
        {
            AccountConnectionState.SubscriptionInactive => TrayResources.Get("ResponseLoginSubscriptionInactive"),
            AccountConnectionState.Connected => TrayResources.Get("ResponseLoginVpnReady"),
            AccountConnectionState.ProvisioningFailed => TrayResources.Get("ErrorProvisioningFailed"),
            _ => TrayResources.Get("ResponseLoggedIn")
        };
    }
}
