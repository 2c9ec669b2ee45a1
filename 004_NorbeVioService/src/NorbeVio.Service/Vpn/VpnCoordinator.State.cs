/*
 * Holds the coordinator's shared state (app update discovery, installer handoff, download task,
 * VPN status snapshot, server catalog and selection) behind the single `_stateLock`, so readers
 * get consistent snapshots. Update check results enter through ApplyAppUpdateDiscovery, which
 * keeps a candidate ID stable across repeat checks of the same candidate. Setters check the
 * payload shape before locking and throw InvalidOperationException when it does not match. Server
 * selection keeps a prior choice that is still in the catalog, otherwise the first online server,
 * otherwise the first server. The `...Locked` status builders read `_account` without taking the
 * lock themselves.
 */
using System.Net.NetworkInformation;
using NorbeVio.Service.Api;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;
using NorbeVio.Service.Updates;
using Microsoft.Extensions.Logging;

namespace NorbeVio.Service.Vpn;

public sealed partial class VpnCoordinator : IWindowsNetworkChangeTransition, IVpnCommandExecutor
{
    private static readonly TimeSpan ApplicationQuitTimeout = TimeSpan.FromSeconds(35);
    private static readonly TimeSpan FailureStateRefreshTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan OfflineReportAttemptTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan InitialHeartbeatRetryDelay = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan AutomaticAppUpdateCheckMinimumInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Merges one update check result into the stored candidate, candidate ID and public status,
    /// all under one lock, and returns the status now stored.
    /// </summary>
    private AppUpdateInfo ApplyAppUpdateDiscovery(
        AppUpdateCheckResult result,
        AppUpdateInfo? unchangedStateToPreserve = null)
    {
        lock (_stateLock)
        {
            // No candidate means up to date, so the candidate and its ID are dropped along with
            // any earlier available or failed state.
            if (result.Candidate is null)
            {
                _appUpdateCandidate = null;
                _appUpdateCandidateId = null;
                _appUpdate = AppUpdateInfo.UpToDate(result.CurrentVersion, result.LatestVersion);
                return _appUpdate;
            }

            // A candidate that compares equal to the stored one reuses its existing ID, unless
            // that ID is blank. Any other candidate gets a fresh 32-digit GUID in "N" format.
            var sameCandidate = result.Candidate == _appUpdateCandidate;
            var candidateId = sameCandidate && !string.IsNullOrWhiteSpace(_appUpdateCandidateId)
                ? _appUpdateCandidateId
                : Guid.NewGuid().ToString("N");
            // Keeps a VerificationFailed status only if it refers to this exact candidate ID.
            // Example: stored ID "a1…", the check finds the same candidate again, and the caller
            // passes a VerificationFailed info with ID "a1…". That info is stored and returned as
            // is, rather than going back to UpdateAvailable.
            var preserveState = sameCandidate
                && unchangedStateToPreserve?.State is AppUpdateState.VerificationFailed
                && string.Equals(
                    unchangedStateToPreserve.CandidateId,
                    candidateId,
                    StringComparison.Ordinal);
            if (preserveState)
            {
                _appUpdate = unchangedStateToPreserve!;
                return _appUpdate;
            }

            _appUpdateCandidate = result.Candidate;
            _appUpdateCandidateId = candidateId;
            // Mandatory candidates surface as RequiredUpdateAvailable and the rest as
            // UpdateAvailable. Download path and authenticity stay at their defaults for a fresh
            // discovery.
            _appUpdate = BuildCandidateUpdate(
                result.Candidate,
                candidateId,
                result.Candidate.Mandatory ? AppUpdateState.RequiredUpdateAvailable : AppUpdateState.UpdateAvailable);
            return _appUpdate;
        }
    }

    /// <summary>
    /// Flattens a candidate into AppUpdateInfo.ForCandidate. The installer URI is passed as its
    /// absolute string form.
    /// </summary>
    private static AppUpdateInfo BuildCandidateUpdate(
        AppUpdateCandidate candidate,
        string candidateId,
        AppUpdateState state,
        string? downloadedFilePath = null,
        AppUpdateAuthenticityState authenticityState = AppUpdateAuthenticityState.NotChecked)
    {
        return AppUpdateInfo.ForCandidate(
            state,
            candidateId,
            candidate.CurrentVersion,
            candidate.Version,
            candidate.InstallerUri.AbsoluteUri,
            candidate.Sha256,
            candidate.Signature,
            candidate.Mandatory,
            candidate.ReleaseNotes,
            downloadedFilePath,
            authenticityState);
    }

    private AppUpdateInfo GetAppUpdate()
    {
        lock (_stateLock)
        {
            return _appUpdate;
        }
    }

    private AppUpdateInstallationInfo? GetAppUpdateInstallation()
    {
        lock (_stateLock)
        {
            return _appUpdateInstallation;
        }
    }

    /// <summary>
    /// Exposes an installation only while it is Launching or Starting. Any other state, including
    /// Authorized, or no installation, yields null.
    /// </summary>
    private AppUpdateInstallationInfo? GetPublicAppUpdateInstallation()
    {
        var installation = GetAppUpdateInstallation();
        return installation?.State is AppUpdateInstallationState.Launching
            or AppUpdateInstallationState.Starting
            ? installation
            : null;
    }

    /// <summary>
    /// Null is accepted and clears the installation. Shape validation runs before the lock, so an
    /// invalid value throws without touching stored state.
    /// </summary>
    private void SetAppUpdateInstallation(AppUpdateInstallationInfo? installation)
    {
        if (installation is not null && !installation.HasValidShape())
        {
            throw new InvalidOperationException(
                $"App update installation state '{installation.State}' has an invalid payload shape.");
        }

        lock (_stateLock)
        {
            _appUpdateInstallation = installation;
        }
    }

    /// <summary>
    /// Reports a handoff if the install manager holds an active authorization, or if the stored
    /// installation is Authorized. A null manager falls through to the stored state alone.
    /// </summary>
    private bool IsAppUpdateInstallationHandoffActive()
    {
        if (_appUpdateInstallManager?.HasActiveAuthorization == true)
        {
            return true;
        }

        var installation = GetAppUpdateInstallation();
        return installation is not null
            && installation.State == AppUpdateInstallationState.Authorized;
    }

    /// <summary>
    /// Reads all three values under one lock so the status, candidate and ID always come from the
    /// same update.
    /// </summary>
    private (
        AppUpdateInfo Status,
        AppUpdateCandidate? Candidate,
        string? CandidateId) GetAppUpdateCandidateSnapshot()
    {
        lock (_stateLock)
        {
            return (_appUpdate, _appUpdateCandidate, _appUpdateCandidateId);
        }
    }

    /// <summary>
    /// Replaces only the public status. The candidate and its ID are kept, unlike in
    /// ClearAppUpdateCandidate.
    /// </summary>
    private void SetAppUpdate(AppUpdateInfo appUpdate)
    {
        if (!appUpdate.HasValidStateShape())
        {
            throw new InvalidOperationException(
                $"App update state '{appUpdate.State}' has an invalid payload shape.");
        }

        lock (_stateLock)
        {
            _appUpdate = appUpdate;
        }
    }

    private void ClearAppUpdateCandidate(AppUpdateInfo appUpdate)
    {
        if (!appUpdate.HasValidStateShape())
        {
            throw new InvalidOperationException(
                $"App update state '{appUpdate.State}' has an invalid payload shape.");
        }

        lock (_stateLock)
        {
            _appUpdateCandidate = null;
            _appUpdateCandidateId = null;
            _appUpdate = appUpdate;
        }
    }

    private void SetAppUpdateDownloadTask(Task task)
    {
        lock (_stateLock)
        {
            _appUpdateDownloadTask = task;
        }
    }

    private Task? GetAppUpdateDownloadTask()
    {
        lock (_stateLock)
        {
            return _appUpdateDownloadTask;
        }
    }

    private VpnStatusSnapshot GetStatus()
    {
        lock (_stateLock)
        {
            return _status;
        }
    }

    /// <summary>
    /// Copies the server list with ToArray so callers can enumerate it after the lock is released.
    /// The selected server is looked up in that same copy. An ID missing from the catalog is still
    /// returned, with a null server.
    /// </summary>
    private (IReadOnlyList<ServerEndpoint> Servers, string? SelectedServerId, ServerEndpoint? SelectedServer) GetServerSelectionSnapshot()
    {
        lock (_stateLock)
        {
            var servers = _serverCatalog?.Servers?.ToArray() ?? Array.Empty<ServerEndpoint>();
            var selectedServerId = _selectedServerId;
            var selectedServer = string.IsNullOrWhiteSpace(selectedServerId)
                ? null
                : servers.FirstOrDefault(server => string.Equals(server.Id, selectedServerId, StringComparison.Ordinal));
            return (servers, selectedServerId, selectedServer);
        }
    }

    /// <summary>
    /// The delegate runs while the lock is held, which makes the read-modify-write of `_status`
    /// atomic with respect to other `_stateLock` users.
    /// </summary>
    private void SetStatus(Func<VpnStatusSnapshot, VpnStatusSnapshot> update)
    {
        lock (_stateLock)
        {
            _status = update(_status);
        }
    }

    /// <summary>
    /// Stores the catalog even when it is null or empty. In that case it returns null and leaves
    /// `_selectedServerId` as it was.
    /// </summary>
    private ServerEndpoint? SetCatalogState(ServerCatalog? catalog)
    {
        lock (_stateLock)
        {
            _serverCatalog = catalog;

            if (catalog is null || catalog.Servers.Count == 0)
            {
                return null;
            }

            // Example: the previous selection "de-1" is absent and the servers are [fr-1 offline,
            // nl-1 online]. nl-1 is returned and its ID becomes the selection.
            var resolvedServer = ResolveSelectedServer(catalog, _selectedServerId);
            _selectedServerId = resolvedServer?.Id;
            return resolvedServer;
        }
    }

    /// <summary>
    /// An ID not found in the current catalog, or a missing catalog, returns null and keeps the
    /// previous selection.
    /// </summary>
    private ServerEndpoint? SetSelectedServerState(string serverId)
    {
        lock (_stateLock)
        {
            var selectedServer = _serverCatalog?.Servers.FirstOrDefault(
                candidate => string.Equals(candidate.Id, serverId, StringComparison.Ordinal));
            if (selectedServer is not null)
            {
                _selectedServerId = selectedServer.Id;
            }

            return selectedServer;
        }
    }

    private static ServerEndpoint? ResolveSelectedServer(ServerCatalog? catalog, string? currentSelectedServerId)
    {
        if (catalog is null || catalog.Servers.Count == 0)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(currentSelectedServerId))
        {
            var exactMatch = catalog.Servers.FirstOrDefault(server =>
                string.Equals(server.Id, currentSelectedServerId, StringComparison.Ordinal));

            if (exactMatch is not null)
            {
                return exactMatch;
            }
        }

        // Prefers the first online server. If none is online, it takes the first entry, which
        // exists because empty catalogs returned earlier.
        return catalog.Servers.FirstOrDefault(IsOnline) ?? catalog.Servers[0];
    }

    /// <summary>
    /// The status text is matched case-insensitively, so "Online" and "ONLINE" both count.
    /// </summary>
    private static bool IsOnline(ServerEndpoint server) =>
        string.Equals(server.Status, "online", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Forces the Error state while copying in the current account. All other fields of the given
    /// snapshot are kept.
    /// </summary>
    private VpnStatusSnapshot BuildReconnectAccountRevivalStateLocked(VpnStatusSnapshot status) =>
        status with
        {
            State = VpnConnectionState.Error,
            Account = _account,
            Message = "Account access is valid, but the secure tunnel could not reconnect. Network traffic remains blocked.",
            LastUpdatedUtc = _timeProvider.GetUtcNow()
        };

    /// <summary>
    /// Moves to Connecting without touching the account.
    /// </summary>
    private VpnStatusSnapshot BuildReconnectVerificationStateLocked(VpnStatusSnapshot status) =>
        status with
        {
            State = VpnConnectionState.Connecting,
            Message = "Validating VPN access over the bounded recovery path. Other network traffic remains blocked.",
            LastUpdatedUtc = _timeProvider.GetUtcNow()
        };

    /// <summary>
    /// Keeps the existing connection state and only refreshes the account and message.
    /// </summary>
    private VpnStatusSnapshot BuildReconnectAuthenticationFailedStateLocked(VpnStatusSnapshot status) =>
        status with
        {
            Account = _account,
            Message = "Wrong email or password.",
            LastUpdatedUtc = _timeProvider.GetUtcNow()
        };

    /// <summary>
    /// The message depends first on whether the account is Connected, then on whether the
    /// subscription is active. The connection state is left unchanged.
    /// </summary>
    private VpnStatusSnapshot BuildReconnectReauthenticationStateLocked(VpnStatusSnapshot status) =>
        status with
        {
            Account = _account,
            Message = _account.State == AccountConnectionState.Connected
                ? "Logged in. VPN profile ready."
                : _account.SubscriptionActive
                    ? "Logged in. Subscription active."
                    : "Logged in. Subscription inactive.",
            LastUpdatedUtc = _timeProvider.GetUtcNow()
        };

    /// <summary>
    /// Idle is reported as Error, because logout could not confirm the tunnel is down. Other states
    /// are kept, with a message chosen per state.
    /// </summary>
    private VpnStatusSnapshot BuildLogoutFailedStateLocked(VpnStatusSnapshot status)
    {
        var updated = status with
        {
            State = status.State == VpnConnectionState.Idle ? VpnConnectionState.Error : status.State,
            Account = _account,
            Message = status.State switch
            {
                VpnConnectionState.Connected => "The local tunnel is still connected. Quit and logout were canceled.",
                VpnConnectionState.Connecting => "The local tunnel is still connecting. Wait and try again.",
                VpnConnectionState.Disconnecting => "The local tunnel did not finish disconnecting in time. Please try again.",
                _ => "NorbeVio could not confirm that the local tunnel is disconnected."
            }
        };

        // The timestamp is set after the `with` copy, on the new instance only.
        updated.LastUpdatedUtc = _timeProvider.GetUtcNow();
        return updated;
    }

    /// <summary>
    /// Reads `_selectedServerId` without taking the lock and compares IDs ordinally.
    /// </summary>
    private bool IsSelectedServer(ServerEndpoint server) =>
        string.Equals(server.Id, _selectedServerId, StringComparison.Ordinal);

    /// <summary>
    /// Uses the same ordinal ID comparison as IsSelectedServer, also without locking.
    /// </summary>
    private bool ShouldSynchronizeSelectedServer(ServerEndpoint server) =>
        string.Equals(server.Id, _selectedServerId, StringComparison.Ordinal);
}
