/*
 * Lists the error codes a VpnResponse can carry, as string constants. Each value is a lower-case
 * snake_case string that travels on the pipe exactly as written. The C# names and the strings are
 * separate: renaming a constant only changes code, but changing a string changes what every
 * receiver gets. The codes are grouped by the command family their names point to.
 */
namespace NorbeVio.Shared.Ipc;

/// <summary>
/// Error codes that the Service puts into <see cref="VpnResponse.ErrorCode"/>.
/// </summary>
public static class VpnErrorCodes
{
    /// <summary>
    /// Codes not tied to one command: an unhandled command kind, a request with no command, and a
    /// failure while the pipe exchange itself was processed.
    /// </summary>
    public const string UnsupportedCommand = "unsupported_command";
    public const string EmptyCommand = "empty_command";
    public const string PipeProcessingFailed = "pipe_processing_failed";
    /// <summary>
    /// Codes about the lifecycle operation as a whole. OperationTimeoutCleanupFailed is kept apart
    /// from OperationTimeout, so a timeout that left cleanup undone can be told from a plain
    /// timeout.
    /// </summary>
    public const string InvalidLifecycleTransition = "invalid_lifecycle_transition";
    public const string OperationInProgress = "operation_in_progress";
    public const string OperationTimeout = "operation_timeout";
    public const string OperationCanceled = "operation_canceled";
    public const string OperationTimeoutCleanupFailed = "operation_timeout_cleanup_failed";
    /// <summary>
    /// Reported when a command needs the client's identity and none is available.
    /// </summary>
    public const string ClientIdentityMissing = "client_identity_missing";
    /// <summary>
    /// Server-selection codes: none chosen, a chosen id no longer in the catalog, a select request
    /// without an id, and an id the catalog does not contain.
    /// </summary>
    public const string ServerNotSelected = "server_not_selected";
    public const string SelectedServerMissing = "selected_server_missing";
    public const string ServerIdRequired = "server_id_required";
    public const string ServerNotFound = "server_not_found";
    /// <summary>
    /// Connect and disconnect outcomes. The "NotEstablished" and "NotTerminal" codes are separate
    /// from the plain failures, so a result that did not settle can be told from an error.
    /// </summary>
    public const string ConnectNotEstablished = "connect_not_established";
    public const string ConnectFailed = "connect_failed";
    /// <summary>
    /// Their strings mirror the Unsupported and Stale members of AppVersionSupportState.
    /// </summary>
    public const string AppVersionUnsupported = "app_version_unsupported";
    public const string AppSupportPolicyStale = "app_support_policy_stale";
    public const string ReconnectCleanupFailed = "reconnect_cleanup_failed";
    public const string DisconnectFailed = "disconnect_failed";
    public const string DisconnectNotTerminal = "disconnect_not_terminal";
    public const string ConnectionStateUnavailable = "connection_state_unavailable";
    /// <summary>
    /// App-update codes, roughly in the order the update moves: check, candidate, readiness,
    /// install, download and authenticity. The install codes separate elevation being cancelled, a
    /// failed launch, an unavailable or invalid authorization, and a failed run.
    /// </summary>
    public const string AppUpdateCheckFailed = "app_update_check_failed";
    public const string AppUpdateCandidateRequired = "app_update_candidate_required";
    public const string AppUpdateCandidateStale = "app_update_candidate_stale";
    public const string AppUpdateNotReady = "app_update_not_ready";
    public const string AppUpdateInstallVerificationFailed = "app_update_install_verification_failed";
    public const string AppUpdateInstallInProgress = "app_update_install_in_progress";
    public const string AppUpdateUacCanceled = "app_update_uac_canceled";
    public const string AppUpdateInstallLaunchFailed = "app_update_install_launch_failed";
    public const string AppUpdateInstallUnavailable = "app_update_install_unavailable";
    public const string AppUpdateInstallAuthorizationFailed = "app_update_install_authorization_failed";
    public const string AppUpdateInstallAuthorizationInvalid = "app_update_install_authorization_invalid";
    public const string AppUpdateInstallFailed = "app_update_install_failed";
    public const string AppUpdateDownloadCanceled = "app_update_download_canceled";
    public const string AppUpdateDownloadFailed = "app_update_download_failed";
    public const string AppUpdateAuthenticityFailed = "app_update_authenticity_failed";
    /// <summary>
    /// Account codes for sign-in and device registration.
    /// </summary>
    public const string LoggedOut = "logged_out";
    public const string DeviceRegistrationFailed = "device_registration_failed";
    public const string CredentialsRequired = "credentials_required";
    public const string InvalidCredentials = "invalid_credentials";
    public const string LoginFailed = "login_failed";
    public const string LoginStorageUnavailable = "login_storage_unavailable";
    /// <summary>
    /// Logout and quit each have their own codes, even where the failure resembles a connect-side
    /// one (LogoutDisconnectFailed against DisconnectFailed), so the reply names the command that
    /// failed.
    /// </summary>
    public const string LogoutInvalidLifecycleTransition = "logout_invalid_lifecycle_transition";
    public const string LogoutDisconnectFailed = "logout_disconnect_failed";
    public const string LogoutStorageUnavailable = "logout_storage_unavailable";
    public const string ApplicationQuitInvalidLifecycleTransition = "application_quit_invalid_lifecycle_transition";
    public const string ApplicationQuitDisconnectFailed = "application_quit_disconnect_failed";
    public const string ApplicationQuitNotDisconnected = "application_quit_not_disconnected";
    public const string ApplicationQuitTimeout = "application_quit_timeout";
    /// <summary>
    /// Codes for provisioning, the VPN profile, device revocation, subscription status and
    /// conflicts over a device's public key.
    /// </summary>
    public const string ProvisioningFailed = "provisioning_failed";
    public const string VpnProfileUnavailable = "vpn_profile_unavailable";
    public const string DeviceIdRequired = "device_id_required";
    public const string DeviceRevokeFailed = "device_revoke_failed";
    public const string SubscriptionInactive = "subscription_inactive";
    public const string DevicePublicKeyConflict = "device_public_key_conflict";
    public const string DevicePublicKeyServerConflict = "device_public_key_server_conflict";
    public const string DevicePublicKeyRevoked = "device_public_key_revoked";
}
