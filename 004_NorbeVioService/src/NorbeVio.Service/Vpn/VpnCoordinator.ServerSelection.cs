/*
 * Runs the user-facing commands for choosing a server, refreshing the server catalog, registering
 * the device, logging out, quitting, and shutting the service down. Each command except service
 * shutdown holds the command lock for its whole run, so these commands never overlap one another.
 * Logout, quit, server changes and shutdown all go through DisconnectCoreAsync, which refreshes
 * the local tunnel state again after each step. A command succeeds only when the Disconnected
 * state is confirmed, not when the controller merely reports success. Status changes are applied
 * as record `with` updates through SetStatus, and each one stamps LastUpdatedUtc from the injected
 * time provider.
 */
using NorbeVio.Service.Api;
using NorbeVio.Service.Identity;
using NorbeVio.Service.Servers;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Vpn;

public sealed partial class VpnCoordinator
{
    /// <summary>
    /// Rejects a blank id before taking the lock. Under the lock, it checks for a pending
    /// migration, applies the new selection, and disconnects first if a different server is active.
    /// If that disconnect fails, the earlier selection is restored.
    /// </summary>
    private async Task<VpnResponse> SelectServerAsync(string? serverId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(serverId))
        {
            return CreateResponse(false, "A server id is required.", "server_id_required");
        }

        await _commandLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // While a stored migration exists, the only server that can be selected is its
            // destination, compared case-insensitively. Selecting that destination again is
            // allowed so the migration can be retried.
            var pendingMigration = _serverMigrationStore is null
                ? null : await _serverMigrationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (pendingMigration is not null
                && !string.Equals(pendingMigration.DestinationServerId, serverId, StringComparison.OrdinalIgnoreCase))
            {
                return CreateResponse(
                    success: false,
                    message: "A server migration is already in progress. Retry its selected destination.",
                    errorCode: "device_server_migration_in_progress");
            }

            // The prior selection is captured before SetSelectedServerState changes it, so a
            // failed disconnect can roll back to it.
            var previousSelection = GetServerSelectionSnapshot().SelectedServerId;
            var selectedServer = SetSelectedServerState(serverId);
            if (selectedServer is null)
            {
                return CreateResponse(false, $"Server '{serverId}' was not found.", "server_not_found");
            }

            var currentStatus = GetStatus();
            // The active server is resolved in order: the connected server, then the provisioned
            // identity's server, then the previous selection. For example, when the status has no
            // connected id and there is no identity, the previous selection is compared against
            // the new choice.
            var activeServerId = currentStatus.ConnectedServerId ?? _identity?.ServerId ?? previousSelection;
            // Selecting the server that is already active does not disconnect. Only a Connected or
            // Connecting tunnel on a different server is torn down, with transition states
            // rejected.
            if (currentStatus.State is VpnConnectionState.Connected or VpnConnectionState.Connecting
                && !string.Equals(activeServerId, selectedServer.Id, StringComparison.OrdinalIgnoreCase))
            {
                var disconnectResponse = await DisconnectCoreAsync(
                    "user_disconnect",
                    "Disconnected before changing VPN server.",
                    rejectTransitionState: true,
                    cancellationToken).ConfigureAwait(false);
                if (!disconnectResponse.Success)
                {
                    // If there was no previous selection, the state reverts to the newly chosen
                    // id. The status, however, gets a null SelectedServerId, so the two can differ
                    // after a failed disconnect.
                    SetSelectedServerState(previousSelection ?? selectedServer.Id);
                    SetStatus(status => status with
                    {
                        SelectedServerId = previousSelection,
                        LastUpdatedUtc = _timeProvider.GetUtcNow()
                    });
                    return disconnectResponse;
                }
            }

            var provisionedServerId = _identity?.ServerId ?? previousSelection;
            // When a durably provisioned WireGuard identity belongs to a different server, the new
            // choice is not saved to the selected-server store. For example, with an identity on
            // server A, selecting B updates status and runtime state but leaves the stored
            // selection unchanged.
            var hasProvisionedMigration = HasDurablyProvisionedWireGuardIdentity(_identity)
                && !string.IsNullOrWhiteSpace(provisionedServerId)
                && !string.Equals(provisionedServerId, selectedServer.Id, StringComparison.OrdinalIgnoreCase);
            if (!hasProvisionedMigration)
            {
                await _selectedServerStore.SaveAsync(selectedServer.Id, cancellationToken).ConfigureAwait(false);
            }

            SetStatus(status => status with
            {
                SelectedServerId = selectedServer.Id,
                Account = _account,
                Message = $"Selected server: {selectedServer.Name}",
                LastUpdatedUtc = _timeProvider.GetUtcNow()
            });
            // The runtime WireGuard state always gets the new server, even when the store save was
            // skipped above.
            _wireGuardRuntimeState.SetSelectedServer(selectedServer);

            return CreateResponse(true, $"Selected server: {selectedServer.Name}");
        }
        finally
        {
            _commandLock.Release();
        }
    }

    private async Task<VpnResponse> GetSelectedServerAsync(CancellationToken cancellationToken)
    {
        await _commandLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var serverSnapshot = GetServerSelectionSnapshot();
            var selectedServer = serverSnapshot.SelectedServer;
            return selectedServer is null
                ? CreateResponse(false, "No server is currently selected.", "selected_server_missing")
                : CreateResponse(true, $"Selected server: {selectedServer.Name}");
        }
        finally
        {
            _commandLock.Release();
        }
    }

    /// <summary>
    /// Catalog download failures are caught and logged, and the method still returns success. The
    /// existing catalog is kept, and only the message reports whether any servers remain.
    /// </summary>
    private async Task<VpnResponse> UpdateServersAsync(CancellationToken cancellationToken)
    {
        await _commandLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            try
            {
                await RefreshApiServersAsync(cancellationToken).ConfigureAwait(false);
                var serverSnapshot = GetServerSelectionSnapshot();
                // Servers falls back to an empty catalog when none is loaded. The message resets
                // to "Disconnected" only in the Disconnected state, so an in-progress message is
                // kept otherwise.
                SetStatus(status => status with
                {
                    SelectedServerId = serverSnapshot.SelectedServerId,
                    Account = _account,
                    Servers = _serverCatalog is null ? ServerCatalogInfo.Empty() : ServerCatalogInfo.FromCatalog(_serverCatalog),
                    Message = status.State == VpnConnectionState.Disconnected ? "Disconnected" : status.Message,
                    LastUpdatedUtc = _timeProvider.GetUtcNow()
                });
                return CreateResponse(true, $"Downloaded {serverSnapshot.Servers.Count} servers.");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "API server catalog update failed. Keeping the current server catalog.");
                SetStatus(status => status with
                {
                    Message = GetServerSelectionSnapshot().Servers.Count == 0 ? "No servers available." : "Using the current server list.",
                    LastUpdatedUtc = _timeProvider.GetUtcNow()
                });
                var servers = GetServerSelectionSnapshot().Servers;
                return servers.Count == 0
                    ? CreateResponse(true, "No servers available.")
                    : CreateResponse(true, "Using the current server list.");
            }
        }
        finally
        {
            _commandLock.Release();
        }
    }

    private async Task<VpnResponse> RegisterDeviceAsync(string? deviceName, CancellationToken cancellationToken)
    {
        await _commandLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A missing stored token ends registration early with a logged_out response, without
            // contacting the API.
            var token = await _apiTokenStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (token is null)
            {
                return CreateResponse(false, "Please log in to NorbeVio.", "logged_out", account: _account);
            }

            // Profile replacement is allowed here, so an explicit registration can replace an
            // already provisioned configuration.
            var profile = await EnsureApiVpnProfileAsync(deviceName, cancellationToken, allowProvisionedConfigReplacement: true).ConfigureAwait(false);
            return CreateResponse(true, "VPN profile ready.", null, null, null, profile, _account);
        }
        catch (CyrafenApiException ex) when (IsAuthoritativeAccessRejection(ex))
        {
            await HandleAuthoritativeAccessRejectionAsync(ex).ConfigureAwait(false);
            return CreateResponse(false, _account.Message, "logged_out", account: _account);
        }
        catch (CyrafenApiException ex) when (IsDeviceIdentityConflict(ex))
        {
            _logger.LogWarning(
                "Device registration rejected because of device identity ownership. ErrorCode={ErrorCode}",
                ex.ErrorCode);
            return SetDeviceIdentityConflict(ex.ErrorCode!);
        }
        catch (CyrafenApiException ex) when (IsSubscriptionInactive(ex))
        {
            return SetSubscriptionInactive(ex.Message);
        }
        catch (Exception ex) when (
            ex is CyrafenApiException or HttpRequestException or TaskCanceledException
            or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(
                ex,
                "Device registration command failed while provisioning the API VPN profile.");
            SetStatus(status => status with
            {
                Message = "Device registration failed. Please try again.",
                LastUpdatedUtc = _timeProvider.GetUtcNow()
            });
            return CreateResponse(false, "Device registration failed.", "device_registration_failed");
        }
        finally
        {
            _commandLock.Release();
        }
    }

    /// <summary>
    /// Steps must run in this order. The tunnel is disconnected first, then the remote session is
    /// revoked, and only then is the token cleared and the account reset. If the disconnect fails,
    /// the user stays logged in.
    /// </summary>
    private async Task<VpnResponse> LogoutAsync(CancellationToken cancellationToken)
    {
        await _commandLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Any current mutation is committed with the local_cleanup tag before the disconnect
            // begins.
            _currentMutation.Value?.Commit("local_cleanup");
            var disconnectResponse = await DisconnectCoreAsync(
                "logout",
                "Disconnected for logout.",
                rejectTransitionState: true,
                cancellationToken).ConfigureAwait(false);
            if (!disconnectResponse.Success)
            {
                return CreateResponse(
                    false,
                    "Logout was canceled because NorbeVio could not confirm that the local tunnel is disconnected.",
                    disconnectResponse.ErrorCode == "invalid_lifecycle_transition"
                        ? "logout_invalid_lifecycle_transition"
                        : "logout_disconnect_failed",
                    account: _account);
            }

            // Remote revocation is best effort. Network, API or storage errors are logged and
            // local logout continues.
            try
            {
                await _cyrafenApiClient.RevokeSessionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (
                ex is CyrafenApiException or HttpRequestException or TaskCanceledException
                or InvalidDataException or IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(
                    ex,
                    "The Cyrafen refresh session could not be revoked remotely during logout; local logout will still complete.");
            }

            // CancellationToken.None keeps caller cancellation from leaving the token stored once
            // logout has passed the point where the tunnel is confirmed down.
            await _apiTokenStore.ClearAsync(CancellationToken.None).ConfigureAwait(false);
            _account = AccountStatusSnapshot.LoggedOut();
            ClearRuntimeIdentityState(preserveRemoteIdentity: true);
            // The warning is read after identity cleanup so the logout message can say whether
            // device status failed to update.
            var preservedWarning = GetStatus().WarningMessage;
            SetStatus(status => status with
            {
                Account = _account,
                DeviceId = null,
                Message = preservedWarning is null
                    ? "Logged out."
                    : "Logged out. The local tunnel is disconnected, but device status could not be updated.",
                LastUpdatedUtc = _timeProvider.GetUtcNow()
            });
            return CreateResponse(
                true,
                preservedWarning is null
                    ? "Logged out."
                    : "Logged out, but Cyrafen could not immediately update device status.",
                account: _account);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Logout could not clear the stored API token after local disconnection.");
            return CreateResponse(
                false,
                "The VPN is disconnected, but Cyrafen could not clear your saved login. Please try Logout again.",
                "logout_storage_unavailable",
                account: _account);
        }
        finally
        {
            _commandLock.Release();
        }
    }

    private async Task<VpnResponse> ApplicationQuitAsync(CancellationToken cancellationToken)
    {
        await _commandLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The linked source cancels on either the caller's token or ApplicationQuitTimeout,
            // whichever comes first.
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(ApplicationQuitTimeout);
            var disconnectResponse = await DisconnectCoreAsync(
                "application_quit",
                "The local tunnel is disconnected. NorbeVio can quit safely.",
                rejectTransitionState: true,
                timeoutSource.Token).ConfigureAwait(false);
            if (!disconnectResponse.Success)
            {
                return CreateResponse(
                    false,
                    "Quit was canceled because NorbeVio could not confirm that the local tunnel is disconnected.",
                    disconnectResponse.ErrorCode == "invalid_lifecycle_transition"
                        ? "application_quit_invalid_lifecycle_transition"
                        : "application_quit_disconnect_failed");
            }

            return disconnectResponse;
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // A local failure must not permit quit after an unconfirmed lifecycle operation.
            _logger.LogError(ex, "Application Quit timed out before local disconnection could be confirmed.");
            await RefreshConnectionStateAfterFailureAsync().ConfigureAwait(false);
            return CreateResponse(
                false,
                "Quit timed out before NorbeVio could confirm local disconnection. The tray must remain open.",
                "application_quit_timeout");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Application Quit failed before local disconnection could be confirmed.");
            await RefreshConnectionStateAfterFailureAsync().ConfigureAwait(false);
            return CreateResponse(
                false,
                "Quit was canceled because NorbeVio could not confirm local disconnection. The tray must remain open.",
                "application_quit_disconnect_failed");
        }
        finally
        {
            _commandLock.Release();
        }
    }

    public async Task<VpnResponse> ShutdownAsync(CancellationToken cancellationToken)
    {
        // App update work is cancelled before waiting for the lock, so a running download cannot
        // hold the service open for long.
        _appUpdateShutdown.Cancel();
        await _commandLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        VpnResponse response;
        try
        {
            // Shutdown passes rejectTransitionState false, so it disconnects even in the middle of
            // Connecting or Disconnecting, unlike logout and quit.
            response = await DisconnectCoreAsync("service_shutdown", "The local tunnel is disconnected.", rejectTransitionState: false, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _commandLock.Release();
        }

        if (_appUpdateInstallManager is not null)
        {
            // Installations are released after the tunnel work and outside the command lock. The
            // final response then reports the update state that remains after the release.
            await _appUpdateInstallManager.ReleaseForServiceShutdownAsync().ConfigureAwait(false);
        }

        await ObserveAppUpdateShutdownAsync(cancellationToken).ConfigureAwait(false);
        return response with
        {
            AppUpdate = GetAppUpdate(),
            AppUpdateInstallation = GetAppUpdateInstallation()
        };
    }

    private async Task ObserveAppUpdateShutdownAsync(CancellationToken cancellationToken)
    {
        // lockTaken guards the release because WaitAsync can throw on cancellation before the
        // semaphore is acquired.
        var lockTaken = false;
        try
        {
            await _appUpdateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            lockTaken = true;
            // Waiting under the app update lock means the download task cannot be replaced while
            // it is being observed. Any exception from that task propagates to ShutdownAsync.
            var downloadTask = GetAppUpdateDownloadTask();
            if (downloadTask is not null)
            {
                await downloadTask.ConfigureAwait(false);
            }
        }
        finally
        {
            if (lockTaken)
            {
                _appUpdateLock.Release();
            }
        }
    }

    /// <summary>
    /// Verifies the local state before acting, after the controller's disconnect, and again after
    /// reporting to the API. Each refresh can fail with connection_state_unavailable, and a state
    /// other than Disconnected gives a disconnect failure. It returns success only after the final
    /// refresh confirms Disconnected.
    /// </summary>
    private async Task<VpnResponse> DisconnectCoreAsync(
        string reason,
        string successMessage,
        bool rejectTransitionState,
        CancellationToken cancellationToken)
    {
        // Tunnel recovery is turned off first so it cannot reconnect while the disconnect is in
        // progress.
        _tunnelRecoveryActive = false;
        if (!await RefreshConnectionStateAsync(cancellationToken, preserveConfirmedStateOnFailure: true).ConfigureAwait(false))
        {
            SetConnectionStateUnavailableStatus();
            return CreateResponse(
                false,
                "NorbeVio could not verify the local tunnel state. Please try again.",
                "connection_state_unavailable");
        }

        var status = GetStatus();
        if (rejectTransitionState
            && status.State is VpnConnectionState.Connecting or VpnConnectionState.Disconnecting)
        {
            return CreateResponse(
                false,
                "Please wait for the current VPN operation to finish and try again.",
                "invalid_lifecycle_transition");
        }

        // A stale warning is cleared before teardown, so any warning that remains afterwards comes
        // from this disconnect.
        ClearWarning(null);

        var recoveryController = _wireGuardController as IWindowsWireGuardRecoveryController;
        // On a Windows recovery controller, the teardown also runs when the state is already
        // Disconnected if network security is not DisconnectedOpen.
        var requiresWindowsSecurityTeardown = recoveryController is not null
            && recoveryController.NetworkSecurityState != WindowsNetworkSecurityState.DisconnectedOpen;
        if (status.State != VpnConnectionState.Disconnected || requiresWindowsSecurityTeardown)
        {
            SetStatus(previous => previous with
            {
                State = VpnConnectionState.Disconnecting,
                Account = _account,
                Message = "Disconnecting...",
                LastUpdatedUtc = _timeProvider.GetUtcNow()
            });

            // The controller's own success flag is only logged. The refreshed local state decides
            // the outcome, so a reported failure can still end in success once Disconnected is
            // confirmed.
            var controllerReportedSuccess = await _wireGuardController.DisconnectAsync(cancellationToken).ConfigureAwait(false);
            var terminalStateConfirmed = await RefreshConnectionStateAsync(
                cancellationToken,
                preserveConfirmedStateOnFailure: true).ConfigureAwait(false);
            if (!controllerReportedSuccess)
            {
                _logger.LogWarning("The WireGuard controller reported a disconnect failure; verifying authoritative local state.");
            }

            if (!terminalStateConfirmed)
            {
                SetConnectionStateUnavailableStatus();
                return CreateResponse(
                    false,
                    "NorbeVio could not verify that the local tunnel stopped. Please try again.",
                    "connection_state_unavailable");
            }

            if (GetStatus().State != VpnConnectionState.Disconnected)
            {
                SetDisconnectFailureStatus();
                return CreateResponse(
                    false,
                    "NorbeVio could not disconnect the local tunnel. Please try again.",
                    "disconnect_failed");
            }
        }

        // Reporting to the API is best effort. A failed report only changes the message, and the
        // state is refreshed again afterwards to confirm the tunnel stayed down.
        var reported = await TryReportConnectionStateAsync(reason, cancellationToken).ConfigureAwait(false);
        var disconnectedConfirmed = await RefreshConnectionStateAsync(
            cancellationToken,
            preserveConfirmedStateOnFailure: true).ConfigureAwait(false);
        if (!disconnectedConfirmed)
        {
            SetConnectionStateUnavailableStatus();
            return CreateResponse(
                false,
                "The local disconnect command completed, but NorbeVio could not verify the terminal state. The tray must remain open.",
                "connection_state_unavailable");
        }

        if (GetStatus().State != VpnConnectionState.Disconnected)
        {
            SetDisconnectFailureStatus();
            return CreateResponse(
                false,
                "The local tunnel did not remain disconnected. The tray must remain open.",
                "disconnect_not_terminal");
        }

        // The connected server fields are cleared only on this confirmed path. Every failure
        // branch above leaves them as they were.
        SetStatus(previous => previous with
        {
            State = VpnConnectionState.Disconnected,
            Account = _account,
            Message = reported ? "Disconnected" : "Disconnected, but device status could not be updated.",
            ConnectedServerName = null,
            ConnectedServerId = null,
            LastUpdatedUtc = _timeProvider.GetUtcNow()
        });
        return CreateResponse(
            true,
            reported ? successMessage : $"{successMessage} Cyrafen could not immediately update device status.");
    }
}
