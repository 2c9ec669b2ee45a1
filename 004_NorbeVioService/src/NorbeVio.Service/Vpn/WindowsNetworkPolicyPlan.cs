/*
 * An immutable plan for one generation. It holds the control addresses with their resolve and
 * expiry times, one physical route per family, the WireGuard endpoint addresses and port, the
 * tunnel families and the executable paths.
 */
using System.Net;
using System.Net.Sockets;

namespace NorbeVio.Service.Vpn;

public sealed record WindowsNetworkPolicyPlan
{
    public required Guid Generation { get; init; }
    public required string ControlHost { get; init; }
    public required IReadOnlyList<IPAddress> ControlAddresses { get; init; }
    public required DateTimeOffset ResolvedAtUtc { get; init; }
    public required DateTimeOffset AddressExpiresAtUtc { get; init; }
    /// <summary>
    /// This has the same shape as the result of ControlPlanePolicyPlanner.SelectPhysicalRoutes.
    /// </summary>
    public required IReadOnlyDictionary<AddressFamily, PhysicalRouteCandidate> PhysicalRoutes { get; init; }
    public required IReadOnlyList<IPAddress> WireGuardEndpointAddresses { get; init; }
    public required ushort WireGuardEndpointPort { get; init; }
    public required IReadOnlySet<AddressFamily> TunnelFamilies { get; init; }
    public required string ServiceExecutablePath { get; init; }
    public required string WireGuardExecutablePath { get; init; }
    /// <summary>
    /// Installed routes and filters default to empty and the tunnel index to null, so a plan
    /// created without them holds no installed objects.
    /// </summary>
    public IReadOnlyList<ManagedRouteRecord> InstalledRoutes { get; init; } = [];
    public IReadOnlyList<ManagedWfpFilterRecord> InstalledFilters { get; init; } = [];
    public uint? TunnelInterfaceIndex { get; init; }
}
