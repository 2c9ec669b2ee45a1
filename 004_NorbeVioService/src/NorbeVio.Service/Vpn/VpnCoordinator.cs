/*
 * Starts the VPN service's in-memory state and then routes each incoming VPN command to its
 * handler. InitializeAsync restores state in this order: app-support policy, any interrupted
 * update install, the account, a pending server migration, the device identity and the server
 * catalog. It then publishes a status snapshot, and handlers later read these same fields.
 * Commands that the mutation coordinator classifies as mutations run as tracked operations. Each
 * gets its own request id, cancellation token and AsyncLocal context, and cancellation, deadlines
 * and unexpected failures are turned into responses before the operation is completed. Other
 * commands run directly and are decorated with the current or last operation.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using NorbeVio.Service.Servers;
using NorbeVio.Service.Identity;
using NorbeVio.Service.Api;
using NorbeVio.Shared;
using NorbeVio.Service.Updates;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Vpn;

public sealed partial class VpnCoordinator : IWindowsNetworkChangeTransition, IVpnCommandExecutor
{
    private const string HeartbeatWarningCode = "heartbeat_failed";
    private const string OfflineReportWarningCode = "offline_report_failed";
    private const string AccessRevokedWarningCode = "access_revoked";
    private const int RecoveryFailureThreshold = 3;

    private readonly IWireGuardController _wireGuardController;
    private readonly IServerUpdater _serverUpdater;
    private readonly ISelectedServerStore _selectedServerStore;
    private readonly IClientIdentityStore _clientIdentityStore;
    private readonly IDeviceIdentity _deviceIdentity;
    private readonly IApiTokenStore _apiTokenStore;
    private readonly ICyrafenApiClient _cyrafenApiClient;
    private readonly IUpdateClient _updateClient;
    private readonly WireGuardTunnelRuntimeState _wireGuardRuntimeState;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<VpnCoordinator> _logger;
    private readonly IAppUpdateInstallManager? _appUpdateInstallManager;
    private readonly IAppSupportPolicyStore? _appSupportPolicyStore;
    private readonly IServerMigrationStore? _serverMigrationStore;
    private readonly IWindowsNetworkPolicyOwnershipStore? _networkPolicyOwnershipStore;
    /// <summary>
    /// Each of these semaphores starts with one free slot and a cap of one, so each works as a
    /// separate async lock admitting a single holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _commandLock = new(1, 1);
    private readonly SemaphoreSlim _appUpdateLock = new(1, 1);
    private readonly SemaphoreSlim _connectPolicyLock = new(1, 1);
    private readonly CancellationTokenSource _appUpdateShutdown = new();
    /// <summary>
    /// The AsyncLocal value follows the async flow that set it. The operation stored by
    /// ExecuteOwnedMutationAsync is therefore visible to code awaited from that call but not to
    /// commands running on other flows, and the finally block resets it to null.
    /// </summary>
    private readonly AsyncLocal<VpnMutationOperationContext?> _currentMutation = new();
    private readonly object _stateLock = new();
    private readonly VpnMutationOperationCoordinator _mutationOperations;
    private VpnStatusSnapshot _status;
    private AppUpdateInfo _appUpdate;
    private AppUpdateCandidate? _appUpdateCandidate;
    private string? _appUpdateCandidateId;
    private Task? _appUpdateDownloadTask;
    private AppUpdateInstallationInfo? _appUpdateInstallation;
    private ServerCatalog? _serverCatalog;
    private string? _selectedServerId;
    private string? _connectedServerId;
    private DeviceIdentityRecord? _identity;
    private AccountStatusSnapshot _account;
    private int _consecutiveTunnelControlFailures;
    private int _lastRawTunnelState;
    private DateTimeOffset? _lastAutomaticAppUpdateCheckAtUtc;

    /// <summary>
    /// The last five dependencies are optional. Where InitializeAsync meets a null policy store or
    /// install manager it skips that step entirely.
    /// </summary>
    public VpnCoordinator(
        IWireGuardController wireGuardController,
        IServerUpdater serverUpdater,
        ISelectedServerStore selectedServerStore,
        IClientIdentityStore clientIdentityStore,
        IDeviceIdentity deviceIdentity,
        IApiTokenStore apiTokenStore,
        ICyrafenApiClient cyrafenApiClient,
        IUpdateClient updateClient,
        WireGuardTunnelRuntimeState wireGuardRuntimeState,
        TimeProvider timeProvider,
        ILogger<VpnCoordinator> logger,
        IAppUpdateInstallManager? appUpdateInstallManager = null,
        IAppSupportPolicyStore? appSupportPolicyStore = null,
        IServerMigrationStore? serverMigrationStore = null,
        IWindowsNetworkPolicyOwnershipStore? networkPolicyOwnershipStore = null,
        VpnMutationOperationCoordinator? mutationOperations = null)
    {
        _wireGuardController = wireGuardController;
        _serverUpdater = serverUpdater;
        _selectedServerStore = selectedServerStore;
        _clientIdentityStore = clientIdentityStore;
        _deviceIdentity = deviceIdentity;
        _apiTokenStore = apiTokenStore;
        _cyrafenApiClient = cyrafenApiClient;
        _updateClient = updateClient;
        _wireGuardRuntimeState = wireGuardRuntimeState;
        _timeProvider = timeProvider;
        _logger = logger;
        _appUpdateInstallManager = appUpdateInstallManager;
        _appSupportPolicyStore = appSupportPolicyStore;
        _serverMigrationStore = serverMigrationStore;
        _networkPolicyOwnershipStore = networkPolicyOwnershipStore;
        // Without an injected coordinator, a default one is built with the default timeout policy
        // and a NullLogger, so its log output is discarded.
        _mutationOperations = mutationOperations ?? new VpnMutationOperationCoordinator(
            VpnOperationTimeoutPolicy.Default,
            _timeProvider,
            Microsoft.Extensions.Logging.Abstractions.NullLogger<VpnMutationOperationCoordinator>.Instance);
        // Placeholder state (default status, unknown update, logged-out account) until
        // InitializeAsync replaces it.
        _status = VpnStatusSnapshot.CreateDefault();
        _appUpdate = AppUpdateInfo.Unknown();
        _account = AccountStatusSnapshot.LoggedOut();
    }

    /// <summary>
    /// Order matters here: the account is refreshed before identity or migration work because both
    /// are gated on _account.UserId, and the status snapshot is written only after identity and
    /// catalog are known.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        if (_appSupportPolicyStore is not null)
        {
            await _appSupportPolicyStore.InitializeAsync(cancellationToken).ConfigureAwait(false);
            // The policy decision is applied as soon as the store has loaded, before any account
            // or network work.
            UpdateAppVersionSupportStatus(_appSupportPolicyStore.GetDecision());
        }

        if (_appUpdateInstallManager is not null)
        {
            // Whatever the install manager reports after reconciling a possibly interrupted
            // install becomes the current installation state.
            var recovery = await _appUpdateInstallManager.ReconcileStartupAsync(cancellationToken).ConfigureAwait(false);
            SetAppUpdateInstallation(recovery);
        }

        // This refresh sets _account; every later user check and the final logged-out check read
        // the value it leaves.
        await RefreshAccountFromStoredTokenAsync(cancellationToken).ConfigureAwait(false);

        DeviceIdentityRecord? identity = null;
        ServerMigrationState? pendingMigration = null;
        // With a blank user id nothing is loaded here, so identity and pendingMigration stay null.
        if (!string.IsNullOrWhiteSpace(_account.UserId))
        {
            try
            {
                if (_serverMigrationStore is not null)
                {
                    pendingMigration = await _serverMigrationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
                    // A stored migration is committed only if it belongs to the current user and
                    // is authoritatively provisioned. It is then cleared so the destination
                    // override further down does not apply again; any other migration stays
                    // pending.
                    if (pendingMigration is not null && SameUser(pendingMigration.OwnerUserId, _account.UserId!) && pendingMigration.IsAuthoritativelyProvisioned)
                    {
                        await CommitCompletedServerMigrationAsync(pendingMigration, cancellationToken)
                            .ConfigureAwait(false);
                        pendingMigration = null;
                    }
                }

                // Runs even after a migration commit, so the identity loaded reflects the
                // committed destination state.
                identity = await LoadIdentityForAuthenticatedUserAsync(_account.UserId, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (
                exception is CyrafenApiException or HttpRequestException or TaskCanceledException or IOException or System.Text.Json.JsonException or InvalidDataException or UnauthorizedAccessException)
            {
                _logger.LogWarning(exception, "Unable to establish the authenticated owner of the local VPN identity during startup.");
                // Only the listed exception types end up here; any other exception still fails
                // startup. The record copy keeps the user id and other fields and changes only
                // state and message, so the user stays logged in but unverified.
                _account = _account with
                {
                    State = AccountConnectionState.VerificationFailed,
                    Message = "Logged in, but Cyrafen could not verify the local VPN identity."
                };
            }
        }

        // Null when no user is logged in or verification failed above.
        _identity = identity;
        _selectedServerId = await _selectedServerStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        // A migration still pending for the same user overrides the stored selection with its
        // destination. For example, stored "a" with a pending destination "b" leaves
        // _selectedServerId as "b".
        if (pendingMigration is not null && SameUser(pendingMigration.OwnerUserId, _account.UserId!))
        {
            _selectedServerId = pendingMigration.DestinationServerId;
        }
        var catalog = await _serverUpdater.LoadCachedAsync(cancellationToken).ConfigureAwait(false);
        // A persisted WireGuard identity switches to reconciliation mode, which uses the
        // selection-preserving catalog setter; otherwise SetCatalogState chooses the server and
        // the choice is saved below.
        var requestMode = HasPersistedWireGuardIdentity(identity)
            ? ProvisioningRequestMode.ExistingIdentityReconciliation
            : ProvisioningRequestMode.SelectedServerDefault;
        var selectedServer = requestMode == ProvisioningRequestMode.ExistingIdentityReconciliation
            ? SetCatalogStatePreservingSelection(catalog)
            : SetCatalogState(catalog);

        if (identity is not null)
        {
            // The runtime state only receives an identity when one loaded, but always receives the
            // selected server, which may be null.
            _wireGuardRuntimeState.SetIdentity(identity);
        }
        _wireGuardRuntimeState.SetSelectedServer(selectedServer);
        if (requestMode == ProvisioningRequestMode.SelectedServerDefault)
        {
            // Persisted only in default-selection mode, falling back to the loaded id when the
            // catalog produced no server.
            await _selectedServerStore.SaveAsync(selectedServer?.Id ?? _selectedServerId, cancellationToken)
                .ConfigureAwait(false);
        }

        // The message checks identity first, then catalog. With an identity but no cached catalog
        // it reads "Disconnected - no cached server catalog."; with neither it asks for a client
        // profile.
        SetStatus(current => current with
        {
            DeviceId = identity?.DeviceId,
            Account = _account,
            SelectedServerId = selectedServer?.Id ?? _selectedServerId,
            Servers = catalog is null
                ? ServerCatalogInfo.Empty()
                : ServerCatalogInfo.FromCatalog(catalog),
            Message = identity is null
                ? "No VPN client identity is installed. Import or provision a client profile first."
                : catalog is null
                    ? "Disconnected - no cached server catalog."
                    : "Disconnected",
            LastUpdatedUtc = _timeProvider.GetUtcNow()
        });

        // Only a fully logged-out account stops a leftover tunnel; VerificationFailed keeps the
        // user id and does not trigger the stop.
        if (_account.State == AccountConnectionState.LoggedOut)
        {
            await StopUnexpectedLoggedOutTunnelAsync(cancellationToken).ConfigureAwait(false);
        }

        _logger.LogInformation(
            "VPN service initialized. ClientIdentityExists={ClientIdentityExists}; ClientIdentityPath={ClientIdentityPath}; SelectedServerId={SelectedServerId}; Endpoint={Endpoint}; AssignedAddress={AssignedAddress}.",
            identity is not null,
            _clientIdentityStore.IdentityPath,
            selectedServer?.Id,
            selectedServer?.Endpoint,
            identity?.AssignedAddress);
    }

    /// <summary>
    /// Callers without an explicit context are treated with the untrusted execution context.
    /// </summary>
    public Task<VpnResponse> ExecuteAsync(VpnCommand command, CancellationToken cancellationToken)
        => ExecuteAsync(command, VpnCommandExecutionContext.Untrusted, cancellationToken);

    public async Task<VpnResponse> ExecuteAsync(
        VpnCommand command,
        VpnCommandExecutionContext executionContext,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(executionContext);
        // Mutations take the owned-operation path; read-only commands skip admission and run
        // directly.
        if (VpnMutationOperationCoordinator.IsMutation(command.Command))
        {
            return await ExecuteOwnedMutationAsync(command, executionContext, cancellationToken)
                .ConfigureAwait(false);
        }

        // Non-mutation replies still carry the active or most recent operation, so a status query
        // can report lifecycle progress. They keep the caller's own request id.
        var response = await ExecuteCoreAsync(command, executionContext, cancellationToken).ConfigureAwait(false);
        var operation = _mutationOperations.CurrentOrLast;
        return DecorateResponse(response, command.RequestId, operation);
    }

    /// <summary>
    /// Runs one mutation as a tracked operation: admission, execution under the operation's token,
    /// mapping of failures to responses, then completion.
    /// </summary>
    private async Task<VpnResponse> ExecuteOwnedMutationAsync(
        VpnCommand command,
        VpnCommandExecutionContext executionContext,
        CancellationToken serviceCancellationToken)
    {
        // When admission is refused, the handler never runs. The reply uses the rejection's
        // message, code, request id and operation.
        if (!_mutationOperations.TryBegin(
            command,
            serviceCancellationToken,
            out var operation,
            out var rejection,
            executionContext.CancellationIsServiceShutdown))
        {
            var busy = CreateResponse(
                false,
                rejection!.Message,
                rejection.ErrorCode,
                requestId: null);
            return DecorateResponse(busy, rejection.RequestId, rejection.Operation);
        }

        // The command and context are rewritten so the handler and the final response share the
        // operation's request id and can see the operation.
        command = command with { RequestId = operation.RequestId };
        executionContext = executionContext.WithMutation(operation);
        _currentMutation.Value = operation;
        operation.Transition("pre_mutation");
        VpnResponse response;
        try
        {
            // The handler receives the operation's token, not the service token passed to
            // TryBegin.
            response = await ExecuteCoreAsync(command, executionContext, operation.Token).ConfigureAwait(false);
            // A failed result returned after cancellation is reported as a cancellation even
            // though no exception was thrown.
            if (operation.Token.IsCancellationRequested && response.Success == false)
            {
                response = await CreateCanceledMutationResponseAsync(operation).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (operation.Token.IsCancellationRequested)
        {
            response = await CreateCanceledMutationResponseAsync(operation).ConfigureAwait(false);
        }
        catch (ExternalProcessTimeoutException exception)
        {
            _logger.LogError(
                exception,
                "Lifecycle operation {OperationId} reached an external-process deadline. CommandKind={CommandKind}.",
                operation.OperationId,
                operation.CommandKind);
            // A process deadline is reported through the canceled-response path but tagged
            // "process_deadline" first, so the cancellation reflects the timeout.
            operation.SetCancellationClassification("process_deadline");
            response = await CreateCanceledMutationResponseAsync(operation).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Lifecycle operation {OperationId} failed unexpectedly. CommandKind={CommandKind}.",
                operation.OperationId,
                operation.CommandKind);
            // Unexpected exceptions are logged with detail but answered with a fixed message and
            // the "operation_failed" code.
            response = CreateResponse(
                false,
                "The VPN service could not complete the requested operation. Please try again.",
                "operation_failed",
                requestId: null);
        }
        finally
        {
            // Clearing in finally ensures the AsyncLocal never leaks the operation, whichever path
            // ended the call.
            _currentMutation.Value = null;
        }

        // Completion records the response on the operation, and the returned snapshot is what the
        // caller sees in the reply.
        var finalOperation = _mutationOperations.Complete(operation, response);
        return DecorateResponse(response, operation.RequestId, finalOperation);
    }

    /// <summary>
    /// Maps each command type to its handler, passing only the command fields that handler needs.
    /// ConfirmAppUpdateInstallStarted runs only for a trusted elevated update handoff; other
    /// callers get "app_update_handoff_client_untrusted". The two release commands share one
    /// handler and differ only in the release reason. Any unlisted type yields
    /// "unsupported_command".
    /// </summary>
    private Task<VpnResponse> ExecuteCoreAsync(
        VpnCommand command,
        VpnCommandExecutionContext executionContext,
        CancellationToken cancellationToken)
        => command.Command switch
    {
        VpnCommandType.Connect => ConnectAsync(cancellationToken),
        VpnCommandType.Disconnect => DisconnectAsync(cancellationToken),
        VpnCommandType.Status => StatusAsync(cancellationToken),
        VpnCommandType.CheckForAppUpdate => CheckForAppUpdateAsync(command.RequestedBy, cancellationToken),
        VpnCommandType.ListServers => ListServersAsync(cancellationToken),
        VpnCommandType.SelectServer => SelectServerAsync(command.ServerId, cancellationToken),
        VpnCommandType.GetSelectedServer => GetSelectedServerAsync(cancellationToken),
        VpnCommandType.UpdateServers => UpdateServersAsync(cancellationToken),
        VpnCommandType.RegisterDevice => RegisterDeviceAsync(command.DeviceName, cancellationToken),
        VpnCommandType.Login => LoginAsync(command.Email, command.Password, cancellationToken),
        VpnCommandType.Logout => LogoutAsync(cancellationToken),
        VpnCommandType.ApplicationQuit => ApplicationQuitAsync(cancellationToken),
        VpnCommandType.GetAccount => GetAccountAsync(cancellationToken),
        VpnCommandType.ProvisionVpnProfile => ProvisionVpnProfileAsync(command.DeviceName, cancellationToken),
        VpnCommandType.GetVpnProfile => GetVpnProfileAsync(cancellationToken),
        VpnCommandType.RevokeDevice => RevokeDeviceAsync(command.DeviceId, cancellationToken),
        VpnCommandType.DownloadAppUpdate => DownloadAppUpdateAsync(command.AppUpdateCandidateId, cancellationToken),
        VpnCommandType.InstallAppUpdate => InstallAppUpdateAsync(command.AppUpdateCandidateId, cancellationToken),
        VpnCommandType.ConfirmAppUpdateInstallStarted => executionContext.IsTrustedElevatedUpdateHandoff
            ? ConfirmAppUpdateInstallStartedAsync(
                command.AppUpdateInstallAuthorizationId,
                cancellationToken)
            : Task.FromResult(CreateResponse(
                false,
                "The app update launch confirmation is unavailable to this process.",
                "app_update_handoff_client_untrusted",
                null)),
        VpnCommandType.ReleaseAppUpdateInstall => ReleaseAppUpdateInstallAsync(
            command.AppUpdateInstallAuthorizationId,
            AppUpdateInstallReleaseReason.UacCanceled,
            cancellationToken),
        VpnCommandType.ReleaseAppUpdateInstallLaunchFailure => ReleaseAppUpdateInstallAsync(
            command.AppUpdateInstallAuthorizationId,
            AppUpdateInstallReleaseReason.LaunchFailed,
            cancellationToken),
        VpnCommandType.ReportAppUpdateInstallerExited => ReportAppUpdateInstallerExitedAsync(
            command.AppUpdateInstallAuthorizationId,
            command.AppUpdateInstallerExitCode,
            cancellationToken),
        VpnCommandType.PrepareAppUpdateInstallLaunch => PrepareAppUpdateInstallLaunchAsync(
            command.AppUpdateInstallAuthorizationId,
            executionContext,
            cancellationToken),
        _ => Task.FromResult(CreateResponse(false, "Unsupported command.", "unsupported_command", null))
    };
}
