/*
 * Builds the replies the VPN coordinator sends and makes the small status edits around them.
 * CreateResponse copies the current status, account, update and server selection into every reply,
 * and DecorateResponse then stamps a request id and mutation operation onto a reply that is
 * already built. A cancelled mutation first refreshes the connection state and is then mapped to
 * one of three error replies. Every status edit here either passes a with-expression to SetStatus
 * or takes _stateLock directly.
 */
using NorbeVio.Service.Updates;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Vpn;

public sealed partial class VpnCoordinator
{
    /// <summary>
    /// A fresh id for each coordinator instance, stamped into the status of every response, so two
    /// replies carrying different ids came from different instances.
    /// </summary>
    private readonly string _serviceInstanceId = Guid.NewGuid().ToString("N");

    /// <summary>A response carrying the Service's whole current state, which every client applies on every reply.</summary>
    private VpnResponse CreateResponse(
        bool success,
        string message,
        string? errorCode = null,
        string? requestId = null,
        DeviceRegistrationResponse? registration = null,
        VpnProfileInfo? vpnProfile = null,
        AccountStatusSnapshot? account = null,
        AppUpdateInfo? appUpdate = null)
    {
        // One snapshot feeds Servers, SelectedServerId and SelectedServer, so the three always
        // agree with each other within a reply.
        var servers = GetServerSelectionSnapshot();
        return new VpnResponse
        {
            Success = success,
            RequestId = requestId,
            Message = message,
            ErrorCode = errorCode,
            Status = GetStatus() with { Account = _account, ServiceInstanceId = _serviceInstanceId },
            Registration = registration,
            AppUpdate = appUpdate ?? GetAppUpdate(),
            AppUpdateInstallation = GetPublicAppUpdateInstallation(),
            VpnProfile = vpnProfile,
            Account = account,
            Servers = servers.Servers,
            SelectedServerId = servers.SelectedServerId,
            SelectedServer = servers.SelectedServer
        };
    }

    /// <summary>
    /// A null requestId keeps the id the response already had. The operation goes into both the
    /// top-level Operation and Status.Operation, so a null operation clears both.
    /// </summary>
    private static VpnResponse DecorateResponse(VpnResponse response, string? requestId, VpnOperationSnapshot? operation) =>
        response with
        {
            RequestId = requestId ?? response.RequestId,
            Operation = operation,
            Status = response.Status with { Operation = operation }
        };

    private async Task<VpnResponse> CreateCanceledMutationResponseAsync(VpnMutationOperationContext operation)
    {
        // The connection state is refreshed before the reply is built, so the status in a
        // cancellation reply reflects the tunnel after the cancel.
        await RefreshConnectionStateAfterFailureAsync().ConfigureAwait(false);
        // Any classification other than the two named ones, such as "deadline" or one set by the
        // work itself like "process_deadline", becomes a timeout reply. Its wording depends on
        // whether the operation had committed local changes.
        return operation.CancellationClassification switch
        {
            "service_shutdown" => CreateResponse(
                false,
                "The VPN service is stopping. Please try again when it is running.",
                "service_shutting_down"),
            "caller_canceled" => CreateResponse(
                false,
                "The VPN operation was canceled.",
                VpnErrorCodes.OperationCanceled),
            _ => CreateResponse(
                false,
                operation.IsCommitted
                    ? "The VPN operation timed out after local changes began. NorbeVio kept the network protected; please try again."
                    : "The VPN operation timed out. Please try again.",
                VpnErrorCodes.OperationTimeout)
        };
    }

    private async Task<VpnResponse> StatusAsync(CancellationToken cancellationToken)
    {
        // The pattern matches when there is no operation or the last one is terminal. This way, a
        // status poll never refreshes the connection state while a mutation is still running.
        if (_mutationOperations.CurrentOrLast is not { IsTerminal: false })
        {
            await RefreshConnectionStateAsync(cancellationToken, preserveConfirmedStateOnFailure: true).ConfigureAwait(false);
        }

        // The message is read after the refresh, so it describes the refreshed state.
        return CreateResponse(true, GetStatus().Message);
    }

    private Task<VpnResponse> GetAccountAsync(CancellationToken cancellationToken) =>
        Task.FromResult(CreateResponse(true, _account.Message, account: _account));

    private Task<VpnResponse> ListServersAsync(CancellationToken cancellationToken)
    {
        var count = GetServerSelectionSnapshot().Servers.Count;
        // The reply succeeds even with no servers. For example, a count of 3 gives "3 servers
        // available." and a count of 1 gives the singular form.
        return Task.FromResult(count == 0
            ? CreateResponse(true, "No servers available.")
            : CreateResponse(true, count == 1 ? "1 server available." : $"{count} servers available."));
    }

    private void UpdateAppVersionSupportStatus(AppSupportPolicyDecision decision)
    {
        SetStatus(status => status with
        {
            AppVersionSupport = decision.State,
            LastUpdatedUtc = _timeProvider.GetUtcNow()
        });
    }

    private void SetWarning(string warningCode, string warningMessage)
    {
        SetStatus(status => status with
        {
            WarningCode = warningCode,
            WarningMessage = warningMessage,
            LastUpdatedUtc = _timeProvider.GetUtcNow()
        });
    }

    private void ClearWarning(string? warningCode)
    {
        // A null code clears any warning. Otherwise the warning is cleared only when the current
        // code matches ordinally, so a different warning set in the meantime survives.
        SetStatus(status => warningCode is null || string.Equals(status.WarningCode, warningCode, StringComparison.Ordinal)
            ? status with { WarningCode = null, WarningMessage = null }
            : status);
    }

    private void SetConnectionStateUnavailableStatus()
    {
        // Besides marking the state as Error, this re-copies the current account into the status.
        SetStatus(status => status with
        {
            State = VpnConnectionState.Error,
            Account = _account,
            Message = "NorbeVio could not verify the local tunnel state.",
            LastUpdatedUtc = _timeProvider.GetUtcNow()
        });
    }

    private void SetDisconnectFailureStatus()
    {
        // The builder runs inside _stateLock, so reading the old _status and storing the rebuilt
        // one happen as one step.
        lock (_stateLock)
        {
            _status = BuildLogoutFailedStateLocked(_status);
        }
    }
}
