/*
 * Moves the machine through a fail-closed network policy for a full IPv4 tunnel. PrepareAsync
 * builds a plan from resolved addresses, InstallSafetyAsync installs block-all filters with narrow
 * permits, and CompleteTunnelAsync adds tunnel permits and two /1 routes, which VerifyAsync then
 * checks. From ConnectedSecure, EnterRecoveryControlOnlyAsync allows only the service's HTTPS to
 * cached control addresses over the physical path. PrepareReconnectAsync then returns to the
 * preparing filters before CompleteTunnelAsync runs again. State-changing steps share one
 * semaphore, the in-memory active plan and a volatile state, and they persist the plan to the
 * ownership store so that RemoveAsync or RecoverStaleAsync can undo whatever may be installed.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using NorbeVio.Service.Api;
using NorbeVio.Shared.Models;
using NorbeVio.Service.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Vpn;

/// <summary>
/// Plans are immutable records: each method returns an updated copy made with `with`, and the copy
/// stored in _activePlan is the one that the recovery, refresh, drain and reconnect guards compare
/// against.
/// </summary>
public sealed class WindowsNetworkPolicyManager : IWindowsNetworkPolicyManager
{
    /// <summary>
    /// Combined with the prefix length 10 used in the filters below, this matches the IPv6
    /// link-local range fe80::/10.
    /// </summary>
    private static readonly IPAddress Ipv6LinkLocalPrefix = IPAddress.Parse("fe80::");
    private readonly IControlPlaneAddressResolver _addressResolver;
    private readonly ControlPlaneAddressCache _addressCache;
    private readonly IWindowsIpRouteManager _routeManager;
    private readonly IWindowsFilteringPlatform _filteringPlatform;
    private readonly IWindowsNetworkPolicyOwnershipStore _ownershipStore;
    private readonly CyrafenApiHttpClient _apiHttpClient;
    private readonly TimeProvider _clock;
    private readonly ILogger<WindowsNetworkPolicyManager> _logger;
    /// <summary>
    /// Single-permit semaphore that serialises every state-changing method, so filter replacement,
    /// route edits and ownership saves from two callers never interleave. VerifyAsync,
    /// IsActiveAsync and HasPhysicalNetworkChangedAsync do not take it.
    /// </summary>
    private readonly SemaphoreSlim _policyLock = new(1, 1);
    private readonly NorbeVioOptions _options;
    /// <summary>
    /// IP protocol numbers written into WfpFilterDefinition.Protocol.
    /// </summary>
    private const byte TcpProtocol = 6;
    private const byte UdpProtocol = 17;
    private const byte Icmpv6Protocol = 58;
    /// <summary>
    /// Metric written on every managed route: the tunnel /1 routes and the control host routes.
    /// </summary>
    private const uint ManagedRouteMetric = 0;
    private static readonly IPAddress Ipv6DhcpLinkLocalMulticast = IPAddress.Parse("ff02::1:2");
    private static readonly IPAddress Ipv6DhcpSiteLocalMulticast = IPAddress.Parse("ff05::1:3");
    private static readonly IPAddress Ipv6RouterMulticast = IPAddress.Parse("ff02::2");
    /// <summary>
    /// Plan for the current generation. It is set by InstallSafetyAsync on success and on failure,
    /// and FinishOpen clears it.
    /// </summary>
    private WindowsNetworkPolicyPlan? _activePlan;
    /// <summary>
    /// Backing int for SecurityState, held as an int so that Volatile.Read and Volatile.Write
    /// apply. It is written only through SetState.
    /// </summary>
    private int _securityState;

    public WindowsNetworkPolicyManager(
        IControlPlaneAddressResolver addressResolver,
        ControlPlaneAddressCache addressCache,
        IWindowsIpRouteManager routeManager,
        IWindowsFilteringPlatform filteringPlatform,
        IWindowsNetworkPolicyOwnershipStore ownershipStore,
        CyrafenApiHttpClient apiHttpClient,
        IOptions<NorbeVioOptions> options,
        TimeProvider timeProvider,
        ILogger<WindowsNetworkPolicyManager> logger)
    {
        _addressResolver = addressResolver;
        _addressCache = addressCache;
        _routeManager = routeManager;
        _filteringPlatform = filteringPlatform;
        _ownershipStore = ownershipStore;
        _apiHttpClient = apiHttpClient;
        _clock = timeProvider;
        _logger = logger;
        _options = options.Value;
    }

    /// <summary>
    /// Lock-free read, so callers can poll the state while a locked operation runs and still see
    /// the latest SetState value.
    /// </summary>
    public WindowsNetworkSecurityState SecurityState =>
        (WindowsNetworkSecurityState)Volatile.Read(ref _securityState);

    /// <summary>
    /// Builds a plan for a new generation but changes no filters or routes; the caller passes the
    /// result to InstallSafetyAsync.
    /// </summary>
    public async Task<WindowsNetworkPolicyPlan> PrepareAsync(
        WireGuardTunnelContextSnapshot snapshot,
        string wireGuardExecutablePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        await _policyLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A persisted ownership record means that filters or routes from an earlier run may
            // still be installed. Connecting is refused until RemoveAsync or RecoverStaleAsync
            // deletes the record.
            var existingOwnership = await _ownershipStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (existingOwnership is not null)
            {
                throw new IOException(
                    "A stale Cyrafen Windows network policy must be recovered before connecting.");
            }

            SetState(WindowsNetworkSecurityState.DisconnectedOpen);
            var selectedServer = snapshot.SelectedServer
                ?? throw new InvalidOperationException("A server must be selected before preparing network policy.");
            // Only the IPv4 candidate goes into the plan, even when an IPv6 physical route is
            // found. Every later PhysicalRoutes lookup therefore works only for IPv4 addresses.
            var physicalRoutes = ControlPlanePolicyPlanner.SelectPhysicalRoutes(
                await _routeManager.GetEffectivePhysicalRoutesAsync(snapshot.TunnelName, cancellationToken)
                    .ConfigureAwait(false));
            if (!physicalRoutes.TryGetValue(AddressFamily.InterNetwork, out var physicalIpv4))
            {
                throw new IOException(
                    "NorbeVio requires an IPv4 physical path; native tunneled IPv6 is intentionally disabled.");
            }

            IReadOnlyDictionary<AddressFamily, PhysicalRouteCandidate> requiredPhysicalRoutes =
                new Dictionary<AddressFamily, PhysicalRouteCandidate>
                {
                    [AddressFamily.InterNetwork] = physicalIpv4
                };

            var supportedFamilies = new[] { AddressFamily.InterNetwork };
            // The control host is resolved for IPv4 only while traffic is still unblocked; these
            // addresses become the bootstrap set for this generation in the address cache.
            var controlHost = ControlPlaneOrigin.NormalizeHost(_options.ControlPlaneHost);
            var controlSnapshot = await _addressResolver
                .ResolveAsync(controlHost, supportedFamilies, cancellationToken)
                .ConfigureAwait(false);
            var (endpointHost, endpointPort) = ControlPlanePolicyPlanner.ParseWireGuardEndpoint(selectedServer.Endpoint);
            IReadOnlyList<IPAddress> endpointAddresses;
            // A literal IP endpoint skips DNS but still passes through ValidateAddresses with the
            // IPv4-only family list; a host name is resolved with the same list.
            if (IPAddress.TryParse(endpointHost, out var directEndpoint))
            {
                endpointAddresses = ControlPlanePolicyPlanner.ValidateAddresses(
                    [directEndpoint], supportedFamilies);
            }
            else
            {
                endpointAddresses = (await _addressResolver
                    .ResolveAsync(endpointHost, supportedFamilies, cancellationToken)
                    .ConfigureAwait(false)).Addresses;
            }

            // The service's own executable path later scopes the recovery HTTPS permit filters to
            // this process, so preparation fails early when the path is unknown.
            var serviceExecutablePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(serviceExecutablePath))
            {
                throw new IOException("The Cyrafen Service executable identity is unavailable for WFP policy.");
            }

            // A new generation for each connect attempt. It feeds every filter key through
            // CreateDeterministicGuid and binds the cached control addresses to this attempt.
            var generation = Guid.NewGuid();
            var plan = new WindowsNetworkPolicyPlan
            {
                Generation = generation,
                ControlHost = controlHost,
                ControlAddresses = controlSnapshot.Addresses,
                ResolvedAtUtc = controlSnapshot.ResolvedAtUtc,
                AddressExpiresAtUtc = controlSnapshot.ExpiresAtUtc,
                PhysicalRoutes = requiredPhysicalRoutes,
                WireGuardEndpointAddresses = endpointAddresses,
                WireGuardEndpointPort = endpointPort,
                TunnelFamilies = ParseTunnelFamilies(selectedServer.AllowedIps),
                ServiceExecutablePath = Path.GetFullPath(serviceExecutablePath),
                WireGuardExecutablePath = Path.GetFullPath(wireGuardExecutablePath)
            };
            // The cache entry is tagged with the new generation, so EnterRecoveryControlOnlyAsync
            // accepts only addresses resolved for this attempt.
            _addressCache.Replace(controlSnapshot with
            {
                Generation = generation,
                Provenance = "bootstrap-dns"
            });

            return plan;
        }
        finally
        {
            _policyLock.Release();
        }
    }

    /// <summary>
    /// Replaces any owned filters with the preparing set, which blocks all traffic except loopback,
    /// DHCP, NDP and the WireGuard process reaching its endpoint. On success it makes the plan
    /// active in PreparingBlocked.
    /// </summary>
    public async Task<WindowsNetworkPolicyPlan> InstallSafetyAsync(
        WindowsNetworkPolicyPlan plan,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        await _policyLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The planned filter records (key and purpose only) are saved before the platform
            // call. If the process stops during the commit, the ownership record still lists the
            // keys that may exist.
            var preparedFilters = BuildPreparingFilters(plan);
            var preparedRoutes = Array.Empty<ManagedRouteRecord>();
            plan = plan with
            {
                InstalledFilters = ToPlannedFilters(preparedFilters),
                InstalledRoutes = preparedRoutes
            };

            // The state is raised before the save so that the persisted record already reads
            // PreparingBlocked while the filters go in.
            SetState(WindowsNetworkSecurityState.PreparingBlocked);
            await SaveOwnershipAsync(plan, SecurityState, cancellationToken).ConfigureAwait(false);
            try
            {
                // The platform returns the committed filter records, which replace the planned
                // ones in the plan.
                var committedFilters = await _filteringPlatform
                    .ReplaceAsync(preparedFilters, cancellationToken)
                    .ConfigureAwait(false);
                plan = plan with { InstalledFilters = committedFilters };
                foreach (var route in preparedRoutes)
                {
                    await _routeManager.AddAsync(route, cancellationToken).ConfigureAwait(false);
                    plan = ReplaceRoute(plan, route with { Installed = true });
                    await SaveOwnershipAsync(plan, SecurityState, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                // On failure the partial plan is kept active and saved as ErrorBlocked without the
                // caller's token. ExceptionDispatchInfo then rethrows the original exception with
                // its stack trace.
                SetState(WindowsNetworkSecurityState.ErrorBlocked);
                _activePlan = plan;
                await TrySaveOwnershipAsync(plan, SecurityState).ConfigureAwait(false);
                ExceptionDispatchInfo.Capture(exception).Throw();
            }

            _activePlan = plan;
            await SaveOwnershipAsync(plan, SecurityState, cancellationToken).ConfigureAwait(false);
            return plan;
        }
        finally
        {
            _policyLock.Release();
        }
    }

    /// <summary>
    /// Waits for the tunnel adapter, then switches to connected filters and adds the tunnel /1
    /// routes. On success it advances the API transport and enters ConnectedSecure; on failure it
    /// falls back to the preparing policy and ErrorBlocked.
    /// </summary>
    public async Task<WindowsNetworkPolicyPlan> CompleteTunnelAsync(
        WindowsNetworkPolicyPlan plan,
        string tunnelInterfaceName,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        await _policyLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // When called after PrepareReconnectAsync the state stays ReconnectingBlocked, so
            // status shows a reconnect rather than a first connect.
            SetState(SecurityState == WindowsNetworkSecurityState.ReconnectingBlocked
                ? WindowsNetworkSecurityState.ReconnectingBlocked
                : WindowsNetworkSecurityState.ConnectingBlocked);
            // The returned interface index scopes both the tunnel permit filters and the /1
            // routes.
            var tunnelIndex = await _routeManager
                .WaitForInterfaceAsync(tunnelInterfaceName, cancellationToken)
                .ConfigureAwait(false);

            plan = plan with { TunnelInterfaceIndex = tunnelIndex };
            var connectedFilters = BuildConnectedFilters(plan, tunnelIndex);
            var tunnelRoutes = BuildTunnelRoutes(plan, tunnelIndex);
            // The new tunnel routes are appended with Installed false, and the whole set is saved
            // before any change, so a crash leaves a record of the routes that might exist.
            plan = plan with
            {
                InstalledFilters = ToPlannedFilters(connectedFilters),
                InstalledRoutes = plan.InstalledRoutes.Concat(tunnelRoutes).ToArray()
            };
            await SaveOwnershipAsync(plan, SecurityState, cancellationToken).ConfigureAwait(false);

            try
            {
                var committedFilters = await _filteringPlatform
                    .ReplaceAsync(connectedFilters, cancellationToken)
                    .ConfigureAwait(false);
                plan = plan with
                {
                    InstalledFilters = committedFilters
                };

                // Each route is marked Installed and saved right after its add. The record
                // therefore shows which of the two routes were actually added if a later add
                // fails.
                foreach (var route in tunnelRoutes)
                {
                    await _routeManager.AddAsync(route, cancellationToken).ConfigureAwait(false);
                    plan = ReplaceRoute(plan, route with { Installed = true });
                    await SaveOwnershipAsync(plan, SecurityState, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                // Rollback order: remove any tunnel routes already added, restore the preparing
                // filters, then drop every TunnelDefault record. Both steps ignore the caller's
                // token, so a cancelled call still ends on the blocked preparing policy.
                await RollBackTunnelRoutesAsync(plan).ConfigureAwait(false);
                Exception? restoreFailure = null;
                try
                {
                    plan = plan with
                    {
                        InstalledFilters = await _filteringPlatform
                            .ReplaceAsync(BuildPreparingFilters(plan), CancellationToken.None)
                            .ConfigureAwait(false),
                        InstalledRoutes = plan.InstalledRoutes
                            .Where(route => route.Kind != ManagedRouteKind.TunnelDefault)
                            .ToArray()
                    };
                }
                catch (Exception restoreException)
                {
                    // If the preparing filters cannot be restored, that error is thrown in place
                    // of the original one, after the ErrorBlocked state has been saved.
                    restoreFailure = restoreException;
                }

                SetState(WindowsNetworkSecurityState.ErrorBlocked);
                _activePlan = plan;
                await TrySaveOwnershipAsync(plan, SecurityState).ConfigureAwait(false);
                if (restoreFailure is not null)
                {
                    ExceptionDispatchInfo.Capture(restoreFailure).Throw();
                }

                ExceptionDispatchInfo.Capture(exception).Throw();
            }

            // The API client's normal transport generation is advanced and recovery-only mode is
            // cleared only after filters and routes are committed; the new generation number is
            // logged.
            var generation = _apiHttpClient.AdvanceNormalTransportGeneration();
            _apiHttpClient.SetRecoveryControlOnly(false);
            _logger.LogInformation(
                "Advanced the normal Cyrafen API transport to generation {TransportGeneration} after ConnectedSecure WFP and routes committed.",
                generation);

            SetState(WindowsNetworkSecurityState.ConnectedSecure);
            _activePlan = plan;
            await SaveOwnershipAsync(plan, SecurityState, cancellationToken).ConfigureAwait(false);
            return plan;
        }
        finally
        {
            _policyLock.Release();
        }
    }

    /// <summary>
    /// Confirms the connected policy without changing it. Route lookups for a public address, every
    /// endpoint address and every control address must choose the tunnel interface, and an HTTPS
    /// request through the API client must succeed without a redirect.
    /// </summary>
    public async Task VerifyAsync(
        WindowsNetworkPolicyPlan plan,
        CancellationToken cancellationToken = default)
    {
        // Only CompleteTunnelAsync sets the tunnel index, so a plan from an earlier stage fails
        // here.
        var tunnelInterfaceIndex = plan.TunnelInterfaceIndex
            ?? throw new IOException("The managed tunnel interface is unavailable for verification.");
        // A fixed public IPv4 address serves as the probe for where general traffic is routed.
        var publicDestination = IPAddress.Parse("8.8.8.8");
        var publicRoute = await _routeManager
            .GetRouteDiagnosticsAsync(publicDestination, cancellationToken)
            .ConfigureAwait(false);
        LogRouteDiagnostics("public probe", publicRoute, tunnelInterfaceIndex);
        if (publicRoute.BestInterfaceIndex != tunnelInterfaceIndex)
        {
            throw new IOException("The IPv4 full-tunnel route is not using the managed WireGuard interface.");
        }

        // Generic routing to the endpoint must also use the tunnel. Only the WireGuard process
        // reaches the endpoint on the physical interface, through its bound socket and the
        // endpoint permit filters.
        foreach (var endpoint in plan.WireGuardEndpointAddresses)
        {
            var endpointRoute = await _routeManager
                .GetRouteDiagnosticsAsync(endpoint, cancellationToken)
                .ConfigureAwait(false);
            LogRouteDiagnostics("WireGuard endpoint destination", endpointRoute, tunnelInterfaceIndex);
            if (endpointRoute.BestInterfaceIndex != tunnelInterfaceIndex)
            {
                throw new IOException(
                    $"The generic WireGuard endpoint destination {endpoint} is bypassing the tunnel; " +
                    "only wireguard.exe may select the physical interface through its bound UDP socket.");
            }
        }

        foreach (var address in plan.ControlAddresses)
        {
            var controlRoute = await _routeManager
                .GetRouteDiagnosticsAsync(address, cancellationToken)
                .ConfigureAwait(false);
            LogRouteDiagnostics("Cyrafen control address", controlRoute, tunnelInterfaceIndex);
            if (controlRoute.BestInterfaceIndex != tunnelInterfaceIndex)
            {
                throw new IOException(
                    $"The Cyrafen control address {address} is bypassing the tunnel.");
            }
        }

        // End-to-end probe: a GET of api/servers on the validated control origin, sent while the
        // tunnel carries the traffic.
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            new Uri(ControlPlaneOrigin.Validate(_options), "api/servers"));
        using var response = await _apiHttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var statusCode = (int)response.StatusCode;
        // Any 3xx status or any Location header fails; a 302, or a 200 that carries Location, both
        // throw here. Other non-2xx statuses throw below.
        if ((statusCode is >= 300 and < 400) || response.Headers.Location is not null)
        {
            throw new IOException(
                "The Cyrafen in-tunnel control-plane probe rejected an HTTP redirect.");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new IOException(
                $"The Cyrafen in-tunnel control-plane probe returned HTTP {statusCode}.");
        }
    }

    /// <summary>
    /// Moves from ConnectedSecure to RecoveryControlOnly. The tunnel routes are removed and only
    /// the service may reach cached control addresses on port 443 over the physical interface.
    /// </summary>
    public async Task<WindowsNetworkPolicyPlan> EnterRecoveryControlOnlyAsync(
        CancellationToken cancellationToken = default)
    {
        await _policyLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var plan = _activePlan;
            if (plan is null || SecurityState != WindowsNetworkSecurityState.ConnectedSecure)
            {
                throw new IOException(
                    "Control-only recovery requires an active ConnectedSecure policy.");
            }

            // Only cached addresses bound to this plan's host and generation are used; the cache
            // decides which of them are still usable.
            var controlAddresses = _addressCache.GetUsableRecoveryAddresses(
                plan.ControlHost,
                plan.Generation);
            // With no usable address the state becomes ErrorBlocked and is saved, while the
            // connected filters and routes stay installed.
            if (controlAddresses.Count == 0)
            {
                SetState(WindowsNetworkSecurityState.ErrorBlocked);
                await TrySaveOwnershipAsync(plan, SecurityState).ConfigureAwait(false);
                throw new IOException("No unexpired generation-bound IPv4 control address is available for recovery.");
            }

            plan = plan with
            {
                ControlAddresses = controlAddresses
            };
            // Recovery filters drop the WireGuard endpoint permits and add HTTPS permits for the
            // service executable. Matching /32 host routes send that traffic out through the
            // physical next hop.
            var filters = BuildRecoveryFilters(plan, controlAddresses);
            var controlRoutes = BuildRecoveryControlRoutes(plan, controlAddresses);

            // The API client is switched to recovery-only before the filters change, and again
            // after success.
            _apiHttpClient.SetRecoveryControlOnly(true);

            try
            {
                var committedFilters = await _filteringPlatform
                    .ReplaceAsync(filters, cancellationToken)
                    .ConfigureAwait(false);
                plan = plan with
                {
                    InstalledFilters = committedFilters,
                    InstalledRoutes = plan.InstalledRoutes
                        .Concat(controlRoutes)
                        .ToArray()
                };
                // The transport generation is advanced once the recovery filters have committed,
                // so the API client leaves its in-tunnel transport.
                _apiHttpClient.AdvanceNormalTransportGeneration();

                foreach (var route in controlRoutes)
                {
                    await _routeManager.AddAsync(route, cancellationToken).ConfigureAwait(false);
                    plan = ReplaceRoute(plan, route with { Installed = true });
                }

                // The tunnel /1 routes are removed only after the host routes are added, so
                // control addresses keep a route. The array copy lets RemoveRoute rebuild the list
                // during the loop.
                foreach (var route in plan.InstalledRoutes
                    .Where(route => route.Kind == ManagedRouteKind.TunnelDefault && route.Installed)
                    .ToArray())
                {
                    await _routeManager.RemoveAsync(route, cancellationToken).ConfigureAwait(false);
                    plan = RemoveRoute(plan, route);
                }
            }
            catch (Exception exception)
            {
                SetState(WindowsNetworkSecurityState.ErrorBlocked);
                _activePlan = plan;
                await TrySaveOwnershipAsync(plan, SecurityState).ConfigureAwait(false);
                ExceptionDispatchInfo.Capture(exception).Throw();
            }

            SetState(WindowsNetworkSecurityState.RecoveryControlOnly);
            _activePlan = plan;
            await SaveOwnershipAsync(plan, SecurityState, cancellationToken).ConfigureAwait(false);
            _apiHttpClient.SetRecoveryControlOnly(true);
            return plan;
        }
        finally
        {
            _policyLock.Release();
        }
    }

    /// <summary>
    /// Re-resolves the control host through the tunnel while ConnectedSecure and updates the plan,
    /// cache and ownership record; in any other state it does nothing.
    /// </summary>
    public async Task RefreshControlAddressesAsync(
        CancellationToken cancellationToken = default)
    {
        await _policyLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var plan = _activePlan;
            if (plan is null || SecurityState != WindowsNetworkSecurityState.ConnectedSecure)
            {
                return;
            }

            // The connected filters do not reference control addresses, so new addresses need no
            // filter or route change.
            var snapshot = await _addressResolver
                .ResolveAsync(
                    plan.ControlHost,
                    new[] { AddressFamily.InterNetwork },
                    cancellationToken)
                .ConfigureAwait(false);
            plan = plan with
            {
                ControlAddresses = snapshot.Addresses,
                ResolvedAtUtc = snapshot.ResolvedAtUtc,
                AddressExpiresAtUtc = snapshot.ExpiresAtUtc
            };
            _addressCache.Replace(snapshot with
            {
                Generation = plan.Generation,
                Provenance = "connected-tunnel-dns"
            });
            _activePlan = plan;
            await SaveOwnershipAsync(plan, SecurityState, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _policyLock.Release();
        }
    }

    /// <summary>
    /// Applies a replacement address snapshot for a given generation to the plan, cache and
    /// ownership record, without touching filters or routes.
    /// </summary>
    internal async Task ApplyAddressDrainAsync(
        Guid generation,
        IReadOnlyList<IPAddress> oldAddresses,
        ControlPlaneAddressSnapshot replacement,
        CancellationToken cancellationToken = default)
    {
        await _policyLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var plan = _activePlan;
            // A call for another generation, or outside ConnectedSecure, is dropped silently, so a
            // late replacement from an earlier connection cannot overwrite current addresses.
            if (plan is null
                || plan.Generation != generation
                || SecurityState != WindowsNetworkSecurityState.ConnectedSecure)
            {
                return;
            }

            plan = plan with
            {
                ControlAddresses = replacement.Addresses,
                ResolvedAtUtc = replacement.ResolvedAtUtc,
                AddressExpiresAtUtc = replacement.ExpiresAtUtc
            };

            _addressCache.Replace(replacement with
            {
                Generation = generation,
                Provenance = "connected-tunnel-dns"
            });
            _activePlan = plan;
            await SaveOwnershipAsync(plan, SecurityState, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _policyLock.Release();
        }
    }

    /// <summary>
    /// Reads the persisted record rather than memory, so the answer reflects what was saved even
    /// after a restart.
    /// </summary>
    public async Task<bool> IsActiveAsync(CancellationToken cancellationToken = default)
    {
        var ownership = await _ownershipStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        // True only when the stored state string equals the enum name ConnectedSecure under an
        // ordinal comparison.
        return ownership is not null
               && string.Equals(
                   ownership.State,
                   WindowsNetworkSecurityState.ConnectedSecure.ToString(),
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads the active plan without the lock and reports a change only while ConnectedSecure.
    /// </summary>
    public async Task<bool> HasPhysicalNetworkChangedAsync(CancellationToken cancellationToken = default)
    {
        var plan = _activePlan;
        if (plan is null || SecurityState != WindowsNetworkSecurityState.ConnectedSecure)
        {
            return false;
        }

        // Returns true at the first physical route the route manager no longer reports as current.
        foreach (var route in plan.PhysicalRoutes.Values)
        {
            var current = await _routeManager
                .IsPhysicalRouteCurrentAsync(route, cancellationToken)
                .ConfigureAwait(false);
            if (!current)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Moves from RecoveryControlOnly back to the blocked preparing policy, so that
    /// CompleteTunnelAsync can rebuild the tunnel under the same generation.
    /// </summary>
    public async Task<WindowsNetworkPolicyPlan> PrepareReconnectAsync(
        WindowsNetworkPolicyPlan plan,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        await _policyLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The caller's plan must belong to the active generation; a plan from an earlier
            // connection is rejected before anything changes.
            var activeGeneration = _activePlan?.Generation;
            if (activeGeneration is null ||
                activeGeneration.Value != plan.Generation ||
                SecurityState != WindowsNetworkSecurityState.RecoveryControlOnly)
            {
                throw new IOException("The managed recovery generation is no longer active.");
            }

            SetState(WindowsNetworkSecurityState.ReconnectingBlocked);

            try
            {
                // The preparing filters restore the WireGuard endpoint permits and drop the
                // recovery HTTPS permits before the control host routes are removed.
                var preparingFilters = BuildPreparingFilters(plan);
                var committedFilters = await _filteringPlatform
                    .ReplaceAsync(preparingFilters, cancellationToken)
                    .ConfigureAwait(false);
                plan = plan with { InstalledFilters = committedFilters };
                // A snapshot array is taken so that RemoveRoute can rebuild InstalledRoutes inside
                // the loop.
                IReadOnlyList<ManagedRouteRecord> preRouteBypasses =
                    plan.InstalledRoutes
                        .Where(route =>
                            route.Kind == ManagedRouteKind.ControlPlane &&
                            route.Installed)
                        .ToArray();

                foreach (var route in preRouteBypasses)
                {
                    await _routeManager.RemoveAsync(route, cancellationToken).ConfigureAwait(false);
                    plan = RemoveRoute(plan, route);
                }
            }
            catch (Exception exception)
            {
                SetState(WindowsNetworkSecurityState.ErrorBlocked);
                await TrySaveOwnershipAsync(plan, SecurityState).ConfigureAwait(false);
                ExceptionDispatchInfo.Capture(exception).Throw();
            }

            _activePlan = plan;
            await SaveOwnershipAsync(plan, SecurityState, cancellationToken).ConfigureAwait(false);
            return plan;
        }
        finally
        {
            _policyLock.Release();
        }
    }

    /// <summary>
    /// Sets ErrorBlocked and, when a plan is active, saves it. Filters and routes are left as they
    /// are.
    /// </summary>
    public async Task MarkErrorBlockedAsync(CancellationToken cancellationToken = default)
    {
        await _policyLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SetState(WindowsNetworkSecurityState.ErrorBlocked);
            var existingPlan = _activePlan;
            if (existingPlan is not null)
            {
                await SaveOwnershipAsync(existingPlan, SecurityState, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _policyLock.Release();
        }
    }

    /// <summary>
    /// Tears down the policy listed in the persisted ownership record. It removes routes first and
    /// filters only after every route is gone; it deletes the record and reopens only when all of
    /// that succeeds.
    /// </summary>
    public async Task RemoveAsync(CancellationToken cancellationToken = default)
    {
        await _policyLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SetState(WindowsNetworkSecurityState.DisconnectingBlocked);
            var ownership = await _ownershipStore.LoadAsync(cancellationToken).ConfigureAwait(false);

            // With no record no routes are known, so only owned filters are removed before the
            // state opens.
            if (ownership is null)
            {
                await _filteringPlatform.RemoveAllOwnedAsync(cancellationToken).ConfigureAwait(false);
                FinishOpen();
                return;
            }

            // The record is saved as DisconnectingBlocked first, so a crash during teardown leaves
            // it marked.
            ownership = ownership with
            {
                State = SecurityState.ToString(),
                UpdatedAtUtc = _clock.GetUtcNow()
            };
            await _ownershipStore.SaveAsync(ownership, cancellationToken).ConfigureAwait(false);

            List<Exception> failures = [];
            // Only installed routes are removed, TunnelDefault first and then the others by Kind
            // value. For example, two TunnelDefault routes and one ControlPlane route give both
            // tunnel routes first.
            foreach (var route in ownership.Routes
                .Where(route => route.Installed)
                .OrderBy(route => route.Kind == ManagedRouteKind.TunnelDefault ? 0 : 1)
                .ThenBy(route => route.Kind))
            {
                try
                {
                    await _routeManager.RemoveAsync(route, cancellationToken).ConfigureAwait(false);
                    // Each successful removal is saved with Installed false, so a later rerun
                    // retries only the routes still present.
                    ownership = ownership with
                    {
                        UpdatedAtUtc = _clock.GetUtcNow(),
                        Routes = ownership.Routes
                            .Select(current => SameRoute(current, route)
                                ? current with { Installed = false }
                                : current)
                            .ToArray()
                    };
                    await _ownershipStore.SaveAsync(ownership, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // A failing route is logged and collected, and the loop continues with the
                    // rest.
                    failures.Add(exception);
                    _logger.LogError(
                        exception,
                        "Unable to remove Cyrafen-owned route {Destination}/{PrefixLength}.",
                        route.Destination,
                        route.PrefixLength);
                }
            }

            // Filters are removed only when no route failed, so any remaining route keeps the
            // block filters in place.
            if (failures.Count == 0)
            {
                try
                {
                    await _filteringPlatform.RemoveAllOwnedAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    failures.Add(exception);
                }
            }

            if (failures.Count > 0)
            {
                SetState(WindowsNetworkSecurityState.ErrorBlocked);
                // The ErrorBlocked state is saved without a token, so the record is written even
                // when cancellation caused the failure; the AggregateException carries every
                // collected error.
                await _ownershipStore.SaveAsync(
                    ownership with
                    {
                        State = SecurityState.ToString(),
                        UpdatedAtUtc = _clock.GetUtcNow()
                    }, CancellationToken.None).ConfigureAwait(false);
                throw new AggregateException(
                    "Cyrafen Windows network-policy cleanup was incomplete; fail-closed policy remains.",
                    failures);
            }

            // Deleting the record is the last step, and PrepareAsync refuses to start while the
            // record exists.
            await _ownershipStore.DeleteAsync(cancellationToken).ConfigureAwait(false);
            FinishOpen();
        }
        catch
        {
            // Any failure, including store errors and the AggregateException above, leaves the
            // in-memory state ErrorBlocked.
            SetState(WindowsNetworkSecurityState.ErrorBlocked);
            throw;
        }
        finally
        {
            _policyLock.Release();
        }
    }

    /// <summary>
    /// Startup cleanup that runs RemoveAsync. StartupRecovery is visible only until RemoveAsync
    /// takes the lock and switches to DisconnectingBlocked.
    /// </summary>
    public async Task RecoverStaleAsync(CancellationToken cancellationToken = default)
    {
        SetState(WindowsNetworkSecurityState.StartupRecovery);
        try
        {
            await RemoveAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            // On InvalidDataException the owned filters are still removed, the state stays
            // ErrorBlocked and the exception is rethrown. Other exceptions pass through with
            // ErrorBlocked already set by RemoveAsync.
            await _filteringPlatform.RemoveAllOwnedAsync(cancellationToken).ConfigureAwait(false);
            SetState(WindowsNetworkSecurityState.ErrorBlocked);
            throw;
        }
    }

    /// <summary>
    /// Builds physical-path host routes for the recovery control addresses.
    /// </summary>
    private static IReadOnlyList<ManagedRouteRecord> BuildRecoveryControlRoutes(
        WindowsNetworkPolicyPlan plan,
        IEnumerable<IPAddress> addresses)
    {
        List<ManagedRouteRecord> routes = [];
        AddHostRoutes(
            routes,
            ManagedRouteKind.ControlPlane,
            addresses,
            plan.PhysicalRoutes);
        // Routes are deduplicated by destination, interface and next hop, so an address listed
        // twice yields one route.
        return routes
            .DistinctBy(route => (route.Destination, route.InterfaceIndex, route.NextHop))
            .ToArray();
    }

    /// <summary>
    /// Adds one host route per address through the physical route of its family: prefix 32 for
    /// IPv4, 128 otherwise.
    /// </summary>
    private static void AddHostRoutes(
        ICollection<ManagedRouteRecord> routes,
        ManagedRouteKind kind,
        IEnumerable<IPAddress> addresses,
        IReadOnlyDictionary<AddressFamily, PhysicalRouteCandidate> physicalRoutes)
    {
        foreach (var address in addresses)
        {
            // The indexer throws KeyNotFoundException for a family missing from physicalRoutes,
            // which in the plan holds only IPv4.
            var physical = physicalRoutes[address.AddressFamily];
            routes.Add(new ManagedRouteRecord
            {
                Kind = kind,
                Destination = address.ToString(),
                PrefixLength = address.AddressFamily == AddressFamily.InterNetwork ? (byte)32 : (byte)128,
                InterfaceIndex = physical.InterfaceIndex,
                NextHop = physical.NextHop.ToString(),
                Metric = ManagedRouteMetric
            });
        }
    }

    /// <summary>
    /// Returns no routes unless IPv4 is a tunnel family; ParseTunnelFamilies always yields IPv4.
    /// </summary>
    private static IReadOnlyList<ManagedRouteRecord> BuildTunnelRoutes(
        WindowsNetworkPolicyPlan plan,
        uint interfaceIndex)
    {
        if (!plan.TunnelFamilies.Contains(AddressFamily.InterNetwork))
        {
            return [];
        }

        // The two /1 routes cover all of IPv4 and, being more specific than a /0 default, win over
        // the physical default route without deleting it.
        return
        [
            CreateTunnelRoute("0.0.0.0", 1, interfaceIndex),
            CreateTunnelRoute("128.0.0.0", 1, interfaceIndex)
        ];
    }

    private static ManagedRouteRecord CreateTunnelRoute(
        string destination,
        byte prefixLength,
        uint interfaceIndex) => new()
    {
        Kind = ManagedRouteKind.TunnelDefault,
        Destination = destination,
        PrefixLength = prefixLength,
        InterfaceIndex = interfaceIndex,
        NextHop = IPAddress.Any.ToString(),
        Metric = ManagedRouteMetric
    };

    /// <summary>
    /// Preparing set: the common filters with the WireGuard endpoint permits.
    /// </summary>
    private static IReadOnlyList<WfpFilterDefinition> BuildPreparingFilters(
        WindowsNetworkPolicyPlan plan) => BuildCommonFilters(plan, includeEndpoint: true);

    /// <summary>
    /// Connected set: the preparing filters plus allow-all filters on the tunnel interface.
    /// </summary>
    private static IReadOnlyList<WfpFilterDefinition> BuildConnectedFilters(
        WindowsNetworkPolicyPlan plan,
        uint interfaceIndex) =>
        [
            .. BuildCommonFilters(plan, includeEndpoint: true),
            .. BuildTunnelFilters(plan, interfaceIndex)
        ];

    /// <summary>
    /// Recovery set: the common filters without endpoint permits, plus service HTTPS permits to the
    /// recovery addresses.
    /// </summary>
    private static IReadOnlyList<WfpFilterDefinition> BuildRecoveryFilters(
        WindowsNetworkPolicyPlan plan,
        IReadOnlyList<IPAddress> recoveryAddresses) =>
        [
            .. BuildCommonFilters(plan, includeEndpoint: false),
            .. BuildControlFilters(plan, recoveryAddresses)
        ];

    /// <summary>
    /// Always emits the same 20 filters: block and loopback filters for both families, DHCPv4,
    /// DHCPv6 and NDP permits, plus two endpoint permits per endpoint address when requested. One
    /// endpoint gives 22 filters.
    /// </summary>
    private static IReadOnlyList<WfpFilterDefinition> BuildCommonFilters(
        WindowsNetworkPolicyPlan plan,
        bool includeEndpoint)
    {
        List<WfpFilterDefinition> filters = [];
        // For each family there are block-all and loopback-only permit filters in each direction;
        // 8 filters in all.
        foreach (var family in new[] { AddressFamily.InterNetwork, AddressFamily.InterNetworkV6 })
        {
            filters.Add(CreateFilter(plan, $"block outbound {family}", family, false, false));
            filters.Add(CreateFilter(plan, $"block inbound {family}", family, false, true));
            filters.Add(CreateFilter(
                plan,
                $"loopback outbound {family}",
                family,
                permit: true,
                inbound: false) with
            {
                LoopbackOnly = true
            });
            filters.Add(CreateFilter(
                plan,
                $"loopback inbound {family}",
                family,
                permit: true,
                inbound: true) with
            {
                LoopbackOnly = true
            });
        }

        // DHCPv4 client traffic: UDP from local port 68 to remote port 67, outbound to the
        // broadcast address and inbound from any address.
        filters.Add(CreateFilter(
            plan,
            "DHCP outbound IPv4 broadcast",
            AddressFamily.InterNetwork,
            permit: true,
            inbound: false) with
        {
            Protocol = UdpProtocol,
            LocalPort = 68,
            RemotePort = 67,
            RemoteAddress = IPAddress.Broadcast
        });
        filters.Add(CreateFilter(
            plan,
            "DHCP inbound IPv4 response",
            AddressFamily.InterNetwork,
            permit: true,
            inbound: true) with
        {
            Protocol = UdpProtocol,
            LocalPort = 68,
            RemotePort = 67
        });
        // DHCPv6 solicits leave from a link-local address on port 546 to either multicast group on
        // port 547; replies are permitted only between link-local addresses.
        foreach (var multicast in new[] { Ipv6DhcpLinkLocalMulticast, Ipv6DhcpSiteLocalMulticast })
        {
            filters.Add(CreateFilter(
                plan,
                $"DHCP outbound IPv6 {multicast}",
                AddressFamily.InterNetworkV6,
                permit: true,
                inbound: false) with
            {
                LocalAddress = Ipv6LinkLocalPrefix,
                LocalAddressPrefixLength = 10,
                RemoteAddress = multicast,
                Protocol = UdpProtocol,
                LocalPort = 546,
                RemotePort = 547
            });
        }
        filters.Add(CreateFilter(
            plan,
            "DHCP inbound IPv6 response",
            AddressFamily.InterNetworkV6,
            permit: true,
            inbound: true) with
        {
            LocalAddress = Ipv6LinkLocalPrefix,
            LocalAddressPrefixLength = 10,
            RemoteAddress = Ipv6LinkLocalPrefix,
            RemoteAddressPrefixLength = 10,
            Protocol = UdpProtocol,
            LocalPort = 546,
            RemotePort = 547
        });
        // For ICMPv6 filters the message type is carried in LocalPort and RemotePort is 0: router
        // solicitation 133 outbound and router advertisement 134 inbound from link-local.
        filters.Add(CreateFilter(
            plan,
            "NDP router solicitation outbound",
            AddressFamily.InterNetworkV6,
            permit: true,
            inbound: false) with
        {
            RemoteAddress = Ipv6RouterMulticast,
            Protocol = Icmpv6Protocol,
            LocalPort = 133,
            RemotePort = 0
        });
        filters.Add(CreateFilter(
            plan,
            "NDP router advertisement inbound",
            AddressFamily.InterNetworkV6,
            permit: true,
            inbound: true) with
        {
            RemoteAddress = Ipv6LinkLocalPrefix,
            RemoteAddressPrefixLength = 10,
            Protocol = Icmpv6Protocol,
            LocalPort = 134,
            RemotePort = 0
        });
        // Neighbor solicitation 135 and advertisement 136 are allowed in both directions, with no
        // address condition.
        var ndpTypes = new ushort[] { 135, 136 };
        foreach (var type in ndpTypes)
        {
            filters.Add(CreateFilter(
                plan, $"NDP type {type} outbound",
                AddressFamily.InterNetworkV6, true, false) with
            {
                Protocol = Icmpv6Protocol,
                LocalPort = type,
                RemotePort = 0
            });
            filters.Add(CreateFilter(
                plan, $"NDP type {type} inbound",
                AddressFamily.InterNetworkV6, true, true) with
            {
                Protocol = Icmpv6Protocol,
                LocalPort = type,
                RemotePort = 0
            });
        }
        // Redirect 137 is allowed inbound only, and only from link-local senders.
        filters.Add(CreateFilter(
            plan,
            "NDP redirect inbound",
            AddressFamily.InterNetworkV6,
            permit: true,
            inbound: true) with
        {
            RemoteAddress = Ipv6LinkLocalPrefix,
            RemoteAddressPrefixLength = 10,
            Protocol = Icmpv6Protocol,
            LocalPort = 137,
            RemotePort = 0
        });

        // Endpoint permits are limited to the WireGuard executable, the endpoint address and UDP
        // port, and the physical interface index, in both directions.
        if (includeEndpoint)
        {
            foreach (var endpoint in plan.WireGuardEndpointAddresses)
            {
                var physical = plan.PhysicalRoutes[endpoint.AddressFamily];
                filters.Add(CreateFilter(
                    plan, $"wireguard endpoint {endpoint} outbound", endpoint.AddressFamily, true, false) with
                {
                    ApplicationPath = plan.WireGuardExecutablePath,
                    RemoteAddress = endpoint,
                    Protocol = UdpProtocol,
                    RemotePort = plan.WireGuardEndpointPort,
                    InterfaceIndex = physical.InterfaceIndex
                });
                filters.Add(CreateFilter(
                    plan, $"wireguard endpoint {endpoint} inbound", endpoint.AddressFamily, true, true) with
                {
                    ApplicationPath = plan.WireGuardExecutablePath,
                    RemoteAddress = endpoint,
                    Protocol = UdpProtocol,
                    RemotePort = plan.WireGuardEndpointPort,
                    InterfaceIndex = physical.InterfaceIndex
                });
            }

        }

        return filters;
    }

    /// <summary>
    /// Builds outbound and inbound TCP 443 permits limited to the service executable, each control
    /// address and the physical interface. Non-IPv4 addresses are skipped, which keeps the
    /// PhysicalRoutes indexer from failing.
    /// </summary>
    private static IReadOnlyList<WfpFilterDefinition> BuildControlFilters(
        WindowsNetworkPolicyPlan plan,
        IEnumerable<IPAddress> addresses)
    {
        List<WfpFilterDefinition> filters = [];
        foreach (var address in addresses.Where(
            address => address.AddressFamily == AddressFamily.InterNetwork))
        {
            var physical = plan.PhysicalRoutes[address.AddressFamily];
            filters.Add(CreateFilter(
                plan,
                $"recovery control HTTPS {address} outbound",
                address.AddressFamily,
                permit: true,
                inbound: false) with
            {
                ApplicationPath = plan.ServiceExecutablePath,
                RemoteAddress = address,
                Protocol = TcpProtocol,
                RemotePort = 443,
                InterfaceIndex = physical.InterfaceIndex
            });
            filters.Add(CreateFilter(
                plan,
                $"recovery control HTTPS {address} inbound",
                address.AddressFamily,
                permit: true,
                inbound: true) with
            {
                ApplicationPath = plan.ServiceExecutablePath,
                RemoteAddress = address,
                Protocol = TcpProtocol,
                RemotePort = 443,
                InterfaceIndex = physical.InterfaceIndex
            });
        }

        return filters;
    }

    /// <summary>
    /// Builds allow-all filters in both directions for each tunnel family on the tunnel interface;
    /// with IPv4 only, that is 2 filters.
    /// </summary>
    private static IReadOnlyList<WfpFilterDefinition> BuildTunnelFilters(
        WindowsNetworkPolicyPlan plan,
        uint interfaceIndex) =>
        plan.TunnelFamilies.SelectMany(family =>
                new[]
                {
                    CreateFilter(plan, $"tunnel interface {family} {interfaceIndex} outbound", family, true, false) with
                    {
                        InterfaceIndex = interfaceIndex
                    },
                    CreateFilter(plan, $"tunnel interface {family} {interfaceIndex} inbound", family, true, true) with
                    {
                        InterfaceIndex = interfaceIndex
                    }
                })
            .ToArray();

    /// <summary>
    /// The key is derived from the generation and purpose text, so purposes must be unique within a
    /// generation or two filters would share one key. That is why purposes embed the family,
    /// address or interface.
    /// </summary>
    private static WfpFilterDefinition CreateFilter(
        WindowsNetworkPolicyPlan plan,
        string purpose,
        AddressFamily family,
        bool permit,
        bool inbound) => new()
        {
            Key = CreateDeterministicGuid(plan.Generation, purpose),
            Purpose = purpose,
            Family = family,
            Permit = permit,
            Inbound = inbound
        };

    /// <summary>
    /// Rebuilding the same filter in the same generation gives the same key, while a new generation
    /// gives new keys.
    /// </summary>
    internal static Guid CreateDeterministicGuid(Guid generation, string purpose)
    {
        // The first 16 bytes of the SHA-256 of "generation|purpose", with the generation in
        // hyphenated D format.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{generation:D}|{purpose}"))[..16];
        // Sets the version nibble to 5 and the two variant bits to binary 10, so the result has
        // the standard name-based GUID layout.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes);
    }

    private static IReadOnlySet<AddressFamily> ParseTunnelFamilies(string allowedIps)
    {
        var ranges = (string.IsNullOrWhiteSpace(allowedIps) ? "0.0.0.0/0" : allowedIps)
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (!ranges.Any(value =>
            value == "0.0.0.0/0"))
        {
            throw new IOException("The selected WireGuard profile does not provide the required IPv4 full tunnel.");
        }

        return new HashSet<AddressFamily>
        {
            AddressFamily.InterNetwork
        };
    }

    /// <summary>
    /// Writes the full ownership record for a plan. The existing record is loaded first so that
    /// CreatedAtUtc stays the first save's time; the first save uses now.
    /// </summary>
    private async Task SaveOwnershipAsync(
        WindowsNetworkPolicyPlan plan,
        WindowsNetworkSecurityState state,
        CancellationToken cancellationToken)
    {
        var existing = await _ownershipStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var now = _clock.GetUtcNow();
        await _ownershipStore.SaveAsync(new WindowsNetworkPolicyOwnership
        {
            Generation = plan.Generation,
            State = state.ToString(),
            ControlHost = plan.ControlHost,
            CreatedAtUtc = existing?.CreatedAtUtc ?? now,
            UpdatedAtUtc = now,
            AddressExpiresAtUtc = plan.AddressExpiresAtUtc,
            TunnelInterfaceIndex = plan.TunnelInterfaceIndex,
            ControlAddresses = plan.ControlAddresses.Select(address => address.ToString()).ToArray(),
            Routes = plan.InstalledRoutes,
            Filters = plan.InstalledFilters
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Best-effort save used on failure paths. A save error is logged as critical and swallowed, so
    /// the caller's original exception is the one that propagates.
    /// </summary>
    private async Task TrySaveOwnershipAsync(
        WindowsNetworkPolicyPlan plan,
        WindowsNetworkSecurityState state)
    {
        try
        {
            await SaveOwnershipAsync(plan, state, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogCritical(
                exception,
                "Unable to persist the {State} Windows network-security state.",
                state);
        }
    }

    /// <summary>
    /// Only the key and purpose of each definition are kept, which is what the ownership record
    /// stores before a commit.
    /// </summary>
    private static IReadOnlyList<ManagedWfpFilterRecord> ToPlannedFilters(
        IEnumerable<WfpFilterDefinition> definitions) =>
        definitions.Select(definition => new ManagedWfpFilterRecord
        {
            Key = definition.Key,
            Purpose = definition.Purpose
        }).ToArray();

    /// <summary>
    /// Swaps in the record that SameRoute treats as equal; SameRoute ignores Installed, so this is
    /// how a route flips to Installed true.
    /// </summary>
    private static WindowsNetworkPolicyPlan ReplaceRoute(
        WindowsNetworkPolicyPlan plan,
        ManagedRouteRecord installed) => plan with
        {
            InstalledRoutes = plan.InstalledRoutes.Select(current =>
                SameRoute(current, installed) ? installed : current).ToArray()
        };

    /// <summary>
    /// Drops every record that matches under SameRoute.
    /// </summary>
    private static WindowsNetworkPolicyPlan RemoveRoute(
        WindowsNetworkPolicyPlan plan,
        ManagedRouteRecord route) => plan with
        {
            InstalledRoutes = plan.InstalledRoutes
                .Where(current => !SameRoute(current, route))
                .ToArray()
        };

    /// <summary>
    /// Removes installed tunnel routes in reverse order without a token. Errors are logged, not
    /// thrown, and the plan is not updated here.
    /// </summary>
    private async Task RollBackTunnelRoutesAsync(WindowsNetworkPolicyPlan plan)
    {
        foreach (var route in plan.InstalledRoutes
            .Where(route => route.Kind == ManagedRouteKind.TunnelDefault && route.Installed)
            .Reverse())
        {
            try
            {
                await _routeManager.RemoveAsync(route, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogError(
                    exception,
                    "Unable to roll back tunnel route {Destination}/{PrefixLength}.",
                    route.Destination,
                    route.PrefixLength);
            }
        }
    }

    /// <summary>
    /// Returns to the open state: clears the active plan and cache, advances the API transport,
    /// ends recovery-only mode and sets DisconnectedOpen.
    /// </summary>
    private void FinishOpen()
    {
        _activePlan = null;
        _addressCache.Clear();
        _apiHttpClient.AdvanceNormalTransportGeneration();
        _apiHttpClient.SetRecoveryControlOnly(false);
        SetState(WindowsNetworkSecurityState.DisconnectedOpen);
    }

    /// <summary>
    /// Logs the best route and every matching route for one destination on a single line.
    /// </summary>
    private void LogRouteDiagnostics(
        string purpose,
        WindowsRouteDiagnostics diagnostics,
        uint expectedInterfaceIndex)
    {
        _logger.LogInformation(
            "ConnectedSecure route {Purpose}: destination={Destination}, expectedInterface={ExpectedInterface}, best={BestPrefix}/{BestPrefixLength} if={BestInterface} nextHop={BestNextHop} metric={BestMetric}, matching=[{MatchingRoutes}].",
            purpose,
            diagnostics.Destination,
            expectedInterfaceIndex,
            diagnostics.BestRouteDestination,
            diagnostics.BestRoutePrefixLength,
            diagnostics.BestInterfaceIndex,
            diagnostics.BestNextHop,
            diagnostics.BestRouteMetric,
            string.Join("; ", diagnostics.MatchingRoutes.Select(route =>
                $"{route.Destination}/{route.PrefixLength} if={route.InterfaceIndex} nextHop={route.NextHop} metric={route.Metric} protocol={route.Protocol}")));
    }

    private void SetState(WindowsNetworkSecurityState state) =>
        Volatile.Write(ref _securityState, (int)state);

    /// <summary>
    /// Route identity used by ReplaceRoute, RemoveRoute and RemoveAsync. It compares everything
    /// except Installed, with destination and next hop case-insensitive.
    /// </summary>
    private static bool SameRoute(ManagedRouteRecord left, ManagedRouteRecord right) =>
        left.Kind == right.Kind
        && left.PrefixLength == right.PrefixLength
        && left.InterfaceIndex == right.InterfaceIndex
        && left.Metric == right.Metric
        && string.Equals(left.Destination, right.Destination, StringComparison.OrdinalIgnoreCase)
        && string.Equals(left.NextHop, right.NextHop, StringComparison.OrdinalIgnoreCase);
}
