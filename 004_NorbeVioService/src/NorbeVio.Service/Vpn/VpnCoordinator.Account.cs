/*
 * Handles the account side of the coordinator: sign-in, the startup session check, profile reads,
 * device revocation, and provisioning of the device's VPN profile, including a move to another
 * server. Sign-in and revoke hold _commandLock while they work. All of these share _account,
 * _identity, _connectedServerId and the WireGuard runtime state, and they publish changes through
 * SetStatus. Provisioning runs through EnsureApiVpnProfileAsync, which reads, provisions or
 * migrates, and SaveProvisionedIdentityAsync, which writes the device identity, the client
 * identity and the selected server in that order. Because BuildAccount reads _identity, the
 * account is rebuilt whenever the identity changes.
 */
using System.Net;
using NorbeVio.Service.Api;
using NorbeVio.Service.Identity;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Vpn;

public sealed partial class VpnCoordinator
{
    private async Task<VpnResponse> LoginAsync(string? email, string? password, CancellationToken cancellationToken)
    {
        // Fails without taking the lock when the email is blank or the password is empty. The
        // email is trimmed but the password is sent as typed, so a password of spaces passes this
        // check.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
        {
            return CreateResponse(false, "Enter your email and password.", VpnErrorCodes.CredentialsRequired, account: _account);
        }

        // A sign-in sent while the tunnel recovers is shown through the reconnect status builders.
        var duringRecovery = _tunnelRecoveryActive;
        // duringRecovery is read before waiting, so a recovery that ends while this call waits
        // still gets the reconnect status builders.
        await _commandLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ApiAuthResponse session;
            try
            {
                session = await _cyrafenApiClient.LoginAsync(email.Trim(), password, cancellationToken).ConfigureAwait(false);
            }
            catch (CyrafenApiException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.BadRequest or HttpStatusCode.Forbidden)
            {
                // Reached for 401, 400 and 403. Because this clause comes first, these codes do
                // not fall into the generic failure below. Only the status and error codes are
                // logged.
                _logger.LogInformation("Cyrafen rejected the sign-in. StatusCode={StatusCode}; ErrorCode={ErrorCode}.", (int)ex.StatusCode, ex.ErrorCode);
                if (duringRecovery)
                {
                    // Outside recovery the status is left as it was; only the response reports the
                    // wrong credentials.
                    SetStatus(BuildReconnectAuthenticationFailedStateLocked);
                }

                return CreateResponse(false, "Wrong email or password.", VpnErrorCodes.InvalidCredentials, account: _account);
            }
            catch (Exception ex) when (ex is CyrafenApiException or HttpRequestException or TaskCanceledException or InvalidDataException or IOException)
            {
                // Any other API error, network failure, timeout or unreadable reply ends the
                // sign-in with a generic failure and leaves the account unchanged.
                _logger.LogWarning(ex, "Sign-in could not reach the Cyrafen control plane.");
                return CreateResponse(false, "NorbeVio could not sign in. Please try again.", VpnErrorCodes.LoginFailed, account: _account);
            }

            // The current owner comes from the signed-in account or, when there is none, from the
            // loaded identity. Null means there is no earlier owner to compare against.
            var previousOwner = _account.UserId ?? _identity?.OwnerUserId;
            try
            {
                // The token is stored before any identity is cleared, so a failed token write
                // leaves the previous user's identity in place.
                await _apiTokenStore.SaveAsync(CyrafenApiClient.ToTokenRecord(session), cancellationToken).ConfigureAwait(false);
                // A different user, with ids compared trimmed and ignoring case, wipes the device
                // identity, the client identity, any pending migration and the in-memory identity,
                // and clears the device id from the status.
                if (previousOwner is not null && !SameUser(previousOwner, session.User.Id))
                {
                    await _deviceIdentity.ClearAsync(cancellationToken).ConfigureAwait(false);
                    await _clientIdentityStore.ClearForAccountSwitchAsync(cancellationToken).ConfigureAwait(false);
                    if (_serverMigrationStore is not null)
                    {
                        await _serverMigrationStore.ClearAsync(cancellationToken).ConfigureAwait(false);
                    }

                    ClearRuntimeIdentityState(preserveRemoteIdentity: false);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                _logger.LogError(ex, "The signed-in session could not be stored.");
                return CreateResponse(false, "NorbeVio could not save your sign-in on this device.", VpnErrorCodes.LoginStorageUnavailable, account: _account);
            }

            var user = session.User;
            try
            {
                // The fuller account read is optional: if it fails, the user from the sign-in
                // reply is used instead.
                user = await _cyrafenApiClient.GetMeAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is CyrafenApiException or HttpRequestException or TaskCanceledException or InvalidDataException)
            {
                _logger.LogWarning(ex, "The signed-in account could not be read; using the sign-in summary.");
            }

            // BuildAccount here still sees the identity from before this sign-in. The identity
            // load on the next line rebuilds the account when the subscription is active.
            _account = BuildAccount(user.Id, user.Email, user.SubscriptionActive);
            await LoadIdentityForAuthenticatedUserAsync(user.Id, cancellationToken).ConfigureAwait(false);
            // Provisioning runs only for an active subscription with no identity that has keys, an
            // address and a server. Replacing an existing profile is not allowed here.
            if (_account.SubscriptionActive && !HasDurablyProvisionedWireGuardIdentity(_identity))
            {
                try
                {
                    await EnsureApiVpnProfileAsync(null, cancellationToken, allowProvisionedConfigReplacement: false).ConfigureAwait(false);
                }
                catch (CyrafenApiException ex) when (IsSubscriptionInactive(ex))
                {
                    // The subscription-inactive response is discarded; the call is made for its
                    // account and status update.
                    SetSubscriptionInactive(ex.Message);
                }
                catch (Exception ex) when (ex is CyrafenApiException or HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    // Other provisioning failures keep the sign-in successful but mark the account
                    // ProvisioningFailed with its own message.
                    _logger.LogWarning(ex, "The VPN profile could not be provisioned after sign-in.");
                    _account = _account with
                    {
                        State = AccountConnectionState.ProvisioningFailed,
                        Message = "Logged in, but the VPN profile could not be prepared."
                    };
                }
            }

            SetStatus(status => duringRecovery
                ? BuildReconnectReauthenticationStateLocked(status) with { DeviceId = _identity?.DeviceId }
                : status with
                {
                    Account = _account,
                    DeviceId = _identity?.DeviceId,
                    Message = _account.Message,
                    LastUpdatedUtc = _timeProvider.GetUtcNow()
                });
            _logger.LogInformation("Signed in user {UserId}. AccountState={State}.", _account.UserId, _account.State);
            // Success is returned even when provisioning failed; the account state and message
            // carry that outcome.
            return CreateResponse(true, _account.Message, account: _account);
        }
        finally
        {
            _commandLock.Release();
        }
    }

    /// <summary>
    /// The state follows the subscription first, then the identity. Inactive gives
    /// SubscriptionInactive. Active with a fully provisioned _identity gives Active. Active without
    /// one gives MissingDevice, shown as 'Logged in. Subscription active.'
    /// </summary>
    private AccountStatusSnapshot BuildAccount(string userId, string email, bool subscriptionActive)
    {
        var state = !subscriptionActive
            ? AccountConnectionState.SubscriptionInactive
            : HasDurablyProvisionedWireGuardIdentity(_identity)
                ? AccountConnectionState.Active
                : AccountConnectionState.MissingDevice;
        return new AccountStatusSnapshot
        {
            State = state,
            UserId = userId,
            Email = email,
            SubscriptionActive = subscriptionActive,
            Message = state switch
            {
                AccountConnectionState.SubscriptionInactive => "Logged in. Subscription inactive.",
                AccountConnectionState.Active => "Logged in. VPN profile ready.",
                _ => "Logged in. Subscription active."
            }
        };
    }

    /// <summary>
    /// Sets _account from the stored token. No token, or a token that cannot be read, means logged
    /// out; otherwise the token is checked against the account endpoint.
    /// </summary>
    private async Task RefreshAccountFromStoredTokenAsync(CancellationToken cancellationToken)
    {
        ApiTokenRecord? token;
        try
        {
            token = await _apiTokenStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "The stored Cyrafen session could not be read. Signed out.");
            token = null;
        }

        if (token is null)
        {
            _account = AccountStatusSnapshot.LoggedOut();
            return;
        }

        try
        {
            var user = await _cyrafenApiClient.GetMeAsync(cancellationToken).ConfigureAwait(false);
            _account = BuildAccount(user.Id, user.Email, user.SubscriptionActive);
        }
        catch (CyrafenApiException ex) when (IsAuthoritativeAccessRejection(ex))
        {
            // A server rejection signs the account out with the server's message; the stored token
            // itself is not cleared here.
            _logger.LogInformation("The stored Cyrafen session is no longer valid. ErrorCode={ErrorCode}.", ex.ErrorCode);
            _account = AccountStatusSnapshot.LoggedOut() with { Message = ex.Message };
        }
        catch (Exception ex) when (ex is CyrafenApiException or HttpRequestException or TaskCanceledException or InvalidDataException or IOException)
        {
            // Any other failure keeps the token's user id and email but marks the account
            // VerificationFailed, so a start without the control plane does not sign the user out.
            _logger.LogWarning(ex, "The stored Cyrafen session could not be verified at startup.");
            _account = new AccountStatusSnapshot
            {
                State = AccountConnectionState.VerificationFailed,
                UserId = token.UserId,
                Email = token.Email,
                Message = "Logged in, but Cyrafen could not verify the account."
            };
        }
    }

    /// <summary>
    /// Loads the provisioned identity of the signed-in user: the client identity the tunnel uses, else the
    /// device identity once it has an address. An identity of another user is not used.
    /// </summary>
    private async Task<DeviceIdentityRecord?> LoadIdentityForAuthenticatedUserAsync(string? userId, CancellationToken cancellationToken)
    {
        // No user means no lookup, and _identity is left unchanged.
        if (string.IsNullOrWhiteSpace(userId))
        {
            return null;
        }

        var identity = await _clientIdentityStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        // The client identity wins whenever it belongs to this user. The device identity is a
        // fallback only when it also has keys, an address and a server.
        if (identity is null || !SameUser(identity.OwnerUserId, userId))
        {
            var device = await _deviceIdentity.LoadAsync(cancellationToken).ConfigureAwait(false);
            identity = device is not null && SameUser(device.OwnerUserId, userId) && HasDurablyProvisionedWireGuardIdentity(device)
                ? device
                : null;
        }

        // _identity is replaced even with null, while the runtime state receives only an identity
        // that was found.
        _identity = identity;
        if (identity is not null)
        {
            _wireGuardRuntimeState.SetIdentity(identity);
        }

        // The account is rebuilt because its state depends on the identity just loaded; a
        // subscription-active account is expected to have a user id.
        if (_account.SubscriptionActive)
        {
            _account = BuildAccount(_account.UserId!, _account.Email ?? string.Empty, subscriptionActive: true);
        }

        return identity;
    }

    /// <summary>
    /// A blank left id never matches. Otherwise both ids are trimmed and compared ignoring case, so
    /// 'User-1 ' matches 'user-1'.
    /// </summary>
    private static bool SameUser(string? left, string right) =>
        !string.IsNullOrWhiteSpace(left) && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);

    private static bool HasPersistedWireGuardIdentity(DeviceIdentityRecord? identity) =>
        identity is not null
        && !string.IsNullOrWhiteSpace(identity.WireGuardPrivateKey)
        && !string.IsNullOrWhiteSpace(identity.WireGuardPublicKey);

    /// <summary>
    /// Persisted needs both keys; durable also needs an assigned address and a server id. An
    /// identity with keys but no address is persisted but not durable, and it gives MissingDevice.
    /// </summary>
    private static bool HasDurablyProvisionedWireGuardIdentity(DeviceIdentityRecord? identity) =>
        HasPersistedWireGuardIdentity(identity)
        && !string.IsNullOrWhiteSpace(identity!.AssignedAddress)
        && !string.IsNullOrWhiteSpace(identity.ServerId);

    /// <summary>
    /// Makes sure the signed-in user's device has a VPN profile on the selected server: creates the device
    /// key pair on first use, provisions it, and moves a provisioned device to another server as a migration.
    /// </summary>
    private async Task<VpnProfileInfo> EnsureApiVpnProfileAsync(
        string? deviceName,
        CancellationToken cancellationToken,
        bool allowProvisionedConfigReplacement)
    {
        var userId = _account.UserId;
        // Both a user id and a stored token are required. Otherwise the 401 with LoggedOut thrown
        // here matches IsAuthoritativeAccessRejection in callers that check for it.
        if (string.IsNullOrWhiteSpace(userId) || await _apiTokenStore.LoadAsync(cancellationToken).ConfigureAwait(false) is null)
        {
            throw new CyrafenApiException(HttpStatusCode.Unauthorized, "Please log in to NorbeVio.", VpnErrorCodes.LoggedOut);
        }

        var selected = GetServerSelectionSnapshot();
        // A fully provisioned identity in memory is reused; otherwise the device identity store
        // returns or creates one for this user.
        var identity = HasDurablyProvisionedWireGuardIdentity(_identity)
            ? _identity!
            : await _deviceIdentity.GetOrCreateAsync(userId, cancellationToken).ConfigureAwait(false);
        var name = string.IsNullOrWhiteSpace(deviceName) ? Environment.MachineName : deviceName.Trim();
        // The chosen server wins over the identity's current server. On first provisioning both
        // may be null, and then null is passed as the server.
        var targetServerId = selected.SelectedServerId ?? identity.ServerId;
        // A migration needs a fully provisioned identity and a different target, compared ignoring
        // case. An identity on 'de-1' with 'nl-1' selected migrates; with nothing selected the
        // target is 'de-1' and it does not.
        var isMigration = HasDurablyProvisionedWireGuardIdentity(identity)
            && targetServerId is not null
            && !string.Equals(identity.ServerId, targetServerId, StringComparison.OrdinalIgnoreCase);

        // An already provisioned device on its target server only reads its profile back, unless
        // the caller allows replacing it.
        if (!isMigration && HasDurablyProvisionedWireGuardIdentity(identity) && !allowProvisionedConfigReplacement)
        {
            return await _cyrafenApiClient.GetVpnProfileAsync(cancellationToken).ConfigureAwait(false);
        }

        // Without a migration store, a server change takes the plain provisioning path below with
        // migrateServer false.
        if (isMigration && _serverMigrationStore is not null)
        {
            // The record is written before the request, so a restart can find an unfinished move
            // for the same owner and destination.
            var migration = await _serverMigrationStore
                .GetOrCreateAsync(userId, identity.DeviceId, identity.ServerId, targetServerId, cancellationToken)
                .ConfigureAwait(false);
            // Moves the existing public key with migrateServer set and no reprovision device id.
            var migrated = await _cyrafenApiClient
                .ProvisionVpnAsync(name, identity.WireGuardPublicKey, targetServerId, null, migrateServer: true, cancellationToken)
                .ConfigureAwait(false);
            // The returned profile is saved into the migration record before it is applied, and
            // the record is cleared only after the identity is written.
            migration = await _serverMigrationStore.SaveProvisionedAsync(migration, migrated, cancellationToken).ConfigureAwait(false);
            await CommitCompletedServerMigrationAsync(migration, cancellationToken).ConfigureAwait(false);
            return migrated;
        }

        // Plain provisioning sends the identity's reprovision device id, which
        // SaveProvisionedIdentityAsync then clears.
        var profile = await _cyrafenApiClient
            .ProvisionVpnAsync(name, identity.WireGuardPublicKey, targetServerId, identity.ReprovisionDeviceId, migrateServer: false, cancellationToken)
            .ConfigureAwait(false);
        await SaveProvisionedIdentityAsync(identity, profile, cancellationToken).ConfigureAwait(false);
        return profile;
    }

    private async Task SaveProvisionedIdentityAsync(DeviceIdentityRecord identity, VpnProfileInfo profile, CancellationToken cancellationToken)
    {
        // Keeps the old device id when the profile has none, takes the address and server from the
        // profile, and drops the reprovision id.
        var provisioned = identity with
        {
            DeviceId = string.IsNullOrWhiteSpace(profile.DeviceId) ? identity.DeviceId : profile.DeviceId,
            AssignedAddress = profile.AssignedAddress,
            ServerId = profile.ServerId,
            ReprovisionDeviceId = null
        };
        // The device identity is written before the client identity, and then memory and runtime
        // state are updated. An exception stops the sequence at the step where it occurs.
        await _deviceIdentity.SaveProvisionedAsync(provisioned, cancellationToken).ConfigureAwait(false);
        await _clientIdentityStore.SaveAsync(provisioned, cancellationToken).ConfigureAwait(false);
        _identity = provisioned;
        _wireGuardRuntimeState.SetIdentity(provisioned);
        // When SetSelectedServerState returns null, the selection is neither saved nor handed to
        // the runtime, and the status keeps its previous selected id.
        var server = SetSelectedServerState(provisioned.ServerId!);
        if (server is not null)
        {
            await _selectedServerStore.SaveAsync(server.Id, cancellationToken).ConfigureAwait(false);
            _wireGuardRuntimeState.SetSelectedServer(server);
        }

        // Rebuilt so that a now-provisioned identity turns MissingDevice into Active.
        if (_account.SubscriptionActive)
        {
            _account = BuildAccount(_account.UserId!, _account.Email ?? string.Empty, subscriptionActive: true);
        }

        SetStatus(status => status with
        {
            Account = _account,
            DeviceId = provisioned.DeviceId,
            SelectedServerId = server?.Id ?? status.SelectedServerId,
            LastUpdatedUtc = _timeProvider.GetUtcNow()
        });
        _logger.LogInformation("Provisioned device {DeviceId} on server {ServerId}.", provisioned.DeviceId, provisioned.ServerId);
    }

    /// <summary>Adopts the profile a completed server migration received and forgets the migration.</summary>
    private async Task CommitCompletedServerMigrationAsync(ServerMigrationState migration, CancellationToken cancellationToken)
    {
        // The profile must be present. The identity comes from memory when it is fully
        // provisioned, otherwise from the device identity store, and a missing identity is an
        // error.
        var profile = migration.Profile ?? throw new InvalidDataException("The completed server migration has no profile.");
        var identity = HasDurablyProvisionedWireGuardIdentity(_identity)
            ? _identity!
            : await _deviceIdentity.LoadAsync(cancellationToken).ConfigureAwait(false)
              ?? throw new InvalidDataException("The migrated device identity is missing.");
        await SaveProvisionedIdentityAsync(identity, profile, cancellationToken).ConfigureAwait(false);
        // Cleared only after the identity is saved; if saving throws, the record and its profile
        // stay on disk.
        await _serverMigrationStore!.ClearAsync(cancellationToken).ConfigureAwait(false);
        // Runs after the status update inside SaveProvisionedIdentityAsync and replaces its
        // message.
        SetStatus(status => status with
        {
            Message = $"Moved this device to {profile.ServerName}.",
            LastUpdatedUtc = _timeProvider.GetUtcNow()
        });
        _logger.LogInformation("Server migration to {ServerId} completed.", profile.ServerId);
    }

    private Task<VpnResponse> ProvisionVpnProfileAsync(string? deviceName, CancellationToken cancellationToken) =>
        RegisterDeviceAsync(deviceName, cancellationToken);

    /// <summary>
    /// Reads without _commandLock. A session rejection signs the account out; other failures report
    /// the profile as unavailable.
    /// </summary>
    private async Task<VpnResponse> GetVpnProfileAsync(CancellationToken cancellationToken)
    {
        try
        {
            var profile = await _cyrafenApiClient.GetVpnProfileAsync(cancellationToken).ConfigureAwait(false);
            return CreateResponse(true, $"VPN profile for {profile.ServerName}.", vpnProfile: profile);
        }
        catch (CyrafenApiException ex) when (IsAuthoritativeAccessRejection(ex))
        {
            await HandleAuthoritativeAccessRejectionAsync(ex).ConfigureAwait(false);
            return CreateResponse(false, _account.Message, VpnErrorCodes.LoggedOut, account: _account);
        }
        catch (Exception ex) when (ex is CyrafenApiException or HttpRequestException or TaskCanceledException or InvalidDataException)
        {
            _logger.LogWarning(ex, "The VPN profile could not be read.");
            return CreateResponse(false, "The VPN profile is unavailable.", VpnErrorCodes.VpnProfileUnavailable);
        }
    }

    private async Task<VpnResponse> RevokeDeviceAsync(string? deviceId, CancellationToken cancellationToken)
    {
        // Defaults to this device's id; an empty result fails before the lock is taken.
        var targetId = string.IsNullOrWhiteSpace(deviceId) ? _identity?.DeviceId : deviceId.Trim();
        if (string.IsNullOrWhiteSpace(targetId))
        {
            return CreateResponse(false, "A device id is required.", VpnErrorCodes.DeviceIdRequired);
        }

        await _commandLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var isThisDevice = string.Equals(targetId, _identity?.DeviceId, StringComparison.OrdinalIgnoreCase);
            if (isThisDevice)
            {
                // Revoking this device disconnects first. If the disconnect fails, the revoke is
                // not sent and the disconnect response is returned.
                var disconnected = await DisconnectCoreAsync("device_revoked", "Disconnected.", rejectTransitionState: true, cancellationToken).ConfigureAwait(false);
                if (!disconnected.Success)
                {
                    return disconnected;
                }
            }

            await _cyrafenApiClient.RevokeDeviceAsync(targetId, cancellationToken).ConfigureAwait(false);
            if (isThisDevice)
            {
                // After the control plane accepts the revoke, the local identities are cleared for
                // reprovisioning. The account is then rebuilt, which gives MissingDevice for an
                // active subscription.
                await _deviceIdentity.ClearAsync(cancellationToken).ConfigureAwait(false);
                await _clientIdentityStore.ClearForReprovisioningAsync(cancellationToken).ConfigureAwait(false);
                ClearRuntimeIdentityState(preserveRemoteIdentity: false);
                if (_account.SubscriptionActive)
                {
                    _account = BuildAccount(_account.UserId!, _account.Email ?? string.Empty, subscriptionActive: true);
                }
            }

            SetStatus(status => status with
            {
                Account = _account,
                Message = "Device revoked.",
                LastUpdatedUtc = _timeProvider.GetUtcNow()
            });
            return CreateResponse(true, "Device revoked.", account: _account);
        }
        catch (CyrafenApiException ex) when (IsAuthoritativeAccessRejection(ex))
        {
            await HandleAuthoritativeAccessRejectionAsync(ex).ConfigureAwait(false);
            return CreateResponse(false, _account.Message, VpnErrorCodes.LoggedOut, account: _account);
        }
        catch (Exception ex) when (ex is CyrafenApiException or HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _logger.LogWarning(ex, "The device could not be revoked.");
            return CreateResponse(false, "The device could not be revoked. Please try again.", VpnErrorCodes.DeviceRevokeFailed);
        }
        finally
        {
            _commandLock.Release();
        }
    }

    /// <summary>
    /// True for a 401, or for the LoggedOut and session_expired error codes whatever the status.
    /// </summary>
    private static bool IsAuthoritativeAccessRejection(CyrafenApiException exception) =>
        exception.StatusCode == HttpStatusCode.Unauthorized
        || exception.ErrorCode is VpnErrorCodes.LoggedOut or "session_expired";

    private static bool IsDeviceIdentityConflict(CyrafenApiException exception) =>
        exception.ErrorCode is VpnErrorCodes.DevicePublicKeyConflict
            or VpnErrorCodes.DevicePublicKeyServerConflict
            or VpnErrorCodes.DevicePublicKeyRevoked;

    /// <summary>
    /// True for the subscription-inactive error code or for HTTP 402.
    /// </summary>
    private static bool IsSubscriptionInactive(CyrafenApiException exception) =>
        exception.ErrorCode == VpnErrorCodes.SubscriptionInactive
        || exception.StatusCode == HttpStatusCode.PaymentRequired;

    private async Task HandleAuthoritativeAccessRejectionAsync(CyrafenApiException exception)
    {
        _logger.LogInformation("Cyrafen ended the session. ErrorCode={ErrorCode}.", exception.ErrorCode);
        // CancellationToken.None makes the token clear run even if the command was cancelled.
        // After it only memory is cleared; this method leaves the device and client identity files
        // on disk.
        await _apiTokenStore.ClearAsync(CancellationToken.None).ConfigureAwait(false);
        _account = AccountStatusSnapshot.LoggedOut() with { Message = exception.Message };
        ClearRuntimeIdentityState(preserveRemoteIdentity: true);
        SetStatus(status => status with
        {
            Account = _account,
            DeviceId = null,
            Message = _account.Message,
            LastUpdatedUtc = _timeProvider.GetUtcNow()
        });
    }

    private VpnResponse SetDeviceIdentityConflict(string errorCode)
    {
        const string message = "Cyrafen refused this device's key. Sign out and in again, or revoke the device, to provision a new one.";
        SetWarning(errorCode, message);
        return CreateResponse(false, message, errorCode);
    }

    private VpnResponse SetSubscriptionInactive(string message)
    {
        // The account message is fixed here, while the caller's message goes into the response.
        _account = _account with
        {
            State = AccountConnectionState.SubscriptionInactive,
            SubscriptionActive = false,
            Message = "Logged in. Subscription inactive."
        };
        SetStatus(status => status with
        {
            Account = _account,
            Message = _account.Message,
            LastUpdatedUtc = _timeProvider.GetUtcNow()
        });
        return CreateResponse(false, message, VpnErrorCodes.SubscriptionInactive, account: _account);
    }

    /// <summary>Forgets the identity in memory; a preserved remote identity keeps its device id in the status.</summary>
    private void ClearRuntimeIdentityState(bool preserveRemoteIdentity)
    {
        // The connected server id is forgotten together with the identity.
        _identity = null;
        _connectedServerId = null;
        _wireGuardRuntimeState.SetIdentity(null);
        if (!preserveRemoteIdentity)
        {
            SetStatus(status => status with { DeviceId = null });
        }
    }

    /// <summary>
    /// Under _stateLock, sets the catalogue and returns the entry matching the chosen server by
    /// ordinal id, or the identity's server when none is chosen. The selection itself is not
    /// changed.
    /// </summary>
    private ServerEndpoint? SetCatalogStatePreservingSelection(ServerCatalog? catalog)
    {
        lock (_stateLock)
        {
            _serverCatalog = catalog;
            var selectedServerId = _selectedServerId ?? _identity?.ServerId;
            return catalog?.Servers.FirstOrDefault(server => string.Equals(server.Id, selectedServerId, StringComparison.Ordinal));
        }
    }

    private async Task RefreshApiServersAsync(CancellationToken cancellationToken)
    {
        var servers = await _cyrafenApiClient.GetServersAsync(cancellationToken).ConfigureAwait(false);
        var catalog = new ServerCatalog
        {
            Version = "api",
            RetrievedAtUtc = _timeProvider.GetUtcNow(),
            Servers = servers
        };
        // The previous selection is read before SetCatalogState, so the selection file is written
        // only when the chosen server changes. The catalogue cache is written before the
        // selection.
        var previous = GetServerSelectionSnapshot().SelectedServerId;
        var selected = SetCatalogState(catalog);
        await _serverUpdater.SaveCachedAsync(catalog, cancellationToken).ConfigureAwait(false);
        if (selected is not null && !string.Equals(previous, selected.Id, StringComparison.Ordinal))
        {
            await _selectedServerStore.SaveAsync(selected.Id, cancellationToken).ConfigureAwait(false);
        }

        // The runtime state receives the selected server even when it is null.
        _wireGuardRuntimeState.SetSelectedServer(selected);
    }
}
