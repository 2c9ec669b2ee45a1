/*
 * Watches a tunnel that is meant to be connected and moves it through control-only recovery and
 * back. Each run of MaintainTunnelAsync holds _commandLock. While the tunnel is connected, the
 * method counts failed checks and backs off; at the threshold it enters recovery. The next run
 * finds the recovery state and calls RecoverTunnelAsync, which sends a heartbeat over the recovery
 * path. On a rejection, a revoked device or an inactive subscription it exits to Disconnected;
 * otherwise it tries to reconnect. The failure counters and the recovery flag persist between
 * runs.
 */
using NorbeVio.Service.Api;
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Vpn;

public sealed partial class VpnCoordinator
{
    /// <summary>
    /// Set when recovery is entered; cleared on reconnection and on exit to Disconnected.
    /// </summary>
    private bool _tunnelRecoveryActive;

    /// <summary>
    /// The background check of a connection that is meant to be up (the policy is ConnectedSecure). After
    /// <see cref="RecoveryFailureThreshold"/> failed checks in a row it enters control-only recovery; the next
    /// run checks the device's access over that path and reconnects, or leaves to Disconnected when Cyrafen
    /// rejects the access. Returns when it should run again, if sooner than the heartbeat.
    /// </summary>
    private async Task<TimeSpan?> MaintainTunnelAsync(CancellationToken cancellationToken)
    {
        // This early check runs without the lock so that idle and disconnected states skip it;
        // null means the normal heartbeat interval applies.
        if (_wireGuardController is not IWindowsWireGuardRecoveryController recovery
            || recovery.NetworkSecurityState is not (WindowsNetworkSecurityState.ConnectedSecure or WindowsNetworkSecurityState.RecoveryControlOnly))
        {
            return null;
        }

        await _commandLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The state is read again under the lock, because a command may have changed it while
            // this run waited.
            if (recovery.NetworkSecurityState == WindowsNetworkSecurityState.RecoveryControlOnly)
            {
                return await RecoverTunnelAsync(recovery, cancellationToken).ConfigureAwait(false);
            }

            if (recovery.NetworkSecurityState != WindowsNetworkSecurityState.ConnectedSecure)
            {
                return null;
            }

            var read = await RefreshConnectionStateAsync(cancellationToken, preserveConfirmedStateOnFailure: true).ConfigureAwait(false);
            // A run counts as a success only if the refresh read the state and the raw tunnel
            // state is Connected; anything else adds one failure.
            _consecutiveTunnelControlFailures = read && (VpnConnectionState)Volatile.Read(ref _lastRawTunnelState) == VpnConnectionState.Connected
                ? 0
                : _consecutiveTunnelControlFailures + 1;
            if (_consecutiveTunnelControlFailures == 0)
            {
                return null;
            }

            _logger.LogWarning("The connected tunnel failed its check. ConsecutiveFailures={Failures}.", _consecutiveTunnelControlFailures);
            if (_consecutiveTunnelControlFailures < RecoveryFailureThreshold)
            {
                // The backoff doubles with each failure: one failure waits twice
                // InitialHeartbeatRetryDelay, two failures wait four times.
                return InitialHeartbeatRetryDelay * Math.Pow(2, _consecutiveTunnelControlFailures);
            }

            // The flag and the status are set before the call, so they show recovery even if
            // entering it fails.
            _tunnelRecoveryActive = true;
            SetStatus(BuildReconnectVerificationStateLocked);
            try
            {
                await recovery.EnterRecoveryControlOnlyAsync(cancellationToken).ConfigureAwait(false);
                _logger.LogWarning("Entered control-only recovery. Only the Cyrafen control plane is reachable.");
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                _logger.LogError(exception, "Control-only recovery could not be entered. Network traffic remains blocked.");
                // The method still returns the short delay, so a failed entry is checked again
                // soon.
                SetConnectionStateUnavailableStatus();
            }

            return InitialHeartbeatRetryDelay;
        }
        finally
        {
            _commandLock.Release();
        }
    }

    private async Task<TimeSpan?> RecoverTunnelAsync(IWindowsWireGuardRecoveryController recovery, CancellationToken cancellationToken)
    {
        ApiDeviceHeartbeatResponse access;
        try
        {
            // The identity is assumed to be set while a connected tunnel is in recovery.
            access = await _cyrafenApiClient.SendHeartbeatForRecoveryAsync(BuildHeartbeat(_identity!), cancellationToken).ConfigureAwait(false);
            _heartbeatFailures = 0;
        }
        catch (CyrafenApiException exception) when (IsAuthoritativeAccessRejection(exception))
        {
            // The recovery policy is exited first. If that throws, the rejection handler is not
            // reached, and the policy stays fail-closed.
            await ExitTunnelRecoveryAsync(recovery, cancellationToken).ConfigureAwait(false);
            await HandleAuthoritativeAccessRejectionAsync(exception).ConfigureAwait(false);
            return null;
        }
        catch (CyrafenApiException exception) when (IsSubscriptionInactive(exception))
        {
            await ExitTunnelRecoveryAsync(recovery, cancellationToken).ConfigureAwait(false);
            SetSubscriptionInactive(exception.Message);
            return null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _heartbeatFailures++;
            _logger.LogWarning(exception, "VPN access could not be checked over the recovery path. ConsecutiveFailures={Failures}.", _heartbeatFailures);
            // The exponent is capped at 8: three failures wait 8 times the base delay, and ten
            // failures wait 256 times, not 1024.
            return InitialHeartbeatRetryDelay * Math.Pow(2, Math.Min(_heartbeatFailures, 8));
        }

        if (access.DeviceRevoked)
        {
            await ExitTunnelRecoveryAsync(recovery, cancellationToken).ConfigureAwait(false);
            SetWarning(AccessRevokedWarningCode, "Cyrafen revoked this device's VPN access.");
            return null;
        }

        var reconnected = false;
        try
        {
            // A false result and a logged exception both leave reconnected false.
            reconnected = await recovery.ReconnectFromRecoveryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogError(exception, "The tunnel could not be reconnected from recovery. Network traffic remains blocked.");
        }

        if (!reconnected)
        {
            // The tunnel stays unreconnected, and null defers the next attempt to the normal
            // interval rather than a backoff.
            SetStatus(BuildReconnectAccountRevivalStateLocked);
            return null;
        }

        _tunnelRecoveryActive = false;
        _consecutiveTunnelControlFailures = 0;
        // The state is refreshed without keeping the earlier confirmed state, so the reported
        // state follows the reconnected tunnel.
        await RefreshConnectionStateAsync(cancellationToken, preserveConfirmedStateOnFailure: false).ConfigureAwait(false);
        _logger.LogInformation("The tunnel was reconnected from recovery.");
        return null;
    }

    /// <summary>Takes the recovery policy and any tunnel down; a failed cleanup throws and the policy stays fail-closed.</summary>
    private async Task ExitTunnelRecoveryAsync(IWindowsWireGuardRecoveryController recovery, CancellationToken cancellationToken)
    {
        // The flag is cleared before the exit call, so it stays cleared even when the exit throws.
        _tunnelRecoveryActive = false;
        await recovery.ExitRecoveryToDisconnectedAsync(cancellationToken).ConfigureAwait(false);
        await RefreshConnectionStateAsync(cancellationToken, preserveConfirmedStateOnFailure: false).ConfigureAwait(false);
    }
}
